using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CyviTra.Tests {
    /// <summary>
    /// Drives the program's window as Main builds it, on the one UI thread of the tests, with a fresh
    /// data folder and device state. Message boxes are recorded and answered with Reply; any other dialog goes to OnDialog.
    /// </summary>
    public static class Ui {
        public static readonly string Repo = Up(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string Stubs = Path.Combine(Repo, "build", "stubs");
        public static string Data, Temp;
        public static List<string> Messages = new List<string>();
        public static DialogResult Reply = DialogResult.OK;
        public static Action<Form> OnDialog = f => { };
        static string Up(string d) { while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/')); return d; }

        /// <summary>A new data folder (XDG_DATA_HOME), working folder and stand-in device state; run before Run.</summary>
        public static void Fresh() {
            Temp = Path.Combine(Path.GetTempPath(), "nordadex-tests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp); Data = Path.Combine(Temp, "NordadexApkPlayer");
            Messages.Clear(); Reply = DialogResult.OK; OnDialog = Dismiss; Environment.SetEnvironmentVariable("ANDROID_HOME", null);
            Environment.SetEnvironmentVariable("ANDROID_STANDIN_STATE", Path.Combine(Temp, "state"));
        }

        /// <summary>
        /// One UI thread serves every test: Mono's WinForms loses await continuations after a modal
        /// dialog on a second UI thread.
        /// </summary>
        static readonly Form host = Host();
        static Form Host() {
            Form h = null; var ready = new ManualResetEvent(false);
            var thread = new Thread(() => { h = new Form { ShowInTaskbar = false, Opacity = 0 }; h.Load += (s, e) => ready.Set(); Application.Run(h); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.WaitOne(); return h;
        }

        public static void Run(Func<Player, Task> script, bool automatic = false, params string[] files) {
            Exception error = null; var done = new ManualResetEvent(false);
            host.BeginInvoke((Action)(() => {
                var form = new Player(automatic); var seen = new HashSet<Form>();
                foreach (var f in files) Field<Queue<string>>(form, "pending").Enqueue(f);
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) if (f != form && f != host && f.Visible && seen.Add(f)) form.BeginInvoke((Action)(() => Answer(f))); };
                timer.Start(); form.Shown += async (s, e) => { try { await Idle(form); await script(form); await Idle(form); } catch (Exception ex) { error = ex; } timer.Dispose(); foreach (var g in Field<Dictionary<string, Process>>(form, "nativeGames").Values) try { g.Kill(); } catch { } form.Close(); done.Set(); };
                form.Show();
            }));
            if (!done.WaitOne(TimeSpan.FromMinutes(4))) { host.BeginInvoke((Action)(() => { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != host).ToList()) f.Dispose(); })); throw new TimeoutException("window did not finish"); }
            if (error != null) throw error;
        }
        static void Answer(Form f) {
            var text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (text == null) { OnDialog(f); return; }
            Messages.Add((string)text.GetValue(f)); f.DialogResult = Reply;
        }

        /// <summary>Closes a dialog, again until it is gone (the setup window closes itself once cancelled).</summary>
        public static async void Dismiss(Form f) { while (f.Visible) { f.Close(); await Task.Delay(300); } }

        public static async Task Until(Func<bool> done, int seconds = 60) {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(100))
                if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
        }
        public static Task Idle(Player p) { return Until(() => !Field<bool>(p, "busy") && Field<Queue<string>>(p, "pending").Count == 0, 180); }
        public static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
        public static string Log(Player p) { return Field<TextBox>(p, "log").Text; }
        public static string Status(Player p) { return Field<Label>(p, "status").Text; }
        public static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }
        public static void Click(Control root, string text) { All(root).OfType<Button>().First(b => b.Text == text).PerformClick(); }
        /// <summary>Clicks a button and waits for the guarded operation it starts.</summary>
        public static async Task Do(Player p, string button) { Click(p, button); await Task.Delay(200); await Idle(p); }

        /// <summary>
        /// An APK with the given entries; with a package, its binary manifest is made by Debian's
        /// aapt (UTF-16 pool).
        /// </summary>
        public static string Apk(string name, string package, params (string path, byte[] data)[] entries) {
            var apk = Path.Combine(Temp, name); Directory.CreateDirectory(Temp);
            if (package != null) {
                var dir = Path.Combine(Temp, "apk-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "AndroidManifest.xml"), "<manifest package=\"" + package + "\"><application/></manifest>");
                var r = Process.Start(new ProcessStartInfo("aapt", "package -f -M AndroidManifest.xml -F " + Core.Quote(apk)) { WorkingDirectory = dir, UseShellExecute = false });
                r.WaitForExit(); if (r.ExitCode != 0) throw new Exception("aapt failed");
            }
            using (var z = ZipFile.Open(apk, File.Exists(apk) ? ZipArchiveMode.Update : ZipArchiveMode.Create)) foreach (var e in entries) using (var s = z.CreateEntry(e.path).Open()) s.Write(e.data, 0, e.data.Length);
            return apk;
        }
        /// <summary>A binary manifest with a UTF-8 string pool: the manifest element and its package attribute.</summary>
        public static byte[] Manifest(string package) {
            var strings = new[] { "manifest", "package", package }; var pool = new MemoryStream(); var offsets = new List<int>();
            foreach (var s in strings) { offsets.Add((int)pool.Length); var b = Encoding.UTF8.GetBytes(s); pool.WriteByte((byte)s.Length); pool.WriteByte((byte)b.Length); pool.Write(b, 0, b.Length); pool.WriteByte(0); }
            while (pool.Length % 4 != 0) pool.WriteByte(0);
            var ms = new MemoryStream(); var w = new BinaryWriter(ms); int poolSize = 28 + 4 * strings.Length + (int)pool.Length;
            w.Write((ushort)3); w.Write((ushort)8); w.Write(8 + poolSize + 56);
            w.Write((ushort)1); w.Write((ushort)28); w.Write(poolSize); w.Write(strings.Length); w.Write(0); w.Write(0x100); w.Write(28 + 4 * strings.Length); w.Write(0);
            foreach (var o in offsets) w.Write(o); w.Write(pool.ToArray());
            w.Write((ushort)0x102); w.Write((ushort)16); w.Write(56); w.Write(1); w.Write(-1); w.Write(-1); w.Write(0);
            foreach (ushort v in new ushort[] { 20, 20, 1, 0, 0, 0 }) w.Write(v);
            w.Write(-1); w.Write(1); w.Write(2); w.Write((ushort)8); w.Write((byte)0); w.Write((byte)3); w.Write(2);
            return ms.ToArray();
        }
        /// <summary>A copy of the stand-in Android SDK (build/android-sdk) as ANDROID_HOME, with its AVD.</summary>
        public static string Sdk() {
            string sdk = Path.Combine(Temp, "sdk"), from = Path.Combine(Repo, "build", "android-sdk");
            foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) { var to = sdk + f.Substring(from.Length); Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(f, to); }
            Environment.SetEnvironmentVariable("ANDROID_HOME", sdk); Environment.SetEnvironmentVariable("ANDROID_AVD_HOME", Path.Combine(sdk, "avd")); return sdk;
        }
        public static readonly (string, byte[])[] Signed = { ("META-INF/CERT.SF", Text("x")), ("META-INF/CERT.RSA", Text("x")) };
        /// <summary>Ends, by id, every stand-in process that this test started (their command lines name its folder).</summary>
        public static void EndStandIns() { foreach (var id in Processes(Temp)) try { Process.GetProcessById(id).Kill(); } catch { } }
        public static bool Running(string name) { return Processes(Path.Combine(Temp, "sdk", name)).Any(); }
        /// <summary>Ids of the processes whose command line holds the given text.</summary>
        static List<int> Processes(string part) {
            var ids = new List<int>();
            foreach (var d in Directory.GetDirectories("/proc")) try { int id; if (int.TryParse(Path.GetFileName(d), out id) && File.ReadAllText(Path.Combine(d, "cmdline")).Contains(part)) ids.Add(id); } catch { }
            return ids;
        }

        /// <summary>Puts the engine stand-in where PrepareEngine would have extracted the engine.</summary>
        public static void Engine() {
            var engine = new NativeRuntime(Path.Combine(Data, "windows-runtime")).Engine; Directory.CreateDirectory(Path.GetDirectoryName(engine));
            File.Copy(Path.Combine(Stubs, Path.GetFileName(engine)), engine, true); using (var f = File.OpenWrite(engine)) f.SetLength(180858888L);
        }
        /// <summary>project.binary (ECFG) with the given settings.</summary>
        public static byte[] Ecfg(params (string name, byte[] value)[] settings) {
            var ms = new MemoryStream(); var w = new BinaryWriter(ms); w.Write(0x47464345u); w.Write(settings.Length);
            foreach (var s in settings) { var n = Encoding.UTF8.GetBytes(s.name); w.Write(n.Length); w.Write(n); w.Write(s.value.Length); w.Write(s.value); }
            return ms.ToArray();
        }
        public static byte[] Pack(params uint[] header) { var b = new byte[32]; for (int i = 0; i < header.Length; i++) BitConverter.GetBytes(header[i]).CopyTo(b, i * 4); return b; }
        public static readonly (string, byte[]) MainScene = ("application/run/main_scene", Text("res://main.tscn"));
        /// <summary>A Godot 4.7 game APK: project settings, a 4.7.2 pack, a few assets and the files that stay out.</summary>
        public static string GodotApk(string name, string package, byte[] project, uint minor = 7) {
            return Apk(name, package, ("assets/project.binary", project), ("assets/assets.sparsepck", Pack(0x43504447, 4, 4, minor, 2)),
                ("assets/main.tscn", Text("[gd_scene]")), ("assets/levels/one.tscn", Text("[gd_scene]")), ("assets/_cl_", Text("x")), ("assets/dexopt/baseline.prof", Text("x")));
        }
        public static byte[] Text(string s) { return Encoding.UTF8.GetBytes(s); }
    }
}
