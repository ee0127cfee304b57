/*
 * Appends timestamped lines to one log file per day under the shared application data folder, or
 * under the temp folder when that folder can't be created. A lock serializes the writes, and a
 * failed write is dropped silently, so logging never throws to callers.
 */
using System;
using System.IO;
using System.Text;

namespace PrinterSetup
{
    class Logger
    {
        readonly string _path;
        readonly object _lock = new object();

        public Logger()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PNRSetup\\logs");
            // The file name carries only the date, so every Logger created on the same day appends
            // to the same file.
            string file = "install_" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            try
            {
                Directory.CreateDirectory(dir);
                _path = Path.Combine(dir, file);
            }
            catch
            {
                _path = Path.Combine(Path.GetTempPath(), "PNRSetup_" + file);
            }
        }

        public string FilePath { get { return _path; } }

        public void Write(string line)
        {
            lock (_lock)
            {
                try
                {
                    File.AppendAllText(_path, DateTime.Now.ToString("HH:mm:ss") + "  " + line + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
            }
        }
    }
}
