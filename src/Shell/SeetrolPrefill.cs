/*
 * Looks up a manager's login ID in the settings, then drives a launched login window through UI
 * Automation. It waits for the window and its edit boxes, writes the ID and a fixed server value,
 * and focuses the password box.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Automation;

namespace PrinterSetup
{
    // Fills the View ID and server of the Seetrol login window so the manager only types the password.
    internal static class SeetrolPrefill
    {
        const string Server = "1566";

        // Settings.RemoteAdminIds: "관리자1=ID;관리자2=ID"
        public static string UserFor(string manager)
        {
            // The first entry whose trimmed name equals manager exactly (case-sensitive) wins.
            // Entries with no name before '=' are skipped, and no match throws.
            foreach (string pair in Settings.RemoteAdminIds)
            {
                int eq = pair.IndexOf('=');
                if (eq > 0 && pair.Substring(0, eq).Trim() == manager) return pair.Substring(eq + 1).Trim();
            }
            throw new InvalidOperationException(manager + "의 원격 View ID가 설정되지 않았어요. (" + Settings.FileName + " · RemoteAdminIds)");
        }

        public static bool Fill(Process process, string user)
        {
            AutomationElement window = null;
            // Polls every 500 ms up to 60 times, about 30 seconds, and stops early if the process
            // exits.
            for (int i = 0; i < 60 && window == null; i++)
            {
                Thread.Sleep(500);
                process.Refresh();
                if (process.HasExited) return false;
                if (process.MainWindowHandle != IntPtr.Zero) window = AutomationElement.FromHandle(process.MainWindowHandle);
            }
            if (window == null) return false;

            AutomationElement[] edits = null;
            // Edit boxes can appear after the window, so up to 20 lookups run 300 ms apart. If
            // none appear, id stays null and Fill returns false.
            for (int i = 0; i < 20 && (edits == null || edits.Length == 0); i++)
            {
                if (i > 0) Thread.Sleep(300);
                edits = window.FindAll(TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit)).Cast<AutomationElement>().ToArray();
            }
            AutomationElement password = edits.FirstOrDefault(e => e.Current.IsPassword);
            AutomationElement[] plain = edits.Where(e => !e.Current.IsPassword).ToArray();
            AutomationElement id = Named(plain, "ID") ?? plain.FirstOrDefault();
            // Falls back to the first plain box for the ID and the next different box for the
            // server; a failed server write does not make Fill fail.
            AutomationElement server = Named(plain, "Server") ?? Named(plain, "서버") ?? plain.FirstOrDefault(e => e != id);
            if (id == null || !Set(id, user)) return false;
            if (server != null) Set(server, Server);
            if (password != null) password.SetFocus();
            return true;
        }

        static AutomationElement Named(AutomationElement[] edits, string word)
        {
            return edits.FirstOrDefault(e => (e.Current.Name + " " + e.Current.AutomationId).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        static bool Set(AutomationElement edit, string value)
        {
            object pattern;
            if (!edit.TryGetCurrentPattern(ValuePattern.Pattern, out pattern)) return false;
            ValuePattern v = (ValuePattern)pattern;
            v.SetValue(value);
            // Reads the value back, so a box that ignores SetValue counts as not filled.
            return v.Current.Value == value;
        }
    }
}
