/*
 * Unpacks an embedded printer-management installer into a fixed folder under local app data and
 * launches it. Extract writes each embedded file only when its SHA-256 differs from the copy
 * already on disk, then returns the setup path that Open starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Security.Cryptography;
namespace PrinterSetup {
internal static class PrinterManagementInstaller {
    internal static readonly string[] Files={"setup.exe","PCount.PrinterInfo.Setup.msi"};
    internal static string Extract(string directory){Directory.CreateDirectory(directory);foreach(string item in Files)
    { string destination=Path.Combine(directory,item); using(Stream source=Assembly.GetExecutingAssembly().GetManifestResourceStream(item)) { if(source==null) throw new FileNotFoundException("프린터 관리 설치 파일을 찾지 못했어요.",item); bool same=false; if(File.Exists(destination)) using(SHA256 hash=SHA256.Create()) using(FileStream existing=File.OpenRead(destination)) same=Convert.ToBase64String(hash.ComputeHash(existing))==Convert.ToBase64String(hash.ComputeHash(source)); if(!same) { source.Position=0; string partial=destination+".tmp"; try{using(FileStream output=File.Create(partial))source.CopyTo(output);if(File.Exists(destination))File.Delete(destination);File.Move(partial,destination);}finally{if(File.Exists(partial))File.Delete(partial);} } } }
        return Path.Combine(directory,"setup.exe"); }
    /// <summary>
    /// Error code 1223 from the launch is ignored without a message; any other failure is shown as
    /// a warning.
    /// </summary>
    public static void Open(IWin32Window owner){ try{var directory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MELTATRASetup","printer-management","v6.2.28.15");var path=Extract(directory);Process.Start(new ProcessStartInfo(path){UseShellExecute=true,WorkingDirectory=directory});}catch(System.ComponentModel.Win32Exception windowsError){ if(windowsError.NativeErrorCode!=1223)MessageBox.Show(owner,"설치 프로그램을 열지 못했어요.\r\n"+windowsError.Message,"프린터 관리 서버설치",MessageBoxButtons.OK,MessageBoxIcon.Warning);}catch(Exception error){MessageBox.Show(owner,"설치 프로그램을 열지 못했어요.\r\n"+error.Message,"프린터 관리 서버설치",MessageBoxButtons.OK,MessageBoxIcon.Warning);} }
}
}
