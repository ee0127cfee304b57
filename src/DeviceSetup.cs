/*
 * Holds one discovered device's install choices and expands them into a PrinterJob. BuildJob takes
 * the cross product of the chosen color modes and sides, making one option per pair, so Mono,
 * ColorSel and Simplex together give two options. AutoName, Summary and PrinterNames all derive
 * from these flags, and Summary and PrinterNames rebuild the job on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace PrinterSetup {
    class DeviceSetup {
        public static readonly string[] Labels = { "흑백 단면", "흑백 양면", "컬러 단면", "컬러 양면" };

        public DeviceInfo Device;
        public string Name;
        public DriverEntry Driver;
        public bool DriverManual;
        public bool Mono, ColorSel;             // with both selected, two queues install: 흑백 + 컬러
        public bool Simplex;
        public bool Duplex, ShortEdge;          // Duplex true + ShortEdge false = 양면
        public bool NameEdited;
        public ListViewItem Item;

        string ChoiceLabel() {
            string co = Mono ? "흑백" : ColorSel ? "컬러" : "";
            string si = Simplex ? "단면" : Duplex ? ("양면" + (ShortEdge ? "(짧은쪽)" : "")) : "";
            return co + si;
        }
        // Name adopts the choice only in the single-choice case; when both are kept each queue
        // carries its own tag, so the base name stays clean and the names can't collide.
        public string AutoName() {
            string lab = (Mono && ColorSel || Simplex && Duplex) ? "" : ChoiceLabel();
            return Device.ModelText + (lab.Length > 0 ? " " + lab : "");
        }
        public string Summary() {
            if (!Mono && !ColorSel && !Simplex && !Duplex) return "설치될 프린터: 드라이버 기본 설정 그대로";
            string co = Mono && ColorSel ? "흑백 / 컬러" : Mono ? "흑백" : ColorSel ? "컬러" : "색상은 기본값";
            string si = Simplex && Duplex ? "단면 / 양면" : Simplex ? "단면" : Duplex ? "양면" : "인쇄면은 기본값";
            return "설치 " + BuildJob(null).Options.Count + "개: " + co + " · " + si;
        }
        /// <summary>
        /// Duplex codes are 1 for single-sided, 2 for double-sided and 3 for the short-edge
        /// variant, with 0 when no side is chosen; a null color leaves ColorSet false. For example,
        /// Mono with Duplex and ShortEdge gives one option with Color false and Duplex 3.
        /// </summary>
        public PrinterJob BuildJob(string defaultName) {
            var j = new PrinterJob { Ip = Device.Ip, BaseName = (Name ?? "").Trim(), Driver = Driver };
            var colors = new List<bool?>();
            if (Mono) colors.Add(false);
            if (ColorSel) colors.Add(true);
            // The null placeholder used when nothing is chosen keeps the nested loop producing
            // exactly one option.
            if (colors.Count == 0) colors.Add(null);
            var duplexes = new List<short>();
            if (Simplex) duplexes.Add(1);
            if (Duplex) duplexes.Add((short)(ShortEdge ? 3 : 2));
            if (duplexes.Count == 0) duplexes.Add(0);
            foreach (var c in colors) foreach (var d in duplexes)
                j.Options.Add(new PrintOption {
                    ColorSet = c.HasValue, Color = c == true, Duplex = d,
                    Label = (c.HasValue ? (c.Value ? "컬러" : "흑백") : "") +
                            (d == 1 ? "단면" : d > 1 ? ("양면" + (d == 3 ? "(짧은쪽)" : "")) : "")
                });
            // An option is the default only when its generated name equals defaultName; Summary
            // and PrinterNames pass null because they need only the count or the names.
            foreach (var o in j.Options) o.IsDefault = j.NameFor(o) == defaultName;
            return j;
        }
        public List<string> PrinterNames() {
            var j = BuildJob(null);
            return j.Options.Select(x => j.NameFor(x)).ToList();
        }
    }
}
