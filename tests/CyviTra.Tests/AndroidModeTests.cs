using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CyviTra.Tests {
    public class AndroidModeTests : IDisposable {
        public AndroidModeTests() { Ui.Fresh(); }
        public void Dispose() { Ui.EndStandIns(); }
        static string State(string path) { return Path.Combine(Ui.Temp, "state", path); }
        /// <summary>
        /// Counts by splitting, so "a-b-a" split on "a" gives three pieces and therefore 2.
        /// </summary>
        static int Count(string text, string part) { return text.Split(new[] { part }, StringSplitOptions.None).Length - 1; }

        [Fact]
        public void AndroidApkInstallsStartsRelaunchesAndMirrors() {
            Ui.Sdk();
            Ui.Run(async p => {
                foreach (var step in new[] { "Mevcut Android motoru açılıyor…", "Run kuruluyor…", "Success", "Kurulum tamamlandı.", "Events injected: 1", "Run Android ekranında açıldı." }) Assert.Contains(step, Ui.Log(p));
                Assert.True(File.Exists(State("emulator-5554/packages/com.example.run.apk"))); Assert.Equal("com.example.run", File.ReadAllText(State("emulator-5554/running")));
                Assert.Contains("Android hazır", Ui.Status(p));
                // Clearing the log and the running marker lets the next start be judged on its
                // own: it must relaunch without reinstalling.
                Ui.Field<TextBox>(p, "log").Clear(); File.Delete(State("emulator-5554/running"));
                await Ui.Do(p, "▶  Oyunu başlat");
                Assert.DoesNotContain("kuruluyor", Ui.Log(p)); Assert.True(File.Exists(State("emulator-5554/running")));
                // With the APK gone, pm path fails, so the next start has to install again, giving
                // exactly one install line in the cleared log.
                File.Delete(State("emulator-5554/packages/com.example.run.apk"));
                await Ui.Do(p, "▶  Oyunu başlat");
                Assert.Equal(1, Count(Ui.Log(p), "Run kuruluyor…")); Assert.True(File.Exists(State("emulator-5554/packages/com.example.run.apk")));
                await Ui.Do(p, "Hazırla / yeniden kur");
                // A forced reinstall adds a second install line, and the absence of "açılıyor…"
                // shows the running emulator was reused.
                Assert.Equal(2, Count(Ui.Log(p), "Run kuruluyor…")); Assert.DoesNotContain("açılıyor…", Ui.Log(p));
                await Ui.Do(p, "Android ekranı");
                Assert.Contains("Android ekranı ayrı pencerede açılıyor.", Ui.Log(p));
                await Task.Delay(3000); Assert.True(Ui.Running("platform-tools/scrcpy.exe"));
            }, false, Ui.Apk("Run.apk", "com.example.run", Ui.Signed));
            // A single pid file shows that every step above shared one emulator.
            Assert.Single(Directory.GetFiles(State(""), "emulator-*.pid"));
        }

        [Fact]
        public void LocalConnectionIsUsedAsItIs() {
            var sdk = Ui.Sdk(); Directory.CreateDirectory(Ui.Data);
            File.WriteAllText(Path.Combine(Ui.Data, "settings.json"), "{\"Endpoint\":\"127.0.0.1:5571\",\"Games\":[]}");
            Ui.OnDialog = f => { if (f.Text.StartsWith("Android")) Ui.Click(f, "Yerel bağlantı"); };
            Ui.Run(async p => {
                await Ui.Do(p, "Gelişmiş ayarlar");
                Assert.Contains("failed to connect to '127.0.0.1:5571'", Ui.Log(p));
                // An emulator on port 5570 answers on 5571, and its separate state root keeps its
                // pid file out of the main folder, so it is seen only as a connected endpoint.
                var other = new ProcessStartInfo("mono", Core.Quote(Path.Combine(sdk, "emulator", "emulator.exe")) + " -avd Standin_Pixel -port 5570") { UseShellExecute = false };
                other.EnvironmentVariables["ANDROID_STANDIN_STATE"] = Path.Combine(Ui.Temp, "other-machine"); Process.Start(other);
                await Task.Delay(1500); await Ui.Do(p, "Gelişmiş ayarlar");
                Assert.Contains("connected to 127.0.0.1:5571", Ui.Log(p)); Assert.Equal("127.0.0.1:5571", Ui.Field<ComboBox>(p, "devices").SelectedItem);
                Ui.Field<Queue<string>>(p, "pending").Enqueue(Ui.Apk("Run.apk", "com.example.run", Ui.Signed)); p.QueueFiles(new string[0]);
                await Task.Delay(500); await Ui.Idle(p);
                Assert.Contains("Run Android ekranında açıldı.", Ui.Log(p)); Assert.DoesNotContain("Android motoru açılıyor", Ui.Log(p));
            });
            // No pid file means the app booted no emulator of its own, yet the install still lands
            // under the device's serial in the main state folder.
            Assert.Empty(Directory.GetFiles(State(""), "emulator-*.pid"));
            Assert.True(File.Exists(State("emulator-5570/packages/com.example.run.apk")));
        }

        [Fact]
        public void CancelPrepareAndRefusals() {
            Ui.Sdk();
            Ui.OnDialog = f => { if (f.Text.StartsWith("Android")) Ui.Click(f, "Android'i hazırla / aç"); };
            Ui.Run(async p => {
                await Ui.Do(p, "Android ekranı");
                Assert.StartsWith("Önce Android emülatörünü başlatın", Ui.Messages.Single());
                // The click is not awaited, so that İptal can be pressed while the emulator is
                // still booting.
                Ui.Click(p, "Gelişmiş ayarlar"); await Ui.Until(() => Ui.Log(p).Contains("Mevcut Android motoru açılıyor…"));
                Ui.Click(p, "İptal"); await Ui.Idle(p);
                Assert.EndsWith("İşlem iptal edildi." + Environment.NewLine, Ui.Log(p));
                await Ui.Do(p, "Gelişmiş ayarlar");
                Assert.Contains("Android hazır", Ui.Status(p)); Assert.Empty(Directory.GetFiles(State("emulator-5554/packages")));
                var moved = Ui.Apk("Moved.apk", "com.example.moved", Ui.Signed);
                p.QueueFiles(new[] { Ui.Apk("Unsigned.apk", "com.example.unsigned"), moved }); await Task.Delay(500); await Ui.Idle(p);
                // The APK is deleted after it was listed, so the reinstall reports it as moved in
                // Messages[2].
                Ui.Field<TextBox>(p, "search").Text = "Moved"; File.Delete(moved);
                await Ui.Do(p, "Hazırla / yeniden kur");
            });
            Assert.StartsWith("APK kurulamadı. Android yanıtı:", Ui.Messages[1]); Assert.Contains("Failure [INSTALL_PARSE_FAILED_NO_CERTIFICATES", Ui.Messages[1]);
            Assert.Equal("APK dosyası taşınmış veya silinmiş. Dosyayı tekrar ekleyin.", Ui.Messages[2]);
        }
    }
}
