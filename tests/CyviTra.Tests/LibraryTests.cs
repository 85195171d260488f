/*
 * Runs the player window to check the library: the first-start status and empty list, the
 * --preview mode writing a PNG, and the .apk association under the current user's registry. It
 * also covers adding, replacing and refusing APKs, search and removal that outlast a restart,
 * settings validation, and the diagnostics and Godot licence dialogs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CyviTra.Tests {
    public class LibraryTests {
        public LibraryTests() { Ui.Fresh(); }

        [Fact]
        public void StartShowsLibraryAndReadyStatusAndPreviewWritesPng() {
            Ui.Run(async p => {
                Assert.Contains("Hazır — APK seçin", Ui.Status(p));
                Assert.Equal("0 oyun", Ui.Field<Label>(p, "count").Text);
                Assert.True(Ui.Field<Label>(p, "empty").Visible);
            });
            var png = Path.Combine(Ui.Temp, "preview.png");
            // Preview runs in a separate process, and its output must begin with the PNG signature
            // bytes.
            var run = Process.Start(new ProcessStartInfo("mono", Core.Quote(typeof(Player).Assembly.Location) + " --preview " + Core.Quote(png)) { UseShellExecute = false });
            Assert.True(run.WaitForExit(60000)); Assert.Equal(0, run.ExitCode);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png).Take(4));
        }

        [Fact]
        public void FirstWindowRegistersApkAssociation() {
            Ui.Run(async p => Assert.Contains("Windows Birlikte aç listesine eklendi", Ui.Log(p)), true);
            var installed = Path.Combine(Ui.Data, "Nordadex Apk Player.exe");
            Assert.True(File.Exists(installed));
            // The open command is the quoted installed copy followed by "%1", so Windows passes
            // the chosen file as a single argument.
            Assert.Equal(Core.Quote(installed) + " \"%1\"", Registry.CurrentUser.OpenSubKey(@"Software\Classes\NordadexApkPlayer.APK\shell\open\command").GetValue(""));
            // Listing the ProgId under .apk's OpenWithProgids adds the player to Open with without
            // making it the default.
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"Software\Classes\.apk\OpenWithProgids").GetValue("NordadexApkPlayer.APK"));
        }

        [Fact]
        public void ApksAreListedSavedUpdatedAndRefused() {
            // Kule and Kule2 share a package, so the later file replaces the earlier entry rather
            // than adding a third.
            var utf16 = Ui.Apk("Kule.apk", "com.example.kule");
            var utf8 = Ui.Apk("Other.apk", null, ("AndroidManifest.xml", Ui.Manifest("org.example.other")));
            var again = Ui.Apk("Kule2.apk", "com.example.kule");
            // notes.txt is refused as not an .apk, Bare.apk has no manifest, and Plain.apk has a
            // text XML manifest; each gives its own message.
            var text = Path.Combine(Ui.Temp, "notes.txt"); File.WriteAllText(text, "x");
            var bare = Ui.Apk("Bare.apk", null, ("classes.dex", Ui.Text("dex")));
            var plain = Ui.Apk("Plain.apk", null, ("AndroidManifest.xml", Ui.Text("<manifest package=\"a.b\"/>")));
            Ui.Run(async p => {
                var games = Ui.Field<Config>(p, "cfg").Games;
                Assert.Equal(new[] { "com.example.kule", "org.example.other" }, games.Select(g => g.Package));
                Assert.Equal(again, games[0].File); Assert.Equal("Kule2", games[0].Name);
                Assert.Equal(2, Ui.Field<ListView>(p, "games").Items.Count);
            }, false, utf16, utf8, again, text, bare, plain);
            Assert.Contains(Ui.Messages, m => m.StartsWith("Bu sürüm tek dosyalı .apk paketlerini destekler"));
            Assert.Contains("APK içinde AndroidManifest.xml bulunamadı.", Ui.Messages);
            Assert.Contains("Standart Android APK manifesti okunamadı.", Ui.Messages);
            Assert.Contains("\"Package\":\"org.example.other\"", File.ReadAllText(Path.Combine(Ui.Data, "settings.json")));
        }

        [Fact]
        public void LibrarySearchRemoveAndRestart() {
            var a = Ui.Apk("Alpha.apk", "com.example.alpha"); var b = Ui.Apk("Beta.apk", "org.sample.beta");
            Ui.Run(async p => { }, false, a, b);
            Ui.Run(async p => {
                var list = Ui.Field<ListView>(p, "games");
                Assert.Equal(2, list.Items.Count);
                // Search also matches the package case-insensitively: SAMPLE finds
                // org.sample.beta, although its name Beta does not contain it.
                Ui.Field<TextBox>(p, "search").Text = "SAMPLE";
                Assert.Equal("Beta", list.Items.Cast<ListViewItem>().Single().Text);
                Ui.Field<TextBox>(p, "search").Text = "alpha";
                // Answering No to the confirmation keeps the item, and Yes removes it.
                Ui.Reply = DialogResult.No; await Ui.Do(p, "Listeden kaldır"); await Ui.Until(() => Ui.Messages.Count == 1);
                Assert.Single(list.Items);
                Ui.Reply = DialogResult.Yes; await Ui.Do(p, "Listeden kaldır"); await Ui.Until(() => Ui.Messages.Count == 2);
                Assert.Empty(list.Items);
            });
            Ui.Run(async p => Assert.Equal("org.sample.beta", Ui.Field<Config>(p, "cfg").Games.Single().Package));
            File.WriteAllText(Path.Combine(Ui.Data, "settings.json"), "{ broken");
            Ui.Run(async p => { Assert.Empty(Ui.Field<Config>(p, "cfg").Games); Assert.Equal("127.0.0.1:5555", Ui.Field<Config>(p, "cfg").Endpoint); });
        }

        [Fact]
        public void SettingsRefuseBadValuesThenSave() {
            var notExe = Path.Combine(Ui.Temp, "adb.txt"); Directory.CreateDirectory(Ui.Temp); File.WriteAllText(notExe, "");
            var exe = Path.Combine(Ui.Temp, "adb.exe"); File.WriteAllText(exe, "");
            // The boxes are adb, emulator, AVD and endpoint, in that order. Each refused save
            // shows a message and keeps the dialog open, so the bad values give exactly the four
            // messages asserted below.
            Ui.OnDialog = f => {
                var boxes = Ui.All(f).OfType<TextBox>().ToList();
                Assert.Equal("127.0.0.1:5555", boxes[3].Text);
                foreach (var bad in new[] { "/no/such/adb.exe", notExe }) { boxes[0].Text = bad; Ui.Click(f, "Kaydet"); }
                boxes[0].Text = exe; boxes[1].Text = notExe; Ui.Click(f, "Kaydet");
                // An empty emulator path is accepted, but an address outside loopback is refused.
                boxes[1].Text = ""; boxes[2].Text = "Pixel"; boxes[3].Text = "10.0.0.1:5555"; Ui.Click(f, "Kaydet");
                boxes[3].Text = "127.0.0.1:5037"; Ui.Click(f, "Kaydet");
            };
            Ui.Run(async p => { Ui.Click(p, "Gelişmiş ayarlar"); await Ui.Until(() => Ui.Messages.Count == 4); });
            Assert.Equal(new[] { "Geçerli bir adb.exe dosyası seçin.", "Geçerli bir adb.exe dosyası seçin.", "Geçerli bir emülatör .exe dosyası seçin.", "Adres örneği: 127.0.0.1:5555" }, Ui.Messages);
            var saved = File.ReadAllText(Path.Combine(Ui.Data, "settings.json"));
            Assert.Contains("\"Endpoint\":\"127.0.0.1:5037\"", saved); Assert.Contains("\"Avd\":\"Pixel\"", saved);
        }

        [Fact]
        public void DiagnosticsAndGodotLicense() {
            string license = null;
            // The Godot-titled dialog has its only text box read; any other dialog opens that
            // dialog through Godot lisansı and then closes.
            Ui.OnDialog = f => { if (f.Text.StartsWith("Godot")) { license = Ui.All(f).OfType<TextBox>().Single().Text; f.Close(); } else { Ui.Click(f, "Godot lisansı"); f.Close(); } };
            Ui.Run(async p => {
                Ui.Click(p, "Bilgisayarı denetle"); await Ui.Until(() => Ui.Messages.Count == 1);
                Ui.Click(p, "Gelişmiş ayarlar");
            });
            // The report names the data folder and says the Android components are not prepared
            // yet.
            Assert.Contains("BIOS sanallaştırması: Bilgi alınamadı", Ui.Messages[0]);
            Assert.Contains("Android bileşenleri: Henüz hazırlanmadı", Ui.Messages[0]);
            Assert.Contains(Ui.Data, Ui.Messages[0]);
            Assert.Contains("MIT", license); Assert.Contains("LICENSE.txt", license); Assert.Contains("COPYRIGHT.txt", license);
        }
    }
}
