/*
 * Downloads, verifies and unpacks the Android platform-tools, emulator and an API 30 x86_64 system
 * image into a private root folder, then writes an emulator virtual device definition there.
 * `Plan` reads the two repository XML feeds and uses `SelectPackage` to produce one `SdkPackage`
 * per component. `Install` then passes each package through `Download` (resumable, size- and
 * SHA-1-checked), `ExtractSafe` into a staging folder, and a move into the SDK tree. The
 * `ready-v2` marker is written last, so `Ready` turns true only after a complete run. `StartInfo`
 * then launches the emulator with environment variables that point at this root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace CyviTra {
 public class RuntimeSetup {
  public const string AvdName="NORDADEX_Android_11";
  public readonly string Root;
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode)]static extern uint GetShortPathName(string path,StringBuilder buffer,uint size);
  /// <summary>
  /// Turns off legacy path handling and the long-path block for the whole process before any
  /// instance path is built, so paths deeper than the classic limit inside the SDK tree can be
  /// used.
  /// </summary>
  static RuntimeSetup(){AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling",false);AppContext.SetSwitch("Switch.System.IO.BlockLongPaths",false);}
  public string Sdk{get{return Path.Combine(Root,"sdk");}}
  public string Adb{get{return Path.Combine(Sdk,"platform-tools","adb.exe");}}
  public string Emulator{get{return Path.Combine(Sdk,"emulator","emulator.exe");}}
  public string AvdHome{get{return Path.Combine(Root,"avd");}}
  public string ImagePath{get{return Path.Combine(Sdk,"system-images","android-30","google_apis","x86_64");}}
  /// <summary>
  /// Asks Windows for the 8.3 short form of an existing path. It falls back to the input when the
  /// call returns 0 (failure) or a length that does not fit the buffer.
  /// </summary>
  public static string ShortPath(string path){var sb=new StringBuilder(32768);uint n=GetShortPathName(path,sb,(uint)sb.Capacity);return n>0&&n<sb.Capacity?sb.ToString():path;}
  /// <summary>
  /// The directory is created first because a short name can only be resolved for a path that
  /// already exists.
  /// </summary>
  public RuntimeSetup(string root){Directory.CreateDirectory(root);Root=ShortPath(Path.GetFullPath(root));}
  /// <summary>
  /// Requires the marker file as well as the three binaries, so a half-finished install whose files
  /// are present still reads as not ready.
  /// </summary>
  public bool Ready{get{return File.Exists(Adb)&&File.Exists(Emulator)&&File.Exists(Path.Combine(ImagePath,"system.img"))&&File.Exists(Path.Combine(Root,"ready-v2"));}}
  /// <summary>
  /// DTDs are prohibited and no resolver is set, so the feed cannot pull in external entities.
  /// </summary>
  public static XDocument ReadXml(string text){using(var r=System.Xml.XmlReader.Create(new StringReader(text),new System.Xml.XmlReaderSettings{DtdProcessing=System.Xml.DtdProcessing.Prohibit,XmlResolver=null}))return XDocument.Load(r);}
  static XElement Child(XElement e,string name){return e.Elements().First(x=>x.Name.LocalName==name);}
  static string Value(XElement e,string name){return Child(e,name).Value;}
  /// <summary>
  /// Picks the stable (`channel-0`) entry for `id` and its Windows or host-neutral archive. It
  /// resolves the download URL against `baseUrl` and returns it with its license text, size and
  /// lowercase SHA-1. Any missing element throws through `First`/`Child`.
  /// </summary>
  public static SdkPackage SelectPackage(XDocument doc,string id,string baseUrl,string folder,string required){
   var matches=doc.Root.Elements().Where(x=>x.Name.LocalName=="remotePackage"&&(string)x.Attribute("path")==id);
   var pkg=matches.FirstOrDefault(x=>x.Elements().Any(c=>c.Name.LocalName=="channelRef"&&(string)c.Attribute("ref")=="channel-0"));
   if(pkg==null)throw new Exception("Kararlı Android paketi bulunamadı: "+id);
   // An archive with no `host-os` child is taken as usable on any host; otherwise its `host-os`
   // must be exactly `windows`. The first match in document order wins.
   var archive=Child(pkg,"archives").Elements().FirstOrDefault(x=>!x.Elements().Any(c=>c.Name.LocalName=="host-os")||Value(x,"host-os")=="windows");
   if(archive==null)throw new Exception("Windows paketi bulunamadı: "+id);
   var complete=Child(archive,"complete");
   // A relative feed URL such as `x.zip` resolves under `baseUrl`; an absolute one replaces it,
   // which is why the host and path are checked on the next line.
   var uri=new Uri(new Uri(baseUrl),Value(complete,"url"));
   if(uri.Scheme!="https"||uri.Host!="dl.google.com"||!uri.AbsolutePath.StartsWith("/android/repository/"))throw new Exception("Android indirme adresi doğrulanamadı.");
   string licenseRef=(string)Child(pkg,"uses-license").Attribute("ref");
   string license=doc.Root.Elements().First(x=>x.Name.LocalName=="license"&&(string)x.Attribute("id")==licenseRef).Value;
   string sha=Value(complete,"checksum").Trim().ToLowerInvariant();
   if(!Regex.IsMatch(sha,"^[a-f0-9]{40}$"))throw new Exception("Paket sağlama toplamı geçersiz.");
   // `long.Parse` throws on a missing or non-numeric size, so a package is never returned without
   // a size.
   return new SdkPackage{Id=id,Url=uri.AbsoluteUri,Sha1=sha,Size=long.Parse(Value(complete,"size")),License=license,Folder=folder,Required=required};
  }
  public static async Task<List<SdkPackage>> Plan(CancellationToken ct){
   // OR-ing keeps whatever protocols were already enabled and adds TLS 1.2.
   ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
   using(var http=new HttpClient()){http.Timeout=TimeSpan.FromSeconds(90);
    // The token is not passed to the request itself, so cancellation is only noticed after each
    // feed finishes downloading.
    var repoText=await http.GetStringAsync("https://dl.google.com/android/repository/repository2-1.xml");ct.ThrowIfCancellationRequested();
    var imgText=await http.GetStringAsync("https://dl.google.com/android/repository/sys-img/google_apis/sys-img2-1.xml");ct.ThrowIfCancellationRequested();
    var repo=ReadXml(repoText);var img=ReadXml(imgText);
    return new List<SdkPackage>{
     SelectPackage(repo,"platform-tools","https://dl.google.com/android/repository/","platform-tools","adb.exe"),
     SelectPackage(repo,"emulator","https://dl.google.com/android/repository/","emulator","emulator.exe"),
     SelectPackage(img,"system-images;android-30;google_apis;x86_64","https://dl.google.com/android/repository/sys-img/google_apis/","system-images/android-30/google_apis/x86_64","system.img")};
   }
  }
  /// <summary>
  /// Produces lowercase hex without separators, the same form `SelectPackage` stores in `Sha1`.
  /// </summary>
  static string Hash(string file){using(var fs=File.OpenRead(file))using(var sha=SHA1.Create())return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// The length check runs first, so a wrongly sized file is rejected without hashing.
  /// </summary>
  public static bool Verify(string file,SdkPackage p){return File.Exists(file)&&new FileInfo(file).Length==p.Size&&Hash(file)==p.Sha1;}
  /// <summary>
  /// The `\\?\` prefix lets the extraction calls accept paths beyond the legacy length limit.
  /// </summary>
  static string LongPath(string path){return path.StartsWith(@"\\?\")?path:@"\\?\"+path;}
  public static void ExtractSafe(string zip,string destination,CancellationToken ct){
   // The trailing separator stops a sibling such as `dest2` from passing the prefix check meant
   // for `dest`.
   string full=Path.GetFullPath(destination)+Path.DirectorySeparatorChar;Directory.CreateDirectory(full);
   using(var archive=ZipFile.OpenRead(zip)){foreach(var e in archive.Entries){ct.ThrowIfCancellationRequested();string target=Path.GetFullPath(Path.Combine(full,e.FullName));
    if(!target.StartsWith(full,StringComparison.OrdinalIgnoreCase))throw new Exception("Paket klasör sınırını aşıyor.");
    // Entries with an empty `Name` are directory entries (their full name ends in a slash).
    if(string.IsNullOrEmpty(e.Name))Directory.CreateDirectory(LongPath(target));
    else{Directory.CreateDirectory(LongPath(Path.GetDirectoryName(target)));e.ExtractToFile(LongPath(target),true);}
   }}
  }
  /// <summary>
  /// Returns at once when `file` already verifies. Otherwise it downloads into `file.part`,
  /// resuming from that file's length, verifies the result and renames it to `file`.
  /// </summary>
  public async Task Download(SdkPackage p,string file,IProgress<SetupProgress> progress,CancellationToken ct){
   if(await Task.Run(()=>Verify(file,p),ct))return;
   string partial=file+".part";Directory.CreateDirectory(Path.GetDirectoryName(file));
   // A part file at or beyond the expected size is discarded and the transfer starts from zero.
   long start=File.Exists(partial)?new FileInfo(partial).Length:0;if(start>=p.Size){File.Delete(partial);start=0;}
   // A 200 reply instead of 206 means the server ignored the range, so `start` is reset and the
   // part file is recreated. A 206 reply must report a range beginning exactly at `start`.
   using(var http=new HttpClient()){http.Timeout=TimeSpan.FromHours(2);using(var req=new HttpRequestMessage(HttpMethod.Get,p.Url)){if(start>0)req.Headers.Range=new System.Net.Http.Headers.RangeHeaderValue(start,null);using(var res=await http.SendAsync(req,HttpCompletionOption.ResponseHeadersRead,ct)){res.EnsureSuccessStatusCode();if(res.StatusCode!=System.Net.HttpStatusCode.PartialContent)start=0;else if(res.Content.Headers.ContentRange==null||res.Content.Headers.ContentRange.From!=start)throw new Exception("İndirmeye devam yanıtı geçersiz.");
     using(var input=await res.Content.ReadAsStreamAsync()){using(var output=new FileStream(partial,start>0?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.None,131072,true)){
      var buffer=new byte[131072];long done=start;var last=DateTime.MinValue;int read;
      while((read=await input.ReadAsync(buffer,0,buffer.Length,ct))>0){await output.WriteAsync(buffer,0,read,ct);done+=read;if(done>p.Size)throw new Exception("İndirilen dosya beklenen boyutu aşıyor.");
       // Progress is reported at most every 250 ms. For example, 50 MB done of 200 MB reports 25%.
       if((DateTime.UtcNow-last).TotalMilliseconds>250){progress.Report(new SetupProgress{Percent=(int)(done*100/p.Size),Message=p.Id+" — "+(done/1048576)+" / "+(p.Size/1048576)+" MB"});last=DateTime.UtcNow;}
      }}
    }}}}
   progress.Report(new SetupProgress{Percent=100,Message="Dosya bütünlüğü doğrulanıyor…"});
   // A part file that fails verification is deleted so the next attempt starts clean.
   if(!await Task.Run(()=>Verify(partial,p),ct)){File.Delete(partial);throw new Exception("İndirme doğrulanamadı. Tekrar deneyin; bozuk dosya kullanılmadı.");}
   if(File.Exists(file))File.Delete(file);File.Move(partial,file);
  }
  /// <summary>
  /// Refuses 32-bit Windows and less than 14 GB free. It then installs each package not already
  /// marked as current, creates the virtual device, records the accepted license texts, and writes
  /// `ready-v2` last.
  /// </summary>
  public async Task Install(List<SdkPackage> plan,IProgress<SetupProgress> progress,CancellationToken ct){
   if(!Environment.Is64BitOperatingSystem)throw new Exception("Android motoru 64 bit Windows gerektirir.");
   Directory.CreateDirectory(Root);var drive=new DriveInfo(Path.GetPathRoot(Root));if(drive.AvailableFreeSpace<(long)14*1024*1024*1024)throw new Exception("Android kurulumu için en az 14 GB boş disk alanı gerekli.");
   foreach(var p in plan){ct.ThrowIfCancellationRequested();
    string dir=Path.Combine(Sdk,p.Folder.Replace('/',Path.DirectorySeparatorChar));
    string marker=Path.Combine(dir,"nordadex-package.sha1");
    // The `nordadex-package.sha1` marker holding this package's checksum plus the required file
    // together mean this exact version is already in place.
    if(File.Exists(Path.Combine(dir,p.Required))&&File.Exists(marker)&&File.ReadAllText(marker)==p.Sha1)continue;
    // Naming the cached zip by its checksum keeps different versions from sharing a part file.
    string zip=Path.Combine(Root,"cache",p.Sha1+".zip");await Download(p,zip,progress,ct);
    string staging=Path.Combine(Root,"cache","extract-"+Guid.NewGuid().ToString("N"));
    progress.Report(new SetupProgress{Message=p.Id+" hazırlanıyor…",Percent=100});
    await Task.Run(()=>ExtractSafe(zip,staging,ct),ct);
    // `Single` throws unless the archive unpacked to exactly one top-level folder, which becomes
    // the package directory.
    string extracted=Directory.GetDirectories(staging).Single();
    if(!File.Exists(Path.Combine(extracted,p.Required)))throw new Exception("Android paket içeriği beklenen yapıda değil.");
    Directory.CreateDirectory(Path.GetDirectoryName(dir));
    // An existing directory is renamed aside with a timestamp, not deleted.
    if(Directory.Exists(dir)){string old=dir+".previous-"+DateTime.Now.ToString("yyyyMMddHHmmss");Directory.Move(dir,old);}
    // The marker is written only after the move succeeds, so an interrupted install is redone on
    // the next run. The staging folder must be empty by then, because the non-recursive delete
    // fails otherwise.
    Directory.Move(extracted,dir);Directory.Delete(staging,false);File.WriteAllText(marker,p.Sha1);File.Delete(zip);
   }
   CreateAvd();
   // Identical license texts shared by several packages are written once.
   File.WriteAllText(Path.Combine(Root,"license-accepted.txt"),DateTime.UtcNow.ToString("s")+"\n"+string.Join("\n\n",plan.Select(x=>x.License).Distinct()),Encoding.UTF8);
   File.WriteAllText(Path.Combine(Root,"ready-v2"),"2.0");
   progress.Report(new SetupProgress{Message="Android bileşenleri hazır.",Percent=100});
  }
  /// <summary>
  /// The top-level `.ini` is always rewritten with the current path, but `config.ini` is written
  /// only when absent, so later edits to it survive reinstalls.
  /// </summary>
  public void CreateAvd(){
   Directory.CreateDirectory(AvdHome);string avd=Path.Combine(AvdHome,AvdName+".avd");Directory.CreateDirectory(avd);
   File.WriteAllText(Path.Combine(AvdHome,AvdName+".ini"),"avd.ini.encoding=UTF-8\npath="+avd+"\ntarget=android-30\n",new UTF8Encoding(false));
   string cfg=Path.Combine(avd,"config.ini");
   if(!File.Exists(cfg))File.WriteAllText(cfg,"AvdId="+AvdName+"\navd.ini.displayname=NORDADEX APK Player\navd.ini.encoding=UTF-8\nabi.type=x86_64\nimage.sysdir.1="+ImagePath+Path.DirectorySeparatorChar+"\ntag.id=google_apis\ntag.display=Google APIs\ntarget=android-30\nhw.cpu.arch=x86_64\nhw.cpu.ncore=4\nhw.ramSize=3072\nhw.lcd.width=1280\nhw.lcd.height=720\nhw.lcd.density=240\nhw.gpu.enabled=yes\nhw.gpu.mode=auto\nhw.keyboard=yes\nhw.mainKeys=no\nhw.audioInput=yes\nhw.accelerometer=yes\nhw.sensors.orientation=yes\nhw.camera.back=none\nhw.camera.front=none\ndisk.dataPartition.size=4G\nshowDeviceFrame=no\nskin.dynamic=yes\nskin.name=1280x720\nfastboot.forceColdBoot=yes\nPlayStore.enabled=false\n",new UTF8Encoding(false));
  }
  /// <summary>
  /// Runs the emulator hidden from its own folder, with the SDK, AVD and emulator home variables
  /// all pointing inside `Root`. The emulator home folder is created here because it may not exist
  /// yet.
  /// </summary>
  public ProcessStartInfo StartInfo(string args){var info=new ProcessStartInfo(Emulator,args){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(Emulator)};
   info.EnvironmentVariables["ANDROID_SDK_ROOT"]=Sdk;info.EnvironmentVariables["ANDROID_HOME"]=Sdk;info.EnvironmentVariables["ANDROID_AVD_HOME"]=AvdHome;info.EnvironmentVariables["ANDROID_EMULATOR_HOME"]=Path.Combine(Root,"android-home");Directory.CreateDirectory(info.EnvironmentVariables["ANDROID_EMULATOR_HOME"]);return info;}
 }
}
