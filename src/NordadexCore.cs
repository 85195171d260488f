/*
 * Holds the launcher's settings and game list, plus static helpers. The helpers quote process
 * arguments, run an external program with a timeout, and read an APK's package name from its
 * binary manifest. They also pick ready device serials out of device-list output. ApkPackage must
 * see the manifest's string pool before the manifest element, because attribute names and values
 * are indexes into that pool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

namespace CyviTra {
    public class Game { public string Name; public string Package; public string File; }
    public class Config {
        public string Adb = ""; public string Engine = ""; public string Avd = ""; public string Endpoint = "127.0.0.1:5555";
        public bool SoftwareMode; public List<Game> Games = new List<Game>();
    }
    /// <summary>
    /// Code holds the process exit code, and Text holds standard output, a newline, then standard
    /// error.
    /// </summary>
    public class Result { public int Code; public string Text; }

    public static class Core {
        /// <summary>
        /// Wraps s in quotes by counting the backslashes in each run. A run followed by a quote is
        /// doubled plus one, so a\" becomes a\\\". A run followed by any other character stays as
        /// it is.
        /// </summary>
        public static string Quote(string s) {
            StringBuilder r = new StringBuilder("\"");
            int b = 0;
            foreach (char c in s) {
                if (c == '\\') b++;
                else {
                    if (c == '"') { r.Append('\\', b * 2 + 1); r.Append(c); }
                    else { r.Append('\\', b); r.Append(c); }
                    b = 0;
                }
            }
            // Doubles trailing backslashes so they cannot escape the closing quote, so C:\dir\
            // becomes "C:\dir\\".
            r.Append('\\', b * 2);
            r.Append('"');
            return r.ToString();
        }

        public static async System.Threading.Tasks.Task<Result> Run(string exe, string args, int timeout = 30000) {
            return await System.Threading.Tasks.Task.Run(async () => {
                using (Process p = new Process()) {
                    var psi = new ProcessStartInfo(exe, args);
                    psi.UseShellExecute = false; psi.CreateNoWindow = true;
                    psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                    p.StartInfo = psi; p.Start();
                    // Both pipes are drained before waiting, so a child that fills one pipe cannot
                    // block while WaitForExit waits on it.
                    var outTask = p.StandardOutput.ReadToEndAsync(); var errTask = p.StandardError.ReadToEndAsync();
                    // On timeout the process is killed, ignoring a failed kill, and an exception
                    // is thrown instead of returning a Result.
                    if (!p.WaitForExit(timeout)) { try { p.Kill(); } catch {} throw new Exception("İşlem zaman aşımına uğradı. Bağlantıyı kontrol edin."); }
                    var r = new Result { Code = p.ExitCode };
                    r.Text = await outTask + "\n" + await errTask;
                    return r;
                }
            });
        }

        public static bool ValidPackage(string s) {
            // Requires at least two dot-separated segments that each start with a letter or
            // underscore, so "com.game" passes and "game" or "1a.b" fail.
            return s != null && Regex.IsMatch(s, @"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)+$");
        }

        /// <summary>
        /// Reads a UTF-8 string-pool length: if the high bit is clear one byte is used, otherwise
        /// two bytes, so 0x81 0x05 gives 261.
        /// </summary>
        private static int Len8(byte[] b, ref int p) {
            int n = b[p++];
            if ((n & 0x80) == 0) return n;
            int low = b[p++];
            return ((n & 0x7F) << 8) | low;
        }

        /// <summary>
        /// Reads a UTF-16 length in 16-bit units, widening to 31 bits when the first unit's high
        /// bit is set.
        /// </summary>
        private static int Len16(byte[] b, ref int p) {
            int n = BitConverter.ToUInt16(b, p);
            p += 2;
            if ((n & 0x8000) != 0) { n = ((n & 0x7FFF) << 16) | BitConverter.ToUInt16(b, p); p += 2; }
            return n;
        }

        public static string ApkPackage(string path) {
            using (ZipArchive zip = ZipFile.OpenRead(path)) {
                var entry = zip.GetEntry("AndroidManifest.xml");
                if (entry == null) throw new Exception("APK içinde AndroidManifest.xml bulunamadı.");
                if (entry.Length > 16 * 1024 * 1024) throw new Exception("APK manifesti beklenenden büyük.");
                byte[] data; using (var s = entry.Open()) using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); data = ms.ToArray(); }
                List<string> strings = new List<string>();
                // Type 0x0003 marks a binary XML document; anything else is rejected.
                if (data.Length < 8 || BitConverter.ToUInt16(data, 0) != 0x0003) throw new Exception("Standart Android APK manifesti okunamadı.");
                int headerSize = BitConverter.ToUInt16(data, 2), pos = headerSize;
                while (pos + 8 <= data.Length) {
                    int type = BitConverter.ToUInt16(data, pos), headerLen = BitConverter.ToUInt16(data, pos + 2);
                    int chunkSize = BitConverter.ToInt32(data, pos + 4);
                    // Rejects chunk sizes below a header or past the buffer end, so pos always
                    // advances and stays in range.
                    if (chunkSize < 8 || chunkSize > data.Length - pos) throw new Exception("APK manifesti bozuk.");
                    if (type == 0x0001) {
                        // Chunk type 0x0001 is the string pool; count, flags and the string data
                        // start sit at fixed offsets after the header.
                        int count = BitConverter.ToInt32(data, pos + 8), flags = BitConverter.ToInt32(data, pos + 16), start = BitConverter.ToInt32(data, pos + 20);
                        if (count < 0 || count > 100000 || headerLen + count * 4 > chunkSize) throw new Exception("APK metin tablosu geçersiz.");
                        for (int i = 0; i < count; i++) {
                            int p = pos + start + BitConverter.ToInt32(data, pos + headerLen + i * 4);
                            // The first UTF-8 length is skipped; the second is the byte count that
                            // is decoded.
                            if ((flags & 0x100) != 0) { Len8(data, ref p); int blen = Len8(data, ref p); strings.Add(Encoding.UTF8.GetString(data, p, blen)); }
                            else { int wlen = Len16(data, ref p); strings.Add(Encoding.Unicode.GetString(data, p, wlen * 2)); }
                        }
                    }
                    // Type 0x0102 is a start element; p skips the node header, line number and
                    // comment.
                    if (type == 0x0102) {
                        int p = pos + 16, nameIndex = BitConverter.ToInt32(data, p + 4);
                        if (nameIndex >= 0 && nameIndex < strings.Count && strings[nameIndex] == "manifest") {
                            int attrStart = BitConverter.ToUInt16(data, p + 8), attrSize = BitConverter.ToUInt16(data, p + 10), attrCount = BitConverter.ToUInt16(data, p + 12);
                            for (int i = 0; i < attrCount; i++) {
                                int a = p + attrStart + i * attrSize;
                                int attrName = BitConverter.ToInt32(data, a + 4), raw = BitConverter.ToInt32(data, a + 8), value = BitConverter.ToInt32(data, a + 16);
                                if (attrName >= 0 && attrName < strings.Count && strings[attrName] == "package") {
                                    // Prefers the raw string index and falls back to the typed
                                    // value's data when no raw string is stored.
                                    int vidx = raw >= 0 ? raw : value;
                                    if (vidx >= 0 && vidx < strings.Count && ValidPackage(strings[vidx])) return strings[vidx];
                                }
                            }
                        }
                    }
                    pos += chunkSize;
                }
            }
            // Reached when no manifest element yields a valid package attribute.
            throw new Exception("APK paket adı bulunamadı.");
        }

        public static List<string> Devices(string text) {
            string[] lines = text.Split('\n');
            // Keeps only lines whose second column is exactly "device", returning the first
            // column, so "emulator-5554 device" yields "emulator-5554" while offline or
            // unauthorized entries and the header are dropped.
            return lines.Select(x => x.Trim()).Where(x => Regex.IsMatch(x, @"^\S+\s+device(\s|$)")).Select(x => Regex.Split(x, @"\s+")[0]).ToList();
        }
    }
}
