/*
 * Declares two data classes with only fields: a package record of strings plus a size, and a
 * progress message with a percent.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.Drawing;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CyviTra {
    public class SdkPackage {
        public string Id, Url, Sha1, License, Folder, Required;
        public long Size;
    }

    public class SetupProgress {
        public string Message;
        public int Percent;
    }
}
