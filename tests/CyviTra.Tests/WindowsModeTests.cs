/*
 * Tests for the Windows launch path and NativeRuntime. The first group drives whole runs and
 * checks the outcome: a pack zip placed in a folder named by the APK's hash, a live Process kept
 * in nativeGames, cached relaunches, and the Android fallback. The rest call NativeRuntime
 * directly: Supported's checks of the pack header and required entries, DesktopInput's rewrite of
 * the touch setting and its errors on corrupt settings, and PrepareGame's path checks and pack
 * reuse.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CyviTra.Tests {
    public class WindowsModeTests {
        /// <summary>
        /// xUnit creates a new instance for each test case, so this runs before every test.
        /// </summary>
        public WindowsModeTests() { Ui.Fresh(); }
        static string Games { get { return Path.Combine(Ui.Data, "windows-runtime", "games", "org.godot.kule"); } }

        [Fact]
        public void GodotApkRunsInEngineAndRelaunchesFromCache() {
            Ui.Engine();
            var apk = Ui.GodotApk("Kule.apk", "org.godot.kule", Ui.Ecfg(Ui.MainScene));
            Ui.Run(async p => {
                // Single() fails the test if preparing left no pack or more than one.
                var pack = Directory.GetFiles(Games, "game-v3.zip", SearchOption.AllDirectories).Single();
                using (var z = ZipFile.OpenRead(pack)) {
                    // Entry names are sorted before comparing, so the order they were written into
                    // the zip does not matter.
                    Assert.Equal(new[] { "levels/one.tscn", "main.tscn", "project.binary" }, z.Entries.Select(e => e.FullName).OrderBy(x => x));
                    // The pack's folder must be the lowercase hex SHA-256 of the APK bytes:
                    // BitConverter gives "AB-0F-…", dashes are removed and case lowered, so
                    // "AB-0F" becomes "ab0f".
                    Assert.Equal(Path.GetFileName(Path.GetDirectoryName(pack)), BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(File.ReadAllBytes(apk))).Replace("-", "").ToLowerInvariant());
                }
                var log = Path.Combine(Ui.Data, "org.godot.kule-windows.log");
                // The engine log must show touch emulation switched on, which is the setting
                // DesktopInput writes.
                Assert.Contains("emulate_touch_from_mouse = true", File.ReadAllText(log));
                Assert.Contains("Windows'ta çalışıyor", Ui.Status(p)); Assert.Contains("Windows motorunda açıldı", Ui.Log(p));
                Assert.DoesNotContain("ADB", Ui.Log(p));
                // The running process is taken from the private nativeGames map so its identity
                // can be compared after later start requests.
                var engine = Ui.Field<Dictionary<string, Process>>(p, "nativeGames")["org.godot.kule"];
                await Ui.Do(p, "▶  Oyunu başlat");
                // Starting while the engine is alive must only log a notice and keep the very same
                // Process object.
                Assert.Contains("Kule zaten açık.", Ui.Log(p)); Assert.Same(engine, Ui.Field<Dictionary<string, Process>>(p, "nativeGames")["org.godot.kule"]);
                // Waiting for exit makes the next start see a dead process. The pack's write time
                // is saved to detect a rebuild, and the log is deleted so later content can only
                // come from the new run.
                engine.Kill(); engine.WaitForExit(); var built = File.GetLastWriteTimeUtc(pack); File.Delete(log);
                await Ui.Do(p, "▶  Oyunu başlat");
                Assert.NotSame(engine, Ui.Field<Dictionary<string, Process>>(p, "nativeGames")["org.godot.kule"]);
                // An unchanged write time proves the relaunch reused the cached pack.
                Assert.Equal(built, File.GetLastWriteTimeUtc(pack)); Assert.Contains("Main scene loaded", File.ReadAllText(log));
                await Ui.Do(p, "Hazırla / yeniden kur");
                // The ready message must be the last log line, followed by exactly one newline.
                Assert.EndsWith("Windows oyun dosyaları hazır." + Environment.NewLine, Ui.Log(p));
            }, false, apk);
        }

        [Fact]
        public void GameWithoutMainSceneEndsWithEngineLog() {
            Ui.Engine();
            Ui.Run(async p => { }, false, Ui.GodotApk("Kule.apk", "org.godot.kule", Ui.Ecfg()));
            Assert.StartsWith("Oyun Windows motorunda kapandı.", Ui.Messages.Single());
            // Both asserts use the single shown message, so the closing text and the engine's
            // error line must arrive together.
            Assert.Contains("ERROR: Can't run project: no main scene", Ui.Messages.Single());
        }

        [Fact]
        public void OtherApksGoToAndroid() {
            Ui.Run(async p => Assert.Contains("Android ADB aracı kurulu değil", Ui.Log(p)), false, Ui.GodotApk("Old.apk", "org.godot.old", Ui.Ecfg(Ui.MainScene), 6));
            // No games folder may be created when the APK is not sent to the Windows runtime.
            Assert.False(Directory.Exists(Path.Combine(Ui.Data, "windows-runtime", "games")));
        }

        [Theory]
        [InlineData(0x43504447u, 4u, 4u, 7u, 2u, true)]
        [InlineData(0x43504447u, 4u, 4u, 7u, 3u, false)]
        [InlineData(0x43504447u, 4u, 4u, 6u, 2u, false)]
        [InlineData(0x43504447u, 4u, 3u, 7u, 0u, false)]
        [InlineData(0x43504447u, 3u, 4u, 7u, 0u, false)]
        [InlineData(0x4B434150u, 4u, 4u, 7u, 0u, false)]
        public void SupportedReadsPackHeader(uint magic, uint format, uint major, uint minor, uint patch, bool supported) {
            Ui.Fresh();
            Assert.Equal(supported, NativeRuntime.Supported(Ui.Apk("G.apk", null, ("assets/project.binary", Ui.Ecfg()), ("assets/assets.sparsepck", Ui.Pack(magic, format, major, minor, patch)))));
        }

        [Fact]
        public void SupportedNeedsBothEntries() {
            Ui.Fresh();
            Assert.False(NativeRuntime.Supported(Ui.Apk("A.apk", null, ("assets/assets.sparsepck", Ui.Pack(0x43504447, 4, 4, 7, 0)))));
            Assert.False(NativeRuntime.Supported(Ui.Apk("B.apk", null, ("assets/project.binary", Ui.Ecfg()))));
            // A 19-byte pack is too short for the header. Supported must return false here and for
            // a missing file rather than throw.
            Assert.False(NativeRuntime.Supported(Ui.Apk("C.apk", null, ("assets/project.binary", Ui.Ecfg()), ("assets/assets.sparsepck", new byte[19]))));
            Assert.False(NativeRuntime.Supported(Path.Combine(Ui.Temp, "missing.apk")));
        }

        [Fact]
        public void DesktopInputReplacesOrAppendsTouchSetting() {
            var on = new byte[] { 1, 0, 0, 0, 1, 0, 0, 0 };
            // An existing setting is replaced in place: value bytes {1,0,0,0,0,0,0,0} become
            // {1,0,0,0,1,0,0,0}. The next line shows an absent setting is appended with the same
            // bytes.
            Assert.Equal(Ui.Ecfg(Ui.MainScene, ("input_devices/pointing/emulate_touch_from_mouse", on)), NativeRuntime.DesktopInput(Ui.Ecfg(Ui.MainScene, ("input_devices/pointing/emulate_touch_from_mouse", new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 }))));
            Assert.Equal(Ui.Ecfg(Ui.MainScene, ("input_devices/pointing/emulate_touch_from_mouse", on)), NativeRuntime.DesktopInput(Ui.Ecfg(Ui.MainScene)));
        }

        [Theory]
        [InlineData(4, 100001, "Godot oyun ayarları geçersiz.")]
        [InlineData(8, 1000, "Oyun ayarı adı geçersiz.")]
        [InlineData(8, -1, "Oyun ayarı adı geçersiz.")]
        [InlineData(38, 1000, "Oyun ayarı değeri geçersiz.")]
        [InlineData(0, 0, "Godot oyun ayarları okunamadı.")]
        public void DesktopInputRefusesCorruptSettings(int offset, int value, string message) {
            var bytes = Ui.Ecfg(Ui.MainScene); BitConverter.GetBytes(value).CopyTo(bytes, offset);
            // Assert.Throws needs the exact type Exception, not a subclass. Each row damages a
            // different spot and expects its own message.
            Assert.Equal(message, Assert.Throws<Exception>(() => NativeRuntime.DesktopInput(bytes)).Message);
        }

        [Theory]
        [InlineData("assets/../x")]
        [InlineData("assets//etc/x")]
        [InlineData("assets/a\\b")]
        [InlineData("assets/c:x")]
        public async System.Threading.Tasks.Task PrepareGameRefusesUnsafePaths(string entry) {
            Ui.Fresh();
            var apk = Ui.Apk("G.apk", null, ("assets/project.binary", Ui.Ecfg(Ui.MainScene)), (entry, Ui.Text("x")));
            var runtime = new NativeRuntime(Path.Combine(Ui.Data, "windows-runtime"));
            var e = await Assert.ThrowsAsync<Exception>(() => runtime.PrepareGame(apk, "org.godot.kule", CancellationToken.None));
            Assert.Equal("APK içindeki oyun dosyası yolu geçersiz.", e.Message);
            // Directory.GetFiles throws if Games is missing, so the folder must exist yet hold no
            // files after the refusal.
            Assert.Empty(Directory.GetFiles(Games, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public async System.Threading.Tasks.Task PrepareGameReusesPack() {
            Ui.Fresh();
            var apk = Ui.GodotApk("Kule.apk", "org.godot.kule", Ui.Ecfg(Ui.MainScene));
            var runtime = new NativeRuntime(Path.Combine(Ui.Data, "windows-runtime"));
            var pack = await runtime.PrepareGame(apk, "org.godot.kule", CancellationToken.None);
            File.WriteAllText(pack, "cached");
            Assert.Equal(pack, await runtime.PrepareGame(apk, "org.godot.kule", CancellationToken.None));
            // Overwriting the pack with a marker and finding it intact shows the second call
            // returns the existing path without rebuilding.
            Assert.Equal("cached", File.ReadAllText(pack));
        }
    }
}
