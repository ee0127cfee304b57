/*
 * Reads a Windows driver INF file into the list of model names it installs and each model's
 * hardware IDs. Read first groups lines by section, then builds a string table from the localized
 * sections, reads the class from [Version], and follows each [Manufacturer] entry to the model
 * sections decorated for the target architecture. Tokens in percent signs are resolved against
 * that table throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PrinterSetup {
    class InfInfo {
        public bool IsPrinter;
        public string Path = "";
        public List<string> ModelNames = new List<string>();
        public Dictionary<string, List<string>> HardwareIds =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    }

    static class InfTools {
        public static InfInfo Read(string path) {
            // The architecture tag is lowercase because decorations are compared after
            // lowercasing.
            return Read(path, Environment.Is64BitOperatingSystem ? "ntamd64" : "ntx86");
        }

        public static InfInfo Read(string path, string arch) {
            var info = new InfInfo { Path = path };
            string text;
            // Byte-order-mark detection reads Unicode INFs correctly; files without a byte-order
            // mark are decoded with the system's default code page.
            using (var sr = new StreamReader(path, Encoding.Default, true)) text = sr.ReadToEnd();

            var sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            List<string> current = null;
            // Splitting on newlines leaves carriage returns, which Trim removes. Lines before the
            // first section header are dropped, and repeated section names append to one list.
            foreach (var raw in text.Split('\n')) {
                string line = StripComment(raw).Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("[") && line.IndexOf(']') > 0) {
                    string name = line.Substring(1, line.IndexOf(']') - 1).Trim();
                    if (!sections.TryGetValue(name, out current)) {
                        current = new List<string>();
                        sections[name] = current;
                    }
                } else if (current != null) {
                    current.Add(line);
                }
            }

            var strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            FillStrings(sections, "Strings", strings);
            FillStrings(sections, "Strings.0412", strings); // Korean overrides take precedence

            List<string> vers;
            if (sections.TryGetValue("Version", out vers))
                foreach (var l in vers) {
                    string k, v;
                    // If several Class lines exist, the last one decides.
                    if (SplitKv(l, out k, out v) && k.Equals("Class", StringComparison.OrdinalIgnoreCase))
                        info.IsPrinter = Resolve(v, strings).Equals("Printer", StringComparison.OrdinalIgnoreCase);
                }

            List<string> mfr;
            if (!sections.TryGetValue("Manufacturer", out mfr)) return info;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in mfr) {
                string label, models;
                if (!SplitKv(line, out label, out models)) continue;
                // The first field names the models section and the rest are decorations. With no
                // decorations the bare section is used; otherwise only decorations starting with
                // the arch tag are used. For example, "%Mfg%=Models,NTamd64,NTx86" on a 64-bit
                // system yields Models.NTamd64 only.
                var parts = models.Split(',');
                string[] trimmed = Array.ConvertAll(parts, p => p.Trim());
                string baseName = trimmed[0];
                var candidates = new List<string>();
                if (trimmed.Length == 1) candidates.Add(baseName);
                for (int i = 1; i < trimmed.Length; i++)
                    if (trimmed[i].ToLowerInvariant().StartsWith(arch)) candidates.Add(baseName + "." + trimmed[i]);

                foreach (var sect in candidates) {
                    List<string> body;
                    if (!sections.TryGetValue(sect, out body)) continue;
                    foreach (var l in body) {
                        string name, ids;
                        if (!SplitKv(l, out name, out ids)) continue;
                        string model = Resolve(name, strings);
                        if (model.Length == 0) continue;
                        // A model listed in several sections keeps its first position and gathers
                        // IDs from all of them.
                        if (seen.Add(model)) {
                            info.ModelNames.Add(model);
                            info.HardwareIds[model] = new List<string>();
                        }
                        var hw = ids.Split(',');
                        // Index 0 after the equals sign is the install section, so it is skipped;
                        // the remaining fields are resolved and each is added once.
                        for (int i = 1; i < hw.Length; i++) {
                            string h = Resolve(hw[i].Trim(), strings);
                            if (h.Length > 0 && !info.HardwareIds[model].Contains(h)) info.HardwareIds[model].Add(h);
                        }
                    }
                }
            }
            return info;
        }

        static void FillStrings(Dictionary<string, List<string>> sections, string name, Dictionary<string, string> strings) {
            List<string> body;
            if (!sections.TryGetValue(name, out body)) return;
            foreach (var l in body) {
                string k, v;
                if (SplitKv(l, out k, out v)) strings[k] = Unquote(v);
            }
        }

        /// <summary>
        /// Splits at the first equals sign outside double quotes; a line without one, or with an
        /// empty key, returns false.
        /// </summary>
        static bool SplitKv(string line, out string key, out string value) {
            key = null; value = null;
            bool q = false;
            for (int i = 0; i < line.Length; i++) {
                if (line[i] == '"') q = !q;
                else if (line[i] == '=' && !q) {
                    key = line.Substring(0, i).Trim();
                    value = line.Substring(i + 1).Trim();
                    return key.Length > 0;
                }
            }
            return false;
        }

        /// <summary>
        /// Semicolons inside quotes are kept, so quoted strings that contain them survive.
        /// </summary>
        static string StripComment(string line) {
            bool q = false;
            for (int i = 0; i < line.Length; i++) {
                if (line[i] == '"') q = !q;
                else if (line[i] == ';' && !q) return line.Substring(0, i);
            }
            return line;
        }

        static string Unquote(string s) {
            s = s.Trim();
            // One surrounding pair of quotes is removed, then doubled quotes become single: "a""b"
            // yields a"b.
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2);
            return s.Replace("\"\"", "\"");
        }

        static string Resolve(string s, Dictionary<string, string> strings) {
            // Unknown tokens are left as written, percent signs included, and the result is then
            // unquoted.
            string r = Regex.Replace(s, "%([^%]+)%", m => {
                string v;
                return strings.TryGetValue(m.Groups[1].Value, out v) ? v : m.Value;
            });
            return Unquote(r);
        }
    }
}
