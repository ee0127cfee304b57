/*
 * Starts the Windows Forms app: it sets visual styles, adds TLS 1.2 and 1.1 to the allowed
 * protocols, loads setting overrides from the executable's folder and initializes the theme. It
 * then takes a named lease chosen by mode. If the lease can't be taken, or admin mode is asked
 * for, it exits with code 1. Otherwise the main form runs only after authentication yields a
 * session.
 */
using System;
using System.Windows.Forms;

namespace PrinterSetup
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                System.Net.ServicePointManager.SecurityProtocol |=
                    System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11;
            }
            catch { }

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            Settings.LoadOverrides(baseDir);
            Theme.Init();

            bool admin = false;
            // TrimStart removes leading slashes and dashes, so 'admin', '/admin', '-ADMIN' and
            // '--admin' all match.
            foreach (string arg in args)
                if (arg.TrimStart('/', '-').Equals("admin", StringComparison.OrdinalIgnoreCase)) admin = true;

            using (SetupLease lease = SetupLease.TryEnter(admin ? "Local\\LormeRia.Admin"
                                                                : "Local\\LormeRia.Main"))
            {
            if (lease == null)
            {
                MessageBox.Show("PNR 프로그램이 이미 실행 중이에요. 열린 창을 확인해 주세요.", "중복 실행 안내");
                return 1;
            }
            if (admin)
            {
                MessageBox.Show("관리자 도구는 대표·직원용에서 사용할 수 있어요.");
                return 1;
            }
            // A null session ends the program with code 1. Otherwise the session is attached to
            // the form and disposed after the message loop ends.
            using (EditionSession session = EditionAccess.Authenticate())
            {
                if (session == null) return 1;
                using (Form f = admin ? (Form)new AdminForm() : new MainForm())
                {
                    session.Attach(f);
                    Application.Run(f);
                }
            }
            return 0;
            }
        }
    }
}
