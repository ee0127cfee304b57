/*
 * Carries two boolean flags, a path string and an initially empty list of note strings.
 */
using System.Collections.Generic;
using System.IO;

namespace PrinterSetup
{
    internal class ScanShareResult
    {
        public bool UserCreated;
        public bool ShareExisted;
        public string Path;
        public List<string> Notes = new List<string>();
    }
}
