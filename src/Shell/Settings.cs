/*
 * Holds the program's texts, server lists and IDs as static defaults, which LoadOverrides replaces
 * from a settings file in the given folder. The file is read line by line, and each recognised key
 * overwrites its field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PrinterSetup
{
    // Built-in values; a plain "settings.ini" beside the exe (Key=Value, lists separated by ';') overrides them.
    internal static class Settings
    {
        public const string FileName = "settings.ini";

        public static string CompanyName = "MELTATRA SOLUTION";
        public static string ProductName = "PNR 프린터·스캔 설치";
        public static string Phone = "";
        public static string SnmpCommunity = "public";
        public static List<string> ServerUrls = new List<string>();
        public static List<string> ScannerServerUrls = new List<string>();
        public static string BrowserPath = "";
        public static string[] RemoteAdminIds = new string[0];
        public static string HeroKicker = "PRINTER · SCAN SETUP";
        public static string HeroTitle = "복합기 설치를 ";
        public static string HeroTitleBlue = "한 번에";
        public static string HeroSub = "프린터 설치부터 스캔 설정, 인쇄 문제 해결까지 이 프로그램에서 진행하세요.";
        public static string[] HeroBadges = { "드라이버 자동 선택", "스캔 폴더 자동 설정", "원격 지원" };
        public static string[] TrustBadges = { "설치 기록 보관", "관리자 권한 확인", "비밀번호 저장 안 함" };

        public static void LoadOverrides(string baseDir)
        {
            string path = Path.Combine(baseDir ?? "", FileName);
            // A missing file keeps every default.
            if (!File.Exists(path)) return;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                // Lines are trimmed. Blank lines, lines starting with # or ;, and lines with no
                // key before '=' are skipped. Unknown keys are ignored, and a later line for the
                // same key wins.
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";") || eq <= 0) continue;
                // The line is split at the first '=' only, so a value may itself contain '='.
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "CompanyName": CompanyName = value; break;
                    case "ProductName": ProductName = value; break;
                    case "Phone": Phone = value; break;
                    case "SnmpCommunity": SnmpCommunity = value; break;
                    case "ServerUrls": ServerUrls = List(value).ToList(); break;
                    case "ScannerServerUrls": ScannerServerUrls = List(value).ToList(); break;
                    case "BrowserPath": BrowserPath = value; break;
                    case "RemoteAdminIds": RemoteAdminIds = List(value); break;
                    case "HeroKicker": HeroKicker = value; break;
                    // A non-empty title gets one trailing space, so "Install" becomes "Install ",
                    // matching the trailing space of the built-in value.
                    case "HeroTitle": HeroTitle = value.Length > 0 ? value + " " : value; break;
                    case "HeroTitleBlue": HeroTitleBlue = value; break;
                    case "HeroSub": HeroSub = value; break;
                    case "HeroBadges": HeroBadges = List(value); break;
                    case "TrustBadges": TrustBadges = List(value); break;
                }
            }
        }

        static string[] List(string value)
        {
            // Example: " a; ;b " gives ["a", "b"]; an empty value gives an empty array, which
            // clears the list.
            return value.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        }
    }
}
