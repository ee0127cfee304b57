/*
 * Shows the driver catalog either as a picker, which sets SelectedDriver and returns
 * DialogResult.OK, or as a download window. Fill rebuilds the list from the search tokens and the
 * brand filter whenever either changes. Download asks for a folder and then, on a background
 * thread, fetches the package, checks it against the catalog metadata and extracts it. Progress
 * and the final result reach the controls through UI.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
namespace PrinterSetup
{
    class DriverListForm : Form
    {
        Catalog _catalog;
        TextBox txtSearch;
        ComboBox cboBrand;
        ListView lv;
        Label lblCount;
        Button btnOk, btnDownload;
        Label lblDown;
        /// <summary>
        /// Set only by Accept; it stays null when the dialog is cancelled.
        /// </summary>
        public DriverEntry SelectedDriver;
        public DriverListForm(Catalog catalog,bool pickMode,string initialSearch)
        {
            _catalog=catalog;
            Text=pickMode?"드라이버 선택":"드라이버 목록 · 다운로드";
            Font=new Font("맑은 고딕",9.5f); ClientSize=new Size(760,560);
            StartPosition=FormStartPosition.CenterParent; MinimizeBox=false; BackColor=Color.White;
            var l=new Label(); l.Text="검색"; l.AutoSize=true; l.Location=new Point(14,18); Controls.Add(l);
            txtSearch=new TextBox(); txtSearch.Location=new Point(60,14); txtSearch.Width=380; txtSearch.Text=initialSearch??"";
            // Every keystroke re-filters the entire catalog.
            txtSearch.TextChanged+=delegate{Fill();}; Controls.Add(txtSearch);
            cboBrand=new ComboBox(); cboBrand.DropDownStyle=ComboBoxStyle.DropDownList; cboBrand.Location=new Point(452,14); cboBrand.Width=150;
            // Index 0 is the "all brands" entry, and Fill treats SelectedIndex 0 as no brand
            // filter.
            cboBrand.Items.Add("전체 브랜드");
            // Blank brands are left out of the combo, but drivers with a blank brand still appear
            // under the all-brands entry.
            foreach(string b in catalog.Drivers.Select(x=>x.Brand).Where(x=>x.Length>0).Distinct().OrderBy(x=>x))
                cboBrand.Items.Add(b);
            cboBrand.SelectedIndex=0; cboBrand.SelectedIndexChanged+=delegate{Fill();}; Controls.Add(cboBrand);
            lblCount=new Label(); lblCount.AutoSize=true; lblCount.ForeColor=Color.Gray; lblCount.Location=new Point(614,18); Controls.Add(lblCount);
            lv=new ListView(); lv.View=View.Details; lv.FullRowSelect=true; lv.HideSelection=false; lv.MultiSelect=false;
            lv.Location=new Point(14,48); lv.Size=new Size(732,452); lv.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
            lv.Columns.Add("브랜드",100); lv.Columns.Add("드라이버 이름",400); lv.Columns.Add("패키지",210);
            // btnDownload exists only outside pick mode, so it is read only in that branch; while
            // a download is running it is disabled, and a double-click then does nothing.
            lv.DoubleClick+=delegate{ if(pickMode)Accept(); else if(btnDownload.Enabled)Download(); }; Controls.Add(lv);
            btnOk=new Button(); btnOk.Text=pickMode?"이 드라이버 사용":"닫기"; btnOk.Size=new Size(160,36);
            btnOk.Location=new Point(586,512); btnOk.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;
            btnOk.Click+=delegate{ if(pickMode)Accept(); else Close(); }; Controls.Add(btnOk);
            if(!pickMode)
            {
                btnDownload=Theme.Primary("선택한 드라이버 다운로드",386,512,192,36);
                btnDownload.Font=Theme.F(9.5f,FontStyle.Bold);
                btnDownload.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;
                btnDownload.Click+=delegate{Download();}; Controls.Add(btnDownload);
                lblDown=new Label(); lblDown.AutoSize=false; lblDown.AutoEllipsis=true;
                lblDown.ForeColor=Color.Gray;
                lblDown.Text="드라이버를 고르고 [다운로드]를 누르면 PC에 저장하고 압축까지 풀어 드려요.";
                lblDown.Location=new Point(14,521); lblDown.Size=new Size(366,20);
                lblDown.Anchor=AnchorStyles.Bottom|AnchorStyles.Left; Controls.Add(lblDown);
            }
            if(pickMode)
            {
                var cancel=new Button(); cancel.Text="취소"; cancel.Size=new Size(100,36);
                cancel.Location=new Point(478,512); cancel.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;
                cancel.Click+=delegate{DialogResult=DialogResult.Cancel;Close();}; Controls.Add(cancel);
            }
            Fill();
        }
        void Fill()
        {
            // The whole text, once normalised, only decides whether any tokens exist; each
            // space-separated token is normalised separately, and a driver must contain all of
            // them, e.g. "hp 402" needs both the normalised "hp" and "402".
            string q=Catalog.Norm(txtSearch.Text);
            string[] toks=q.Length==0?new string[0]:
                txtSearch.Text.Split(new char[]{' '},StringSplitOptions.RemoveEmptyEntries).Select(t=>Catalog.Norm(t)).Where(t=>t.Length>0).ToArray();
            string brand=cboBrand.SelectedIndex>0?(string)cboBrand.SelectedItem:null;
            lv.BeginUpdate(); lv.Items.Clear(); int shown=0;
            foreach(DriverEntry d in _catalog.Drivers)
            {
                if(brand!=null && d.Brand!=brand)continue;
                // Brand and name are joined without a separator, so a token can match across their
                // boundary.
                string hay=Catalog.Norm(d.Brand+d.Name);
                bool ok=true;
                foreach(string t in toks) if(!hay.Contains(t)){ok=false;break;}
                if(!ok)continue;
                var it=new ListViewItem(new string[]{d.Brand,d.Name,d.Package});
                it.Tag=d; lv.Items.Add(it);
                // Output stops at 1000 rows, and the count label then reports 1000 even when more
                // drivers match.
                if(++shown>=1000)break;
            }
            lv.EndUpdate();
            lblCount.Text=shown+"개 / 전체 "+_catalog.Drivers.Count+"개";
            // Selecting the first row gives Accept and Download a target without an extra click.
            if(lv.Items.Count>0)lv.Items[0].Selected=true;
        }
        void Download()
        {

            if(lv.SelectedItems.Count==0)
            {
                MessageBox.Show(this,"다운로드할 드라이버를 먼저 선택해 주세요.","안내");
                return;
            }
            var d=(DriverEntry)lv.SelectedItems[0].Tag;

            string outDir;
            using(var fb=new FolderBrowserDialog())
            {
                fb.Description="드라이버를 저장할 폴더를 골라 주세요.";
                string dl=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads");
                fb.SelectedPath=Directory.Exists(dl)?dl:Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if(fb.ShowDialog(this)!=DialogResult.OK)return;
                outDir=fb.SelectedPath;
            }

            // For package "abc.zip" the archive is saved as outDir\abc.zip and extracted to
            // outDir\abc; if that folder already exists, a _yyyyMMdd_HHmmss suffix is added to the
            // folder name.
            string fileName=Path.GetFileNameWithoutExtension(d.Package);
            string zip=Path.Combine(outDir,Path.GetFileName(d.Package));
            string dir=Path.Combine(outDir,fileName);
            if(Directory.Exists(dir))dir=dir+"_"+DateTime.Now.ToString("yyyyMMdd_HHmmss");

            // meta can be null; both the progress fallback and Verify receive it as is.
            PackageInfo meta=_catalog.PackageOf(d.Package);
            // Disabling the buttons prevents a second download from starting; the final UI
            // callback re-enables them whether the download succeeds or fails.
            btnDownload.Enabled=false; btnOk.Enabled=false;
            lblDown.ForeColor=Theme.Brand; lblDown.Text="다운로드 준비 중...";

            // IsBackground keeps the worker from holding the process open after the form closes.
            new Thread(delegate()
            {
                string error=null;
                try
                {
                    Downloader.DownloadFile(_catalog.ServerUrl,"packages/"+d.Package,zip,delegate(long done,long total)
                    {
                        // When the server reports no total, the catalog size is used instead; e.g.
                        // 5242880 of 10485760 bytes shows "50% (5.0MB)", and Math.Min caps the
                        // percentage at 100.
                        if(total<=0 && meta!=null)total=meta.Size;
                        string pos=(done/1048576.0).ToString("0.0")+"MB";
                        string msg=total>0 ? "다운로드 중... "+Math.Min(100,done*100/total)+"% ("+pos+")"
                                           : "다운로드 중... "+pos;
                        UI(delegate(){lblDown.Text=msg;});
                    });

                    UI(delegate(){lblDown.Text="파일 확인 중...";});
                    // A file that fails verification is deleted so a corrupt archive is not left
                    // in the folder.
                    if(!Printing.Verify(zip,meta))
                    {
                        try{File.Delete(zip);}catch{}
                        throw new Exception("받은 파일이 손상되었어요. 다시 시도해 주세요.");
                    }

                    UI(delegate(){lblDown.Text="압축 푸는 중...";});
                    Printing.SafeExtract(zip,dir);
                }
                catch(Exception ex){ error=ex.Message; }

                UI(delegate()
                {
                    btnDownload.Enabled=true; btnOk.Enabled=true;
                    if(error!=null)
                    {
                        lblDown.ForeColor=Theme.Bad;
                        lblDown.Text="다운로드 실패: "+error;
                        MessageBox.Show(this,"다운로드하지 못했어요.\r\n"+error,
                            "다운로드 실패",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                        return;
                    }
                    lblDown.ForeColor=Theme.Ok;
                    lblDown.Text="✔ 다운로드 완료: "+dir;
                    MessageBox.Show(this,
                        "다운로드를 마쳤어요.\r\n\r\n"+
                        "드라이버: "+d.Name+"\r\n"+
                        "저장 위치: "+dir+
                        (d.InfPath.Length>0?"\r\n설치 파일(INF): "+d.InfPath.Replace('/','\\'):"")+
                        "\r\n\r\n폴더를 열어 드릴게요.",
                        "다운로드 완료",MessageBoxButtons.OK,MessageBoxIcon.Information);
                    try{System.Diagnostics.Process.Start("explorer.exe","\""+dir+"\"");}catch{}
                });
            }){IsBackground=true}.Start();

        }

        /// <summary>
        /// Posts work to the UI thread and skips it once the form is disposed; the
        /// InvalidOperationException that BeginInvoke throws when the handle is gone is swallowed,
        /// so closing mid-download does not crash the worker.
        /// </summary>
        void UI(Action a)
        {
            if(IsDisposed)return;
            try{ if(InvokeRequired)BeginInvoke(a); else a(); }
            catch(InvalidOperationException){}
        }
        /// <summary>
        /// Does nothing when no row is selected, so the dialog stays open.
        /// </summary>
        void Accept()
        {
            if(lv.SelectedItems.Count==0)return;
            SelectedDriver=lv.SelectedItems[0].Tag as DriverEntry;
            DialogResult=DialogResult.OK; Close();
        }
    }
}
