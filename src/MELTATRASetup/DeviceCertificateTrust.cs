/*
 * Probes a device's HTTPS endpoint, captures its certificate and decides whether the current
 * Windows user must approve it before anything is sent to the device. Prepare connects with TLS
 * 1.2 to an IPv4 address on port 443, and the validation callback records the raw certificate and
 * any policy errors. When the chain validates and no pin exists for the origin, Prepare returns
 * null. Otherwise it loads the encrypted per-user pin map through Unseal, compares the exact
 * SHA-256 fingerprint, prompts on a mismatch and writes the map back through Seal. The SPKI hash
 * in the returned Approval comes from a minimal DER walk built on End.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
namespace PrinterSetup
{
    internal static class DeviceCertificateTrust
    {
        /// <summary>
        /// Returns the SHA-256 of the DER bytes as 64 uppercase hex characters with no separators,
        /// because BitConverter gives "AB-CD" and the dashes are removed.
        /// </summary>
        internal static string Fingerprint(byte[] der)
        {
            using (SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(der)).Replace("-","");
        }
        /// <summary>
        /// Reads one DER header at start, taking the tag as a single byte, and returns the
        /// element's end offset with content set to where its value begins; e.g. 30 82 01 0A at
        /// offset 0 gives length 0x010A = 266, content 4, end 270, while 30 05 gives content 2, end
        /// 7.
        /// </summary>
        private static int End(byte[] data,int start,int limit,out int content)
        {
            if(start<0||start+2>limit)throw new InvalidDataException("Invalid certificate DER");
            int i=start+1,len=data[i++];
            if((len&0x80)!=0)
            {
                int bytes=len&0x7F; len=0;
                // A zero count is the indefinite-length form, and more than four length bytes
                // cannot fit an int, so both are rejected.
                if(bytes==0||bytes>4||i+bytes>limit)throw new InvalidDataException("Invalid DER length");
                // Checking len before each shift keeps len<<8 inside int range, so the largest
                // accepted length is 0x7FFFFFFF.
                for(int j=0;j<bytes;j++){if(len>0x7fffff)throw new InvalidDataException("DER length overflow");len=(len<<8)|data[i++];}
            }
            // The comparison is written as len>limit-i so that i+len cannot overflow.
            if(len<0||len>limit-i)throw new InvalidDataException("Truncated certificate DER");
            content=i; return i+len;
        }
        // Read only the DER SPKI; never the vendor-configured names or serial.
        internal static byte[] SubjectPublicKeyInfo(byte[] der)
        {
            // Walks the certificate structure and returns the SubjectPublicKeyInfo element,
            // including its own tag and length bytes.
            if(der==null||der.Length<4||der[0]!=0x30)throw new InvalidDataException("Invalid certificate");
            int c,limit=End(der,0,der.Length,out c);
            // The outer SEQUENCE must cover the whole buffer with no trailing bytes, and its first
            // child must itself be a SEQUENCE (the to-be-signed part).
            if(limit!=der.Length||c>=limit||der[c]!=0x30)throw new InvalidDataException("Invalid certificate sequence");
            int tbsContent,tbsEnd=End(der,c,limit,out tbsContent); int i=tbsContent;
            if(i>=tbsEnd)throw new InvalidDataException("Empty certificate");
            // The [0] version tag is optional because version 1 certificates omit it.
            if(der[i]==0xA0)i=End(der,i,tbsEnd,out c); // explicit version
            // Skips the five TBSCertificate fields in X.509 order, so the next element must be the
            // public key SEQUENCE.
            for(int field=0;field<5;field++)i=End(der,i,tbsEnd,out c); // serial, algorithm, issuer, validity, subject
            if(i>=tbsEnd||der[i]!=0x30)throw new InvalidDataException("Missing public key");
            int end=End(der,i,tbsEnd,out c); byte[] spki=new byte[end-i];
            Buffer.BlockCopy(der,i,spki,0,spki.Length); return spki;
        }
        /// <summary>
        /// Produces a Base64 SHA-256 of the SPKI (44 characters), which remains the same across
        /// certificates that reuse the same key.
        /// </summary>
        internal static string SpkiHash(byte[] der)
        {
            using(SHA256 sha=SHA256.Create())return Convert.ToBase64String(sha.ComputeHash(SubjectPublicKeyInfo(der)));
        }
        /// <summary>
        /// A null or empty approval never matches, and the ordinal comparison relies on the stored
        /// value having the same uppercase hex form that Fingerprint produces.
        /// </summary>
        internal static bool SameCertificate(string approved,byte[] certificate)
        {
            // Exact certificate only: a rotated device certificate or different
            // hostname must be approved again instead of trusting the origin.
            return !string.IsNullOrEmpty(approved)&&string.Equals(approved,Fingerprint(certificate),StringComparison.Ordinal);
        }
        /// <summary>
        /// Serializes the origin-to-fingerprint map as JSON and encrypts it with DPAPI for the
        /// current user; the entropy string must match the one in Unseal, or older files can no
        /// longer be read.
        /// </summary>
        internal static byte[] Seal(Dictionary<string,string> pins)
        {
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(pins)),Encoding.UTF8.GetBytes("MELTATRASetup device certificate approvals v1"),DataProtectionScope.CurrentUser);
        }
        internal static Dictionary<string,string> Unseal(byte[] data)
        {
            // Data written by another user, or altered data, fails here; Prepare turns that into
            // an abort.
            byte[] json=ProtectedData.Unprotect(data,Encoding.UTF8.GetBytes("MELTATRASetup device certificate approvals v1"),DataProtectionScope.CurrentUser);
            return new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(Encoding.UTF8.GetString(json));
        }
        /// <summary>
        /// Returns null for non-https addresses and for publicly valid certificates that have no
        /// pin, and throws for any host that is not an IPv4 literal or that uses a non-default
        /// port.
        /// </summary>
        public static Approval Prepare(string address)
        {
            Uri uri=new Uri(address);
            if(uri.Scheme!="https")return null;
            IPAddress ip;
            // For https, IsDefaultPort means 443, which matches the port hard-coded in the connect
            // call.
            if(!IPAddress.TryParse(uri.Host,out ip)||ip.AddressFamily!=AddressFamily.InterNetwork||!uri.IsDefaultPort)
                throw new InvalidOperationException("장비 IPv4 HTTPS 주소만 신뢰 확인할 수 있습니다.");
            byte[] certificate=null;
            SslPolicyErrors errors=SslPolicyErrors.None;
            using(TcpClient client=new TcpClient())
            {
                // The asynchronous connect combined with WaitOne limits the TCP connect to 10
                // seconds.
                var connect=client.BeginConnect(ip,443,null,null);
                try{if(!connect.AsyncWaitHandle.WaitOne(10000))throw new IOException("복합기 HTTPS 연결 시간 초과");client.EndConnect(connect);}
                finally{connect.AsyncWaitHandle.Close();}
                NetworkStream tcp=client.GetStream();
                // The callback stores the certificate and errors in the enclosing locals;
                // returning false on any error makes AuthenticateAsClient throw
                // AuthenticationException.
                RemoteCertificateValidationCallback policy=delegate(object sender,X509Certificate cert,X509Chain chain,SslPolicyErrors problem)
                {if(cert!=null)certificate=cert.GetRawCertData();errors=problem;return problem==SslPolicyErrors.None;};
                using(SslStream ssl=new SslStream(tcp,false,policy))
                {
                    ssl.ReadTimeout=ssl.WriteTimeout=10000;
                    try{ssl.AuthenticateAsClient(uri.Host,null,SslProtocols.Tls12,true);}
                    catch(AuthenticationException){if(certificate==null||errors==SslPolicyErrors.None)throw;}
                }
            }
            if(certificate==null)throw new IOException("장비 인증서를 확인하지 못했습니다.");
            string file=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MELTATRASetup","device-certificate-approvals.dat");
            Dictionary<string,string> pins;
            // An unreadable store aborts the connection rather than being treated as empty, which
            // would have meant re-prompting as if the device were new.
            try{pins=File.Exists(file)?Unseal(File.ReadAllBytes(file)):new Dictionary<string,string>();}
            catch(Exception ex){throw new InvalidOperationException("저장된 장비 신뢰 정보를 읽을 수 없어 연결을 중단했습니다.",ex);}
            string origin=uri.GetLeftPart(UriPartial.Authority); string approved; pins.TryGetValue(origin,out approved);
            // Once a pin exists, even a chain-valid certificate must match it.
            if(errors==SslPolicyErrors.None&&approved==null)return null;
            using(X509Certificate2 cert=new X509Certificate2(certificate))
            {
                // Expiry is checked against local time before any prompt, so an expired
                // certificate is rejected even if it was pinned earlier.
                if(DateTime.Now<cert.NotBefore||DateTime.Now>cert.NotAfter)throw new InvalidOperationException("장비 인증서 유효기간을 확인해 주세요. 만료된 인증서는 승인하지 않습니다.");
                string fingerprint=Fingerprint(certificate);
                if(!SameCertificate(approved,certificate))
                {
                    string message=(approved==null?"처음 연결하는 장비의 인증서입니다.":"주의: 이 장비의 인증서가 이전과 달라졌습니다.")+
                        "\r\n\r\n장비: "+origin+"\r\n대상: "+cert.Subject+"\r\n발급자: "+cert.Issuer+"\r\n유효기간: "+cert.NotAfter.ToString("yyyy-MM-dd")+
                        "\r\nSHA-256 지문:\r\n"+fingerprint+
                        "\r\n\r\n실제 복합기의 주소와 인증서 지문이 일치하는지 확인해 주세요. 확인할 수 없다면 [아니요]를 선택하세요."+
                        "\r\n[예]를 선택하면 이 Windows 사용자 계정에서 이 장비 인증서만 기억합니다. 스캔 계정 정보는 해당 장비로 전송됩니다."+
                        "\r\n이 인증서를 신뢰하시겠습니까?";
                    // Button2 (No) is the default, so pressing Enter declines.
                    if(System.Windows.Forms.MessageBox.Show(message,"MELTATRA 장비 인증서 확인",
                        System.Windows.Forms.MessageBoxButtons.YesNo,
                        System.Windows.Forms.MessageBoxIcon.Warning,
                        System.Windows.Forms.MessageBoxDefaultButton.Button2)!=System.Windows.Forms.DialogResult.Yes)
                        throw new InvalidOperationException("장비 인증서 신뢰를 승인하지 않아 주소록을 저장하지 않았습니다.");
                    pins[origin]=fingerprint;
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    // The sealed map is written to a unique temp file and then swapped in, so the
                    // store is replaced as a whole; finally removes the temp file if the swap did
                    // not consume it.
                    string temp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
                    try{File.WriteAllBytes(temp,Seal(pins));
                        if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);}
                    finally{if(File.Exists(temp))File.Delete(temp);}
                }
                // An Approval is returned both for a matching pin and for a certificate the user
                // has just approved.
                return new Approval{Origin=origin,Fingerprint=fingerprint,Spki=SpkiHash(certificate)};
            }
        }
        internal sealed class Approval{public string Origin,Fingerprint,Spki;}
    }
}
