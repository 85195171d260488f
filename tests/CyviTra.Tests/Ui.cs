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
    /// Drives the program's window as Main builds it, on a UI thread of its own, with a fresh data
    /// folder. Message boxes are recorded and answered with Reply; any other dialog goes to OnDialog.
    /// </summary>
    public static class Ui {
        public static readonly string Repo = Up(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string Stubs = Path.Combine(Repo, "build", "stubs");
        public static string Data, Temp;
        public static List<string> Messages = new List<string>();
        public static DialogResult Reply = DialogResult.OK;
        public static Action<Form> OnDialog = f => { };
        static string Up(string d) { while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/')); return d; }

        /// <summary>A new data folder (XDG_DATA_HOME) and working folder; run before Run.</summary>
        public static void Fresh() {
            Temp = Path.Combine(Path.GetTempPath(), "nordadex-tests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp); Data = Path.Combine(Temp, "NordadexApkPlayer");
            Messages.Clear(); Reply = DialogResult.OK; OnDialog = f => { };
        }

        public static void Run(Func<Player, Task> script, bool automatic = false, params string[] files) {
            Exception error = null;
            var thread = new Thread(() => {
                var form = new Player(automatic); var seen = new HashSet<Form>();
                foreach (var f in files) Field<Queue<string>>(form, "pending").Enqueue(f);
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) if (f != form && f.Visible && seen.Add(f)) form.BeginInvoke((Action)(() => Answer(f))); };
                form.Shown += async (s, e) => { timer.Start(); try { await Idle(form); await script(form); await Idle(form); } catch (Exception ex) { error = ex; } timer.Stop(); form.Close(); };
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA); thread.Start();
            if (!thread.Join(TimeSpan.FromMinutes(4))) throw new TimeoutException("window did not finish");
            if (error != null) throw error;
        }
        static void Answer(Form f) {
            var text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (text == null) { OnDialog(f); return; }
            Messages.Add((string)text.GetValue(f)); f.DialogResult = Reply;
        }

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

        /// <summary>An APK whose binary manifest Debian's aapt makes (UTF-16 pool), with extra entries.</summary>
        public static string Apk(string name, string package, params (string path, byte[] data)[] entries) {
            var dir = Path.Combine(Temp, "apk-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "AndroidManifest.xml"), "<manifest package=\"" + package + "\"><application/></manifest>");
            var apk = Path.Combine(Temp, name);
            var r = Process.Start(new ProcessStartInfo("aapt", "package -f -M AndroidManifest.xml -F " + Core.Quote(apk)) { WorkingDirectory = dir, UseShellExecute = false });
            r.WaitForExit(); if (r.ExitCode != 0) throw new Exception("aapt failed");
            using (var z = ZipFile.Open(apk, ZipArchiveMode.Update)) foreach (var e in entries) using (var s = z.CreateEntry(e.path).Open()) s.Write(e.data, 0, e.data.Length);
            return apk;
        }
        public static byte[] Text(string s) { return Encoding.UTF8.GetBytes(s); }
    }
}
