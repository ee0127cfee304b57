/*
 * Reads, validates and writes the scanner catalog, and turns a catalog entry into a verified local
 * installer. Every relative path passes Relative before Under joins it to a root, so catalog and
 * ZIP names cannot leave their folder. Prepare downloads into a fresh folder and checks size and
 * SHA-256. For a ZIP it also extracts the archive and finds the named installer inside. Save
 * round-trips the catalog through Parse before writing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace PrinterSetup
{
    internal static class ScannerPackages
    {
        // File is a catalog-relative path, never an absolute/UNC path or "..".
        public static string Relative(string value)
        {
            // Returns the input unchanged when it passes. "drivers/a.exe" passes, while
            // "drivers//a.exe" fails on its empty segment, "a./b.exe" fails on the trailing dot,
            // and "x/con.txt" fails as a reserved device name.
            if (string.IsNullOrWhiteSpace(value) || value.Contains("\\") || value.Contains(":") || value.Contains("%") ||
                value.IndexOfAny(new[] { '\r', '\n', '\0', '"', '?', '#' }) >= 0 || value.StartsWith("/"))
                throw new InvalidDataException("설치 파일 경로가 올바르지 않아요.");
            var parts = value.Split('/');
            if (Array.Exists(parts, s => s.Length == 0 || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                s == "." || s == ".." || s.EndsWith(".") || s.EndsWith(" ") ||
                Regex.IsMatch(s, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)", RegexOptions.IgnoreCase)))
                throw new InvalidDataException("설치 파일 경로가 올바르지 않아요.");
            return value;
        }

        public static string Under(string root, string file)
        {
            // Relative bans rooted paths, drive colons, backslashes and ".." segments, so the
            // combined path stays below the full root.
            return Path.Combine(Path.GetFullPath(root), Relative(file).Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Checks one entry and throws on the first problem it finds; it returns nothing.
        /// </summary>
        public static void Validate(ScannerPackage p)
        {
            if (p == null) throw new InvalidDataException("빈 스캔 패키지입니다.");
            Relative(p.File);
            var fileExt = Path.GetExtension(p.File).ToLowerInvariant();
            if (fileExt != ".zip" && fileExt != ".exe" && fileExt != ".msi") throw new InvalidDataException("EXE / MSI / ZIP 파일만 지원합니다.");
            // Size must be from 1 byte to 2147483648 (2 GiB). The hash must be exactly 64 hex
            // digits, and \A and \z also reject a trailing newline.
            if (string.IsNullOrWhiteSpace(p.Brand) || string.IsNullOrWhiteSpace(p.Title) || p.Size <= 0 || p.Size > 2147483648L ||
                !Regex.IsMatch(p.Sha256 ?? "", "\\A[0-9a-fA-F]{64}\\z"))
                throw new InvalidDataException("스캔 목록의 이름·크기·검증값을 확인하세요.");
            foreach (var item in new[] { p.Installer64, p.Installer32 })
            {
                if (string.IsNullOrEmpty(item)) continue;
                Relative(item);
                var ext = Path.GetExtension(item).ToLowerInvariant();
                if (ext != ".exe" && ext != ".msi") throw new InvalidDataException("설치 대상으로 EXE 또는 MSI를 선택하세요.");
                // Without a ZIP the downloaded file is the one that runs, so the installer name
                // must equal File exactly, compared case-sensitively.
                if (fileExt != ".zip" && item != p.File) throw new InvalidDataException("설치 파일과 다운로드 파일이 다릅니다.");
            }
            if (string.IsNullOrEmpty(p.Installer64) && string.IsNullOrEmpty(p.Installer32)) throw new InvalidDataException("설치 대상이 없는 패키지입니다.");
        }

        public static List<ScannerPackage> Parse(byte[] bytes)
        {
            // The byte limit is 1 MiB, and a leading UTF-8 BOM is stripped before deserializing.
            if (bytes == null || bytes.Length > 1048576) throw new InvalidDataException("스캔 목록 크기가 올바르지 않아요.");
            var serializer = new JavaScriptSerializer();
            var catalog = serializer.Deserialize<ScannerPackageCatalog>(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
            if (catalog == null || catalog.Version != 1 || catalog.Packages == null || catalog.Packages.Count > 500)
                throw new InvalidDataException("스캔 목록 형식을 확인하세요.");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Duplicate File values are compared case-insensitively, matching how Windows treats
            // file names.
            foreach (var item in catalog.Packages) { Validate(item); if (!seen.Add(item.File)) throw new InvalidDataException("목록에 중복 파일이 있어요."); }
            return catalog.Packages;
        }

        public static string Hash(string file)
        {
            // Returns lowercase hex with the dashes removed: 64 characters for SHA-256.
            using (var sha = SHA256.Create()) using (var fs = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        public static bool Verified(string file, ScannerPackage p)
        {
            // The length test runs first, so a file of the wrong size is never hashed.
            return File.Exists(file) && new FileInfo(file).Length == p.Size &&
                string.Equals(Hash(file), p.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        public static string Prepare(ScannerPackage p, string cache, bool x64, Action<string, string> download)
        {
            Validate(p);
            var installer = x64 ? p.Installer64 : p.Installer32;
            if (string.IsNullOrEmpty(installer)) throw new InvalidOperationException("이 PC의 " + (x64 ? "64" : "32") + "비트용 설치 파일이 목록에 없어요.");
            // Each call gets its own GUID-named folder, so repeated or parallel installs never
            // share files.
            var work = Path.Combine(Path.GetFullPath(cache), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            // On any failure the whole work folder is deleted and the exception is rethrown. On
            // success the folder is kept, because the returned installer runs from it.
            try
            {
                var downloaded = Under(work, p.File);
                Directory.CreateDirectory(Path.GetDirectoryName(downloaded));
                download(p.File, downloaded);
                if (!Verified(downloaded, p)) throw new InvalidDataException("다운로드 파일의 크기 또는 SHA256이 다릅니다. 설치를 중단했어요. 목록을 다시 만들고 재시도하세요.");
                // EXE and MSI downloads are returned as they are; only ZIPs go on to extraction.
                if (!Path.GetExtension(p.File).Equals(".zip", StringComparison.OrdinalIgnoreCase)) return downloaded;
                var expanded = Path.Combine(work, "expanded");
                Extract(downloaded, expanded);
                // The installer for this PC's bitness must exist inside the extracted tree.
                var installerPath = Under(expanded, installer);
                if (!File.Exists(installerPath)) throw new FileNotFoundException("ZIP 안의 설치 파일이 목록과 다릅니다.");
                return installerPath;
            }
            catch { Directory.Delete(work, true); throw; }
        }

        /// <summary>
        /// The first pass checks every entry before anything is written. It allows at most 20000
        /// entries, requires each path to pass Relative, rejects duplicates case-insensitively, and
        /// caps the uncompressed total at 4294967296 (4 GiB), with checked addition throwing on
        /// overflow. Trailing slashes are trimmed so directory entries validate as plain paths.
        /// </summary>
        public static void Extract(string file, string root)
        {
            using (var zip = ZipFile.OpenRead(file))
            {
                long total = 0; var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (zip.Entries.Count > 20000) throw new InvalidDataException("압축 파일에 항목이 너무 많습니다.");
                foreach (var entry in zip.Entries)
                {
                    var rel = entry.FullName.TrimEnd('/');
                    Relative(rel);
                    if (!names.Add(rel)) throw new InvalidDataException("압축 파일의 경로가 중복됩니다.");
                    total = checked(total + entry.Length);
                    if (total > 4294967296L) throw new InvalidDataException("압축 해제 크기가 너무 큽니다.");
                }
                Directory.CreateDirectory(root);
                foreach (var entry in zip.Entries)
                {
                    var target = Under(root, entry.FullName.TrimEnd('/'));
                    // Entries ending in "/" are directories. Files are extracted without
                    // overwrite, so an existing file makes extraction throw.
                    if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(target);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(target)); entry.ExtractToFile(target, false); }
                }
            }
        }

        /// <summary>
        /// A non-ZIP file lists only its own name. A ZIP lists its non-empty .exe and .msi entries,
        /// and Relative throws on any entry name it rejects.
        /// </summary>
        public static List<string> InstallerCandidates(string file)
        {
            if (!Path.GetExtension(file).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                return new List<string> { Path.GetFileName(file) };
            using (var zip = ZipFile.OpenRead(file))
                return zip.Entries.Where(e => e.Length > 0 && (e.FullName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                    e.FullName.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)))
                    .Select(e => Relative(e.FullName)).ToList();
        }

        public static void Save(string root, List<ScannerPackage> packages)
        {
            var catalog = new ScannerPackageCatalog { Version = 1, Packages = packages };
            var json = new JavaScriptSerializer().Serialize(catalog);
            // Parsing the serialized text first means a catalog that Parse would refuse is never
            // written.
            Parse(Encoding.UTF8.GetBytes(json));
            var path = Path.Combine(root, "scanner-catalog.json");
            var temp = path + ".new";
            // The file is written to a ".new" file without a BOM. It then replaces the old file
            // and keeps it as ".bak", or is simply moved into place when no old file exists.
            File.WriteAllText(temp, json, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak"); else File.Move(temp, path);
        }
    }
}
