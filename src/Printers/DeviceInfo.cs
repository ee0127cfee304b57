/*
 * Holds one device's SNMP description strings and derives display text from them, preferring
 * HrDescr, then SysDescr, then a fixed label.
 */
namespace PrinterSetup {
    /// <summary>SNMP로 받은 장치 정보(sysDescr, hrDeviceDescr).</summary>
    internal class DeviceInfo {
        public string Ip;
        public string SysDescr;
        public string HrDescr;

        public string Combined { get { return ((SysDescr ?? "") + " " + (HrDescr ?? "")).Trim(); } }

        // hrDeviceDescr가 보통 모델명이고, sysDescr는 펌웨어 문구가 붙는 경우가 많다.
        public string ModelText {
            get {
                if (!string.IsNullOrWhiteSpace(HrDescr)) return HrDescr.Trim();
                if (!string.IsNullOrWhiteSpace(SysDescr)) return SysDescr.Trim();
                return "알 수 없는 장치";
            }
        }

        public string Display {
            get {
                string sys = (SysDescr ?? "").Trim();
                // Example: HrDescr "X100" with SysDescr "X100 v2" shows "X100 (X100 v2)"; when sys
                // equals ModelText, it is shown only once.
                return sys.Length > 0 && sys != ModelText ? ModelText + " (" + sys + ")" : ModelText;
            }
        }
    }
}
