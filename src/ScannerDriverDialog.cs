/*
 * Provides a fixed-size dialog for installing scanner drivers on the PC and for showing the
 * scanners Windows WIA can see. A chosen local .exe/.msi can be run through ScannerInstaller, the
 * NAS window can be opened, or a dedicated Kyocera TWAIN flow can download a package, try a silent
 * install and fall back to the vendor's own screen. Install work runs on background threads inside
 * a SetupLease. Results return to the UI only through UpdateUi. SetBusy keeps the busy flag and
 * the button states together, and IsWorking blocks closing while either this dialog or its NAS
 * window is working.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PrinterSetup {
 sealed class ScannerDriverDialog:Form{
  readonly MainForm shell;readonly TextBox path;readonly Label status;readonly ListBox devices;readonly Button browse,install,refresh,windowsScan;
  Button nas,twain;
  bool busy;ScannerNasDialog nasWindow;
  /// <summary>
  /// A NAS window that has been disposed is ignored, so closing it no longer counts as work in
  /// progress.
  /// </summary>
  public bool IsWorking{get{return busy||(nasWindow!=null&&!nasWindow.IsDisposed&&nasWindow.IsWorking);}}
  public ScannerDriverDialog(MainForm owner){
   shell=owner;Text="PC 스캔 드라이버 설치";ClientSize=new System.Drawing.Size(640,578);Font=Theme.F(9.5f);BackColor=Theme.Card;
   StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;
   Controls.Add(Theme.MakeLabel("PC에서 스캔하는 드라이버 설치",24,20,Theme.F(14,System.Drawing.FontStyle.Bold),Theme.Text));
   var guide=Theme.MakeLabel("NAS나 PC에 보관한 제조사의 스캐너 전용 설치 파일을 선택하세요.\r\nScanGear · TWAIN · WIA · Epson Scan 2 등 해당 모델용 파일이 필요해요.",24,60,Theme.F(9.5f),Theme.Muted);
   guide.AutoSize=false;guide.Size=new System.Drawing.Size(590,50);Controls.Add(guide);
   path=new TextBox{ReadOnly=true,Location=new System.Drawing.Point(24,120),Width=470};Controls.Add(path);
   browse=Theme.Secondary("파일 선택",506,116,108,34);
   browse.Click+=delegate{
    using(var d=new OpenFileDialog{Title="제조사 스캐너 드라이버 선택 (NAS 또는 PC)",Filter="스캐너 설치 파일|*.exe;*.msi",CheckFileExists=true}){
     if(d.ShowDialog(this)==DialogResult.OK){
      // Building the start info first acts as a check on the file; if it throws, the path, status
      // and install button keep their old values.
      try{ScannerInstaller.StartInfo(d.FileName);path.Text=d.FileName;status.Text="선택한 파일을 확인하고 [설치 시작]을 누르세요.";install.Enabled=true;}
      catch(Exception ex){MessageBox.Show(this,ex.Message,"파일 확인");}
     }
    }
   };
   Controls.Add(browse);
   install=Theme.Primary("설치 시작",24,166,136,38);install.Enabled=false;install.Click+=delegate{StartInstaller();};Controls.Add(install);
   status=Theme.MakeLabel("아직 설치 파일을 선택하지 않았어요.",174,171,Theme.F(9.5f),Theme.Muted);status.AutoSize=false;status.Size=new System.Drawing.Size(440,52);Controls.Add(status);
   Controls.Add(Theme.MakeLabel("Windows에서 인식한 스캐너 (WIA)",24,232,Theme.F(11,System.Drawing.FontStyle.Bold),Theme.Text));
   devices=new ListBox{Location=new System.Drawing.Point(24,262),Size=new System.Drawing.Size(590,100)};Controls.Add(devices);
   var note=Theme.MakeLabel("TWAIN 전용·네트워크 스캐너는 목록에 없을 수 있어요. 제조사 앱에서 확인하세요.",24,369,Theme.F(9f),Theme.Muted);note.AutoSize=false;note.Size=new System.Drawing.Size(590,30);Controls.Add(note);
   refresh=Theme.Secondary("장치 새로고침",24,412,156,38);refresh.Click+=delegate{RefreshDevices();};Controls.Add(refresh);
   windowsScan=Theme.Secondary("Windows 스캔 장치 열기",190,412,204,38);
   // Opens the Control Panel's Scanners and Cameras page through control.exe in the system
   // directory.
   windowsScan.Click+=delegate{try{Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"control.exe"),"/name Microsoft.ScannersAndCameras"){UseShellExecute=true});}catch(Exception ex){MessageBox.Show(this,ex.Message);}};
   Controls.Add(windowsScan);
   var close=Theme.Secondary("닫기",514,412,100,38);
   close.Click+=delegate{Close();};Controls.Add(close);
   // Cancels every close attempt while IsWorking is true, including work still running in the NAS
   // window.
   FormClosing+=delegate(object s,FormClosingEventArgs e){if(IsWorking){e.Cancel=true;MessageBox.Show(this,"설치 프로그램이 종료된 뒤 닫아주세요.");}};
   // WIA enumeration starts only after the window is visible, so the form does not wait on COM
   // before it appears.
   Shown+=delegate{RefreshDevices();};
   // 기존 안내·파일 선택 줄(120+) 아래에 NAS 버튼을 둡니다.
   foreach(Control c in Controls){ if(c.Top>=116) c.Top+=60; }
   // Fills the 60-pixel gap just opened: for example, the path box moves from 120 to 180 while
   // this button sits at 112.
   nas=Theme.Primary("NAS에서 스캔 드라이버 선택 · 다운로드",24,112,590,38);
   nas.Click+=delegate{
    // Keeps a single modeless NAS window, owned by this dialog, creating a new one only when none
    // exists or the old one was disposed.
    if(nasWindow==null||nasWindow.IsDisposed){nasWindow=new ScannerNasDialog(shell);nasWindow.Show(this);}else{nasWindow.Show();nasWindow.Activate();}
   };
   Controls.Add(nas);
   // Opens a second gap for the TWAIN button at 158: the path box goes 120→180→228, and the close
   // button goes 412→472→520, so its 38-pixel height ends at 558, inside the 578 client height.
   foreach(Control c in Controls){ if(c.Top>=160) c.Top+=48; }
   twain=Theme.Secondary("교세라 MA3500cifx TWAIN 드라이버 설치 (WIA 유지)",24,158,590,38);
   twain.Click+=delegate{StartMa3500Twain();};
   Controls.Add(twain);
  }
  /// <summary>
  /// The install button comes back only when a path has been chosen, and the shell is told so it
  /// can track the work state too.
  /// </summary>
  void SetBusy(bool value){busy=value;if(shell!=null)shell.UpdateWorkState();if(nas!=null)nas.Enabled=!value;if(twain!=null)twain.Enabled=!value;browse.Enabled=refresh.Enabled=windowsScan.Enabled=!value;install.Enabled=!value&&path.Text.Length>0;}
  void UpdateUi(Action action) {
   // BeginInvoke queues the action on the UI thread without waiting. The action is dropped if the
   // form is disposing or if BeginInvoke throws InvalidOperationException.
   if(IsDisposed||Disposing) return;
   try{
    BeginInvoke(action);
   } catch(InvalidOperationException) {
   }
  }
  void StartInstaller(){
   // Start info is rebuilt from the current path; if that throws, a message is shown and nothing
   // is started.
   ProcessStartInfo info;try{info=ScannerInstaller.StartInfo(path.Text);}catch(Exception ex){MessageBox.Show(this,ex.Message);return;}
   if(MessageBox.Show(this,"해당 복합기 모델의 스캐너 설치 파일이 맞나요?\r\n\r\n"+Path.GetFileName(path.Text)+"\r\n\r\n제조사 설치 화면에서 진행합니다.","설치 파일 확인",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
   // The file name is captured on the UI thread so the worker can log it without touching
   // controls.
   SetBusy(true);status.Text="제조사 설치 화면에서 진행해 주세요.";var chosen=Path.GetFileName(path.Text);
   new Thread(delegate(){
    string result;
    try{
     // The lease is held across the wait for Windows Installer and the whole installer run, and
     // released only after the process exits.
     using(var lease=SetupLease.EnterScannerInstall()){
      ScannerInstaller.WaitForWindowsInstaller(delegate(string message){UpdateUi(delegate(){status.Text=message;});});
      using(var started=Process.Start(info)){
       if(started==null) throw new InvalidOperationException("설치 프로그램을 열지 못했어요.");
       // There is no timeout, so the dialog stays busy until the user finishes or closes the
       // vendor installer.
       started.WaitForExit();
       result=ScannerInstaller.ExitMessage(started.ExitCode);
      }
     }
    }catch(Exception ex){result="설치 시작/확인 실패: "+ex.Message;}
    // Logging happens on the worker thread; the busy reset and the final status are posted
    // together so the buttons and the message change at once.
    if(shell!=null)shell.Logger.Write("스캐너 설치: "+chosen+" / "+result);UpdateUi(delegate(){SetBusy(false);status.Text=result;});
   }){IsBackground=true}.Start();
  }
  void StartMa3500Twain(){
   if(MessageBox.Show(this,"교세라 ECOSYS MA3500cifx용 TWAIN 스캐너 드라이버를 설치합니다.\r\n\r\n· 이미 쓰고 있는 WIA 스캔(Windows 팩스 및 스캔)은 그대로 유지돼요.\r\n· NAS의 교세라 TWAIN 패키지를 내려받아 검증 후 가능한 경우 자동(무인) 설치해요.\r\n· 설치 후 TWAIN 설정 창에서 복합기 IP를 한 번 등록해야 해요.\r\n\r\n진행할까요?","MA3500 TWAIN 설치",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
   SetBusy(true);status.Text="교세라 TWAIN 드라이버 확인 중...";
   new Thread(delegate(){
    string result;bool ready=false;
    try{
     using(var lease=SetupLease.EnterScannerInstall()){
      // An existing installation skips the download entirely but still leads to the registration
      // guide.
      if(KyoceraTwain.Installed()){
       ready=true;
       result="교세라 TWAIN 드라이버가 이미 설치돼 있어요. 설정 창에서 MA3500 등록만 확인하세요.";
      }else{
       List<ScannerPackage> list=null;string source=null;
       // Tries each server in order; the first one that downloads and parses the catalog wins,
       // errors are swallowed, and its URL is kept so package files come from the same server.
       foreach(var url in Settings.ScannerServerUrls){
        try{
         list=ScannerPackages.Parse(Downloader.DownloadBytes(url,"scanner-catalog.json"));
         source=url;break;
        }catch{}
       }
       if(list==null)throw new InvalidOperationException("NAS 스캔 목록에 연결하지 못했어요. 네트워크와 NAS 상태를 확인하세요.");
       var package=KyoceraTwain.Find(list);
       if(package==null)throw new InvalidOperationException("NAS 스캔 목록에 교세라 TWAIN 드라이버가 없어요. 관리자 도구에서 목록에 추가하세요.");
       var cache=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MELTATRASetup","scanner-cache");
       // Prepare calls back once per file to download; progress is shown in MiB, e.g. done=5242880
       // gives "5.0 MB".
       string installerPath=ScannerPackages.Prepare(package,cache,Environment.Is64BitOperatingSystem,
        delegate(string file,string dest){
         Downloader.DownloadFile(source,file,dest,delegate(long done,long total){
          UpdateUi(delegate(){status.Text="TWAIN 드라이버 다운로드 중 · "+(done/1048576.0).ToString("0.0")+" MB"+(total>0?" / "+(total/1048576.0).ToString("0.0")+" MB":"");});
         });
         UpdateUi(delegate(){status.Text="파일 검증 · 압축 해제 중...";});
        });
       ScannerInstaller.WaitForWindowsInstaller(delegate(string message){UpdateUi(delegate(){status.Text=message;});});
       bool installed=false;
       // Only installers recognized as InstallShield are run silently; anything else leaves
       // installed false and falls through to the interactive screen.
       if(KyoceraTwain.LooksInstallShield(installerPath)){
        UpdateUi(delegate(){status.Text="TWAIN 드라이버 자동 설치 중... (몇 분 걸릴 수 있어요)";});
        using(var silent=Process.Start(KyoceraTwain.SilentStartInfo(installerPath))){
         if(silent==null)throw new InvalidOperationException("설치 프로그램을 열지 못했어요.");
         // 900000 ms is 15 minutes; on timeout the process is not killed, and the flow aborts
         // through the outer catch.
         if(!silent.WaitForExit(900000))throw new InvalidOperationException("자동 설치가 15분 넘게 끝나지 않았어요. 작업 관리자에서 설치 진행 여부를 확인하세요.");
         int code=silent.ExitCode;
         if(shell!=null)shell.Logger.Write("MA3500 TWAIN 자동 설치 종료 코드: "+code);
         if(KyoceraTwain.SilentOk(code)){
          // After an accepted exit code, waits up to 120000 ms (checking every 500 ms) for Windows
          // Installer to go idle and ignores a timeout. It then checks Installed up to 30 times, 2
          // s apart, for about a minute.
          try{ScannerInstaller.WaitForWindowsInstaller(delegate(string m){},null,120000,500);}catch(InvalidOperationException){}
          for(int i=0;i<30&&!installed;i++){
           installed=KyoceraTwain.Installed();
           if(!installed)Thread.Sleep(2000);
          }
         }
        }
       }
       // A silent run that failed, timed out on detection or was never tried all end here and open
       // the vendor's screen.
       if(installed){
        ready=true;
        result="교세라 TWAIN 드라이버 자동 설치 완료 · WIA 스캔은 그대로예요.";
       }else{
        UpdateUi(delegate(){status.Text="자동 설치가 안 되는 설치 파일이라 제조사 설치 화면을 열었어요. 화면에서 진행해 주세요.";});
        using(var started=Process.Start(ScannerInstaller.StartInfo(installerPath))){
         if(started==null)throw new InvalidOperationException("설치 화면을 열지 못했어요.");
         started.WaitForExit();
         result=ScannerInstaller.ExitMessage(started.ExitCode);
         // Success is decided by the installed check, not the exit code; a nonzero code with a
         // detected driver still reports completion.
         ready=KyoceraTwain.Installed();
         if(ready)result="교세라 TWAIN 드라이버 설치 완료 · WIA 스캔은 그대로예요.";
        }
       }
      }
     }
    }catch(Exception ex){result="TWAIN 설치 중단: "+ex.Message;}
    if(shell!=null)shell.Logger.Write("MA3500 TWAIN 설치: "+result);
    string tool=null;
    // The settings tool is looked up only after success; a lookup failure leaves tool null, which
    // adds the Start-menu hint to the guide.
    if(ready){ try{tool=KyoceraTwain.FindSettingTool();}catch{} }
    UpdateUi(delegate(){
     SetBusy(false);status.Text=result;
     RefreshDevices();
     // On failure only the status line shows the result; no guide or settings window opens.
     if(!ready)return;
     MessageBox.Show(this,result+"\r\n\r\nTWAIN 드라이버 설정 창에서 [추가]를 눌러 아래처럼 등록하세요.\r\n\r\n· 모델: ECOSYS MA3500cifx\r\n· 이름: 알아보기 쉬운 이름 (예: MA3500)\r\n· 스캐너 주소: 복합기 IP (예: 192.168.0.108)\r\n· 복합기에서 SSL/HTTPS만 허용하면 SSL 사용 체크\r\n\r\n등록 후 Kyocera Quick Scan · NAPS2 · 한글 등에서 TWAIN 장치로 선택하면 됩니다.\r\nWindows 팩스 및 스캔(WIA)은 그대로 사용할 수 있어요."+(tool==null?"\r\n\r\n시작 메뉴 > Kyocera > TWAIN Driver Setting(설정)을 열어 등록하세요.":""),"MA3500 TWAIN 등록 안내",MessageBoxButtons.OK,MessageBoxIcon.Information);
     if(tool!=null){
      try{ Process.Start(new ProcessStartInfo(tool){UseShellExecute=true}); }
      catch(Exception ex){ MessageBox.Show(this,"TWAIN 설정 창을 열지 못했어요: "+ex.Message); }
     }
    });
   }){IsBackground=true}.Start();
  }
  void RefreshDevices(){
   // The refresh button stays disabled during enumeration and is re-enabled afterwards only if no
   // install is running.
   refresh.Enabled=false;devices.Items.Clear();devices.Items.Add("스캐너 장치를 확인하는 중...");
   var thread=new Thread(delegate(){
    var names=new List<string>();string error=null;
    object manager=null,infos=null;
    try{
     // WIA is reached late-bound through its ProgID, so a missing component shows up as a null
     // type rather than a load failure.
     var type=Type.GetTypeFromProgID("WIA.DeviceManager");
     if(type==null) throw new InvalidOperationException("WIA 장치 서비스를 찾지 못했어요.");
     manager=Activator.CreateInstance(type);
     infos=((dynamic)manager).DeviceInfos;
     // WIA collections are 1-based; Count is read again on each pass through the dynamic call.
     for(int index=1;index<=((dynamic)infos).Count;index++){
      object info=null,properties=null;
      try{
       info=((dynamic)infos)[index];
       // Only entries whose Type equals 1 are listed; others are skipped by continue, and the
       // finally block still releases them.
       if((int)((dynamic)info).Type!=1)continue;
       properties=((dynamic)info).Properties;
       object property=null;
       try{
        property=((dynamic)properties)["Name"];
        names.Add(Convert.ToString(((dynamic)property).Value));
       }finally{if(property!=null&&System.Runtime.InteropServices.Marshal.IsComObject(property))System.Runtime.InteropServices.Marshal.ReleaseComObject(property);}
      }finally{
       // COM objects are released in the reverse order they were obtained, whether or not reading
       // the name succeeded.
       if(properties!=null&&System.Runtime.InteropServices.Marshal.IsComObject(properties))System.Runtime.InteropServices.Marshal.ReleaseComObject(properties);
       if(info!=null&&System.Runtime.InteropServices.Marshal.IsComObject(info))System.Runtime.InteropServices.Marshal.ReleaseComObject(info);
      }
     }
    }catch(Exception ex){error=ex.Message;}
    finally{
     if(infos!=null&&System.Runtime.InteropServices.Marshal.IsComObject(infos))System.Runtime.InteropServices.Marshal.ReleaseComObject(infos);
     if(manager!=null&&System.Runtime.InteropServices.Marshal.IsComObject(manager))System.Runtime.InteropServices.Marshal.ReleaseComObject(manager);
    }
    // Any exception, including a missing WIA service, is shown as a single failure line in the
    // list instead of a dialog.
    UpdateUi(delegate(){
     devices.Items.Clear();
     if(error!=null)devices.Items.Add("장치 확인 실패: "+error);
     else if(names.Count==0)devices.Items.Add("Windows WIA에서 인식한 스캐너가 없어요.");
     else devices.Items.AddRange(names.ToArray());
     refresh.Enabled=!busy;
    });
   });
   // WIA's COM objects are created on a dedicated STA thread, kept off the UI thread so
   // enumeration cannot freeze the form.
   thread.SetApartmentState(ApartmentState.STA);thread.IsBackground=true;thread.Start();
  }
 }
}
