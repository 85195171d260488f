using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CyviTra.Tests {
    public class LibraryTests {
        public LibraryTests() { Ui.Fresh(); }

        [Fact]
        public void StartShowsLibraryAndReadyStatus() {
            Ui.Run(async p => {
                Assert.Contains("Hazır", Ui.Status(p));
                Assert.Equal("0 oyun", Ui.Field<Label>(p, "count").Text);
            });
        }
    }
}
