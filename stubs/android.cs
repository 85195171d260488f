// Stand-ins for the Android tools that the program drives: adb.exe, the Android emulator
// (emulator.exe) and scrcpy.exe. They can't run here, so each is a small program built from this
// file (mcs -main:Adb / Emulator / Scrcpy). The devices' state is kept in one folder that they share:
// $ANDROID_STANDIN_STATE, else ~/.android/standin. A running emulator stand-in answers adb on
// 127.0.0.1:PORT+1 with its serial and whether its boot has completed; installed packages and the
// running one are kept in a folder named after that serial.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

static class State {
    public static readonly string Root = Environment.GetEnvironmentVariable("ANDROID_STANDIN_STATE") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".android", "standin");
    /// <summary>What answers on the port: the device's serial and its boot state ("1" once booted); null when nothing answers.</summary>
    public static string[] Ask(int port) {
        try { using (var c = new TcpClient()) { if (!c.ConnectAsync(IPAddress.Loopback, port).Wait(2000)) return null; using (var r = new StreamReader(c.GetStream())) return r.ReadLine().Split(' '); } }
        catch { return null; }
    }
}

static class Emulator {
    static int Main(string[] args) {
        string home = Environment.GetEnvironmentVariable("ANDROID_AVD_HOME") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".android", "avd");
        if (args.Contains("-list-avds")) { if (Directory.Exists(home)) foreach (var ini in Directory.GetFiles(home, "*.ini").OrderBy(x => x)) Console.WriteLine(Path.GetFileNameWithoutExtension(ini)); return 0; }
        if (args.Contains("-accel-check")) { Console.WriteLine("accel:\n0\nKVM (stand-in) is installed and usable.\naccel"); return 0; }
        int a = Array.IndexOf(args, "-avd"), p = Array.IndexOf(args, "-port");
        string avd = a >= 0 && a + 1 < args.Length ? args[a + 1] : null;
        if (avd == null || !File.Exists(Path.Combine(home, avd + ".ini"))) { Console.Error.WriteLine("PANIC: Unknown AVD name [" + avd + "], use -list-avds to see valid list."); return 1; }
        int port = p >= 0 ? int.Parse(args[p + 1]) : 5554; string serial = "emulator-" + port;
        var listener = new TcpListener(IPAddress.Loopback, port + 1); listener.Start();
        Directory.CreateDirectory(Path.Combine(State.Root, serial));
        File.WriteAllText(Path.Combine(State.Root, serial + ".pid"), Process.GetCurrentProcess().Id.ToString());
        File.Delete(Path.Combine(State.Root, serial, "running"));
        Console.WriteLine("INFO: Booting " + avd + " as " + serial);
        // Boot always completes a fixed three seconds after start, and every argument but -avd and
        // -port is ignored; a real emulator's boot time varies with the machine and image.
        var booted = DateTime.UtcNow.AddSeconds(3);
        while (true) using (var c = listener.AcceptTcpClient()) using (var w = new StreamWriter(c.GetStream())) w.WriteLine(serial + " " + (DateTime.UtcNow >= booted ? "1" : "0"));
    }
}

