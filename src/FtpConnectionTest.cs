/*
 * Checks an FTP scan setup end to end. It uploads a uniquely named test file to the FTP server,
 * checks that identical bytes appear in the given local folder, and then deletes the file over
 * FTP. The result is null on success or a message for the user. The public overloads plug in the
 * FtpWebRequest-based Transfer and a root of "/", and the internal overloads accept any transfer
 * delegate, which receives a delete flag.
 */
using System;
using System.IO;
using System.Net;

namespace PrinterSetup
{
    internal static class FtpConnectionTest
    {
        public static string Check(string host, int port, string path, string user, string pass)
        {
            return Check(host, port, path, user, pass, Transfer);
        }

        public static string Check(string host, int port, string path, string user, string pass, string remoteRoot)
        {
            return Check(host, port, path, user, pass, Transfer, remoteRoot);
        }

        internal static string Check(string host, int port, string path, string user, string pass, Action<Uri, string, string, byte[], bool> transfer)
        {
            return Check(host, port, path, user, pass, transfer, "/");
        }

        internal static string Check(string host, int port, string path, string user, string pass, Action<Uri, string, string, byte[], bool> transfer, string remoteRoot)
        {
            // Checked first so a missing local folder is reported without touching the network.
            if (!Directory.Exists(path))
                return "저장 폴더가 없거나 접근할 수 없어요. [스캔 폴더 만들기]로 설정해 주세요.";
            // A fresh GUID in the name keeps the test file from colliding with any file already in
            // the folder.
            string name = "_meltatra_ftp_test_" + Guid.NewGuid().ToString("N") + ".txt";
            // Random content means a leftover file from an earlier run can never pass the
            // comparison.
            byte[] data = System.Text.Encoding.UTF8.GetBytes("MELTATRA FTP check " + Guid.NewGuid().ToString("N"));
            string localFile = Path.Combine(path, name);
            bool uploaded = false;
            string error = null;
            Uri uri = null;
            try
            {
                // TrimEnd keeps the slashes from doubling: root "/" becomes "" + "/" + name, and
                // "/1" becomes "/1/" + name. A path rejected by FtpExternalPath throws here and
                // ends up in the general catch.
                uri = new UriBuilder("ftp", host, port, FtpExternalPath(remoteRoot).TrimEnd('/') + "/" + name).Uri;
                transfer(uri, user, pass, data, false);
                uploaded = true;
                // Comparing the Base64 forms is a byte-for-byte equality check of the local file
                // against the uploaded data.
                if (!File.Exists(localFile) || Convert.ToBase64String(File.ReadAllBytes(localFile)) != Convert.ToBase64String(data))
                    error = "FTP 파일이 입력한 저장 폴더에 들어오지 않았어요. FTP 서버 저장 경로를 다시 설정해 주세요.";
            }
            catch (WebException ex)
            {
                // Only a NotLoggedIn status gets the credentials message; every other WebException
                // gets one generic message about access, permissions or firewall.
                var response = ex.Response as FtpWebResponse;
                error = response != null && response.StatusCode == FtpStatusCode.NotLoggedIn
                    ? "FTP 로그인 실패. 스캔 계정·비밀번호를 확인해 주세요."
                    : "FTP 접속 또는 파일 쓰기에 실패했어요. 계정·폴더 권한·방화벽을 확인해 주세요.";
            }
            catch (Exception ex)
            {
                error = "FTP 연결을 확인하지 못했어요: " + ex.Message;
            }
            finally
            {
                // Runs even after a failed comparison, so a test file that reached the server is
                // removed; a delete failure is reported only when nothing else went wrong.
                if (uploaded)
                {
                    try { transfer(uri, user, pass, null, true); }
                    catch { if (error == null) error = "FTP 파일 쓰기는 성공했지만 시험 파일을 삭제하지 못했어요. 삭제 권한을 확인해 주세요."; }
                }
            }
            return error;
        }

        internal static string FtpExternalPath(string input)
        {
            // Percent-decoding runs before the checks, so an encoded "%2e%2e" segment or control
            // character is caught too; backslashes become slashes.
            string value = Uri.UnescapeDataString((input ?? "").Trim()).Replace('\\', '/');
            if (value.IndexOfAny(new[] { '\r', '\n', '\0', '?', '#' }) >= 0)
                throw new Exception("FTP 경로를 확인해 주세요. 예: / 또는 /1");
            foreach (string part in value.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                if (part == ".." || part == ".")
                    throw new Exception("FTP 경로에 상위 폴더 표시는 사용할 수 없어요.");
            // Normalises to one leading slash and no trailing one: null or "" gives "/", and " \1\
            // " gives "/1".
            return "/" + value.Trim('/');
        }

        private static void Transfer(Uri uri, string user, string pass, byte[] data, bool delete)
        {
            // Each call opens its own connection (no keep-alive, no proxy) in passive binary mode
            // with 10s timeouts; FTP errors surface as WebException from GetResponse or
            // GetRequestStream.
            var request = (FtpWebRequest)WebRequest.Create(uri);
            request.Credentials = new NetworkCredential(user, pass);
            request.Method = delete ? WebRequestMethods.Ftp.DeleteFile : WebRequestMethods.Ftp.UploadFile;
            request.UseBinary = true;
            request.UsePassive = true;
            request.KeepAlive = false;
            request.Proxy = null;
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            if (!delete)
            {
                // Upload only: the body length is declared and written before the response is
                // read.
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }
            using (request.GetResponse()) { }
        }
    }
}
