/*
 * Fetches a path relative to a driver server URL over HTTP(S) or FTP. The data is streamed either
 * into memory or to disk through one Copy loop that reports progress. FTP login details embedded
 * in the URL are moved out of the address and into request credentials.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace PrinterSetup {
    /// <summary>드라이버 서버(http/https/ftp)에서 파일 받기. ftp 주소의 user:pass@ 는 로그인 정보로 쓴다.</summary>
    internal static class Downloader {
        const int TimeoutMs = 15000;

        static Uri Combine(string server, string relativePath) {
            string rel = string.Join("/", relativePath.Split('/').Select(Uri.EscapeDataString).ToArray());
            return new Uri(new Uri(server.EndsWith("/") ? server : server + "/"), rel);
        }

        static WebRequest NewRequest(Uri uri) {
            if (uri.Scheme == Uri.UriSchemeFtp) return NewFtpRequest(uri.AbsoluteUri, WebRequestMethods.Ftp.DownloadFile);
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                throw new NotSupportedException("지원하지 않는 서버 주소예요: " + uri.Scheme);
            var req = (HttpWebRequest)WebRequest.Create(uri);
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;
            req.UserAgent = "PNRSetup";
            return req;
        }

        public static FtpWebRequest NewFtpRequest(string url, string method) {
            var uri = new Uri(url);
            // The request goes to the address without user info. The stripped name and password
            // are unescaped and sent as credentials, with an empty password when there is no
            // colon.
            var plain = new UriBuilder(uri) { UserName = "", Password = "" }.Uri;
            var req = (FtpWebRequest)WebRequest.Create(plain);
            req.Method = method;
            req.UseBinary = true;
            req.UsePassive = true;
            req.KeepAlive = false;
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;
            if (uri.UserInfo.Length > 0) {
                string[] up = uri.UserInfo.Split(new[] { ':' }, 2);
                req.Credentials = new NetworkCredential(Uri.UnescapeDataString(up[0]), up.Length > 1 ? Uri.UnescapeDataString(up[1]) : "");
            }
            return req;
        }

        static void Copy(string server, string relativePath, Stream output, Action<long, long> progress) {
            using (WebResponse resp = NewRequest(Combine(server, relativePath)).GetResponse())
            using (Stream input = resp.GetResponseStream()) {
                // ContentLength is -1 when the response carries no length, so progress callbacks
                // can receive a total of -1.
                long total = resp.ContentLength, done = 0;
                var buf = new byte[81920];
                int n;
                while ((n = input.Read(buf, 0, buf.Length)) > 0) {
                    output.Write(buf, 0, n);
                    done += n;
                    if (progress != null) progress(done, total);
                }
            }
        }

        public static void DownloadFile(string server, string relativePath, string target, Action<long, long> progress) {
            // Data is written to a .part file first and replaces target only after the copy
            // finishes, so a failed download leaves any existing target as it was.
            string part = target + ".part";
            string dir = Path.GetDirectoryName(Path.GetFullPath(target));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write))
                Copy(server, relativePath, fs, progress);
            if (File.Exists(target)) File.Delete(target);
            File.Move(part, target);
        }

        public static byte[] DownloadBytes(string server, string relativePath) {
            using (var ms = new MemoryStream()) {
                Copy(server, relativePath, ms, null);
                return ms.ToArray();
            }
        }
    }
}
