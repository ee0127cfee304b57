/*
 * Declares handle-based access to a printer's default print settings: Open and Close bracket a
 * handle, and the other members read, merge and save DEVMODE data through it.
 */
using System;

namespace PrinterSetup {
    /// <summary>프린터 기본 인쇄 설정(DEVMODE) 읽기·병합·저장 (Windows 스풀러: WindowsPrintDefaults).</summary>
    internal interface IPrintDefaults {
        IntPtr Open(string name);
        void Close(IntPtr handle);
        int Size(IntPtr handle, string name);
        int Load(IntPtr handle, string name, IntPtr output);
        int Merge(IntPtr handle, string name, IntPtr output, IntPtr input);
        void Save(IntPtr handle, uint level, IntPtr mode);
        byte[] Read(IntPtr handle, uint level);
    }
}
