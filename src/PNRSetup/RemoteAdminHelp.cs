/*
 * Writes an embedded remote-admin viewer executable to a per-user folder and builds a context menu
 * with two manager entries. Choosing an entry launches the viewer, and a background thread then
 * tries to prefill the login. If the prefill fails, a message shows the values to type by hand. A
 * static flag allows only one launch at a time, until the background thread or an error handler
 * clears it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace PrinterSetup
{
    internal static class RemoteAdminHelp
    {
        /// <summary>
        /// 0 when idle and 1 while a launch is running. It is changed only through Interlocked, so
        /// quick repeated clicks can't start two launches.
        /// </summary>
        static int opening;

        internal static string Extract(string directory)
        {
            Directory.CreateDirectory(directory);
            string target = Path.Combine(directory, "SeetrolView.exe");
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("SeetrolView.exe"))
            {
                if (resource == null) throw new FileNotFoundException("원격 관리자 로그인 프로그램을 찾지 못했어요.");
                // Compares the SHA-256 of the file on disk with that of the resource, so an
                // unchanged copy is not rewritten. Hashing reads the resource to its end, which is
                // why its Position is reset before copying.
                bool same = false;
                if (File.Exists(target))
                {
                    using (var sha = SHA256.Create())
                    using (var current = File.OpenRead(target))
                        same = Convert.ToBase64String(sha.ComputeHash(current)) ==
                               Convert.ToBase64String(sha.ComputeHash(resource));
                }
                if (!same)
                {
                    resource.Position = 0;
                    // The copy goes to a .tmp file that is then moved into place, so target never
                    // holds a partly written copy. The finally removes the temp file if the copy
                    // or the move failed.
                    string temp = target + ".tmp";
                    try
                    {
                        using (var output = File.Create(temp)) resource.CopyTo(output);
                        if (File.Exists(target)) File.Delete(target);
                        File.Move(temp, target);
                    }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                }
            }
            return target;
        }

        internal static ContextMenuStrip Menu(Control owner)
        {
            if (owner.IsDisposed) throw new ObjectDisposedException("owner");

            // Reuses a live menu already attached to the owner, so repeated Show calls don't build
            // new menus.
            var existing = owner.ContextMenuStrip;
            if (existing != null && !existing.IsDisposed) return existing;

            var menu = new ContextMenuStrip { Font = Theme.F(10), ShowImageMargin = false };
            foreach (string manager in new[] { "관리자1", "관리자2" })
            {
                // Copies the loop variable so that each click handler captures its own manager
                // name.
                string selected = manager;
                var item = new ToolStripMenuItem(manager);
                item.Click += delegate { Open(selected, owner); };
                menu.Items.Add(item);
            }
            owner.ContextMenuStrip = menu;
            // The menu lives as long as the owner and is disposed with it.
            owner.Disposed += delegate { menu.Dispose(); };
            return menu;
        }

        public static void Show(Control anchor)
        {
            if (anchor.IsDisposed) return;
            ContextMenuStrip menu = Menu(anchor);
            menu.Show(anchor, new Point(0, anchor.Height));
        }

        private static void Open(string manager, IWin32Window owner)
        {
            // A click that arrives while another launch holds the flag is ignored without any
            // message.
            if (Interlocked.CompareExchange(ref opening, 1, 0) != 0) return;
            try
            {
                string baseDir = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "PNRSetup", "remote-admin",
                    "v6.2.28.15");
                string user = SeetrolPrefill.UserFor(manager);
                string executable = Extract(baseDir);
                var process = Process.Start(new ProcessStartInfo(executable)
                {
                    UseShellExecute = true, WorkingDirectory = baseDir
                });
                // Prefilling may block, so it runs on a background thread. That thread disposes
                // the process and clears the flag in finally, whether the prefill succeeded,
                // threw, or had no process to work on.
                new Thread(delegate()
                {
                    bool filled = false;
                    try
                    {
                        if (process != null)
                            filled = SeetrolPrefill.Fill(process, user);
                    }
                    catch { }
                    finally
                    {
                        if (process != null) process.Dispose();
                        Interlocked.Exchange(ref opening, 0);
                    }
                    if (!filled)
                    {
                        // BeginInvoke moves the message onto the UI thread. An
                        // InvalidOperationException, raised when the control can no longer take
                        // invokes, is swallowed.
                        if (owner is Control c && !c.IsDisposed)
                            try { c.BeginInvoke((Action)(delegate()
                            {
                                MessageBox.Show(c, "자동 입력을 확인하지 못했어요. Seetrol 로그인 화면에서 아래 값을 직접 입력해 주세요.\r\n\r\nView ID: " + user + "\r\nServer: 1566\r\n\r\n비밀번호를 입력한 뒤 [로그인]을 눌러 주세요.",
                                    manager, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            })); } catch (InvalidOperationException) { }
                    }
                }) { IsBackground = true }.Start();
            }
            catch (Win32Exception ex)
            {
                // The flag is cleared here because no background thread was started to clear it.
                Interlocked.Exchange(ref opening, 0);
                // A Win32 failure with native code 1223 is not reported to the user.
                if (ex.NativeErrorCode != 1223)
                    MessageBox.Show(owner, "원격 관리자 로그인 프로그램을 열지 못했어요.\r\n" + ex.Message,
                        manager, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                Interlocked.Exchange(ref opening, 0);
                MessageBox.Show(owner, "원격 관리자 로그인 프로그램을 열지 못했어요.\r\n" + ex.Message,
                    manager, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
