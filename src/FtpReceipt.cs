/*
 * Parses an FTP server's W3C extended log into upload receipts, keeping only successful store and
 * append transfers that have a parseable UTC timestamp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace PrinterSetup {
    // A completed FTP upload, read back from the FTP server's W3C-format log.
    class FtpReceipt {
        public DateTime Utc;
        public string Client;     // c-ip
        public string File;       // cs-uri-stem, unescaped

        // Only STOR/APPE transfers that succeeded count; connection test uploads are skipped.
        public static List<FtpReceipt> Parse(TextReader reader) {
            var list = new List<FtpReceipt>();
            string[] fields = null;
            string line;
            while ((line = reader.ReadLine()) != null) {
                // Each #Fields directive replaces the column order used for the rows after it;
                // data rows before the first directive are skipped.
                if (line.StartsWith("#Fields:")) fields = line.Substring(8).Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                else if (line.StartsWith("#")) continue;
                else if (fields == null) continue;
                else {
                    string[] v = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Rows whose token count differs from the header are dropped, since their
                    // values can no longer be matched to columns.
                    if (v.Length != fields.Length) continue;
                    // Missing columns read as empty, so a log without sc-win32-status rejects
                    // every row at the check below.
                    Func<string, string> column = key => { int i = Array.IndexOf(fields, key); return i < 0 ? "" : v[i]; };
                    string method = column("cs-method"), status = column("sc-status"), stem = column("cs-uri-stem");
                    if ((method != "STOR" && method != "APPE") || (status != "226" && status != "250")
                        || column("sc-win32-status") != "0") continue;
                    try { stem = Uri.UnescapeDataString(stem); } catch { continue; }
                    if (stem.Length == 0 || stem == "-" || stem.IndexOf("_meltatra_ftp_test_", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    DateTime t;
                    // The date and time columns are joined and read as UTC; rows that don't match
                    // the 24-hour format are skipped.
                    if (!DateTime.TryParseExact(column("date") + " " + column("time"), "yyyy-MM-dd HH:mm:ss",
                            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t)) continue;
                    list.Add(new FtpReceipt { Utc = t, Client = column("c-ip"), File = stem });
                }
            }
            return list;
        }
    }
}
