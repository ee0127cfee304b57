/*
 * Downloads the driver server's catalog JSON, parses it into driver entries and a package table,
 * and replaces null Brand, InfPath and Sha256 values with empty strings. Match then picks a driver
 * for a device. Descriptions and driver names are split into normalized words, and a leading brand
 * is removed. The shared leading words are then scored, and a match counts only if it reaches a
 * word containing a digit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace PrinterSetup {
    internal class DriverEntry {
        public string Name;
        public string Brand;
        public string Package;
        public string InfPath;
    }

    internal class PackageInfo {
        public string Sha256;
        public long Size;
    }

    /// <summary>드라이버 서버의 catalog.json: 드라이버 목록과 패키지(zip)별 크기·SHA-256.</summary>
    internal class Catalog {
        public const string FileName = "catalog.json";

        public string ServerUrl;
        public List<DriverEntry> Drivers;
        public Dictionary<string, PackageInfo> Packages;

        public static Catalog Load(string serverUrl) {
            byte[] bytes = Downloader.DownloadBytes(serverUrl, FileName);
            Catalog c;
            // A leading U+FEFF from a byte-order mark is trimmed before parsing, and any parse
            // failure becomes InvalidDataException carrying the original message.
            try { c = new JavaScriptSerializer().Deserialize<Catalog>(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF')); }
            catch (Exception ex) { throw new InvalidDataException("드라이버 목록 형식을 확인하세요. (" + ex.Message + ")"); }
            if (c == null || c.Drivers == null) throw new InvalidDataException("드라이버 목록 형식을 확인하세요.");
            // Rebuilds Packages with a case-insensitive comparer, and an absent table becomes an
            // empty one; two keys differing only by case make this copy throw ArgumentException.
            c.Packages = new Dictionary<string, PackageInfo>(c.Packages ?? new Dictionary<string, PackageInfo>(), StringComparer.OrdinalIgnoreCase);
            foreach (DriverEntry d in c.Drivers) {
                d.Brand = d.Brand ?? "";
                d.InfPath = d.InfPath ?? "";
            }
            foreach (PackageInfo p in c.Packages.Values) if (p != null) p.Sha256 = p.Sha256 ?? "";
            c.ServerUrl = serverUrl;
            return c;
        }

        public PackageInfo PackageOf(string package) {
            PackageInfo p;
            return package != null && Packages != null && Packages.TryGetValue(package, out p) ? p : null;
        }

        /// <summary>검색 키: 글자와 숫자만 남긴 대문자 (공백·하이픈·슬래시 무시).</summary>
        public static string Norm(string text) {
            var sb = new StringBuilder();
            // Example: "d-450 / pcl6" becomes "D450PCL6", and null gives an empty string.
            foreach (char ch in text ?? "") if (char.IsLetterOrDigit(ch)) sb.Append(char.ToUpperInvariant(ch));
            return sb.ToString();
        }

        /// <summary>장치가 알려 준 모델명(hrDeviceDescr, sysDescr)과 드라이버 이름을 단어 단위로 앞에서부터 맞춰 본다.
        /// 브랜드 단어는 떼고 비교하며, 숫자가 든 단어(모델 번호)까지 같아야 후보가 된다.
        /// "SINDOH D450 v1.0" → "SINDOH D450 PCL6", "D450" ≠ "D4500". 가장 길게 같은 드라이버를 고른다.</summary>
        public DriverEntry Match(DeviceInfo device) {
            if (device == null || Drivers == null) return null;
            DriverEntry best = null;
            int bestScore = 0;
            // HrDescr is scored before SysDescr, and only a strictly higher score replaces best,
            // so a tie keeps the earlier hit; with no positive score the result is null.
            foreach (string text in new[] { device.HrDescr, device.SysDescr })
                foreach (DriverEntry d in Drivers) {
                    string brand = Norm(d.Brand);
                    int score = Common(WithoutBrand(Words(text), brand), WithoutBrand(Words(d.Name), brand));
                    if (score > bestScore) { bestScore = score; best = d; }
                }
            return best;
        }

        static List<string> Words(string text) {
            return Regex.Split(text ?? "", @"[^\p{L}\p{Nd}]+").Select(Norm).Where(w => w.Length > 0).ToList();
        }

        static List<string> WithoutBrand(List<string> words, string brand) {
            string joined = "";
            // The loop stops before the last word, so at least one word always remains. Words are
            // joined so that a brand written in parts still matches: brand "ABC" turns
            // ["AB","C","X9"] into ["X9"].
            for (int i = 0; i < words.Count - 1 && brand.Length > 0; i++) {
                joined += words[i];
                if (joined == brand) return words.Skip(i + 1).ToList();
                if (!brand.StartsWith(joined)) break;
            }
            return words;
        }

        static int Common(List<string> a, List<string> b) {
            int score = 0;
            bool number = false;
            // Example: [D450,V1,0] against [D450,PCL6] scores 4, and the score is kept because
            // D450 holds a digit; [D450] against [D4500] scores 0.
            for (int i = 0; i < a.Count && i < b.Count && a[i] == b[i]; i++) {
                score += a[i].Length;
                number |= a[i].Any(char.IsDigit);
            }
            return number ? score : 0;
        }
    }
}
