/*
 * Declares P/Invoke signatures and structures for the print spooler, the driver store and network
 * shares, and wraps the calls that need buffer handling. Failures become Win32Exception carrying
 * the Windows error, so each wrapper reads the last error right after the failing call.
 * Enumerations and the default-printer query use the two-call pattern: ask for the needed size,
 * allocate, then call again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace PrinterSetup {
    /// <summary>Windows 인쇄 스풀러(winspool.drv), 드라이버 저장소(setupapi.dll), 공유(netapi32.dll) 호출.</summary>
    internal static class Native {
        /// <summary>
        /// These are DocumentProperties mode flags: OUT_BUFFER writes the resulting DEVMODE to the
        /// output pointer, and IN_BUFFER merges the input DEVMODE into it.
        /// </summary>
        public const int DM_OUT_BUFFER = 2;
        public const int DM_IN_BUFFER = 8;
        const uint PRINTER_ALL_ACCESS = 0x000F000C;
        const int ERROR_INSUFFICIENT_BUFFER = 122;
        const int ERROR_FILE_NOT_FOUND = 2;
        const int NERR_NetNameNotFound = 2310;

        /// <summary>
        /// Field order and types must match the native level-2 structure exactly, since it is
        /// marshalled field by field to AddPrinter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PRINTER_INFO_2 {
            public string pServerName;
            public string pPrinterName;
            public string pShareName;
            public string pPortName;
            public string pDriverName;
            public string pComment;
            public string pLocation;
            public IntPtr pDevMode;
            public string pSepFile;
            public string pPrintProcessor;
            public string pDatatype;
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }

        /// <summary>
        /// Passed to OpenPrinter to request access rights; the zero datatype and DEVMODE pointers
        /// leave those at the printer's defaults.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct PRINTER_DEFAULTS {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public uint DesiredAccess;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SHARE_INFO_2 {
            public string shi2_netname;
            public uint shi2_type;
            public string shi2_remark;
            public uint shi2_permissions;
            public uint shi2_max_uses;
            public uint shi2_current_uses;
            public string shi2_path;
            public string shi2_passwd;
        }

        /// <summary>
        /// This overload passes a null PRINTER_DEFAULTS for ordinary access, while the ref overload
        /// below requests specific rights.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "AddPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr AddPrinter(string pName, uint Level, [In] ref PRINTER_INFO_2 pPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool DeletePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "DocumentPropertiesW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int DocumentProperties(IntPtr hWnd, IntPtr hPrinter, string pDeviceName,
                                                    IntPtr pDevModeOutput, IntPtr pDevModeInput, int fMode);

        [DllImport("winspool.drv", EntryPoint = "GetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetPrinter(IntPtr hPrinter, uint Level, IntPtr pPrinter, uint cbBuf, out uint pcbNeeded);

        [DllImport("winspool.drv", EntryPoint = "SetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetPrinter(IntPtr hPrinter, uint Level, IntPtr pPrinter, uint Command);

        [DllImport("winspool.drv", EntryPoint = "GetDefaultPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetDefaultPrinter(StringBuilder pszBuffer, ref uint pcchBuffer);

        [DllImport("winspool.drv", EntryPoint = "SetDefaultPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetDefaultPrinter(string pszPrinter);

        [DllImport("winspool.drv", EntryPoint = "EnumPrinterDriversW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool EnumPrinterDrivers(string pName, string pEnvironment, uint Level, IntPtr pDriverInfo,
                                              uint cbBuf, out uint pcbNeeded, out uint pcReturned);

        [DllImport("winspool.drv", EntryPoint = "EnumPortsW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool EnumPorts(string pName, uint Level, IntPtr pPorts, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

        /// <summary>
        /// Returns an HRESULT rather than a BOOL, so no SetLastError is declared and callers check
        /// the returned value.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "InstallPrinterDriverFromPackageW", CharSet = CharSet.Unicode)]
        public static extern int InstallPrinterDriverFromPackage(string pszServer, string pszInfPath, string pszDriverName,
                                                                 string pszEnvironment, uint dwFlags);

        [DllImport("setupapi.dll", EntryPoint = "SetupCopyOEMInfW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetupCopyOEMInf(string SourceInfFileName, string OEMSourceMediaLocation, uint OEMSourceMediaType,
                                                  uint CopyStyle, StringBuilder DestinationInfFileName, uint DestinationInfFileNameSize,
                                                  out uint RequiredSize, IntPtr DestinationInfFileNameComponent);

        [DllImport("setupapi.dll", EntryPoint = "SetupGetInfDriverStoreLocationW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetupGetInfDriverStoreLocation(string FileName, IntPtr AlternatePlatformInfo, string LocaleName,
                                                                 StringBuilder ReturnBuffer, uint ReturnBufferSize, out uint RequiredSize);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        static extern int NetShareGetInfo(string servername, string netname, int level, out IntPtr bufptr);

        [DllImport("netapi32.dll")]
        static extern int NetApiBufferFree(IntPtr Buffer);

        /// <summary>마지막 Windows 오류를 덧붙인 예외.</summary>
        public static Exception Win32Error(string message) {
            int code = Marshal.GetLastWin32Error();
            return new Win32Exception(code, message + ": " + new Win32Exception(code).Message + " (코드 " + code + ")");
        }

        public static string GetDefault() {
            uint size = 0;
            // The first call, made with no buffer, only reports the needed size in characters
            // including the terminator. ERROR_FILE_NOT_FOUND here means no default printer is set,
            // and that is returned as an empty string.
            GetDefaultPrinter(null, ref size);
            int err = Marshal.GetLastWin32Error();
            if (err == ERROR_FILE_NOT_FOUND) return "";
            if (err != ERROR_INSUFFICIENT_BUFFER) throw Win32Error("기본 프린터를 읽지 못했어요");
            var sb = new StringBuilder((int)size);
            if (!GetDefaultPrinter(sb, ref size)) throw Win32Error("기본 프린터를 읽지 못했어요");
            return sb.ToString();
        }

        public static bool PrinterExists(string name) {
            IntPtr h;
            // Any open failure counts as the printer not existing, whatever the error; the handle
            // serves only as a test and is closed at once.
            try { if (!OpenPrinter(name, out h, IntPtr.Zero)) return false; }
            catch (DllNotFoundException) { return false; }      // 인쇄 스풀러가 없는 시스템에는 그 프린터도 없다
            ClosePrinter(h);
            return true;
        }

        /// <summary>관리 권한으로 연 프린터 핸들(ClosePrinter로 닫을 것).</summary>
        public static IntPtr OpenAdmin(string name) {
            // PRINTER_ALL_ACCESS requests administer rights; if they are not granted, OpenPrinter
            // fails and the error is thrown.
            var defaults = new PRINTER_DEFAULTS { DesiredAccess = PRINTER_ALL_ACCESS };
            IntPtr h;
            if (!OpenPrinter(name, out h, ref defaults)) throw Win32Error("'" + name + "' 프린터를 관리자 권한으로 열지 못했어요");
            return h;
        }

        /// <summary>
        /// Lets EnumNames drive either enumeration API through the same size-query and fill
        /// sequence.
        /// </summary>
        delegate bool EnumCall(IntPtr buffer, uint size, out uint needed, out uint returned);

        // DRIVER_INFO_1, PORT_INFO_1 은 이름 포인터 하나짜리 구조체 배열
        static List<string> EnumNames(EnumCall call, string error) {
            uint needed, returned;
            // The sizing call is expected to fail with ERROR_INSUFFICIENT_BUFFER, and any other
            // failure is thrown; a needed size of 0 means there is nothing to list.
            if (!call(IntPtr.Zero, 0, out needed, out returned) && Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
                throw Win32Error(error);
            var names = new List<string>();
            if (needed == 0) return names;
            IntPtr buf = Marshal.AllocHGlobal((int)needed);
            try {
                if (!call(buf, needed, out needed, out returned)) throw Win32Error(error);
                // Each level-1 entry is a single string pointer, so entry i's pointer sits at i *
                // IntPtr.Size. The strings point into the same buffer and are copied out before it
                // is freed.
                for (int i = 0; i < returned; i++)
                    names.Add(Marshal.PtrToStringUni(Marshal.ReadIntPtr(buf, i * IntPtr.Size)));
            } finally { Marshal.FreeHGlobal(buf); }
            return names;
        }

        public static List<string> InstalledDrivers() {
            // Null server and environment select the local machine and its current environment.
            return EnumNames(delegate(IntPtr b, uint s, out uint n, out uint r) { return EnumPrinterDrivers(null, null, 1, b, s, out n, out r); },
                             "설치된 프린터 드라이버 목록을 읽지 못했어요");
        }

        public static List<string> Ports() {
            return EnumNames(delegate(IntPtr b, uint s, out uint n, out uint r) { return EnumPorts(null, 1, b, s, out n, out r); },
                             "프린터 포트 목록을 읽지 못했어요");
        }

        /// <summary>이 PC 공유 폴더의 로컬 경로. 그런 공유가 없으면 null.</summary>
        public static string SharePath(string share) {
            IntPtr buf;
            // The net API returns its status directly instead of setting the last error, so rc
            // itself is checked and wrapped. NERR_NetNameNotFound yields null.
            int rc = NetShareGetInfo(null, share, 2, out buf);
            if (rc == NERR_NetNameNotFound) return null;
            if (rc != 0) throw new Win32Exception(rc, "'" + share + "' 공유 정보를 읽지 못했어요: " + new Win32Exception(rc).Message + " (코드 " + rc + ")");
            // The buffer is allocated by the net API and is released with NetApiBufferFree after
            // the path string has been marshalled out.
            try { return ((SHARE_INFO_2)Marshal.PtrToStructure(buf, typeof(SHARE_INFO_2))).shi2_path; }
            finally { NetApiBufferFree(buf); }
        }
    }
}
