/*
 * Gates program use behind a password checked against a salted hash embedded as a resource.
 * Authenticate shows a notice and refuses when the resource config is missing or malformed.
 * Otherwise it shows PasswordLoginForm, which runs Verify on a background thread and closes with
 * OK on a match. Five misses in a row lock input for thirty seconds.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
namespace PrinterSetup {
internal static class PasswordGate {
    internal const int Iterations=600000;
    /// <summary>
    /// Returns an empty string when the resource is absent, and Valid then rejects it.
    /// </summary>
    internal static string Config{get{using(Stream s=typeof(PasswordGate).Assembly.GetManifestResourceStream("access-password.txt")){if(s==null)return "";using(StreamReader r=new StreamReader(s))return r.ReadToEnd().Trim();}}}
    /// <summary>
    /// Accepts exactly three colon-separated parts: the literal tag, then a salt and a hash that
    /// each Base64-decode to 32 bytes. A malformed Base64 part throws, and the catch turns that
    /// into invalid.
    /// </summary>
    internal static bool Valid(string config){try{string[] p=config.Split(':');return p.Length==3&&p[0]=="MELTATRA1"&&Convert.FromBase64String(p[1]).Length==32&&Convert.FromBase64String(p[2]).Length==32;}catch{return false;}}
    /// <summary>
    /// PBKDF2 with SHA-256 and Iterations rounds yields 32 bytes. The loop ORs every XOR, so it
    /// visits all bytes instead of stopping at the first mismatch, and diff stays zero only when
    /// every byte matches. Passwords outside 8 to 256 characters fail without hashing.
    /// </summary>
    internal static bool Verify(string password,string config){if(password==null||password.Length<8||password.Length>256||!Valid(config))return false;string[] p=config.Split(':');byte[] salt=Convert.FromBase64String(p[1]),hash=Convert.FromBase64String(p[2]);using(Rfc2898DeriveBytes derived=new Rfc2898DeriveBytes(password,salt,Iterations,HashAlgorithmName.SHA256)){byte[] test=derived.GetBytes(32);int diff=0;for(int i=0;i<test.Length;i++)diff|=test[i]^hash[i];Array.Clear(test,0,test.Length);return diff==0;}}
    // Shows a login modal. Password is never stored on this PC.
    public static bool Authenticate(){string config=Config;if(!Valid(config)){MessageBox.Show("배포용 비밀번호가 아직 설정되지 않았어요.\r\n대표님용 비밀번호 설정 도구로 배포 파일을 먼저 만들어 주세요.","MELTATRA 비밀번호 설정 필요",MessageBoxButtons.OK,MessageBoxIcon.Information);return false;}using(PasswordLoginForm form=new PasswordLoginForm(config))return form.ShowDialog()==DialogResult.OK;}
}
internal sealed class PasswordLoginForm : Form {
    private readonly string config;
    /// <summary>
    /// busy blocks a second check while one is running, and Check also refuses while seconds, the
    /// lockout countdown, is above zero.
    /// </summary>
    private TextBox password;private Label status;private Button login;private bool busy;private int failures;private readonly System.Windows.Forms.Timer cooldown=new System.Windows.Forms.Timer();private int seconds;
    internal PasswordLoginForm(string value){config=value;Text="MELTATRA 프로그램 로그인";ClientSize=new Size(440,300);StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;BackColor=Theme.Bg;Font=Theme.F(10);
        Controls.Add(new Label{Text="MELTATRA SOLUTION",Location=new Point(30,26),AutoSize=true,Font=Theme.F(23,FontStyle.Bold),ForeColor=Theme.Navy});
        Controls.Add(new Label{Text="안내받은 비밀번호를 입력해 주세요.",Location=new Point(32,82),AutoSize=true,ForeColor=Theme.Muted});
        Controls.Add(new Label{Text="비밀번호",Location=new Point(32,127),AutoSize=true});password=new TextBox{Location=new Point(120,122),Size=new Size(288,30),UseSystemPasswordChar=true,MaxLength=256};Controls.Add(password);
        status=new Label{Location=new Point(32,166),Size=new Size(376,38),ForeColor=Theme.Muted,Text="비밀번호는 이 PC에 저장하지 않습니다."};Controls.Add(status);
        login=Theme.Primary("프로그램 사용하기",32,216,376,46);Controls.Add(login);AcceptButton=login;
        login.Click+=delegate{Check();};Shown+=delegate{password.Focus();};
        // Ticks once a second: from 30 the label shows 29 down to 0, then failures resets and
        // input is enabled again.
        cooldown.Interval=1000;cooldown.Tick+=delegate{seconds--;status.Text="비밀번호 확인이 반복해서 실패했어요. "+seconds+"초 후 다시 입력해 주세요.";if(seconds<=0){cooldown.Stop();failures=0;login.Enabled=password.Enabled=true;status.Text="비밀번호를 다시 입력해 주세요.";password.Focus();}};
        FormClosed+=delegate{password.Clear();cooldown.Stop();};
    }
    private void Check(){if(busy||seconds>0)return;if(password.Text.Length<8){status.Text="비밀번호를 확인해 주세요. (8자 이상)";return;}busy=true;login.Enabled=password.Enabled=false;status.Text="비밀번호 확인 중...";string secret=password.Text;password.Clear();
        new Thread(delegate(){bool okay=false;try{okay=PasswordGate.Verify(secret,config);}catch{}finally{secret=null;}
            // The form may close while hashing runs. The IsDisposed checks here and inside the
            // delegate, plus the caught InvalidOperationException from BeginInvoke, drop the
            // result instead of touching a disposed form.
            if(IsDisposed)return;
            try{BeginInvoke((Action)delegate{
                if(IsDisposed)return;busy=false;if(okay){DialogResult=DialogResult.OK;Close();return;}failures++;status.ForeColor=Theme.Bad;
                if(failures>=5){seconds=30;status.Text="30초 후 다시 입력해 주세요.";cooldown.Start();return;}
                status.Text="비밀번호가 일치하지 않습니다.";login.Enabled=password.Enabled=true;password.Focus();
            });}catch(InvalidOperationException){}
        }){IsBackground=true}.Start();
    }
    protected override void Dispose(bool disposing){if(disposing)cooldown.Dispose();base.Dispose(disposing);}
}
}
