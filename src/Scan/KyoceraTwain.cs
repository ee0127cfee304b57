/*
 * Detects, selects, runs and configures one vendor's TWAIN scanner driver. IsTwain is the shared
 * test: it requires the vendor name, in Latin or Korean spelling, plus TWAIN. Installed applies
 * that test to registry display names, and Find applies it to package fields. The remaining
 * methods recognise an installer executable, build its unattended command line, judge its exit
 * code and locate the settings shortcut.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace PrinterSetup
{
    // 교세라 MA3500cifx TWAIN 드라이버: 설치 여부, NAS 목록의 패키지, InstallShield 무인 설치, 설정 도구
    internal static class KyoceraTwain
    {
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        private static bool IsTwain(string text)
        {
            text = (text ?? "").ToUpperInvariant();
            return (text.Contains("KYOCERA") || text.Contains("교세라")) && text.Contains("TWAIN");
        }

        public static bool Installed()
        {
            // Both registry views are searched because a 32-bit installer registers under the
            // 32-bit view on 64-bit Windows; a view without the Uninstall key is skipped.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey root = hive.OpenSubKey(Uninstall))
                {
                    if (root == null) continue;
                    foreach (string name in root.GetSubKeyNames())
                        using (RegistryKey app = root.OpenSubKey(name))
                            if (app != null && IsTwain(app.GetValue("DisplayName") as string)) return true;
                }
            return false;
        }

        // MA3500을 적은 교세라 TWAIN 패키지를 먼저, 없으면 첫 교세라 TWAIN 패키지
        public static ScannerPackage Find(List<ScannerPackage> list)
        {
            ScannerPackage found = null;
            foreach (ScannerPackage p in list)
            {
                // The four fields are joined so the words may sit in any of them. A package naming
                // the preferred model returns at once; otherwise the first TWAIN package is
                // returned, or null if there is none.
                string text = p.Brand + " " + p.Title + " " + p.Models + " " + p.File;
                if (!IsTwain(text)) continue;
                if (text.IndexOf("MA3500", StringComparison.OrdinalIgnoreCase) >= 0) return p;
                if (found == null) found = p;
            }
            return found;
        }

        // InstallShield 설치 프로그램(EXE)인지: 파일 안의 "InstallShield" 표시(ASCII 또는 UTF-16)
        public static bool LooksInstallShield(string path)
        {
            // Requires an .exe name, an existing file and the two-byte executable header before
            // the scan for the marker text begins.
            if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return false;
            byte[][] marks = { Encoding.ASCII.GetBytes("InstallShield"), Encoding.Unicode.GetBytes("InstallShield") };
            byte[] buf = new byte[1 << 20];
            int keep = 0, n;
            using (FileStream fs = File.OpenRead(path))
            {
                if (fs.ReadByte() != 'M' || fs.ReadByte() != 'Z') return false;
                fs.Position = 0;
                while ((n = fs.Read(buf, keep, buf.Length - keep)) > 0)
                {
                    int len = keep + n;
                    foreach (byte[] mark in marks)
                        for (int i = 0; i + mark.Length <= len; i++)
                        {
                            int j = 0;
                            while (j < mark.Length && buf[i + j] == mark[j]) j++;
                            if (j == mark.Length) return true;
                        }
                    // Keeps the last 25 bytes (the UTF-16 marker length of 26, minus 1) at the
                    // buffer start, so a marker split across two reads is still found.
                    keep = Math.Min(marks[1].Length - 1, len);
                    Buffer.BlockCopy(buf, len - keep, buf, 0, keep);
                }
            }
            return false;
        }

        public static ProcessStartInfo SilentStartInfo(string path)
        {
            // /s runs the outer setup silently, and /v hands the quoted options to Windows
            // Installer: /qn shows no interface and REBOOT=ReallySuppress prevents an automatic
            // restart.
            return new ProcessStartInfo(path, "/s /v\"/qn REBOOT=ReallySuppress\"")
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(path)
            };
        }

        // 0 = 완료, 3010 = 재시작 필요, 1641 = 재시작 시작됨
        public static bool SilentOk(int code)
        {
            return code == 0 || code == 3010 || code == 1641;
        }

        // 시작 메뉴 > Kyocera > TWAIN Driver Setting 바로가기
        public static string FindSettingTool()
        {
            foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.Programs })
            {
                string dir = Environment.GetFolderPath(folder);
                if (dir.Length == 0 || !Directory.Exists(dir)) continue;
                // Searches the all-users Start Menu first, then the per-user one, through all
                // subfolders, and returns the first match. Only the path below the root is tested.
                foreach (string lnk in Directory.GetFiles(dir, "*.lnk", SearchOption.AllDirectories))
                {
                    string name = lnk.Substring(dir.Length).ToUpperInvariant();
                    if (name.Contains("KYOCERA") && name.Contains("TWAIN") && (name.Contains("SETTING") || name.Contains("설정"))) return lnk;
                }
            }
            return null;
        }
    }
}
