/*
 * Runs the desktop window that keeps a library of APK files and opens each one in one of two ways:
 * in the built-in Windows engine when NativeRuntime reports the APK supported, otherwise in an
 * Android emulator driven through adb. Files arrive from the open dialog, drag and drop,
 * command-line arguments, or a second instance that forwards them in a WM_COPYDATA message. All of
 * them land in the pending queue, which DrainQueue empties one file at a time through Guard. Guard
 * owns the shared busy flag and the cancellation source that long operations read through
 * OperationToken, so only one operation runs at once and both Cancel and window closing can stop
 * it. The library and tool paths persist as JSON in the per-user data folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Management;

namespace CyviTra
{
    /// <summary>
    /// Main window and process entry point. Async handlers resume on the form's thread, so fields
    /// such as pending, busy and operation are read and written without locks.
    /// </summary>
    public class Player : Form
    {
        readonly Color bg = Color.FromArgb(12, 17, 27);
        readonly Color panel = Color.FromArgb(22, 30, 44);
        readonly Color blue = Color.FromArgb(0, 160, 240);
        readonly Color muted = Color.FromArgb(155, 175, 195);
        /// <summary>
        /// Persisted settings and game library. It becomes a fresh Config when the settings file is
        /// missing, unreadable, deserializes to null or has no Games list.
        /// </summary>
        Config cfg;
        /// <summary>
        /// Per-user folder under local application data that holds settings, logs, the copied
        /// executable and both runtime folders.
        /// </summary>
        string data;
        string configPath;
        /// <summary>
        /// True while Guard runs an operation. Guard, DrainQueue, Remove, Settings, FormClosing and
        /// the preview wait in Main all check it.
        /// </summary>
        bool busy;
        System.Windows.Forms.ComboBox devices;
        System.Windows.Forms.Label status, count, empty;
        System.Windows.Forms.ListView games;
        System.Windows.Forms.TextBox log, search;
        System.Windows.Forms.FlowLayoutPanel actions;
        System.Windows.Forms.PictureBox hero;
        /// <summary>
        /// Emulator setup under data\runtime. When it reports Ready, Detect overwrites the
        /// configured adb, emulator and AVD with its own.
        /// </summary>
        RuntimeSetup runtime;
        /// <summary>
        /// File paths waiting to be processed. Drops, the open dialog, forwarded messages and Main
        /// add to it, and only DrainQueue dequeues, one path per Guard call.
        /// </summary>
        Queue<string> pending = new Queue<string>();
        /// <summary>
        /// False only in preview mode. When true, the Shown handler registers the .apk file
        /// association.
        /// </summary>
        bool autoSetup;
        /// <summary>
        /// Cancellation source for the current Guard call; it is null between operations, and Guard
        /// disposes it in its finally block.
        /// </summary>
        System.Threading.CancellationTokenSource operation;
        NativeRuntime native;
        /// <summary>
        /// Native game processes keyed by package name, so a second launch of the same package
        /// brings its window forward instead of starting another copy.
        /// </summary>
        Dictionary<string, System.Diagnostics.Process> nativeGames = new Dictionary<string, System.Diagnostics.Process>();
        /// <summary>
        /// Set when the user closes the window during an operation. Guard's finally block then
        /// calls Close once the cancelled work has unwound.
        /// </summary>
        bool closeWhenIdle;

        /// <summary>
        /// Called after the registry writes in RegisterApk so the shell reloads file associations.
        /// </summary>
        [DllImport("shell32.dll")]
        static extern void SHChangeNotify(uint eventId, uint flags, nint item1, nint item2);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern nint FindWindow(string cls, string title);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(nint window, int command);

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(nint window);

        /// <summary>
        /// Used by Forward so a hung receiving window cannot block the second instance
        /// indefinitely; the call gives up after the timeout.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern nint SendMessageTimeout(nint window, int msg, nint wparam, ref CopyData data, uint flags, uint timeout, out nint result);

        /// <summary>
        /// Matches the Win32 COPYDATASTRUCT layout: a caller-chosen identifier, a byte count and a
        /// pointer to those bytes.
        /// </summary>
        struct CopyData { public nint Id; public int Size; public nint Data; }

        /// <summary>
        /// Used when no mode is given; without automatic setup, the file association is not
        /// registered on show.
        /// </summary>
        public Player() : this(false) { }

        /// <summary>
        /// Main passes true except in preview mode. Configuration, runtime objects and tool
        /// detection are set up before any control is built, so every handler can rely on cfg.
        /// </summary>
        public Player(bool automatic)
        {
            autoSetup = automatic;
            Text = "NORDADEX APK PLAYER 3";
            Size = new Size(1180, 790); MinimumSize = new Size(1000, 700);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = bg; ForeColor = Color.White; Font = new Font("Segoe UI", 10);
            AutoScaleMode = AutoScaleMode.Dpi;
            data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NordadexApkPlayer");
            Directory.CreateDirectory(data);
            configPath = Path.Combine(data, "settings.json");
            // Any failure, whether a missing file, bad JSON or an incomplete object, falls through
            // to defaults. A corrupt settings file is therefore ignored rather than fatal, and the
            // next Save overwrites it.
            try { cfg = new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(configPath)); if (cfg == null || cfg.Games == null) throw new Exception(); }
            catch { cfg = new Config(); }
            runtime = new RuntimeSetup(Path.Combine(data, "runtime"));
            native = new NativeRuntime(Path.Combine(data, "windows-runtime"));
            // Tool paths are resolved once here; EnsureRuntime calls Detect again after the
            // emulator setup changes.
            Detect();

            // Fallback logo next to the executable. It is used only when the embedded resource is
            // absent.
            string logo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "nordadex.jpg");
            var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(20) };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250)); split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(split);
            var side = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new Padding(0, 0, 18, 0) };
            side.RowStyles.Add(new RowStyle(SizeType.Absolute, 190)); side.RowStyles.Add(new RowStyle(SizeType.Absolute, 65));
            side.RowStyles.Add(new RowStyle(SizeType.Absolute, 45)); side.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            side.RowStyles.Add(new RowStyle(SizeType.Absolute, 45)); side.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            side.RowStyles.Add(new RowStyle(SizeType.Absolute, 75)); split.Controls.Add(side, 0, 0);
            hero = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
            // The embedded image is copied into a new Bitmap so the resource stream can be
            // disposed; an image built directly from a stream needs that stream to stay open.
            using (var res = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("nordadex.logo"))
                if (res != null) using (var img = Image.FromStream(res)) { hero.Image = new Bitmap(img); }
                else if (File.Exists(logo)) hero.Image = Image.FromFile(logo);
            // The window icon is made from a 64×64 copy of the logo only when a logo was found;
            // otherwise the default icon stays.
            if (hero.Image != null) using (var icon = new Bitmap(hero.Image, 64, 64)) { Icon = Icon.FromHandle(icon.GetHicon()); }
            side.Controls.Add(hero);
            side.Controls.Add(Label("NORDADEX APK PLAYER\nAndroid oyun merkezi", 15, Color.White));
            side.Controls.Add(Button("+  APK aç ve oyna", (s, e) => AddApk(), true));
            side.Controls.Add(Button("Bilgisayarı denetle", (s, e) => ShowDiagnostics(), false));
            side.Controls.Add(Button("Gelişmiş ayarlar", (s, e) => { if (!busy) Settings(); }, false));
            side.Controls.Add(Label("NORDADEX KULELERİ İÇİN HAZIR\n\nUyumlu Godot 4.7 oyunları\nWindows'ta doğrudan açılır.\n\nDiğer APK'lar Android\nemülatörü gerektirir.", 10, muted));
            side.Controls.Add(Label("v3.0  •  Tek EXE\nWindows oyun motoru dahildir.", 9, muted));

            var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8 };
            // The eight main rows are, in order: title, status, toolbar, search, library (fills
            // the rest), actions, log caption and log. Each Controls.Add below fills the next row
            // in that order.
            foreach (int h in new[] { 48, 45, 82, 45 }) main.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); main.RowStyles.Add(new RowStyle(SizeType.Absolute, 55)); main.RowStyles.Add(new RowStyle(SizeType.Absolute, 25)); main.RowStyles.Add(new RowStyle(SizeType.Absolute, 105));
            split.Controls.Add(main, 1, 0);
            main.Controls.Add(Label("Oyun kütüphanesi", 24, Color.White));
            status = Label("Bağlantı kontrol ediliyor…", 10, muted); main.Controls.Add(status);
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = panel, Padding = new Padding(10) };
            devices = new ComboBox { Width = 255, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = bg, ForeColor = Color.White, Visible = false };
            toolbar.Controls.Add(devices);
            toolbar.Controls.Add(Label("Windows motoru EXE'nin içinde — APK seçmeniz yeterli", 10, muted, 495));
            // Cancel only signals the token. Work stops at its next ThrowIfCancellationRequested
            // or token-aware delay, and Guard reports it as cancelled.
            toolbar.Controls.Add(Button("İptal", (s, e) => { if (operation != null) operation.Cancel(); }, false, 85));
            main.Controls.Add(toolbar);
            var search_row = new FlowLayoutPanel { Dock = DockStyle.Fill };
            search = new TextBox { Width = 300, BackColor = panel, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            // Every keystroke rebuilds the list through RenderGames' name-and-package filter.
            search.TextChanged += (s, e) => RenderGames();
            search_row.Controls.Add(Label("Ara", 10, muted, 40)); search_row.Controls.Add(search);
            count = Label("", 10, muted, 160); search_row.Controls.Add(count);
            main.Controls.Add(search_row);
            games = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, BackColor = panel, ForeColor = Color.White, BorderStyle = BorderStyle.None };
            games.Columns.Add("OYUN", 220); games.Columns.Add("PAKET", 300); games.Columns.Add("APK", 180);
            games.DoubleClick += async (s, e) => await Guard(Launch);
            // The empty-library hint shares the panel with the list. RenderGames toggles it and
            // brings it to the front when no games exist.
            Panel p = new Panel { Dock = DockStyle.Fill, BackColor = panel }; p.Controls.Add(games); empty = new Label { Dock = DockStyle.Fill, Text = "APK'nızı seçin, NORDADEX uygun motoru seçsin\n\nAPK aç ve oyna düğmesini kullanın veya dosyanızı buraya sürükleyin.\n\nNordadexKuleleri ve uyumlu Godot 4.7 oyunları için Android gerekmez.", ForeColor = muted, TextAlign = ContentAlignment.MiddleCenter, BackColor = panel };
            p.Controls.Add(empty);
            main.Controls.Add(p);
            actions = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0) };
            actions.Controls.Add(Button("▶  Oyunu başlat", async (s, e) => await Guard(Launch), true, 170));
            actions.Controls.Add(Button("Hazırla / yeniden kur", async (s, e) => await Guard(Install), false, 185));
            actions.Controls.Add(Button("Android ekranı", async (s, e) => await Guard(Mirror), false, 130));
            actions.Controls.Add(Button("Listeden kaldır", (s, e) => Remove(), false, 135));
            main.Controls.Add(actions);
            main.Controls.Add(Label("İŞLEM KAYDI", 9, muted));
            log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(8, 12, 20), ForeColor = muted, BorderStyle = BorderStyle.None, Font = new Font("Consolas", 9) };
            main.Controls.Add(log);

            // Wires every control built so far, so a file dropped anywhere on the window is
            // queued.
            EnableDrops(this);
            RenderGames();
            // Files queued by Main before the window existed are processed here, after association
            // registration and the ready status.
            Shown += async (s, e) => { if (autoSetup) RegisterApk(); status.Text = "●  Hazır — APK seçin. Uyumlu oyunlar Windows'ta doğrudan açılır."; status.ForeColor = Color.LightGreen; await DrainQueue(); };
            // A close during an operation is refused once. The operation is cancelled, queued
            // files are dropped and closeWhenIdle is set, so Guard's finally block closes the form
            // after the work unwinds.
            FormClosing += (s, e) => { if (busy) { closeWhenIdle = true; if (operation != null) operation.Cancel(); pending.Clear(); e.Cancel = true; Log("İşlem iptal edilip pencere kapatılıyor…"); } };
        }

        /// <summary>
        /// Width 0 means the label docks to fill its cell; any other value gives a fixed-width
        /// label for flow panels.
        /// </summary>
        Label Label(string text, int size, Color color, int width = 0) { return new Label { Text = text, Font = new Font("Segoe UI", size), ForeColor = color, Dock = width == 0 ? DockStyle.Fill : DockStyle.None, AutoSize = false, Width = width, Height = 35, TextAlign = ContentAlignment.MiddleLeft }; }
        /// <summary>
        /// Primary buttons use the accent colour; width 0 falls back to 225 pixels.
        /// </summary>
        Button Button(string text, EventHandler click, bool primary, int width = 0) { var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = primary ? blue : panel, ForeColor = Color.White, Height = 36, Width = width == 0 ? 225 : width, Cursor = Cursors.Hand, Margin = new Padding(0, 0, 8, 6) }; b.FlatAppearance.BorderSize = 0; b.Click += click; return b; }

        /// <summary>
        /// Fills cfg.Adb and cfg.Engine. The bundled runtime wins when it is Ready; otherwise a
        /// configured path is kept while it exists, and only missing ones are searched for.
        /// </summary>
        void Detect()
        {
            // Without ANDROID_HOME, the default SDK location under local application data is
            // assumed.
            string sdk = Environment.GetEnvironmentVariable("ANDROID_HOME") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Android", "Sdk");
            if (runtime.Ready) { cfg.Adb = runtime.Adb; cfg.Engine = runtime.Emulator; cfg.Avd = RuntimeSetup.AvdName; }
            // Candidates are tried in order: SDK platform-tools, PATH, then a fixed third-party
            // emulator install path. FindOnPath returns "" on a miss, which File.Exists rejects.
            if (!File.Exists(cfg.Adb)) foreach (var c in new[] { Path.Combine(sdk, "platform-tools", "adb.exe"), FindOnPath("adb.exe"), @"C:\Program Files\BlueStacks_nxt\HD-Adb.exe" })
                    if (File.Exists(c)) { cfg.Adb = c; break; }
            // The same order applies to the emulator: the SDK emulator first, then two fixed
            // third-party install paths.
            if (!File.Exists(cfg.Engine)) foreach (var c in new[] { Path.Combine(sdk, "emulator", "emulator.exe"), @"C:\Program Files\BlueStacks_nxt\HD-Player.exe", @"C:\LDPlayer\LDPlayer9\dnplayer.exe" })
                    if (File.Exists(c)) { cfg.Engine = c; break; }
        }

        /// <summary>
        /// Each PATH entry has its quotes stripped before combining. Entries with invalid
        /// characters make Path.Combine throw, and those are skipped. An empty string means not
        /// found.
        /// </summary>
        static string FindOnPath(string name)
        { foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';')) { try { string candidate = Path.Combine(folder.Trim('"'), name); if (File.Exists(candidate)) return candidate; } catch { } } return ""; }
        /// <summary>
        /// The JSON is written to a sibling .tmp file and then swapped in. File.Replace is used
        /// when a settings file exists, and File.Move when it does not, so a failed write leaves
        /// the old file intact.
        /// </summary>
        void Save() { string temporaryPath = configPath + ".tmp"; File.WriteAllText(temporaryPath, new JavaScriptSerializer().Serialize(cfg), Encoding.UTF8); if (File.Exists(configPath)) File.Replace(temporaryPath, configPath, null); else File.Move(temporaryPath, configPath); }
        /// <summary>
        /// Writes a time-stamped line to the on-screen log and to player.log; failures writing the
        /// file are ignored so logging never breaks an operation.
        /// </summary>
        void Log(string text) {
            log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text.Trim() + Environment.NewLine);
            try { File.AppendAllText(Path.Combine(data, "player.log"), DateTime.Now.ToString("s") + " " + text + Environment.NewLine); } catch { } }
        /// <summary>
        /// Runs one operation at a time: a call made while busy returns without running.
        /// Cancellation is only logged, while other errors set a red status and show a message box
        /// unless the window is closing. The finally block either closes the form when a close was
        /// requested, or schedules another DrainQueue pass when files arrived during the operation.
        /// </summary>
        async Task Guard(Func<Task> work) { if (busy) return; busy = true; operation = new System.Threading.CancellationTokenSource(); actions.Enabled = false; UseWaitCursor = true; try { await work(); }
            catch (OperationCanceledException) { Log("İşlem iptal edildi."); }
            catch (Exception ex) { status.Text = "●  İşlem tamamlanamadı — ayrıntı aşağıdaki kayıtta"; status.ForeColor = Color.Salmon; Log(ex.Message); if (!closeWhenIdle) MessageBox.Show(this, ex.Message, "NORDADEX APK Player", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            finally { busy = false; actions.Enabled = true; UseWaitCursor = false; if (operation != null) { operation.Dispose(); operation = null; } if (closeWhenIdle && !IsDisposed) BeginInvoke((Action)Close); else if (pending.Count > 0 && !IsDisposed) BeginInvoke((Action)(async () => await DrainQueue())); } }

        /// <summary>
        /// Every adb call goes through here, so a missing adb fails with one clear message before
        /// any process starts.
        /// </summary>
        async Task<Result> Adb(string args, int timeout = 30000)
        {
            if (!File.Exists(cfg.Adb)) throw new Exception("ADB bulunamadı. Ayarlardan Android SDK içindeki adb.exe dosyasını seçin.");
            return await Core.Run(cfg.Adb, args, timeout);
        }

        /// <summary>
        /// Returns the serial picked in the device combo box. EnsureDevice or RefreshDevices must
        /// have filled and selected it first.
        /// </summary>
        string Serial()
        {
            if (devices.SelectedItem == null) throw new Exception("Önce Android emülatörünü başlatın, ardından Yenile düğmesine basıp cihazı seçin.");
            return devices.SelectedItem.ToString();
        }
        /// <summary>
        /// Prefixes every adb command with -s and the selected serial, so commands reach that
        /// device even when several are attached.
        /// </summary>
        string Target() { return "-s " + Core.Quote(Serial()) + " "; }

        /// <summary>
        /// Rebuilds the device list from "adb devices" and keeps the earlier selection when that
        /// serial is still present. If adb is missing, it logs and leaves the list empty instead of
        /// throwing.
        /// </summary>
        async Task RefreshDevices()
        {
            var previous = devices.SelectedItem as string;
            devices.Items.Clear();
            if (!File.Exists(cfg.Adb)) { Log("Android ADB aracı kurulu değil. Windows oyun modu kullanılabilir."); return; }
            var result = await Adb("devices", 30000);
            if (result.Code != 0) throw new Exception(result.Text);
            foreach (string s in Core.Devices(result.Text)) devices.Items.Add(s);
            // If the previously selected serial disappeared, the first device is chosen; with no
            // devices, nothing is selected and Serial will throw.
            if (devices.Items.Count > 0) devices.SelectedIndex = previous != null && devices.Items.Contains(previous) ? devices.Items.IndexOf(previous) : 0;
            Log(result.Text);
        }

        /// <summary>
        /// Connects adb to a TCP endpoint and then refreshes devices so the new serial can be
        /// selected.
        /// </summary>
        async Task Connect()
        {
            if (!Regex.IsMatch(cfg.Endpoint ?? "", "^127\\.0\\.0\\.1:[0-9]{2,5}$")) throw new Exception("Yerel bağlantı adresi 127.0.0.1:5555 biçiminde olmalıdır.");
            var result = await Adb("connect " + cfg.Endpoint, 30000);
            Log(result.Text);
            await RefreshDevices();
        }

        /// <summary>
        /// Recurses through child controls, because drag events go to the control under the cursor
        /// rather than to the form.
        /// </summary>
        void EnableDrops(Control control)
        {
            control.AllowDrop = true;
            control.DragEnter += (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            // Dropped paths are queued, not processed directly, so a drop during a busy operation
            // waits its turn.
            control.DragDrop += async (s, e) => { foreach (string f in (string[])e.Data.GetData(DataFormats.FileDrop)) pending.Enqueue(f); await DrainQueue(); };
            foreach (Control child in control.Controls) EnableDrops(child);
        }
        /// <summary>
        /// Entry point for files from another instance. If the window handle does not exist yet,
        /// the files stay queued for the Shown handler to drain.
        /// </summary>
        public void QueueFiles(IEnumerable<string> files) { foreach (var f in files) pending.Enqueue(f); if (IsHandleCreated) BeginInvoke((Action)(async () => await DrainQueue())); }
        /// <summary>
        /// With no path, a multi-select open dialog queues each chosen file; cancelling the dialog
        /// queues nothing.
        /// </summary>
        async void AddApk(string path = null)
        {
            if (path == null) { using (var dialog = new OpenFileDialog { Filter = "Android uygulaması (*.apk)|*.apk", Multiselect = true }) { if (dialog.ShowDialog(this) != DialogResult.OK) return; foreach (var f in dialog.FileNames) pending.Enqueue(f); } }
            else pending.Enqueue(path);
            await DrainQueue();
        }

        /// <summary>
        /// Processes queued files one per Guard call. Each file is added to the library, then run
        /// natively, or installed and launched on an emulator.
        /// </summary>
        async Task DrainQueue()
        {
            // Stops while busy. The finally block in Guard schedules another pass, so files left
            // in the queue are picked up after the current operation.
            while (!busy && pending.Count > 0)
            {
                string next = pending.Dequeue();
                await Guard(async () =>
                {
                    Game game = AddGame(next);
                    // Natively supported APKs skip Android entirely; everything else needs a
                    // booted device before install and launch.
                    if (NativeRuntime.Supported(game.File))
                        await LaunchNative(game);
                    else
                    {
                        await EnsureDevice();
                        await InstallGame(game);
                        await LaunchGame(game);
                    }
                });
            }
        }

        /// <summary>
        /// Adds or updates the library entry for an APK file, saves it, and selects its row. Only
        /// the .apk extension is accepted; other files throw before any parsing.
        /// </summary>
        Game AddGame(string path)
        {
            if (!Path.GetExtension(path).Equals(".apk", StringComparison.OrdinalIgnoreCase)) throw new Exception("Bu sürüm tek dosyalı .apk paketlerini destekler. XAPK / APKM paketlerini desteklemez.");
            string package = Core.ApkPackage(path);
            // Entries are unique by package, so re-adding a newer file of the same game updates
            // that entry instead of creating a duplicate.
            Game g = cfg.Games.FirstOrDefault(x => x.Package == package);
            if (g == null) { g = new Game { Package = package }; cfg.Games.Add(g); }
            // The search text is cleared so the filter cannot hide the entry that was just added.
            g.Name = Path.GetFileNameWithoutExtension(path); g.File = Path.GetFullPath(path); Save(); search.Text = ""; RenderGames();
            foreach (System.Windows.Forms.ListViewItem item in games.Items) if (item.Tag == g) { item.Selected = true; item.EnsureVisible(); }
            Log(g.Name + " eklendi. Otomatik kurulum başlıyor…");
            return g;
        }

        /// <summary>
        /// Shows the setup window when the bundled runtime is not Ready; declining it counts as a
        /// cancellation, so Guard logs it quietly instead of reporting an error.
        /// </summary>
        async Task EnsureRuntime()
        {
            // After setup, Detect re-reads tool paths and Save persists them. The Task.FromResult
            // keeps the method awaitable even though it has no real asynchronous work.
            if (!runtime.Ready) using (var setup = new SetupWindow(runtime)) if (setup.ShowDialog(this) != DialogResult.OK) throw new OperationCanceledException();
            Detect(); Save(); await Task.FromResult(0);
        }

        /// <summary>
        /// Reads VirtualizationFirmwareEnabled from Win32_Processor through WMI and returns the
        /// first non-null value. Null means unknown, because the query failed or returned nothing,
        /// and callers treat that as "not known to be off".
        /// </summary>
        static bool? FirmwareVirtualization()
        { try { using (var searcher = new ManagementObjectSearcher("SELECT VirtualizationFirmwareEnabled FROM Win32_Processor")) foreach (ManagementObject item in searcher.Get()) { object value = item["VirtualizationFirmwareEnabled"]; if (value != null) return (bool)value; } } catch { } return null; }

        /// <summary>
        /// Makes sure a booted Android device is selected. It reuses a connected emulator or local
        /// TCP device, otherwise starts the bundled emulator or the configured engine, then polls
        /// adb until a device appears and WaitBoot confirms the boot finished.
        /// </summary>
        async Task EnsureDevice()
        {
            await RefreshDevices();
            if (devices.Items.Cast<string>().FirstOrDefault(x => x.StartsWith("emulator-", StringComparison.OrdinalIgnoreCase) || x.StartsWith("127.0.0.1:", StringComparison.Ordinal)) is string connected) { devices.SelectedItem = connected; await WaitBoot(null); return; }
            // This firmware check applies only to the bundled runtime or when no engine exists. A
            // configured third-party engine skips it.
            if (!File.Exists(cfg.Engine) || string.Equals(cfg.Engine, runtime.Emulator, StringComparison.OrdinalIgnoreCase)) { if (FirmwareVirtualization() == false) throw new Exception("Bu APK için Android emülatörü gerekiyor. Bilgisayarın BIOS sanallaştırması kapalı. BIOS'ta SVM / AMD-V / Intel VT-x seçeneğini açın; ardından tekrar deneyin.\n\nNordadexKuleleri gibi desteklenen Godot 4.7 oyunları ise APK aç ve oyna ile Windows modunda çalışır.\n\nÖnceki sürümdeki kararsız yazılım emülasyonu bu sürümde kullanılmaz."); }
            if (!File.Exists(cfg.Engine) || !File.Exists(cfg.Adb)) await EnsureRuntime();
            // True when the engine is the bundled emulator; that branch controls the port, logs
            // output and watches for the process exiting.
            bool dedicated = string.Equals(Path.GetFullPath(cfg.Engine), Path.GetFullPath(runtime.Emulator), StringComparison.OrdinalIgnoreCase);
            Process process = null;
            if (dedicated)
            {
                // A non-zero exit from -accel-check means hardware acceleration is unavailable.
                var virtualization = await Core.Run(runtime.Emulator, "-accel-check", 30000);
                if (virtualization.Code != 0)
                {
                    if (FirmwareVirtualization() == false) throw new Exception("Android için BIOS sanallaştırmasını açmanız gerekiyor.");
                    // Even a successful hypervisor enable ends the operation, because it needs a
                    // restart before the emulator can use it.
                    status.Text = "●  Windows hızlandırması hazırlanıyor…"; if (await PrepareHypervisor()) throw new Exception("Windows sanallaştırma bileşeni hazırlandı. Çalışmanızı kaydedip bilgisayarı yeniden başlatın; sonra APK'yı yeniden açın.");
                    throw new Exception("Windows Android hızlandırması hazır değil. Gelişmiş ayarlardan Windows hızlandırmasını hazırlayın.");
                }
                cfg.SoftwareMode = false;
                // Fixing the console port at 5580 makes the emulator appear as serial
                // "emulator-5580", which the polling loop below waits for specifically.
                string extra = "-avd " + RuntimeSetup.AvdName + " -port 5580 -no-snapshot -no-boot-anim -gpu swiftshader -feature -Vulkan -no-metrics -accel on";
                var psi = runtime.StartInfo(extra);
                // These three variables set Qt rendering backends for the emulator's own window
                // process only, not for this application.
                psi.EnvironmentVariables["QT_OPENGL"] = "desktop";
                psi.EnvironmentVariables["QT_QUICK_BACKEND"] = "software";
                psi.EnvironmentVariables["QSG_RHI_BACKEND"] = "d3d11";
                // Output is redirected and read asynchronously into android-engine.log. The lock
                // keeps the two stream callbacks, which can run concurrently, from interleaving
                // appends.
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                process = new System.Diagnostics.Process { StartInfo = psi };
                string engineLog = Path.Combine(data, "android-engine.log"); object sync = new object();
                System.Diagnostics.DataReceivedEventHandler capture = (s, e) => { if (e.Data != null) lock (sync) { try { File.AppendAllText(engineLog, e.Data + Environment.NewLine); } catch { } } };
                process.OutputDataReceived += capture; process.ErrorDataReceived += capture;
                process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine(); Log("Android açılıyor…");
            }
            else
            {
                string extra = "";
                // Only the SDK emulator takes -avd. The configured AVD name wins; otherwise the
                // first name listed by -list-avds is used.
                if (Path.GetFileName(cfg.Engine).Equals("emulator.exe", StringComparison.OrdinalIgnoreCase))
                {
                    var list = await Core.Run(cfg.Engine, "-list-avds", 30000); string name = cfg.Avd;
                    if (string.IsNullOrWhiteSpace(name)) name = list.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                    // If no AVD exists, the runtime setup runs and EnsureDevice starts over;
                    // Detect then points cfg.Engine at the bundled emulator when the runtime
                    // reports Ready.
                    if (string.IsNullOrWhiteSpace(name)) { await EnsureRuntime(); await EnsureDevice(); return; }
                    extra = "-avd " + Core.Quote(name);
                }
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(cfg.Engine, extra); psi.UseShellExecute = false; psi.WorkingDirectory = Path.GetDirectoryName(cfg.Engine);
                process = System.Diagnostics.Process.Start(psi); Log("Mevcut Android motoru açılıyor…");
            }
            // The deadline is 15 minutes in software mode and 5 otherwise. The dedicated branch
            // has already cleared SoftwareMode, so it always gets 5.
            DateTime end = DateTime.UtcNow.AddMinutes(cfg.SoftwareMode ? 15 : 5);
            while (DateTime.UtcNow < end)
            {
                OperationToken.ThrowIfCancellationRequested();
                // An exited bundled emulator fails fast with a log explanation instead of waiting
                // out the deadline.
                if (dedicated && process.HasExited) throw new Exception("Android motoru kapandı.\n" + NativeRuntime.ExplainLog(Path.Combine(data, "android-engine.log")));
                var result = await Adb("devices", 30000);
                var list = Core.Devices(result.Text);
                // The bundled emulator must show up as emulator-5580. For other engines, the first
                // device adb lists is taken.
                string serial = dedicated ? list.FirstOrDefault(x => x == "emulator-5580") : list.FirstOrDefault();
                // The device list is refreshed so the combo box contains the serial before it is
                // selected and used by WaitBoot.
                if (serial != null) { await RefreshDevices(); devices.SelectedItem = serial; await WaitBoot(process); return; }
                status.Text = "●  Android açılıyor — APK otomatik kurulacak…"; await Task.Delay(2000, OperationToken);
            }
            throw new Exception("Android bağlantısı zamanında kurulamadı. Android penceresini ve android-engine.log dosyasını kontrol edin.");
        }

        /// <summary>
        /// Token for the current Guard operation, or CancellationToken.None when called outside
        /// one, so checks and delays then never cancel.
        /// </summary>
        System.Threading.CancellationToken OperationToken
        {
            get { return operation != null ? operation.Token : System.Threading.CancellationToken.None; }
        }

        /// <summary>
        /// Polls sys.boot_completed every 2 seconds until it reads "1". A device can be listed by
        /// adb long before Android finishes booting. A null process skips the exit check, as
        /// happens when an already-running device is reused.
        /// </summary>
        async Task WaitBoot(System.Diagnostics.Process process)
        {
            DateTime end = DateTime.UtcNow.AddMinutes(cfg.SoftwareMode ? 15 : 5); string shell = Target();
            while (DateTime.UtcNow < end)
            {
                OperationToken.ThrowIfCancellationRequested();
                // The exit check applies only when this call started the bundled emulator, the
                // only case whose process is passed in and whose log is written.
                if (process != null && string.Equals(cfg.Engine, runtime.Emulator, StringComparison.OrdinalIgnoreCase) && process.HasExited) throw new Exception("Android motoru açılış sırasında kapandı. android-engine.log dosyasını inceleyin.");
                var r = await Adb(shell + "shell getprop sys.boot_completed", 15000);
                if (r.Code == 0 && r.Text.Trim() == "1") { status.Text = "●  Android hazır — otomatik kurulum etkin"; status.ForeColor = Color.LightGreen; return; }
                status.Text = "●  Android hazırlanıyor — işlem otomatik devam edecek…";
                await Task.Delay(2000, OperationToken);
            }
            throw new Exception("Android açılışı tamamlanamadı. Sanallaştırma ayarlarını kontrol edin.");
        }

        /// <summary>
        /// Kept as a named step but does exactly what EnsureDevice does.
        /// </summary>
        async Task StartEngine()
        {
            await EnsureDevice();
        }

        /// <summary>
        /// Rebuilds the list from cfg.Games. Rows match when the search text appears anywhere in
        /// "name package", case-insensitively; an empty search matches everything.
        /// </summary>
        void RenderGames()
        {
            games.Items.Clear();
            // The third column shows whether the APK still exists at its saved path, checked at
            // render time.
            foreach (Game g in cfg.Games.Where(x => (x.Name + " " + x.Package).IndexOf(search.Text, StringComparison.CurrentCultureIgnoreCase) >= 0))
            { System.Windows.Forms.ListViewItem item = new System.Windows.Forms.ListViewItem(new[] { g.Name, g.Package, File.Exists(g.File) ? "Dosya hazır" : "Dosya bulunamadı" }); item.Tag = g; games.Items.Add(item); }
            // The count and the empty hint use the whole library, not the filtered rows, so a
            // search with no matches shows an empty list rather than the hint.
            count.Text = cfg.Games.Count + " oyun"; empty.Visible = cfg.Games.Count == 0; if (empty.Visible) empty.BringToFront();
        }

        /// <summary>
        /// Returns the selected game. When nothing is selected but the list has exactly one row,
        /// that row is selected automatically.
        /// </summary>
        Game Selected()
        {
            if (games.SelectedItems.Count == 0 && games.Items.Count == 1) games.Items[0].Selected = true;
            if (games.SelectedItems.Count == 0) throw new Exception("Kütüphaneden bir oyun seçin.");
            // The package name is validated before any caller builds an adb command from it.
            Game g = (Game)games.SelectedItems[0].Tag; if (!Core.ValidPackage(g.Package)) throw new Exception("Geçersiz paket adı."); return g;
        }

        /// <summary>
        /// Prepares the shared engine first and then this game's data, passing the operation token
        /// so Cancel can interrupt either step; it returns the path LaunchNative starts.
        /// </summary>
        async Task<string> PrepareNative(Game g)
        {
            status.Text = "●  EXE içindeki Windows oyun motoru hazırlanıyor…";
            Log(g.Name + " Windows modunda hazırlanıyor; Android gerekmez.");
            await native.PrepareEngine(OperationToken);
            status.Text = "●  APK içindeki oyun verileri hazırlanıyor…";
            return await native.PrepareGame(g.File, g.Package, OperationToken);
        }

        /// <summary>
        /// Starts the game in the native engine, or focuses its existing window when a process for
        /// the package is still running.
        /// </summary>
        async Task LaunchNative(Game g)
        {
            // Show command 9 restores a minimized window before it is brought to the foreground.
            if (nativeGames.TryGetValue(g.Package, out System.Diagnostics.Process existing) && !existing.HasExited)
            { ShowWindow(existing.MainWindowHandle, 9); SetForegroundWindow(existing.MainWindowHandle); Log(g.Name + " zaten açık."); return; }
            string pack = await PrepareNative(g); string gameLog = Path.Combine(data, g.Package + "-windows.log");
            OperationToken.ThrowIfCancellationRequested();
            System.Diagnostics.Process process = native.Start(pack, gameLog); nativeGames[g.Package] = process;
            // A 2.5 second grace period catches games that exit immediately; this delay ignores
            // the token. Refresh updates the cached process state before HasExited is read.
            await Task.Delay(2500); process.Refresh();
            if (process.HasExited) throw new Exception("Oyun Windows motorunda kapandı.\n" + NativeRuntime.ExplainLog(gameLog));
            status.Text = "●  " + g.Name + " Windows'ta çalışıyor — Android gerekmedi"; status.ForeColor = Color.LightGreen;
            Log(g.Name + " Windows motorunda açıldı. Oyun penceresine geçebilirsiniz.");
        }

        /// <summary>
        /// Prepares without launching. Native games only unpack their files; others boot a device
        /// and install the APK.
        /// </summary>
        async Task Install()
        {
            Game g = Selected();
            if (NativeRuntime.Supported(g.File)) { await PrepareNative(g); status.Text = "●  Windows oyun dosyaları hazır — Oyunu başlat düğmesini kullanın"; Log("Windows oyun dosyaları hazır."); return; }
            await EnsureDevice();
            await InstallGame(g);
        }

        /// <summary>
        /// Installs with "install -r" so an existing copy is replaced. Success requires exit code 0
        /// and a line reading exactly "Success", because adb can exit 0 and still report a failure
        /// in its text.
        /// </summary>
        async Task InstallGame(Game g)
        { if (!Core.ValidPackage(g.Package)) throw new Exception("Geçersiz paket adı."); string shell = Target(); if (!File.Exists(g.File)) throw new Exception("APK dosyası taşınmış veya silinmiş. Dosyayı tekrar ekleyin."); Log(g.Name + " kuruluyor…"); Result install = await Adb(shell + "install -r " + Core.Quote(g.File), 180000); Log(install.Text); if (install.Code != 0 || !Regex.IsMatch(install.Text, "(?m)^Success\\s*$")) throw new Exception("APK kurulamadı. Android yanıtı:\n" + install.Text.Trim()); Log("Kurulum tamamlandı."); }

        /// <summary>
        /// Native games launch directly; Android games are installed first only when "pm path" does
        /// not report the package.
        /// </summary>
        async Task Launch()
        { Game g = Selected(); if (NativeRuntime.Supported(g.File)) { await LaunchNative(g); return; } await EnsureDevice();
            string shell = Target(); var pCheck = await Adb(shell + "shell pm path " + g.Package, 30000); if (pCheck.Code != 0 || !pCheck.Text.Contains("package:")) await InstallGame(g); await LaunchGame(g); }

        /// <summary>
        /// Starts the app through monkey with the LAUNCHER category and a single event. The failure
        /// texts are checked because monkey can exit with code 0 even when nothing launched.
        /// </summary>
        async Task LaunchGame(Game g)
        { if (!Core.ValidPackage(g.Package)) throw new Exception("Geçersiz paket adı."); string shell = Target(); var result = await Adb(shell + "shell monkey -p " + g.Package + " -c android.intent.category.LAUNCHER 1", 30000); Log(result.Text); if (result.Code != 0 || result.Text.Contains("No activities found") || result.Text.Contains("monkey aborted")) throw new Exception("Oyun başlatılamadı. İşlem kaydını inceleyin."); Log(g.Name + " Android ekranında açıldı."); }

        /// <summary>
        /// Looks for the mirroring executable on PATH first, then next to the configured adb.
        /// Serial() is read first, so a missing device fails before anything else.
        /// </summary>
        async Task Mirror()
        { string serial = Serial(); string scrcpy = FindOnPath("scrcpy.exe"); if (!File.Exists(scrcpy)) { string bundled = Path.Combine(Path.GetDirectoryName(cfg.Adb), "scrcpy.exe"); if (File.Exists(bundled)) scrcpy = bundled; }
            if (!File.Exists(scrcpy)) throw new Exception("Ekran paylaşımı için scrcpy kurulu olmalıdır. Oyunu emülatörün kendi penceresinde de kullanabilirsiniz.");
            // The ADB variable points the mirroring tool at the same adb this app uses.
            var psi = new System.Diagnostics.ProcessStartInfo(scrcpy, "-s " + Core.Quote(serial) + " --window-title " + Core.Quote("NORDADEX APK Player — Android")); psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.EnvironmentVariables["ADB"] = cfg.Adb; System.Diagnostics.Process.Start(psi); Log("Android ekranı ayrı pencerede açılıyor."); await Task.FromResult(0); }

        /// <summary>
        /// Removes only the library entry after a yes answer; the APK file and any installed app
        /// stay untouched. Errors, such as nothing selected, show in a message box.
        /// </summary>
        void Remove()
        { if (busy) return; try { Game g = Selected(); if (MessageBox.Show(this, g.Name + " kütüphaneden kaldırılsın mı? APK dosyası ve Android'deki oyun korunur.", "Listeden kaldır", MessageBoxButtons.YesNo) == DialogResult.Yes) { cfg.Games.Remove(g); Save(); RenderGames(); } } catch (Exception ex) { MessageBox.Show(ex.Message); } }

        /// <summary>
        /// Modal settings dialog, refused while an operation runs. Text boxes start from cfg, and
        /// only Kaydet writes them back.
        /// </summary>
        void Settings()
        { if (busy) return; using (Form f = new Form { Text = "Android bağlantısı ve kurulum", Size = new Size(800, 590), StartPosition = FormStartPosition.CenterParent, BackColor = bg, ForeColor = Color.White, Font = this.Font, MinimizeBox = false, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog })
            { var grid = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 3, RowCount = 8 }; grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90)); f.Controls.Add(grid);
              var notice = Label("NordadexKuleleri ve uyumlu Godot 4.7 oyunları için bu ayarları değiştirmeyin: Windows motoru EXE'ye dahildir. Diğer APK'lar için Android emülatörü ve BIOS sanallaştırması gerekir. Android dosyaları yalnızca gerektiğinde indirilir.", 10, muted); grid.Controls.Add(notice, 0, 0); grid.SetColumnSpan(notice, 3); grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
              var tbAdb = SettingRow(grid, 1, "ADB dosyası", cfg.Adb, true); var tbEngine = SettingRow(grid, 2, "Emülatör dosyası", cfg.Engine, true); var tbAvd = SettingRow(grid, 3, "Sanal cihaz adı", cfg.Avd, false); var tbEndpoint = SettingRow(grid, 4, "Yerel ADB adresi", cfg.Endpoint, false);
              var note = Label("Emulator.exe için cihaz adını boş bırakırsanız ilk sanal cihaz açılır. Diğer motorlarda kendi ayarlarından ADB'yi etkinleştirin. Adres yalnızca yerel bilgisayara bağlanır.", 9, muted); grid.Controls.Add(note, 0, 5); grid.SetColumnSpan(note, 3); grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
              // The hypervisor button spans the first two columns of row 6; the save button sits
              // in the third.
              grid.Controls.Add(Button("Windows hızlandırmasını hazırla", (s, e) => EnableHypervisor(), false, 285), 0, 6); grid.SetColumnSpan(grid.GetControlFromPosition(0,6), 2);
              var rowButtons = new FlowLayoutPanel { Dock = DockStyle.Fill };
              // The dialog closes before the operation starts, so the modal loop ends and the work
              // runs against the main form.
              rowButtons.Controls.Add(Button("Android'i hazırla / aç", async (s, e) => { f.Close(); await Guard(EnsureDevice); }, false, 220));
              rowButtons.Controls.Add(Button("Yerel bağlantı", async (s, e) => { f.Close(); await Guard(Connect); }, false, 155));
              rowButtons.Controls.Add(Button("Godot lisansı", (s, e) => ShowGodotLicense(), false, 145));
              grid.Controls.Add(rowButtons, 0, 7); grid.SetColumnSpan(rowButtons, 3);
              var save = Button("Kaydet", (s, e) => { if (!string.IsNullOrWhiteSpace(tbAdb.Text) && (!File.Exists(tbAdb.Text) || !tbAdb.Text.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))) { MessageBox.Show("Geçerli bir adb.exe dosyası seçin."); return; } if (!string.IsNullOrWhiteSpace(tbEngine.Text) && (!File.Exists(tbEngine.Text) || !tbEngine.Text.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))) { MessageBox.Show("Geçerli bir emülatör .exe dosyası seçin."); return; } if (!Regex.IsMatch(tbEndpoint.Text, "^127\\.0\\.0\\.1:[0-9]{2,5}$")) { MessageBox.Show("Adres örneği: 127.0.0.1:5555"); return; } cfg.Adb = tbAdb.Text; cfg.Engine = tbEngine.Text; cfg.Avd = tbAvd.Text; cfg.Endpoint = tbEndpoint.Text; cfg.SoftwareMode = false; Save(); f.Close(); }, true, 90); grid.Controls.Add(save, 2, 6);
              f.ShowDialog(this); } }

        /// <summary>
        /// Concatenates two embedded license resources into a read-only text window; a resource
        /// that is missing is skipped.
        /// </summary>
        void ShowGodotLicense()
        { using (Form f = new Form { Text = "Godot Engine — MIT lisansı ve bildirimler", Size = new Size(800, 600), StartPosition = FormStartPosition.CenterParent })
            using (TextBox tb = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical })
            { foreach (string file in new[]{"LICENSE-GODOT.txt","COPYRIGHT-GODOT.txt"}) using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("nordadex." + file)) if (stream != null) using (var reader = new StreamReader(stream)) tb.AppendText(reader.ReadToEnd() + Environment.NewLine); f.Controls.Add(tb); f.ShowDialog(this); } }

        /// <summary>
        /// Reports the three-state firmware result (on, off or unknown), whether the bundled
        /// runtime is Ready, and the data folder.
        /// </summary>
        void ShowDiagnostics()
        {
            bool? firmware = FirmwareVirtualization();
            MessageBox.Show(this, "NORDADEX APK PLAYER 3.0\n\nWindows oyun motoru: EXE'nin içinde, çevrimdışı kullanılabilir.\nNordadexKuleleri ve desteklenen Godot 4.7 APK'ları: Android gerekmez.\n\nBIOS sanallaştırması: " + (firmware == true ? "Açık" : firmware == false ? "Kapalı" : "Bilgi alınamadı") + "\nAndroid bileşenleri: " + (runtime.Ready ? "Kurulu" : "Henüz hazırlanmadı") + "\n\nDiğer Android APK'ları için sanallaştırma açık olmalıdır. Gerekirse BIOS'ta SVM / AMD-V / Intel VT-x ayarını açın. Uygulama bu BIOS ayarını değiştiremez.\n\nWindows oyun günlüğü: " + data, "Bilgisayar denetimi", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Enables the Windows hypervisor platform feature with DISM, elevated through the runas
        /// verb, which needs UseShellExecute. Returns true on exit code 0 or 3010, the code DISM
        /// uses when a restart is still needed. Any exception, including a declined elevation
        /// prompt, is logged and returns false.
        /// </summary>
        async Task<bool> PrepareHypervisor()
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "dism.exe"), "/Online /Enable-Feature /FeatureName:HypervisorPlatform /All /NoRestart");
                psi.UseShellExecute = true; psi.Verb = "runas"; psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                using (var process = System.Diagnostics.Process.Start(psi))
                {
                    // The blocking wait runs on a pool thread so the UI stays responsive; the rest
                    // resumes on the form's thread.
                    await System.Threading.Tasks.Task.Run(() => process.WaitForExit());
                    Log("Windows hızlandırması işlem kodu: " + process.ExitCode);
                    return process.ExitCode == 0 || process.ExitCode == 3010;
                }
            }
            catch (Exception ex)
            {
                Log("Windows hızlandırması: " + ex.Message); return false;
            }
        }

        /// <summary>
        /// Checks the firmware before Guard so a known-off BIOS setting gets a direct message
        /// without starting an operation.
        /// </summary>
        async void EnableHypervisor()
        {
            if (FirmwareVirtualization() == false)
            { MessageBox.Show(this, "BIOS'ta sanallaştırma kapalı. Önce bilgisayarınızı yeniden başlatıp BIOS menüsünde SVM / AMD-V / Intel VT-x seçeneğini açın. Program bu BIOS ayarını değiştiremez.", "BIOS ayarı gerekli"); return; }
            await Guard(async () => { bool ok = await PrepareHypervisor(); MessageBox.Show(this, ok ? "Windows hızlandırması hazırlandı. Çalışmanızı kaydedip bilgisayarı yeniden başlatın." : "Windows bileşeni etkinleştirilemedi. İşlem kaydını kontrol edin.", "Windows hızlandırması"); });
        }

        /// <summary>
        /// Copies the running executable into the data folder and registers that copy as an .apk
        /// handler under the current user. A path that does not move keeps the association valid.
        /// Any failure is only logged.
        /// </summary>
        void RegisterApk()
        {
            try
            {
                // When the running executable already is the installed copy, the copy is skipped,
                // since a file cannot overwrite itself.
                string installed = Path.Combine(data, "Nordadex Apk Player.exe");
                string current = Path.GetFullPath(Application.ExecutablePath);
                if (!string.Equals(current, Path.GetFullPath(installed), StringComparison.OrdinalIgnoreCase))
                    File.Copy(Application.ExecutablePath, installed, true);
                string progId = "NordadexApkPlayer.APK";
                using (var cls = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Classes\\" + progId))
                { cls.SetValue("", "Android APK — NORDADEX APK Player"); using (var icon = cls.CreateSubKey("DefaultIcon")) icon.SetValue("", Core.Quote(installed) + ",0");
                  using (var cmd = cls.CreateSubKey("shell\\open\\command")) cmd.SetValue("", Core.Quote(installed) + " \"%1\""); }
                using (var ext = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Classes\\.apk"))
                { using (var prog = ext.CreateSubKey("OpenWithProgids")) prog.SetValue(progId, "", Microsoft.Win32.RegistryValueKind.String);
                  // The default .apk handler is set only when none exists; otherwise the app only
                  // adds itself to the Open With list.
                  if (string.IsNullOrEmpty(ext.GetValue("") as string)) ext.SetValue("", progId); }
                using (var app = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Classes\\Applications\\Nordadex Apk Player.exe"))
                { app.SetValue("FriendlyAppName", "NORDADEX APK Player"); using (var open = app.CreateSubKey("shell\\open\\command")) open.SetValue("", Core.Quote(installed) + " \"%1\"");
                  using (var types = app.CreateSubKey("SupportedTypes")) types.SetValue(".apk", ""); }
                // Sends the shell's association-changed notification so Explorer picks up the new
                // entries without a sign-out.
                SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
                Log("APK dosyaları için NORDADEX, Windows Birlikte aç listesine eklendi.");
            }
            catch (Exception ex) { Log("APK dosya ilişkilendirmesi: " + ex.Message); }
        }

        /// <summary>
        /// Adds a 45-pixel row with a label and text box; file rows also get a browse button that
        /// fills the box. Returns the text box for the save handler to read.
        /// </summary>
        TextBox SettingRow(TableLayoutPanel g, int row, string label, string val, bool file)
        { g.RowStyles.Add(new RowStyle(SizeType.Absolute, 45)); g.Controls.Add(Label(label, 10, muted), 0, row); var t = new TextBox { Text = val ?? "", Dock = DockStyle.Fill, BackColor = panel, ForeColor = Color.White }; g.Controls.Add(t, 1, row);
            if (file) g.Controls.Add(Button("Seç", (s, e) => { using (var d = new OpenFileDialog { Filter = "Program (*.exe)|*.exe" }) if (d.ShowDialog() == DialogResult.OK) t.Text = d.FileName; }, false, 75), 2, row); return t; }

        /// <summary>
        /// Accepts file lists that Forward sends as WM_COPYDATA (0x4A). The identifier must match
        /// and the size must be below 1 MiB. Anything else, including a payload that fails to
        /// parse, goes to the default handling.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (m.Msg == 0x4A)
            {
                try
                {
                    var payload = (CopyData)Marshal.PtrToStructure(m.LParam, typeof(CopyData));
                    // The identifier matches the one Forward sets, so unrelated WM_COPYDATA
                    // senders are ignored.
                    if (payload.Id == 0x5654414E && payload.Size > 0 && payload.Size < 1048576)
                    {
                        // Size is in bytes of UTF-16, so halving it gives the character count.
                        // Forward counts the terminator, which TrimEnd removes.
                        string json = Marshal.PtrToStringUni(payload.Data, payload.Size / 2).TrimEnd('\0');
                        QueueFiles(new JavaScriptSerializer().Deserialize<string[]>(json));
                        // Restores and activates the window; a result of 1 tells the sender the
                        // message was handled.
                        WindowState = FormWindowState.Normal; Activate(); m.Result = new IntPtr(1); return;
                    }
                }
                catch { }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Runs in a second instance. It finds the first instance's window by its caption, which
        /// must equal the Text set in the constructor, and sends the file list as JSON.
        /// </summary>
        static void Forward(string[] files)
        {
            IntPtr window = IntPtr.Zero;
            // Retries up to 40 times with 50 ms pauses, about 2 seconds in total, because the
            // first instance may still be creating its window.
            for (int attempt = 0; attempt < 40 && window == IntPtr.Zero; attempt++) { window = FindWindow(null, "NORDADEX APK PLAYER 3"); if (window == IntPtr.Zero) System.Threading.Thread.Sleep(50); }
            if (window == IntPtr.Zero) { MessageBox.Show("Uygulama açılıyor. APK dosyasını açılan pencereye sürükleyebilirsiniz."); return; }
            ShowWindow(window, 9);
            string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(files);
            IntPtr data = Marshal.StringToHGlobalUni(json);
            try
            {
                // The size includes the null terminator: a 10-character JSON string gives (10 + 1)
                // * 2 = 22 bytes.
                CopyData payload = new CopyData { Id = new IntPtr(0x5654414E), Size = (json.Length + 1) * 2, Data = data };
                IntPtr ignored;
                // The call returns only after the receiver handles the message or the 3-second
                // timeout passes, which is why the buffer can be freed right afterwards.
                SendMessageTimeout(window, 0x4A, IntPtr.Zero, ref payload, 2, 3000, out ignored);
            }
            finally { Marshal.FreeHGlobal(data); }
        }

        /// <summary>
        /// Entry point. A named mutex enforces one instance per session: later instances forward
        /// their files and exit. "--preview &lt;path&gt;" renders the window to an image instead of
        /// running it.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // These switches turn off legacy path handling and the long-path block so paths over
            // the classic length limit work.
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                bool preview = args.Length == 2 && args[0] == "--preview";
                // Acquiring this mutex marks the first instance. Its name ties only instances that
                // use this exact name together.
                using (System.Threading.Mutex mutex = new System.Threading.Mutex(false, "Local\\NordadexApkPlayer-Desktop-v2"))
                {
                    bool first;
                    // An abandoned mutex means a previous owner ended without releasing it; this
                    // instance then owns it and runs as the first.
                    try { first = mutex.WaitOne(0); }
                    catch (System.Threading.AbandonedMutexException) { first = true; }
                    if (!first)
                    {
                        // Arguments starting with "--" are options, not files, so they are not
                        // forwarded.
                        Forward(args.Where(x => !x.StartsWith("--")).ToArray());
                        return;
                    }
                    try
                    {
                        // Preview mode passes false, so no file association is written.
                        var form = new Player(!preview);
                        if (preview)
                        {
                            form.Show();
                            DateTime end = DateTime.UtcNow.AddSeconds(10);
                            // Pumps messages for up to 10 seconds while an operation is busy, so
                            // the screenshot shows a settled window.
                            do { Application.DoEvents(); System.Threading.Thread.Sleep(20); } while (form.busy && DateTime.UtcNow < end);
                            using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
                            { form.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height)); bitmap.Save(args[1]); }
                            form.Close();
                        }
                        else
                        {
                            // Files are queued before the message loop starts; the Shown handler
                            // drains them.
                            foreach (var file in args.Where(x => !x.StartsWith("--"))) form.pending.Enqueue(file);
                            Application.Run(form);
                        }
                    }
                    finally { mutex.ReleaseMutex(); }
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "NORDADEX APK Player"); }
        }
    }
}
