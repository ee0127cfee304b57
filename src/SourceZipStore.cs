using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace PrinterSetup {
    /// <summary>
    /// Path is relative to Server: either the bare file name or folder/file.
    /// </summary>
    internal class SourceZip {
        public string Name;
        public string Brand;
        public string Path;
        public string Server;
    }

    internal static class SourceZipStore {
        public static List<string> Servers() {
            return Settings.ServerUrls.Where(x => x.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))
                .Select(x => new Uri(new Uri(x.EndsWith("/") ? x : x + "/"), "../pnrdriver-main/").AbsoluteUri)
                .Distinct().ToList();
        }

        public static List<string> List(string server, string folder) {
            // Each path segment is escaped on its own so the slashes stay separators; an empty
            // folder leaves just the server URL.
            string url = server + string.Join("/", folder.Split('/').Select(Uri.EscapeDataString).ToArray());
            // The trailing slash marks the URL as a directory for the name listing; both timeouts
            // are 12 seconds.
            if (!url.EndsWith("/")) url += "/";
            var req = Downloader.NewFtpRequest(url, WebRequestMethods.Ftp.ListDirectory);
            req.Timeout = 12000;
            req.ReadWriteTimeout = 12000;
            using (var resp = req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8)) {
                return Names(sr.ReadToEnd());
            }
        }

        /// <summary>
        /// Keeps only the last path segment of each line, with backslashes treated as slashes.
        /// Empty names, dot entries and names containing NUL, colon or pipe are dropped. Duplicates
        /// are removed case-insensitively, keeping the first spelling. Example: "dir\Brand\a.zip"
        /// gives "a.zip".
        /// </summary>
        internal static List<string> Names(string text) {
            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return lines.Select(x => x.Trim().Replace('\\', '/').Split('/').Last())
                .Where(x => x.Length > 0 && x != "." && x != ".." && x.IndexOfAny(new[] { '\0', ':', '|' }) < 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static List<SourceZip> Load() {
            Exception last = null;
            foreach (var server in Servers()) {
                try {
                    var result = new List<SourceZip>();
                    var root = List(server, "");
                    foreach (string n in root.Where(x => x.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)))
                        result.Add(new SourceZip { Name = n, Brand = "기타", Path = n, Server = server });
                    // Names without a dot count as folders; those starting with @ or # and the
                    // trash folder are skipped.
                    foreach (string b in root.Where(x => !x.Contains(".") &&
                        !x.Equals("Network Trashes Folder", StringComparison.OrdinalIgnoreCase) &&
                        !x.StartsWith("@") && !x.StartsWith("#"))) {
                        List<string> files;
                        try { files = List(server, b); }
                        catch (WebException ex) {
                            var resp = ex.Response as FtpWebResponse;
                            if (resp != null && resp.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable) {
                                // NAS FTP는 빈 폴더를 "목록 없음"으로 보내므로 소스 ZIP 없음으로 처리한다.
                                resp.Dispose();
                                continue;
                            }
                            if (resp != null) resp.Dispose();
                            // Any other listing error abandons this server, and the outer catch
                            // moves on to the next one.
                            throw;
                        }
                        foreach (string n in files.Where(x => x.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)))
                            result.Add(new SourceZip { Name = n, Brand = b, Path = b + "/" + n, Server = server });
                    }
                    return result.OrderBy(x => x.Brand).ThenBy(x => x.Name).ToList();
                } catch (Exception ex) { last = ex; }
            }
            // Reached only when every server failed. If no servers are configured, the inner
            // exception is null.
            throw new Exception("NAS 원본 ZIP 목록을 불러오지 못했어요. 네트워크와 pnrdriver-main 폴더 접근 권한을 확인해 주세요.", last);
        }

        /// <summary>
        /// A null brand means any brand. Each search word, normalised by Catalog.Norm, must appear
        /// in the normalised brand plus name. An empty or all-space search matches everything,
        /// because All over no words is true.
        /// </summary>
        internal static bool Matches(SourceZip item, string search, string brand) {
            return (brand == null || item.Brand == brand) && search.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .All(x => Catalog.Norm(item.Brand + " " + item.Name).Contains(Catalog.Norm(x)));
        }
    }
}
