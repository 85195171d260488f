/*
 * Turns an Android game package into something a bundled Windows game engine can run, then
 * launches it. The engine archive is copied out of the executing assembly's embedded resources,
 * checked against a SHA-512 hash, and unpacked under Root. Each game's assets are repacked into a
 * zip cached by package name and the APK's SHA-256. Callers are expected to await PrepareEngine
 * and PrepareGame before calling Start with the returned pack path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace CyviTra
{
    public class NativeRuntime
    {
        public const string Version = "4.7.2";
        private const string EngineName = "Godot_v4.7.2-stable_win64.exe";
        private const string ZipHash = "83decd58fdf67b9d657958a1ae6bf1929c20785315a81effe245874cdc57acb709bf868e00778a96984338c1b29dafdb453c6847747694621c6ecf5da2259993";
        public readonly string Root;
        public string Engine { get { return Path.Combine(Root, "engine", Version, EngineName); } }
        public NativeRuntime(string root) { Root=Path.GetFullPath(root); }
        /// <summary>
        /// Returns true only when the zip has assets/project.binary and an assets/assets.sparsepck
        /// entry of at least 20 bytes. Those 20 bytes are five uint32 header fields: the first four
        /// must equal fixed values and the fifth must be at most 2.
        /// </summary>
        public static bool Supported(string apk)
        {
            if(!File.Exists(apk)) return false;
            using(var z=ZipFile.OpenRead(apk))
            { if(z.GetEntry("assets/project.binary")==null) return false; var p=z.GetEntry("assets/assets.sparsepck"); if(p==null || p.Length<20)return false; using(var r=new BinaryReader(p.Open()))return r.ReadUInt32()==0x43504447 && r.ReadUInt32()==4 && r.ReadUInt32()==4 && r.ReadUInt32()==7 && r.ReadUInt32()<=2; }
        }
        private static string Sha(string file, bool sha512)
        { using(var h=(HashAlgorithm)(sha512?SHA512.Create():SHA256.Create()))using(var s=File.OpenRead(file))return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant(); }
        /// <summary>
        /// Returns early when the engine file already exists with the expected byte size, so
        /// extraction runs only on first use or after the file has changed.
        /// </summary>
        public async Task PrepareEngine(CancellationToken ct)
        { if(File.Exists(Engine)&&new FileInfo(Engine).Length==180858888L)return;
          await Task.Run(()=>{
            Directory.CreateDirectory(Path.GetDirectoryName(Engine));
            var tmp=Path.Combine(Path.GetDirectoryName(Engine),"runtime.zip");
            using(var input=Assembly.GetExecutingAssembly().GetManifestResourceStream("nordadex.godot47")){if(input==null)throw new Exception("EXE içindeki Windows oyun motoru bulunamadı. V3 dosyasını yeniden indirin.");using(var output=File.Create(tmp))Copy(input,output,ct);}
            ct.ThrowIfCancellationRequested();
            // The hash is compared before extraction, so an archive that does not match is never
            // unpacked.
            if(Sha(tmp,true)!=ZipHash)throw new Exception("Windows oyun motoru doğrulanamadı. EXE dosyasını yeniden indirin.");
            RuntimeSetup.ExtractSafe(tmp,Path.GetDirectoryName(Engine),ct);File.Delete(tmp);
            foreach(var n in new[]{"LICENSE-GODOT.txt","COPYRIGHT-GODOT.txt"}){using(var input=Assembly.GetExecutingAssembly().GetManifestResourceStream("nordadex."+n))if(input!=null)using(var output=File.Create(Path.Combine(Path.GetDirectoryName(Engine),n)))input.CopyTo(output);}
            // The size is checked again after extraction, because ExtractSafe succeeding does not
            // prove the expected executable was produced.
            if(!File.Exists(Engine)||new FileInfo(Engine).Length!=180858888L)throw new Exception("Windows oyun motoru çıkarılamadı.");
          },ct);
        }
        /// <summary>
        /// Copies in 128 KiB chunks and checks for cancellation after each read, before that chunk
        /// is written.
        /// </summary>
        private static void Copy(Stream input,Stream output,CancellationToken ct){byte[] b=new byte[131072];int n;while((n=input.Read(b,0,b.Length))>0){ct.ThrowIfCancellationRequested();output.Write(b,0,n);}}
        public async Task<string> PrepareGame(string apk,string package,CancellationToken ct)
        {
            if(!Core.ValidPackage(package))throw new Exception("Geçersiz oyun paket adı.");
            // The cache directory depends on the APK's contents, so the same APK returns the
            // existing pack. The zip is built under a .tmp name and renamed only when complete, so
            // a partial archive is never returned.
            return await Task.Run(()=>{ct.ThrowIfCancellationRequested();var hash=Sha(apk,false);var dir=Path.Combine(Root,"games",package,hash);Directory.CreateDirectory(dir);var pack=Path.Combine(dir,"game-v3.zip");if(File.Exists(pack))return pack;var tmp=pack+".tmp";if(File.Exists(tmp))File.Delete(tmp);
                // Keeps only files under assets/ (an empty Name means a directory entry) and
                // strips that prefix, so assets/res/a.png becomes res/a.png. Rejects paths with a
                // leading slash, a colon, a backslash, or . or .. segments. Stops once
                // uncompressed sizes exceed 2^31 bytes. project.binary is rewritten by
                // DesktopInput.
                try{using(var z=ZipFile.OpenRead(apk))using(var o=ZipFile.Open(tmp,ZipArchiveMode.Create))
                    { long total=0;foreach(var e in z.Entries){ct.ThrowIfCancellationRequested();var name=e.FullName;if(!name.StartsWith("assets/",StringComparison.Ordinal)||e.Name.Length==0)continue;name=name.Substring(7);if(name=="assets.sparsepck"||name=="_cl_"||name.StartsWith("dexopt/",StringComparison.Ordinal))continue;if(name.StartsWith("/")||name.Contains(":")||name.Contains("\\")||name.Split('/').Any(x=>x=="..")||name.Split('/').Any(x=>x=="."))throw new Exception("APK içindeki oyun dosyası yolu geçersiz.");total+=e.Length;if(total>2147483648L)throw new Exception("Bu Windows çalışma modu en fazla 2 GB oyun verisini destekler.");using(var input=e.Open())using(var output=o.CreateEntry(name,CompressionLevel.Optimal).Open()){if(name=="project.binary"){using(var ms=new MemoryStream()){input.CopyTo(ms);var b=DesktopInput(ms.ToArray());output.Write(b,0,b.Length);}}else Copy(input,output,ct);}}}
                    // Any failure removes the .tmp file before rethrowing, so a later call starts
                    // clean.
                    File.Move(tmp,pack);return pack;}catch{if(File.Exists(tmp))File.Delete(tmp);throw;}},ct);
        }
        /// <summary>
        /// Parses a uint32 tag and record count, then for each record an int32 length and name
        /// bytes, followed by an int32 length and value bytes. The emulate_touch_from_mouse value
        /// is replaced with eight bytes {1,0,0,0,1,0,0,0}. If that setting is absent, it is
        /// appended and the count at offset 4 is rewritten, so a file with 3 records becomes 4.
        /// </summary>
        public static byte[] DesktopInput(byte[] bytes)
        { using(var r=new BinaryReader(new MemoryStream(bytes)))using(var ms=new MemoryStream())using(var w=new BinaryWriter(ms))
          {
            if(r.ReadUInt32()!=0x47464345)throw new Exception("Godot oyun ayarları okunamadı.");var n=r.ReadUInt32();if(n>100000)throw new Exception("Godot oyun ayarları geçersiz.");var target="input_devices/pointing/emulate_touch_from_mouse";bool set=false;w.Write(0x47464345u);w.Write(n);
            for(uint i=0;i<n;i++){int ln=r.ReadInt32();if(ln<0||ln>bytes.Length)throw new Exception("Oyun ayarı adı geçersiz.");var name=r.ReadBytes(ln);int vn=r.ReadInt32();if(vn<0||vn>bytes.Length)throw new Exception("Oyun ayarı değeri geçersiz.");var value=r.ReadBytes(vn);if(value.Length!=vn)throw new Exception("Oyun ayarları eksik.");if(Encoding.UTF8.GetString(name)==target){value=new byte[]{1,0,0,0,1,0,0,0};set=true;}w.Write(name.Length);w.Write(name);w.Write(value.Length);w.Write(value);}
            if(!set){var name=Encoding.UTF8.GetBytes(target);w.Write(name.Length);w.Write(name);w.Write(8);w.Write(1u);w.Write(1u);ms.Position=4;w.Write(n+1);}
            w.Flush();return ms.ToArray();
          }
        }
        /// <summary>
        /// Starts the engine on the pack in windowed compatibility rendering and writes its log to
        /// the given path. The working directory is the pack's folder.
        /// </summary>
        public Process Start(string pack,string log) { var psi=new ProcessStartInfo(Engine,"--main-pack "+Core.Quote(pack)+" --rendering-method gl_compatibility --rendering-driver opengl3 --windowed --log-file "+Core.Quote(log)){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(pack)}; return Process.Start(psi); }
        /// <summary>
        /// Returns the last 15 log lines, or a fixed message if the file cannot be read.
        /// </summary>
        public static string ExplainLog(string path) { try{return String.Join(Environment.NewLine, File.ReadAllLines(path).Reverse().Take(15).Reverse()); }catch{return "Oyun günlüğü oluşturulmadı.";} }
    }
}
