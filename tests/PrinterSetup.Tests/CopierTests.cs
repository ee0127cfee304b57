/*
 * Registers scan destinations in copier address books on StandIn processes and reads back what
 * each one stored, parsed by CopierAbbr.Entries into one field-name dictionary per entry. Each
 * StandIn is built from a kind, an IP, a model string and an optional admin string, and is
 * disposed by its using block when the test ends. Dialog-driven paths go through TestUi.Answering,
 * where a fill callback acts on the dialog that the action opens. Most tests register once, check
 * the stored fields, then register again to see the model's rule for a repeated name: refusal,
 * update in place, or a clash error between entry kinds. Progress messages from every call collect
 * in the shared log through log.Add.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using PrinterSetup;
using Xunit;

namespace PrinterSetup.Tests
{
    // Copier address books against the stand-ins of stubs/copier.py (each started and stopped by its test).
    public class CopierTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test starts with an empty
        /// log.
        /// </summary>
        readonly List<string> log = new List<string>();

        /// <summary>
        /// Only kind "kyocera" gets port 443, since that model is reached over HTTPS; every other
        /// kind gets port 80. The model is quoted so its spaces stay one argument, and admin is
        /// appended as given. For example ("canon", ip, "Canon iR-ADV DX C3826",
        /// "Administrator:7654321") gives port 80 and an argument string that ends with the quoted
        /// model, then that admin string.
        /// </summary>
        static StandIn Copier(string kind, string ip, string model, string admin = "")
        {
            return new StandIn(ip, kind == "kyocera" ? 443 : 80, "stubs/copier.py " + kind + " " + ip + " \"" + model + "\" " + admin);
        }

        /// <summary>
        /// Reads over plain HTTP on the default port, whatever port the address book itself uses.
        /// Proxy is null so requests to the loopback address skip any system proxy, and the
        /// encoding is UTF-8 so Hangul names arrive intact.
        /// </summary>
        static List<Dictionary<string, string>> Stored(string ip)
        {
            using (var web = new WebClient { Proxy = null, Encoding = System.Text.Encoding.UTF8 })
                return CopierAbbr.Entries(web.DownloadString("http://" + ip + "/entries.json"));
        }

        /// <summary>
        /// A panel's step field, such as "stepAbbr", holds an object whose private "detail" Label
        /// carries that step's status text. It is read through two reflection lookups.
        /// </summary>
        static Label Detail(object panel, string step)
        {
            return TestUi.Field<Label>(TestUi.Field<object>(panel, step), "detail");
        }

        /// <summary>
        /// Swaps the argument order of TestUi.Answering so the dialog filling reads before the
        /// action that opens the dialog.
        /// </summary>
        static void WithDialog(Action<Form> fill, Action action) { TestUi.Answering(action, fill); }

        /// <summary>
        /// Matches the button text exactly. First throws if no button on the form has that text.
        /// </summary>
        static void Click(Form form, string text) { TestUi.Click(form.Controls.OfType<Button>().First(x => x.Text == text)); }

        // The MA3500cifx is reached over HTTPS: its self-signed certificate, approved as the user's [예] would, is pinned in chromium.
        [Fact]
        public void KyoceraSmb_RegistersThroughChromiumOnThePinnedCertificateAndRefusesTheSameName()
        {
            // stubs/chromium adds --no-sandbox: the tests run as root.
            using (TestUi.Setting(nameof(Settings.BrowserPath), Path.Combine(StandIn.Root, "stubs", "chromium")))
            using (Copier("kyocera", "127.0.0.21", "ECOSYS MA3500cifx"))
            {
                // Filled by the validation callback, which returns true for any certificate. This
                // accepts the self-signed certificate so the handshake can finish and its raw DER
                // bytes can be captured.
                byte[] der = null;
                using (var tcp = new TcpClient("127.0.0.21", 443))
                using (var ssl = new SslStream(tcp.GetStream(), false, (s, cert, chain, errors) => { der = cert.GetRawCertData(); return true; }))
                    ssl.AuthenticateAsClient("127.0.0.21");
                // The approvals file lives under the user's LocalApplicationData. Its directory
                // may not exist yet on a fresh account, hence the CreateDirectory call on the next
                // line.
                string pins = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELTATRASetup", "device-certificate-approvals.dat");
                Directory.CreateDirectory(Path.GetDirectoryName(pins));
                File.WriteAllBytes(pins, DeviceCertificateTrust.Seal(new Dictionary<string, string> { { "https://127.0.0.21", DeviceCertificateTrust.Fingerprint(der) } }));

                // RegisterSmb returns the model name the device reports. The log line checked next
                // shows that the browser started in the mode that allows only approved
                // certificates.
                Assert.Equal("ECOSYS MA3500cifx", KyoceraAddressBook.RegisterSmb("127.0.0.21", "홍길동", "Hong Gil Dong", "PC01", "scan", "scan", "pass1234", log.Add, true));
                Assert.Contains("브라우저 시작: chromium (승인한 장비 인증서만 허용)", log);
                var e = Stored("127.0.0.21").Single();
                // Expected values line up with the keys by position. For example "445" is expected
                // under arg38 and an empty string under arg08_Email, because no e-mail was given.
                Assert.Equal(new[] { "1", "홍길동", "Hong Gil Dong", "PC01", "445", "scan", "scan", "pass1234", "" },
                    new[] { "arg06_sID", "arg07_Name", "arg25_furi", "arg09_SMBAddress", "arg38", "arg10_SMBPathName", "arg11_SMBLoginName", "SMBPassword", "arg08_Email" }.Select(k => e[k]));

                // Same address book name, different host (PC02): this model refuses it instead of
                // updating. The Single check that follows shows nothing was added.
                var again = Assert.Throws<InvalidOperationException>(() => KyoceraAddressBook.RegisterSmb("127.0.0.21", "홍길동", "Hong Gil Dong", "PC02", "scan", "scan", "pass1234", log.Add, true));
                Assert.Equal("같은 주소록 이름이 이미 있어요. 기존 주소를 확인하거나 다른 이름을 입력해 주세요.", again.Message);
                Assert.Single(Stored("127.0.0.21"));
            }
        }

        [Fact]
        public void CanonSmb_UpdatesTheSameNameAndACompatibilityModelNeedsItsAdminPassword()
        {
            // Two separate canon StandIns, each with its own admin string. The second one serves
            // the compatibility path below.
            using (Copier("canon", "127.0.0.22", "Canon iR-ADV DX C3826", "Administrator:7654321"))
            using (Copier("canon", "127.0.0.23", "Canon iR-ADV DX C5840", "Administrator:secret55"))
            {
                Assert.Equal("Canon iR-ADV DX C3826", CanonAddressBook.RegisterSmb("127.0.0.22", "스캔PC", "PC01", "scan", "scan", "pass1234", log.Add, null));
                // Registering the same name again with host PC02 updates the entry in place. The
                // next lines find exactly one entry, and it now holds PC02.
                CanonAddressBook.RegisterSmb("127.0.0.22", "스캔PC", "PC02", "scan", "scan", "pass1234", log.Add, null);
                var smb = Stored("127.0.0.22").Single();
                Assert.Equal(new[] { "smb", "PC02", "scan", "scan", "pass1234" }, new[] { smb["type"], smb["host"], smb["path"], smb["user"], smb["password"] });
                // Adding an e-mail recipient under a name that already holds an SMB recipient is
                // refused, not merged.
                Assert.Equal("캐논 주소록에 같은 이름 [스캔PC]의 다른 종류 수신인이 이미 있어요. 다른 이름을 입력해 주세요.",
                    Assert.Throws<InvalidOperationException>(() => CanonAddressBook.RegisterEmail("127.0.0.22", "스캔PC", "a@b.kr", log.Add)).Message);

                // The panel's path for a model picked with " [SMB 호환 확인]": admin dialog, Connect, same model, Prepare, Register.
                string model0 = "Canon iR-ADV DX C5840 [SMB 호환 확인]";
                Assert.True(CanonAddressBook.IsCompatibility(model0));
                Assert.Equal("캐논 관리자 로그인에 실패했어요. 관리자 계정과 암호를 확인해 주세요.",
                    Assert.Throws<InvalidOperationException>(() => CanonAddressBook.Connect("127.0.0.23", "wrong", "Administrator")).Message);
                // Connect takes the IP, then the password, then the account. A wrong password
                // gives the login-failure message checked just above.
                CanonAddressBook.Client client = CanonAddressBook.Connect("127.0.0.23", "secret55", "Administrator");
                // Comparing ModelCode values lets the picked string with the " [SMB 호환 확인]" suffix
                // match the bare model name the device reports.
                Assert.Equal(CanonAddressBook.ModelCode(model0), CanonAddressBook.ModelCode(client.ModelName));
                // Prepare runs on the same connected client before Register. Register is then
                // called with false as its last argument, unlike the true passed in the other
                // tests.
                CanonSmbCompatibility.Prepare(client, "스캔PC", "PC01", "scan", "scan");
                CanonAddressBook.Register(client, "스캔PC", "PC01", "scan", "scan", "pass1234", log.Add, false);
                Assert.Equal("PC01", Stored("127.0.0.23").Single()["host"]);
            }
        }

        // Which copiers the pick dialog marks "(직접 등록)", and the register error that sends the SMB panel to ManualAbbrDialog.
        [Fact]
        public void UnknownModel_IsMarkedForManualEntryAndTheSindohClientRefusesOtherDevices()
        {
            // A model counts as automatic when either address book class supports it. Models for
            // which this is false are the ones that need manual entry.
            Func<string, bool> auto = m => CanonAddressBook.IsSupported(m) || KyoceraAddressBook.IsSupported(m);
            // A trailing " /P" does not stop a supported model from matching.
            Assert.True(auto("Canon iR-ADV DX C3826 /P") && auto("Canon iR-ADV DX C5840") && auto("KYOCERA ECOSYS MA3500cifx"));
            // The C5535 has the same brand prefix as supported models, yet it is not supported:
            // only the listed model numbers qualify.
            Assert.False(auto("RICOH IM C3000") || auto("Canon iR-ADV C5535") || auto("HP LaserJet M404"));
            // The StandIn answers for an unsupported model, so both the dispatching CopierAbbr
            // call and the direct CanonAddressBook call reach the device and fail with the "not
            // supported" wording.
            using (Copier("canon", "127.0.0.22", "Canon iR-ADV C5535", "Administrator:7654321"))
            {
                Assert.Contains("지원하지 않아요", Assert.Throws<InvalidOperationException>(() =>
                    CopierAbbr.RegisterSmb("127.0.0.22", "스캔PC", "PC01", "scan", "scan", "pass1234", log.Add, true)).Message);
                Assert.Contains("지원하지 않아요", Assert.Throws<InvalidOperationException>(() =>
                    CanonAddressBook.RegisterSmb("127.0.0.22", "스캔PC", "PC01", "scan", "scan", "pass1234", log.Add, null)).Message);
            }
        }

        [Fact]
        public void SindohSmb_RegistersAndTheConnectionTestChecksTheCopierSide()
        {
            const string share = "scan";
            using (Copier("sindoh", "127.0.0.24", "SINDOH N500", "admin:1234567812345678"))
            {
                // CanonAddressBook.Connect refuses a device of another kind with
                // NotSupportedException, even with a null password.
                Assert.Throws<NotSupportedException>(() => CanonAddressBook.Connect("127.0.0.24", null, "Administrator"));
                // CopierAbbr picks the right client for the device and returns the reported model.
                Assert.Equal("SINDOH N500", CopierAbbr.RegisterSmb("127.0.0.24", "스캔PC", "PC01", share, "scan", "pass1234", log.Add, true));
                // For this kind, a second identical registration is refused with "already exists"
                // wording, unlike the canon update seen in the earlier test.
                Assert.Contains("이미 있어요", Assert.Throws<InvalidOperationException>(() =>
                    CopierAbbr.RegisterSmb("127.0.0.24", "스캔PC", "PC01", share, "scan", "pass1234", log.Add, true)).Message);
                var e = Stored("127.0.0.24").Single();
                // Besides the SMB fields, the stored entry is marked favorite "1".
                Assert.Equal(new[] { "smb", "PC01", share, "scan", "pass1234", "1" }, new[] { e["type"], e["host"], e["path"], e["user"], e["password"], e["favorite"] });

                // [연결 테스트]'s copier steps; the SMB panel itself stops at netapi32 here.
                string pc = CopierAbbr.PcIpFor("127.0.0.24");
                // SmbCheck requires the factory out argument; the test never reads it.
                string factory;
                // pc is the local address that PcIpFor picks for reaching the copier. With nothing
                // listening on port 445 there, the copier-side connect fails and the message says
                // so.
                Assert.StartsWith("복합기가 이 PC의 공유폴더(445)에 연결하지 못했어요.", CopierAbbr.SmbCheck("127.0.0.24", pc, "scan", "pass1234", log.Add, out factory));
                // A bare TCP listener on port 445 at that address is enough for the copier-side
                // connect to succeed. It is stopped in finally so the port is freed even when the
                // assertion fails.
                var smb = new TcpListener(IPAddress.Parse(pc), 445);
                smb.Start();
                // After a successful connect the result is this token, not null: only a real scan
                // can prove the rest of the path.
                try { Assert.Equal("MELTATRA_ACTUAL_SCAN_REQUIRED", CopierAbbr.SmbCheck("127.0.0.24", pc, "scan", "pass1234", log.Add, out factory)); }
                finally { smb.Stop(); }
                // Null means the stored entry's host, share and user match the ones passed in.
                Assert.Null(CopierAbbr.CheckStoredSmb("127.0.0.24", "PC01", share, "scan", log.Add));
                // A host that differs from the stored PC01 gives a message naming both hosts and
                // asking for the registration to be redone.
                Assert.Equal("주소록의 받을 PC가 PC01 이에요. 지금 PC는 " + pc + " 이에요. [복합기 주소록에 등록]을 다시 해 주세요.",
                    CopierAbbr.CheckStoredSmb("127.0.0.24", pc, share, "scan", log.Add));
            }
        }

        // FTP from the FTP panel through FtpAddressDialog [자동 등록] (N500), e-mail from the mail panel through CanonMailDialog (Canon).
        [Fact]
        public void FtpAndEmailRegistration_FromTheirPanels()
        {
            // Two StandIns of different kinds run side by side, one for the FTP case and one for
            // the mail case. Both panels share one MainForm as owner.
            using (Copier("sindoh", "127.0.0.24", "SINDOH N500", "admin:1234567812345678"))
            using (Copier("canon", "127.0.0.22", "Canon imageRUNNER C3326i", "Administrator:7654321"))
            using (var shell = new MainForm())
            {
                // Reading Handle creates the form's window handle. The form is never shown, so
                // this is the only place a handle is created.
                IntPtr handle = shell.Handle;
                var ftp = new FtpScanPanel(shell);
                // Only the password box needs text. The loop that follows copies the path, user,
                // password and root boxes into the panel's private fields, as the panel would
                // after its own earlier steps.
                TestUi.Field<TextBox>(ftp, "txtPass").Text = "pass1234";
                // ToLowerInvariant maps, for example, "Path" to the private field name "_path".
                foreach (string f in new[] { "Path", "User", "Pass", "Root" })
                    ftp.GetType().GetField("_" + f.ToLowerInvariant(), BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ftp, TestUi.Field<TextBox>(ftp, "txt" + f).Text);
                // The port and host fields are set directly, without a text box: port 21 and host
                // PC01, which reappear in the stored entry.
                ftp.GetType().GetField("_port", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ftp, 21);
                ftp.GetType().GetField("_host", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ftp, "PC01");
                WithDialog(d =>
                {
                    TestUi.Field<ComboBox>(d, "models").SelectedIndex = 1;
                    TestUi.Field<TextBox>(d, "copier").Text = "127.0.0.24";
                    TestUi.Field<TextBox>(d, "name").Text = "FTP스캔";
                    // Pressing the dialog's automatic-registration button hands the typed copier
                    // address and name back to the panel's Register.
                    Click(d, "자동 등록");
                }, () => TestUi.Call(ftp, "Register"));
                // The step's current text is the failure message, so a run that never finishes
                // shows the text it stopped at.
                Assert.True(TestUi.WaitFor(() => Detail(ftp, "stepAbbr").Text.Contains("등록 완료")), Detail(ftp, "stepAbbr").Text);
                Assert.StartsWith("SINDOH N500 FTP 상용 [FTP스캔] 등록 완료", Detail(ftp, "stepAbbr").Text);
                var e = Stored("127.0.0.24").Single();
                Assert.Equal(new[] { "ftp", "PC01", "21", "/", "scan", "pass1234" }, new[] { e["type"], e["host"], e["port"], e["path"], e["user"], e["password"] });

                // The mail panel uses the same shell. Its RegisterAddress opens the e-mail dialog
                // that the next callback fills.
                var mail = new MailScanPanel(shell);
                WithDialog(d =>
                {
                    TestUi.Field<TextBox>(d, "copier").Text = "127.0.0.22";
                    TestUi.Field<TextBox>(d, "name").Text = "메일스캔";
                    TestUi.Field<TextBox>(d, "email").Text = "scan@example.kr";
                    Click(d, "등록");
                }, () => TestUi.Call(mail, "RegisterAddress"));
                Assert.True(TestUi.WaitFor(() => Detail(mail, "stepAbbr").Text.Contains("등록 완료")), Detail(mail, "stepAbbr").Text);
                Assert.StartsWith("Canon imageRUNNER C3326i 이메일 [메일스캔] 등록 완료", Detail(mail, "stepAbbr").Text);
                var m = Stored("127.0.0.22").Single();
                // The stored entry has type "email" and keeps the name and address exactly as
                // typed.
                Assert.Equal(new[] { "email", "메일스캔", "scan@example.kr" }, new[] { m["type"], m["name"], m["email"] });
            }
        }
    }
}