static class Adb {
    static int Fail(string text) { Console.Error.WriteLine(text); return 1; }
    static int Main(string[] args) {
        Directory.CreateDirectory(State.Root); string connected = Path.Combine(State.Root, "connected");
        var endpoints = File.Exists(connected) ? File.ReadAllLines(connected).ToList() : new List<string>();
        if (args.Length == 1 && args[0] == "devices") {
            Console.WriteLine("List of devices attached");
            // Only devices that answer are printed, always as device, unlike real adb, which also
            // lists offline or unauthorized ones.
            foreach (var f in Directory.GetFiles(State.Root, "emulator-*.pid").OrderBy(x => x)) { var s = Path.GetFileNameWithoutExtension(f); if (State.Ask(int.Parse(s.Substring(9)) + 1) != null) Console.WriteLine(s + "\tdevice"); }
            foreach (var e in endpoints) if (State.Ask(int.Parse(e.Split(':')[1])) != null) Console.WriteLine(e + "\tdevice");
            return 0;
        }
        if (args.Length == 2 && args[0] == "connect") {
            var m = Regex.Match(args[1], @"^127\.0\.0\.1:(\d+)$");
            if (!m.Success || State.Ask(int.Parse(m.Groups[1].Value)) == null) { Console.WriteLine("failed to connect to '" + args[1] + "': Connection refused"); return 1; }
            if (endpoints.Contains(args[1])) { Console.WriteLine("already connected to " + args[1]); return 0; }
            File.AppendAllText(connected, args[1] + "\n"); Console.WriteLine("connected to " + args[1]); return 0;
        }
        if (args.Length < 3 || args[0] != "-s") return Fail("adb: usage: unknown command " + string.Join(" ", args));
        var em = Regex.Match(args[1], @"^emulator-(\d+)$"); var ep = Regex.Match(args[1], @"^127\.0\.0\.1:(\d+)$");
        string[] device = em.Success ? State.Ask(int.Parse(em.Groups[1].Value) + 1) : ep.Success && endpoints.Contains(args[1]) ? State.Ask(int.Parse(ep.Groups[1].Value)) : null;
        if (device == null) return Fail("adb: device '" + args[1] + "' not found");
        string data = Path.Combine(State.Root, device[0]), packages = Path.Combine(data, "packages"), running = Path.Combine(data, "running");
        Directory.CreateDirectory(packages);
        var cmd = string.Join(" ", args.Skip(2));
        if (cmd == "shell getprop sys.boot_completed") { Console.WriteLine(device[1] == "1" ? "1" : ""); return 0; }
        if (args[2] == "install" && args.Length == 5 && args[3] == "-r") return Install(args[4], packages);
        var pm = Regex.Match(cmd, @"^shell pm path (\S+)$");
        if (pm.Success) { if (!File.Exists(Path.Combine(packages, pm.Groups[1].Value + ".apk"))) return 1; Console.WriteLine("package:/data/app/" + pm.Groups[1].Value + "/base.apk"); return 0; }
        var monkey = Regex.Match(cmd, @"^shell monkey -p (\S+) -c android\.intent\.category\.LAUNCHER 1$");
        if (monkey.Success) {
            if (!File.Exists(Path.Combine(packages, monkey.Groups[1].Value + ".apk"))) { Console.WriteLine("** No activities found to run, monkey aborted."); return 1; }
            File.WriteAllText(running, monkey.Groups[1].Value); Console.WriteLine("Events injected: 1"); return 0;
        }
        if (cmd == "shell dumpsys activity activities") { if (File.Exists(running)) Console.WriteLine("  mResumedActivity: ActivityRecord{1 u0 " + File.ReadAllText(running) + "/.MainActivity t1}"); return 0; }
        return Fail("adb: unknown command " + cmd);
    }
    /// <summary>Keeps the APK under its package name, read with Debian's aapt; an unsigned APK is refused as a device does.</summary>
    static int Install(string apk, string packages) {
        if (!File.Exists(apk)) return Fail("adb: failed to stat " + apk + ": No such file or directory");
        using (var zip = ZipFile.OpenRead(apk))
            if (!zip.Entries.Any(e => Regex.IsMatch(e.FullName, @"^META-INF/[^/]+\.(RSA|DSA|EC)$", RegexOptions.IgnoreCase))) {
                Console.WriteLine("Performing Streamed Install"); return Fail("adb: failed to install " + apk + ": Failure [INSTALL_PARSE_FAILED_NO_CERTIFICATES: Failed to collect certificates from /data/app/vmdl.tmp/base.apk: Attempt to get length of null array]");
            }
        var aapt = new Process { StartInfo = new ProcessStartInfo("aapt", "dump xmltree \"" + apk + "\" AndroidManifest.xml") { UseShellExecute = false, RedirectStandardOutput = true } };
        aapt.Start(); var tree = aapt.StandardOutput.ReadToEnd(); aapt.WaitForExit();
        var package = Regex.Match(tree, "A: package=\"([^\"]+)\"");
        if (aapt.ExitCode != 0 || !package.Success) return Fail("adb: failed to install " + apk + ": Failure [INSTALL_PARSE_FAILED_NOT_APK: Failed to parse " + apk + "]");
        File.Copy(apk, Path.Combine(packages, package.Groups[1].Value + ".apk"), true);
        Console.WriteLine("Performing Streamed Install\nSuccess"); return 0;
    }
}

static class Scrcpy {
    [STAThread]
    static int Main(string[] args) {
        int s = Array.IndexOf(args, "-s"), t = Array.IndexOf(args, "--window-title");
        string serial = s >= 0 ? args[s + 1] : "", title = t >= 0 ? args[t + 1] : "scrcpy";
        var adb = new Process { StartInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("ADB") ?? "adb", "-s " + serial + " shell dumpsys activity activities") { UseShellExecute = false, RedirectStandardOutput = true } };
        adb.Start(); var text = adb.StandardOutput.ReadToEnd(); adb.WaitForExit();
        if (adb.ExitCode != 0) { Console.Error.WriteLine("ERROR: Could not find ADB device " + serial); return 1; }
        var package = Regex.Match(text, @"u0 ([^/\s]+)/");
        var form = new Form { Text = title, Width = 400, Height = 700 };
        // Shows a plain window naming the serial and the resumed package, where real scrcpy
        // mirrors the device screen.
        form.Controls.Add(new Label { Dock = DockStyle.Fill, Text = serial + "\n" + (package.Success ? package.Groups[1].Value : "(ana ekran)"), TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
        Application.Run(form); return 0;
    }
}
