/*
 * Fixes the build to the customer edition, which has no expiry. Authenticate returns a session
 * only when PasswordGate.Authenticate succeeds, and the session only appends the edition name to a
 * form title.
 */
using System.Windows.Forms;

namespace PrinterSetup
{
    // Customer edition: password authentication without an expiry date.
    internal static class EditionAccess
    {
        public const bool IsCustomer=true;
        public const string EditionName="고객용 · 비밀번호 인증 · 기간 제한 없음";

        public static EditionSession Authenticate()
        {
            return PasswordGate.Authenticate() ? new EditionSession() : null;
        }
    }

    internal sealed class EditionSession : System.IDisposable
    {
        public void Attach(Form form)
        {
            form.Text+=" · "+EditionAccess.EditionName;
        }
        /// <summary>
        /// Holds no resources, so Dispose has nothing to release.
        /// </summary>
        public void Dispose() {}
    }
}
