// Stand-in for Windows' DISM (dism.exe), which isn't here. It takes the one call that the program
// makes, /Online /Enable-Feature /FeatureName:HypervisorPlatform /All /NoRestart, and keeps the
// feature's state in dism-features.txt beside itself. DISM exits 3010 (restart needed) when it turns
// the feature on, but Linux keeps only 8 bits of an exit status (3010 would arrive as 194), so this
// stand-in says that a restart is needed and exits 0, as it does when the feature was on already.
using System;
using System.IO;
using System.Linq;

static class Dism {
    static int Main(string[] args) {
        Console.WriteLine("Deployment Image Servicing and Management tool (stand-in)\n");
        var known = new[] { "/online", "/enable-feature", "/featurename:hypervisorplatform", "/all", "/norestart" };
        if (args.Length != known.Length || args.Any(a => !known.Contains(a.ToLowerInvariant()))) {
            Console.WriteLine("Error: 87\n\nThe " + string.Join(" ", args) + " option is unknown.\nFor more information, refer to the help by running DISM.exe /?.");
            return 87;
        }
        string state = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dism-features.txt");
        if (File.Exists(state) && File.ReadAllLines(state).Contains("HypervisorPlatform")) { Console.WriteLine("The operation completed successfully."); return 0; }
        File.AppendAllText(state, "HypervisorPlatform\n");
        Console.WriteLine("Enabling feature(s)\n[==========================100.0%==========================]\nThe operation completed successfully.\nRestart Windows to complete this operation. (DISM: 3010)");
        return 0;
    }
}
