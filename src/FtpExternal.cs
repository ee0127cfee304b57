/*
 * Helps with an FTP server run by a separate program. It finds that program's settings executable
 * under the Program Files folders and opens it. It finds which process is listening on a TCP port
 * by parsing netstat output, and it validates an FTP root path entered by the user.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace PrinterSetup
{
    internal static class FtpExternal
    {
        public static string KyoceraSettings()
        {
            // The 32-bit Program Files folder is searched before the native one; the result is
            // null when neither folder contains the executable.
            foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) })
            {
                string path = Path.Combine(root, "Kyocera", "FileUtility", "NsCatConf.exe");
                if (File.Exists(path)) return path;
            }
            return null;
        }

        internal static int ListeningPid(string text, int port)
        {
            foreach (string line in text.Split('\n'))
            {
                string[] c = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (c.Length != 5 || c[0] != "TCP" || !c[3].Equals("LISTENING", StringComparison.OrdinalIgnoreCase)) continue;
                int colon = c[1].LastIndexOf(':');
                int foundPort, pid;
                if (colon >= 0 && int.TryParse(c[1].Substring(colon + 1), out foundPort) && foundPort == port && int.TryParse(c[4], out pid))
                    return pid;
            }
            return 0;
        }

        public static string PortOwner(int port)
        {
            string output;
            // A non-zero netstat exit code gives an empty owner, and the output is decoded with
            // the OEM code page.
            if (Printing.RunProcess(Printing.SysPath("netstat.exe"), "-ano -p tcp", Printing.OemEncoding(), out output) != 0) return "";
            int pid = ListeningPid(output, port);
            if (pid == 0) return "";
            try
            {
                // If the process has exited or cannot be opened, the bare PID is returned instead
                // of a name.
                using (Process process = Process.GetProcessById(pid)) return process.ProcessName;
            }
            catch { return "PID " + pid; }
        }

        public static void OpenKyocera()
        {
            string path = KyoceraSettings();
            if (path == null) throw new Exception("교세라 Scanner File Utility가 설치되어 있지 않아요. 기존 FTP 서버의 설정 화면에서 계정과 저장 폴더를 등록해 주세요.");
            // The working directory is set to the executable's own folder.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) });
        }

        public static string ValidateRoot(string input)
        {
            // Same checks and result shape as FtpExternalPath, but without percent-decoding first;
            // "1/" becomes "/1".
            string value = (input ?? "").Trim().Replace('\\', '/');
            if (value.IndexOfAny(new[] { '\r', '\n', '\0', '?', '#' }) >= 0)
                throw new Exception("FTP 경로를 확인해 주세요. 예: / 또는 /1");
            foreach (string part in value.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                if (part == ".." || part == ".") throw new Exception("FTP 경로에 상위 폴더 표시는 사용할 수 없어요.");
            return "/" + value.Trim('/');
        }
    }
}
