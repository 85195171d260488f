/*
 * Checks the pure helpers: command-line quoting, package-name rules, refusal of damaged binary
 * manifests, and parsing of adb devices output.
 */
using System;
using System.IO;
using Xunit;

namespace CyviTra.Tests {
    public class CoreTests {
        [Theory]
        [InlineData(@"a\""b", @"""a\\\""b""")]
        [InlineData(@"C:\dir\", @"""C:\dir\\""")]
        [InlineData(@"C:\Program Files\a\b.apk", @"""C:\Program Files\a\b.apk""")]
        [InlineData(@"a\\""", @"""a\\\\\""""")]
        public void QuoteFollowsCommandLineToArgvW(string raw, string quoted) { Assert.Equal(quoted, Core.Quote(raw)); }

        [Theory]
        [InlineData("com.example.kule", true)]
        [InlineData("kule", false)]
        [InlineData("com..kule", false)]
        [InlineData("com.2kule", false)]
        [InlineData("com.ku-le", false)]
        [InlineData(null, false)]
        public void ValidPackage(string name, bool valid) { Assert.Equal(valid, Core.ValidPackage(name)); }

        [Theory]
        [InlineData(12, 0x7FFFFFF0, "APK manifesti bozuk.")]
        [InlineData(16, 200000, "APK metin tablosu geçersiz.")]
        [InlineData(16, -1, "APK metin tablosu geçersiz.")]
        [InlineData(128, 0, "APK paket adı bulunamadı.")]
        public void ApkPackageRefusesCorruptManifests(int offset, int value, string message) {
            // Each case overwrites four bytes of a valid manifest at the given offset with value,
            // then expects the matching refusal.
            Ui.Fresh();
            var manifest = Ui.Manifest("com.example.kule"); BitConverter.GetBytes(value).CopyTo(manifest, offset);
            var apk = Ui.Apk("Bad.apk", null, ("AndroidManifest.xml", manifest));
            Assert.Equal(message, Assert.Throws<Exception>(() => Core.ApkPackage(apk)).Message);
        }

        [Fact]
        public void DevicesKeepsOnlyReadyOnes() {
            // Only lines in the device state are kept; fields after the state, offline and
            // unauthorized entries, the header and blank lines are all dropped.
            var text = "List of devices attached\r\nemulator-5554\tdevice\r\n127.0.0.1:5555\tdevice product:x\r\nemulator-5556\toffline\r\nR58M\tunauthorized\r\n\r\n";
            Assert.Equal(new[] { "emulator-5554", "127.0.0.1:5555" }, Core.Devices(text));
        }
    }
}
