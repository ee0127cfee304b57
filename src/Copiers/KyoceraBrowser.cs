/*
 * Drives a headless or visible browser through its DevTools WebSocket, so other code can load a
 * device's web pages, run scripts and click at computed positions through IKyoceraBrowser and
 * IKyoceraPointer. Open asks DeviceCertificateTrust for an approved certificate key, starts a
 * fresh browser with a temporary profile when none is attached or the key differs, then navigates
 * and waits for loading to finish. Send is the single request path: it numbers each command and
 * reads frames until the reply with that number arrives. Close, also called by Dispose, kills the
 * browser and deletes its profile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PrinterSetup
{
    /// <summary>
    /// Page access for callers; Open must come before Evaluate, which otherwise fails because no
    /// browser is attached.
    /// </summary>
    internal interface IKyoceraBrowser
    {
        void Open(string url);
        /// <summary>
        /// Returns the script's value as text.
        /// </summary>
        string Evaluate(string script);
    }

    internal interface IKyoceraPointer
    {
        // script가 돌려준 {"x":..,"y":..} 위치를 실제 마우스로 누른다.
        void Click(string script);
    }

    // 교세라 웹 화면을 크롬 계열 브라우저(Edge/Chrome)로 열고 DevTools 프로토콜로 다룬다.
    // HTTPS 장비는 DeviceCertificateTrust에서 승인한 인증서 키(SPKI)만 예외로 둔다.
    internal sealed class KyoceraBrowser : IKyoceraBrowser, IKyoceraPointer, IDisposable
    {
        /// <summary>
        /// Set at construction and applied on every Start: the browser runs headless unless visible
        /// is true.
        /// </summary>
        readonly bool _visible;
        readonly Action<string> _log;
        readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        Process _process;
        ClientWebSocket _socket;
        /// <summary>
        /// _spki is the key the running browser was started to accept, null for none; Open compares
        /// against it to decide whether to restart.
        /// </summary>
        string _profile, _spki;
        /// <summary>
        /// Last command id sent; replies are matched against it.
        /// </summary>
        int _id;

        public KyoceraBrowser(bool visible, Action<string> log)
        {
            _visible = visible;
            _log = log;
        }

        static string BrowserPath()
        {
            List<string> paths = new List<string>();
            // A configured Settings.BrowserPath is tried first, then fixed install paths under
            // each folder, in list order.
            if (!string.IsNullOrEmpty(Settings.BrowserPath)) paths.Add(Settings.BrowserPath);
            foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.LocalApplicationData })
            {
                string root = Environment.GetFolderPath(f);
                // Skips folders the system does not define.
                if (root.Length == 0) continue;
                paths.Add(Path.Combine(root, @"Microsoft\Edge\Application\msedge.exe"));
                paths.Add(Path.Combine(root, @"Google\Chrome\Application\chrome.exe"));
            }
            string found = paths.FirstOrDefault(File.Exists);
            if (found == null) throw new InvalidOperationException("Edge 또는 Chrome 브라우저를 찾지 못했어요. 교세라 주소록 등록에는 브라우저가 필요합니다.");
            return found;
        }

        void Start(string spki)
        {
            // A new empty profile for each start, so no browser state carries over; Close deletes
            // it.
            _profile = Path.Combine(Path.GetTempPath(), "meltatra-browser-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_profile);
            _spki = spki;
            // Port 0 lets the browser choose its debugging port and write it to DevToolsActivePort
            // in the profile. The SPKI exception flag is added only when a key was approved.
            string args = "--remote-debugging-port=0 --user-data-dir=\"" + _profile + "\" --disable-gpu --disable-quic"
                + " --no-first-run --no-default-browser-check --disable-background-networking --disable-component-update"
                + " --disable-sync --log-level=3 --window-size=1280,900" + (_visible ? "" : " --headless")
                + (spki == null ? "" : " --ignore-certificate-errors-spki-list=" + spki) + " about:blank";
            _process = Process.Start(new ProcessStartInfo(BrowserPath(), args) { UseShellExecute = false, CreateNoWindow = !_visible });
            string portFile = Path.Combine(_profile, "DevToolsActivePort"), port = null;
            // Polls up to 150 times at 100 ms (about 15 s) for the first non-empty line of the
            // port file. A read error while the file is being written is retried, and an exited
            // process ends the wait early.
            for (int i = 0; i < 150 && port == null; i++)
            {
                Thread.Sleep(100);
                try { port = File.ReadAllLines(portFile).FirstOrDefault(l => l.Trim().Length > 0); }
                catch (IOException) { }
                if (port == null && _process.HasExited) break;
            }
            if (port == null) throw new InvalidOperationException("브라우저를 시작하지 못했어요.");
            string list;
            using (WebClient web = new WebClient { Proxy = null }) list = web.DownloadString("http://127.0.0.1:" + port.Trim() + "/json/list");
            // Takes the first target of type page from /json/list and attaches to its WebSocket.
            Dictionary<string, object> page = _json.Deserialize<List<Dictionary<string, object>>>(list)
                .FirstOrDefault(t => (string)t["type"] == "page");
            if (page == null) throw new InvalidOperationException("브라우저 창을 찾지 못했어요.");
            _socket = new ClientWebSocket();
            Wait(_socket.ConnectAsync(new Uri((string)page["webSocketDebuggerUrl"]), CancellationToken.None));
            _log("브라우저 시작: " + Path.GetFileName(BrowserPath()) + (spki == null ? "" : " (승인한 장비 인증서만 허용)"));
        }

        static void Wait(Task task)
        {
            try
            {
                // Each operation gets 30 s; a failure inside the task is reported with the inner
                // exception's message.
                if (!task.Wait(30000)) throw new InvalidOperationException("브라우저 응답 시간이 초과됐어요.");
            }
            catch (AggregateException ex) { throw new InvalidOperationException("브라우저 연결 오류: " + ex.InnerException.Message); }
        }

        Dictionary<string, object> Send(string method, Dictionary<string, object> args)
        {
            if (_socket == null) throw new InvalidOperationException("브라우저가 열려 있지 않아요.");
            // Ids start at 1 and increase with each command; one command is outstanding at a time.
            int id = ++_id;
            byte[] data = Encoding.UTF8.GetBytes(_json.Serialize(new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", args } }));
            Wait(_socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None));
            // Messages larger than the 64 KiB buffer arrive in several frames and are joined
            // before parsing.
            byte[] buffer = new byte[65536];
            while (true)
            {
                MemoryStream message = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    Task<WebSocketReceiveResult> receive = _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    Wait(receive);
                    r = receive.Result;
                    if (r.MessageType == WebSocketMessageType.Close) throw new InvalidOperationException("브라우저 연결이 끊겼어요.");
                    message.Write(buffer, 0, r.Count);
                } while (!r.EndOfMessage);
                Dictionary<string, object> reply = _json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(message.ToArray()));
                object got, error;
                // Events, which carry no id, and replies with another id are skipped.
                if (!reply.TryGetValue("id", out got) || Convert.ToInt32(got) != id) continue;
                if (reply.TryGetValue("error", out error))
                    throw new InvalidOperationException("브라우저 명령 실패(" + method + "): " + ((Dictionary<string, object>)error)["message"]);
                // Returns the result object of the matching reply; an error member throws with its
                // message instead.
                return (Dictionary<string, object>)reply["result"];
            }
        }

        public void Open(string url)
        {
            DeviceCertificateTrust.Approval approval = DeviceCertificateTrust.Prepare(url);
            // A null approval starts the browser without the SPKI exception flag.
            string spki = approval == null ? null : approval.Spki;
            // Restarts only when no browser is attached or the allowed key changed, because the
            // key is fixed at launch.
            if (_socket == null || spki != _spki)
            {
                Close();
                Start(spki);
            }
            object error;
            // A navigation errorText is only logged; the method still goes on to wait for loading.
            if (Send("Page.navigate", new Dictionary<string, object> { { "url", url } }).TryGetValue("errorText", out error))
                _log("장비 웹 화면 열기 실패: " + error);
            // Waits up to 100 × 200 ms (about 20 s) for readyState complete. Script errors during
            // loading are ignored, and a timeout returns without error.
            for (int i = 0; i < 100; i++)
            {
                try { if (Evaluate("document.readyState") == "complete") return; }
                catch (InvalidOperationException) { }
                Thread.Sleep(200);
            }
        }

        public string Evaluate(string script)
        {
            // returnByValue makes the browser send the value itself rather than an object handle.
            Dictionary<string, object> r = Send("Runtime.evaluate", new Dictionary<string, object> { { "expression", script }, { "returnByValue", true } });
            object details, value;
            if (r.TryGetValue("exceptionDetails", out details))
            {
                Dictionary<string, object> d = (Dictionary<string, object>)details;
                object exception, text;
                d.TryGetValue("text", out text);
                // The exception's description, when present, replaces the shorter text.
                if (d.TryGetValue("exception", out exception)) ((Dictionary<string, object>)exception).TryGetValue("description", out text);
                throw new InvalidOperationException("화면 스크립트 오류: " + text);
            }
            ((Dictionary<string, object>)r["result"]).TryGetValue("value", out value);
            // Undefined or null gives empty, and non-strings use invariant formatting, e.g. 2.5
            // gives "2.5" and true gives "True".
            return value == null ? "" : value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public void Click(string script)
        {
            // The script must evaluate to JSON text such as JSON.stringify({x:10,y:20}), because
            // Evaluate returns a string that is parsed here.
            Dictionary<string, object> point = _json.Deserialize<Dictionary<string, object>>(Evaluate(script));
            double x = Convert.ToDouble(point["x"], CultureInfo.InvariantCulture), y = Convert.ToDouble(point["y"], CultureInfo.InvariantCulture);
            // Move, press and release at the same viewport point make one left click; the move
            // uses no button and a click count of 0.
            foreach (string type in new[] { "mouseMoved", "mousePressed", "mouseReleased" })
                Send("Input.dispatchMouseEvent", new Dictionary<string, object> { { "type", type }, { "x", x }, { "y", y },
                    { "button", type == "mouseMoved" ? "none" : "left" }, { "clickCount", type == "mouseMoved" ? 0 : 1 } });
        }

        void Close()
        {
            // The socket is disposed before the process is killed.
            if (_socket != null) { _socket.Dispose(); _socket = null; }
            if (_process != null)
            {
                // Kill can race with the process exiting on its own; that case is ignored.
                try { if (!_process.HasExited) { _process.Kill(); _process.WaitForExit(5000); } }
                catch (InvalidOperationException) { }
                _process.Dispose();
                _process = null;
            }
            if (_profile != null)
            {
                // Profile deletion is retried up to 10 times at 300 ms intervals while files are
                // still held, then given up without error.
                for (int i = 0; i < 10 && Directory.Exists(_profile); i++)
                {
                    try { Directory.Delete(_profile, true); }
                    catch (IOException) { Thread.Sleep(300); }
                    catch (UnauthorizedAccessException) { Thread.Sleep(300); }
                }
                _profile = null;
            }
        }

        public void Dispose()
        {
            // Close nulls each field it releases, so a second call does nothing.
            Close();
        }
    }
}
