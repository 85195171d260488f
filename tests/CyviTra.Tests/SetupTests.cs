using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CyviTra.Tests {
    public class SetupTests : IDisposable {
        public SetupTests() { Ui.Fresh(); }
        public void Dispose() { Ui.EndStandIns(); }
        static string Runtime(string path) { return Path.Combine(Ui.Data, "runtime", path); }
        /// <summary>
        /// The dialog handler and the assertions share this list, and Answers clears it so each
        /// test sees only its own windows.
        /// </summary>
        static readonly List<string> shown = new List<string>();

        /// <summary>Answers each setup window in turn: "cancel", "close", or "accept" (as a user, once the licence shows); records what it showed.</summary>
        static void Answers(params string[] answers) {
            var queue = new Queue<string>(answers); shown.Clear();
            Ui.OnDialog = async f => {
                // The Android choice dialog is answered at once and takes no entry from the queue.
                if (f.Text.StartsWith("Android")) { Ui.Click(f, "Android'i hazırla / aç"); return; }
                var labels = Ui.All(f).Where(c => c is Label || c is TextBox); Func<string, bool> has = t => Ui.All(f).OfType<Button>().Any(b => b.Text == t);
                // Waits until the window either offers the licence or reaches its final Kapat
                // state.
                await Ui.Until(() => !f.Visible || has("Lisansı kabul et ve kur") || has("Kapat"), 120);
                if (has("Lisansı kabul et ve kur")) {
                    // The downloaded mark is added if a cache folder already exists, which tells
                    // whether anything was fetched before the licence was answered.
                    shown.Add(string.Join("\n", labels.Select(c => c.Text)) + (Directory.Exists(Runtime("cache")) ? "\ndownloaded" : ""));
                    var answer = queue.Dequeue();
                    if (answer == "close") f.Close(); else Ui.Click(f, answer == "accept" ? "Lisansı kabul et ve kur" : "İptal");
                    await Ui.Until(() => !f.Visible || has("Kapat"));
                }
                // A window still open here holds a result, and its text is recorded before Kapat
                // closes it.
                if (f.Visible) { shown.Add(string.Join("\n", labels.Select(c => c.Text))); Ui.Click(f, "Kapat"); }
            };
        }

        [Fact]
        public void AndroidApkSetsUpRuntimeThenInstallsOnBundledEmulator() {
            Answers("accept");
            Ui.Run(async p => Assert.Contains("Kule Android ekranında açıldı.", Ui.Log(p)), false, Ui.Apk("Kule.apk", "com.example.kule", Ui.Signed));
            // The licence appears before any download, together with the size estimate and the
            // repository's licence text.
            Assert.Contains("İlk kurulum: yaklaşık 3 MB indirilecek", shown[0]); Assert.Contains("Stand-in Android SDK license", shown[0]); Assert.DoesNotContain("downloaded", shown[0]);
            foreach (var f in new[] { "license-accepted.txt", "ready-v2", "avd/NORDADEX_Android_11.ini", "sdk/platform-tools/scrcpy.exe", "sdk/system-images/android-30/google_apis/x86_64/system.img" }) Assert.True(File.Exists(Runtime(f)), f);
            // The bundled emulator runs as emulator-5580, so the package is recorded under that
            // serial.
            Assert.Equal("com.example.kule", File.ReadAllText(Path.Combine(Ui.Temp, "state", "emulator-5580", "running")));
        }

        [Fact]
        public void SetupCancelledOrClosedIsOfferedAgainThenPreparesDevice() {
            // The repository server's pid is the first space-separated field of its pid file.
            Answers("cancel", "close", "accept"); var server = File.ReadAllText("/tmp/nordadex-repository.pid").Split(' ')[0];
            Ui.Run(async p => {
                // A repository that never answers times out: a failure, not a cancel.
                System.Diagnostics.Process.Start("kill", "-STOP " + server).WaitForExit();
                try { await Ui.Do(p, "Gelişmiş ayarlar"); } finally { System.Diagnostics.Process.Start("kill", "-CONT " + server).WaitForExit(); }
                Assert.Contains("Kurulum tamamlanamadı.", shown[0]);
                // Once the server resumes, the three attempts take cancel, close and accept; the
                // first two end as cancelled and leave no sdk folder.
                for (int i = 1; i <= 3; i++) { await Ui.Do(p, "Gelişmiş ayarlar"); if (i < 3) { Assert.EndsWith("İşlem iptal edildi." + Environment.NewLine, Ui.Log(p)); Assert.False(Directory.Exists(Runtime("sdk"))); } }
                Assert.Contains("Android hazır", Ui.Status(p)); Assert.Equal("emulator-5580", Ui.Field<ComboBox>(p, "devices").SelectedItem);
            });
            // Four windows are recorded: the timeout's result and one licence view per attempt, so
            // cancel, close and success show no result window. Preparing installs no package.
            Assert.Equal(4, shown.Count); Assert.Empty(Directory.GetFiles(Path.Combine(Ui.Temp, "state", "emulator-5580", "packages")));
        }

        [Fact]
        public void CorruptDownloadIsRefusedThenVerifiedPartsAreKept() {
            var served = Path.Combine(Ui.Repo, "build", "repository", "android", "repository", "emulator-standin-windows.zip");
            // Flipping one byte in the middle keeps the size but breaks the checksum.
            var good = File.ReadAllBytes(served); var bad = (byte[])good.Clone(); bad[bad.Length / 2] ^= 0xFF;
            Answers("accept", "accept");
            try {
                File.WriteAllBytes(served, bad);
                Ui.Run(async p => {
                    // The second window is the failure result; no partial file is left, and the
                    // package that did verify stays installed with its checksum marker.
                    Assert.Contains("İndirme doğrulanamadı", shown[1]); Assert.Empty(Directory.GetFiles(Runtime("cache"), "*.part"));
                    Assert.True(File.Exists(Runtime("sdk/platform-tools/nordadex-package.sha1")));
                    File.WriteAllBytes(served, good);
                    // With the good archive restored, starting the game runs setup again and uses
                    // the second accept.
                    await Ui.Do(p, "▶  Oyunu başlat");
                    Assert.Contains("Kule Android ekranında açıldı.", Ui.Log(p));
                }, false, Ui.Apk("Kule.apk", "com.example.kule", Ui.Signed));
            } finally { File.WriteAllBytes(served, good); }
            Assert.Empty(Directory.GetDirectories(Runtime("sdk"), "*.previous-*"));
        }

        [Fact]
        public void HypervisorIsPreparedByDism() {
            // A copy of the built dism.exe sits in a work folder that is the current directory
            // during the run, and dism-features.txt is read from there afterwards.
            var work = Path.Combine(Ui.Temp, "work"); Directory.CreateDirectory(work); var old = Environment.CurrentDirectory;
            File.Copy(Path.Combine(Ui.Repo, "build", "bin", "dism.exe"), Path.Combine(work, "dism.exe"));
            // Each dialog clicks the hypervisor button, waits for the resulting message, then
            // closes.
            Ui.OnDialog = async f => { Ui.Click(f, "Windows hızlandırmasını hazırla"); var n = Ui.Messages.Count; await Ui.Until(() => Ui.Messages.Count > n); f.Close(); };
            try {
                Environment.CurrentDirectory = work;
                Ui.Run(async p => {
                    for (int i = 1; i <= 2; i++) { Ui.Click(p, "Gelişmiş ayarlar"); await Ui.Until(() => Ui.Messages.Count == i); }
                    Assert.Equal(2, Ui.Log(p).Split('\n').Count(l => l.EndsWith("Windows hızlandırması işlem kodu: 0")));
                });
            } finally { Environment.CurrentDirectory = old; }
            Assert.All(Ui.Messages, m => Assert.StartsWith("Windows hızlandırması hazırlandı.", m));
            // After two successful runs, the feature file still holds the single line
            // HypervisorPlatform.
            Assert.Equal("HypervisorPlatform\n", File.ReadAllText(Path.Combine(work, "dism-features.txt")));
        }

        /// <summary>
        /// {0} is the channel reference, {1} optional host-os markup, {2} the archive URL and {3}
        /// its checksum; the size is fixed at 7, and licence id l points to the text Licence.
        /// </summary>
        const string Repository = "<sdk:sdk-repository xmlns:sdk=\"s\"><license id=\"l\">Licence</license><remotePackage path=\"platform-tools\"><uses-license ref=\"l\"/><channelRef ref=\"{0}\"/><archives><archive><complete><size>7</size><checksum>{3}</checksum><url>{2}</url></complete>{1}</archive></archives></remotePackage></sdk:sdk-repository>";

        [Theory]
        [InlineData("channel-0", "<host-os>windows</host-os>", "a.zip", "ABCDEF0123456789ABCDEF0123456789ABCDEF01", null)]
        [InlineData("channel-0", "", "https://dl.google.com/android/repository/b/a.zip", null, null)]
        [InlineData("channel-1", "", "a.zip", null, "Kararlı Android paketi bulunamadı: platform-tools")]
        [InlineData("channel-0", "<host-os>linux</host-os>", "a.zip", null, "Windows paketi bulunamadı: platform-tools")]
        [InlineData("channel-0", "", "http://dl.google.com/android/repository/a.zip", null, "Android indirme adresi doğrulanamadı.")]
        [InlineData("channel-0", "", "https://dl.google.com.evil.example/android/repository/a.zip", null, "Android indirme adresi doğrulanamadı.")]
        [InlineData("channel-0", "", "../../other/a.zip", null, "Android indirme adresi doğrulanamadı.")]
        [InlineData("channel-0", "", "a.zip", "abcdef0123", "Paket sağlama toplamı geçersiz.")]
        public void SelectPackageChecksChannelHostUrlAndChecksum(string channel, string host, string url, string sha, string error) {
            // A null sha means a valid 40-digit lowercase checksum.
            sha = sha ?? "abcdef0123456789abcdef0123456789abcdef01"; var doc = RuntimeSetup.ReadXml(string.Format(Repository, channel, host, url, sha));
            Func<SdkPackage> select = () => RuntimeSetup.SelectPackage(doc, "platform-tools", "https://dl.google.com/android/repository/", "platform-tools", "adb.exe");
            if (error != null) { Assert.Equal(error, Assert.Throws<Exception>(select).Message); return; }
            var p = select();
            // A relative URL is joined to the base, while an absolute one must be https on
            // dl.google.com under /android/repository/; an uppercase checksum comes back
            // lowercased.
            Assert.StartsWith("https://dl.google.com/android/repository/", p.Url); Assert.EndsWith("a.zip", p.Url);
            Assert.Equal(sha.ToLowerInvariant(), p.Sha1); Assert.Equal(7, p.Size); Assert.Equal("Licence", p.License);
        }

        [Fact]
        public async System.Threading.Tasks.Task VerifyExtractInstallAndAvdRules() {
            var setup = new RuntimeSetup(Path.Combine(Ui.Temp, "rt")); var file = Path.Combine(Ui.Temp, "f.zip"); File.WriteAllText(file, "payload");
            var p = new SdkPackage { Size = 7, Sha1 = "a4e2e9b8e8b2f28c6c8d2f7e3e10d3f5b2b1f3d2", Folder = "platform-tools", Required = "adb.exe", License = "L" };
            // Verify needs both the SHA-1 and the size to match: the wrong hash fails, the right
            // one passes, and size 8 for a 7-byte file fails again.
            Assert.False(RuntimeSetup.Verify(file, p));
            p.Sha1 = BitConverter.ToString(System.Security.Cryptography.SHA1.Create().ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
            Assert.True(RuntimeSetup.Verify(file, p)); p.Size = 8; Assert.False(RuntimeSetup.Verify(file, p)); p.Size = 7;
            foreach (var entry in new[] { "../escape.txt", "../rt2/x.txt" }) {
                // Each zip is named after the entry's length (13, then 12), so the two cases write
                // separate files.
                using (var z = ZipFile.Open(file + entry.Length, ZipArchiveMode.Create)) z.CreateEntry(entry);
                // Both entries resolve outside rt, the second into a sibling folder whose name
                // begins with rt.
                Assert.Equal("Paket klasör sınırını aşıyor.", Assert.Throws<Exception>(() => RuntimeSetup.ExtractSafe(file + entry.Length, Path.Combine(Ui.Temp, "rt"), CancellationToken.None)).Message);
            }
            Directory.CreateDirectory(Path.Combine(setup.Sdk, "platform-tools")); File.WriteAllText(Path.Combine(setup.Sdk, "platform-tools", "adb.exe"), "");
            // The folder with its required adb.exe and a marker equal to the package SHA-1 makes
            // the package count as installed, so Install completes although the URL names a
            // missing archive.
            File.WriteAllText(Path.Combine(setup.Sdk, "platform-tools", "nordadex-package.sha1"), p.Sha1); p.Url = "https://dl.google.com/android/repository/missing.zip";
            Directory.CreateDirectory(Path.Combine(setup.AvdHome, RuntimeSetup.AvdName + ".avd")); File.WriteAllText(Path.Combine(setup.AvdHome, RuntimeSetup.AvdName + ".avd", "config.ini"), "hw.ramSize=8192\n");
            await setup.Install(new List<SdkPackage> { p }, new Progress<SetupProgress>(), CancellationToken.None);
            Assert.True(File.Exists(Path.Combine(setup.Root, "ready-v2"))); Assert.False(Directory.Exists(Path.Combine(setup.Root, "cache")));
            // The existing AVD config is left untouched, while the AVD's ini is written with
            // target android-30.
            Assert.Equal("hw.ramSize=8192\n", File.ReadAllText(Path.Combine(setup.AvdHome, RuntimeSetup.AvdName + ".avd", "config.ini")));
            Assert.Contains("target=android-30", File.ReadAllText(Path.Combine(setup.AvdHome, RuntimeSetup.AvdName + ".ini")));
        }
    }
}
