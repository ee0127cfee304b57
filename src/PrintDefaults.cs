/*
 * Sets a printer's default color and duplex choices through its driver, then checks what was kept.
 * Apply loads the driver's settings block, sets the requested values and flag bits, and has the
 * driver merge them into a second buffer that Check inspects. The merged block is saved at levels
 * 8 and 9 and read back through a fresh handle. Problems are joined into one message, and null
 * means everything stuck.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
namespace PrinterSetup {
internal static class PrintDefaults {
    /// <summary>
    /// A block must be at least 96 bytes, and the 16-bit value at 68 must be at least 96. That
    /// value plus the 16-bit value at 70 must fit in the array, so reads at 72 to 95 stay in range.
    /// </summary>
    internal static bool Valid(byte[] mode) {
        if (mode == null || mode.Length < 96) return false;
        int offset = BitConverter.ToUInt16(mode, 68), override_ = BitConverter.ToUInt16(mode, 70);
        return offset >= 96 && offset + override_ <= mode.Length;
    }
    // This pointer is read only from an HGLOBAL allocated as new byte[Size].
    private static bool Valid(IntPtr mode, int length) {
        if (length < 96) return false;
        int offset = (ushort)Marshal.ReadInt16(mode, 68), override_ = (ushort)Marshal.ReadInt16(mode, 70);
        return offset >= 96 && offset + override_ <= length;
    }
    // Reports what didn't stick, as text for the UI
    internal static string Check(byte[] mode, bool setColor, bool color, short duplex) {
        if (!Valid(mode)) return "저장된 인쇄 설정을 읽지 못했어요";
        int flags = BitConverter.ToInt32(mode, 72);
        List<string> miss = new List<string>();
        if (setColor) {
            if ((flags & 0x0800) == 0 || BitConverter.ToInt16(mode, 92) != (color ? 2 : 1)) miss.Add(color ? "컬러 적용 안 됨" : "흑백 적용 안 됨");
        }
        if (duplex > 0) {
            if ((flags & 0x1000) == 0 || BitConverter.ToInt16(mode, 94) != duplex) miss.Add(duplex == 3 ? "양면(짧은 쪽) 적용 안 됨" : duplex == 1 ? "단면 적용 안 됨" : "양면(긴 쪽) 적용 안 됨");
        }
        return miss.Count > 0 ? String.Join(", ", miss.ToArray()) : null;
    }
    internal static string Apply(IPrintDefaults api, string name, bool setColor, bool color, short duplex) {
        if (!setColor && duplex == 0) return null;
        IntPtr handle = IntPtr.Zero, first = IntPtr.Zero, second = IntPtr.Zero;
        try {
            handle = api.Open(name);
            int size = api.Size(handle, name);
            // The driver-reported size is bounded to between 96 bytes and 1 MiB before two buffers
            // are allocated.
            if (size < 96 || size > 1048576) throw new InvalidOperationException("드라이버 인쇄 설정 크기가 올바르지 않아요");
            first = Marshal.AllocHGlobal(size); second = Marshal.AllocHGlobal(size);
            // Both buffers are zeroed because AllocHGlobal leaves their contents undefined.
            Marshal.Copy(new byte[size], 0, first, size); Marshal.Copy(new byte[size], 0, second, size);
            if (api.Load(handle, name, first) != 1 || !Valid(first, size)) throw new InvalidOperationException("드라이버 인쇄 설정을 읽지 못했어요");
            int flags = Marshal.ReadInt32(first, 72);
            if (setColor) { flags |= 0x0800; Marshal.WriteInt16(first, 92, (short)(color ? 2 : 1)); }
            if (duplex > 0) { flags |= 0x1000; Marshal.WriteInt16(first, 94, duplex); }
            Marshal.WriteInt32(first, 72, flags);
            // The driver writes its merged result into second with first as input, and only second
            // is checked and saved.
            if (api.Merge(handle, name, second, first) != 1 || !Valid(second, size)) throw new InvalidOperationException("드라이버가 인쇄 설정을 받아들이지 않았어요");
            byte[] mode = new byte[size]; Marshal.Copy(second, mode, 0, size);
            string miss = Check(mode, setColor, color, duplex);
            if (miss != null) return "드라이버 설정 병합: " + miss + ". 드라이버의 장치 설정·관리자 잠금 설정을 확인해 주세요.";
            List<string> notes = new List<string>();
            // Each level is saved on its own, so a failure at one is noted and the other is still
            // tried.
            foreach (uint level in new uint[] { 8, 9 }) try { api.Save(handle, level, second); } catch (Exception error) { notes.Add((level == 8 ? "전체 기본값" : "사용자 인쇄 기본설정") + " 저장 실패: " + error.Message); }
            // The handle is zeroed after closing, so if the reopen throws, the finally block
            // doesn't close it twice.
            api.Close(handle); handle = IntPtr.Zero;
            handle = api.Open(name);
            foreach (uint level in new uint[] { 8, 9 }) try { string miss2 = Check(api.Read(handle, level), setColor, color, duplex); if (miss2 != null) notes.Add((level == 8 ? "전체 기본값" : "사용자 인쇄 기본설정") + ": " + miss2); } catch (Exception error) { notes.Add((level == 8 ? "전체 기본값" : "사용자 인쇄 기본설정") + " 확인 실패: " + error.Message); }
            return notes.Count > 0 ? String.Join("; ", notes.ToArray()) : null;
        } finally { if (second != IntPtr.Zero) Marshal.FreeHGlobal(second); if (first != IntPtr.Zero) Marshal.FreeHGlobal(first); if (handle != IntPtr.Zero) api.Close(handle); }
    }
}
internal class WindowsPrintDefaults : IPrintDefaults {
    public IntPtr Open(string name) { return Native.OpenAdmin(name); }
    public void Close(IntPtr handle) { Native.ClosePrinter(handle); }
    public int Size(IntPtr h, string n) { return Native.DocumentProperties(IntPtr.Zero, h, n, IntPtr.Zero, IntPtr.Zero, 0); }
    public int Load(IntPtr h, string n, IntPtr o) { return Native.DocumentProperties(IntPtr.Zero, h, n, o, IntPtr.Zero, Native.DM_OUT_BUFFER); }
    public int Merge(IntPtr h, string n, IntPtr o, IntPtr i) { return Native.DocumentProperties(IntPtr.Zero, h, n, o, i, Native.DM_IN_BUFFER | Native.DM_OUT_BUFFER); }
    public void Save(IntPtr handle, uint level, IntPtr mode) {
        // The level 8 and 9 structures hold one field, the settings pointer, so a pointer-sized
        // buffer suffices.
        IntPtr info = Marshal.AllocHGlobal(IntPtr.Size);
        try { Marshal.WriteIntPtr(info, mode); if (!Native.SetPrinter(handle, level, info, 0)) throw Native.Win32Error("Windows 설정 저장 오류"); }
        finally { Marshal.FreeHGlobal(info); }
    }
    public byte[] Read(IntPtr handle, uint level) {
        // This first call passes no buffer and only reports the size needed; its return value is
        // ignored.
        uint needed; Native.GetPrinter(handle, level, IntPtr.Zero, 0, out needed);
        if (needed < IntPtr.Size || needed > 1048576) throw new InvalidOperationException("인쇄 설정 응답이 없거나 크기가 올바르지 않아요");
        uint allocated = needed; IntPtr destination = Marshal.AllocHGlobal((int)allocated);
        try { if (!Native.GetPrinter(handle, level, destination, allocated, out needed)) throw Native.Win32Error("저장된 인쇄 설정 읽기 오류");
            // The returned block holds a pointer to the settings. The offset check requires that
            // pointer to fall inside the allocation with at least 96 bytes left before any read.
            IntPtr mode = Marshal.ReadIntPtr(destination); long offset = mode.ToInt64() - destination.ToInt64();
            if (mode == IntPtr.Zero || offset < 0 || offset > allocated - 96) throw new InvalidOperationException("인쇄 설정이 비어 있어요");
            // The copy length is the sum of the two header sizes and must fit between the pointer
            // and the end of the buffer.
            int count = (ushort)Marshal.ReadInt16(mode, 68) + (ushort)Marshal.ReadInt16(mode, 70); if (count < 96 || count > allocated - offset) throw new InvalidOperationException("인쇄 설정 크기가 올바르지 않아요");
            byte[] result = new byte[count]; Marshal.Copy(mode, result, 0, count); return result; }
        finally { Marshal.FreeHGlobal(destination); }
    }
}
}
