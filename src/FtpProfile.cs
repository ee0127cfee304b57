/*
 * Stores FTP settings, namely folder, user and port, as a small XML document under the common
 * application data folder. Save writes an ftp root with three child elements, creating the
 * directory first. Load reads them back, returns null when the file is missing and throws when the
 * content is malformed or blank.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace PrinterSetup
{
    internal class FtpProfile
    {
        public string Folder;
        public string User;
        public int Port;
        public static string FileName { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PNRSetup", "ftp-settings.xml"); } }

        public void Save(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            new XDocument(new XElement("ftp", new XElement("folder", Folder), new XElement("user", User), new XElement("port", Port))).Save(file);
        }

        public static FtpProfile Load(string file)
        {
            if (!File.Exists(file)) return null;
            // DTD processing is prohibited and no resolver is set, so a document containing a DTD
            // throws instead of being processed.
            using (XmlReader reader = XmlReader.Create(file, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                XElement root = XDocument.Load(reader).Root; int port;
                // The root must be named ftp, and port must parse within 1–65535; a missing
                // element, "0" or "70000" all throw.
                if (root == null || root.Name != "ftp" || !int.TryParse((string)root.Element("port"), out port) || port < 1 || port > 65535) throw new Exception("FTP 저장 설정을 확인해 주세요.");
                string folder = (string)root.Element("folder"), user = (string)root.Element("user");
                // A blank or missing folder or user throws, including values that Save wrote as
                // empty elements from null fields.
                if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(user)) throw new Exception("FTP 저장 설정이 비어 있어요.");
                return new FtpProfile { Folder = folder, User = user, Port = port };
            }
        }
    }
}
