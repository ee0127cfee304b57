using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace PrinterSetup.Tests
{
    // Test helper: pumps the WinForms loop, answers the message boxes and modal dialogs the code opens, reaches private members.
    internal static class TestUi
    {
        /// <summary>
        /// Reaches private and static members as well as public ones.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        // Runs the action while a timer answers each MessageBox with `answer` and hands the first other modal form that the
        // action opens to `dialog`; returns the message boxes' texts.
        public static List<string> Answering(Action action, Action<Form> dialog = null, DialogResult answer = DialogResult.OK)
        {
            List<string> messages = new List<string>();
            bool handed = false;
            // Forms already open are never handed to `dialog`.
            List<Form> before = Application.OpenForms.Cast<Form>().ToList();
            // A Forms timer ticks on the UI thread, and a modal box pumps messages. So ticks still
            // run while `action` is blocked inside ShowDialog.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    // Copied first, because closing a form changes OpenForms.
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
                    {
                        if (open.GetType().Name == "MessageBoxForm")
                        {
                            messages.Add(Field<string>(open, "msgbox_text"));
                            open.DialogResult = answer;
                            open.Close();
                        }
                        else if (dialog != null && !handed && !before.Contains(open)) { handed = true; dialog(open); }
                    }
                };
                timer.Start();
                // When the using block ends, the timer is disposed, so it cannot answer boxes in
                // later tests.
                action();
            }
            return messages;
        }

        // Pumps events until the condition holds or the time runs out.
        public static bool WaitFor(Func<bool> condition, int milliseconds = 15000)
        {
            // A condition that already holds returns true without pumping.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// Depth-first, each parent before its children. The root itself is not included.
        /// </summary>
        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (T inner in All<T>(c)) yield return inner;
            }
        }

        // A click as the user makes it, also on a control that is not shown.
        public static void Click(Control control)
        {
            // OnClick is protected. Calling it raises Click without the visibility and enabled
            // checks PerformClick makes.
            typeof(Control).GetMethod("OnClick", Any).Invoke(control, new object[] { EventArgs.Empty });
        }

        public static T Field<T>(object owner, string name)
        {
            // Walks the base types because GetField on a derived type does not return private
            // fields declared in its bases.
            for (Type t = owner.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, Any | BindingFlags.DeclaredOnly);
                if (field != null) return (T)field.GetValue(owner);
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        public static object Call(object owner, string name, params object[] args)
        {
            // The name must be unique among the type's methods.
            return owner.GetType().GetMethod(name, Any).Invoke(owner, args);
        }

        // Sets one of Settings' values for a test; Dispose puts the old one back.
        public static IDisposable Setting(string name, object value)
        {
            // Only public static fields are found. The value must fit the field's type.
            FieldInfo field = typeof(Settings).GetField(name);
            object old = field.GetValue(null);
            field.SetValue(null, value);
            // Nested settings are restored in reverse order when their using blocks end.
            return new Undo(() => field.SetValue(null, old));
        }

        sealed class Undo : IDisposable
        {
            readonly Action undo;
            public Undo(Action undo) { this.undo = undo; }
            public void Dispose() { undo(); }
        }
    }

    // A stand-in of stubs/ (or a served server) run for one test: started by python3, stopped on Dispose.
    internal sealed class StandIn : IDisposable
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        readonly Process process;

        // Starts `/usr/bin/python3 arguments` in the repo root and waits until host:port takes TCP connections.
        public StandIn(string host, int port, string arguments)
        {
            // Output and error are read asynchronously so a full pipe cannot stall the child.
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3", arguments)
                { WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Up to 100 tries, 100 ms apart, about 10 s in all.
            for (int i = 0; i < 100; i++)
            {
                try { using (TcpClient client = new TcpClient()) { client.Connect(host, port); return; } }
                catch (SocketException) { Thread.Sleep(100); }
            }
            // The child is killed before throwing so it does not outlive the failed start.
            Dispose();
            throw new Exception("stand-in did not start: " + arguments);
        }

        public void Dispose()
        {
            // The process can exit between the check and Kill; that exception is ignored.
            try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } } catch { }
            process.Dispose();
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
