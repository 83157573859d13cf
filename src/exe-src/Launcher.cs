/*
 * Runs a Windows Forms launcher that shows pages of a game website in an embedded browser, pings
 * the game server over UDP, checks for and installs patches through Updater, and starts the game
 * or a local server process. Main may relaunch itself elevated, then builds the form. Its Shown
 * handler runs first-time settings and then Apply, which starts the ping and update timers.
 * Settings live in a key=value text file loaded into cfg. Thread-pool work reports back to the UI
 * thread through BeginInvoke, and the updBusy and pingBusy flags keep one check of each kind in
 * flight, while updApplying, updRequired and playAfterApply steer the Play button and the
 * install-then-play flow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// Friendly launcher for CrimeCraft GangWars.
// - Built-in browser for the game's website, with account detection.
// - On Windows the launcher elevates ONCE at start (one UAC prompt), so updating does not
//   open extra windows or prompts later.
internal class Launcher : Form {
    /// <summary>
    /// Shared palette for the main form, the settings dialog and MakeBtn; Tape marks highlighted
    /// items and Brick marks primary buttons and an offline status.
    /// </summary>
    static readonly Color Concrete = Color.FromArgb(44, 46, 48);
    static readonly Color Slab = Color.FromArgb(36, 38, 40);
    static readonly Color Chalk = Color.FromArgb(236, 235, 228);
    static readonly Color Tape = Color.FromArgb(242, 194, 48);
    static readonly Color Brick = Color.FromArgb(193, 64, 47);
    static readonly Color Muted = Color.FromArgb(163, 165, 167);
    static readonly Color Ok = Color.FromArgb(111, 174, 106);
    /// <summary>
    /// Used both as the UDP ping target and as the port argument passed to the game in Play.
    /// </summary>
    const int GamePort = 1111;
    /// <summary>
    /// Used whenever the config has no non-blank host entry.
    /// </summary>
    const string DefaultHost = "10.0.0.100";

    string baseDir;
    string cfgPath;
    /// <summary>
    /// Keys compare case-insensitively, so "Host" and "host" in the file name the same entry. Get
    /// locks it because MakeUpdater hands Get to Updater, which may call it from a thread-pool
    /// thread.
    /// </summary>
    Dictionary<string, string> cfg = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    Panel left, navBar;
    Label lblTitle, lblStatus, lblAccount, lblHint, lblUpdate;
    Button btnPlay, btnSettings, btnServer, btnRefresh, btnUpdate;
    ProgressBar prog;
    /// <summary>
    /// Result of the last check that reported a pending patch, or null when there is none; DoUpdate
    /// applies this object.
    /// </summary>
    PatchInfo pending;
    /// <summary>
    /// updApplying is true from the start of DoUpdate until OnApplied. playAfterApply is set by
    /// StartGameInstall so that a check or install that succeeds goes on into Play.
    /// </summary>
    bool updRequired, updApplying, playAfterApply;
    /// <summary>
    /// 0 or 1, swapped with Interlocked.Exchange so only one CheckUpdates worker runs;
    /// StartGameInstall also reads it.
    /// </summary>
    int updBusy = 0;
    /// <summary>
    /// Static because Main sets it before the form exists; the Shown handler reads it once and
    /// clears it.
    /// </summary>
    static bool PlayOnStart;
    System.Windows.Forms.Timer updTimer;
    WebBrowser web;
    List<Button> navButtons = new List<Button>();
    string accountName = "";
    WebBrowser probe;
    Process gameProc, serverProc;
    System.Windows.Forms.Timer pingTimer;
    int pingBusy = 0;
    /// <summary>
    /// Compared with each nav button's Tag, so "index.php" and "index.php#enter" highlight
    /// different buttons.
    /// </summary>
    string currentPage = "news.php";

    /// <summary>
    /// Config is loaded before the UI is built so that BuildUi and Host can read it.
    /// </summary>
    public Launcher() {
        baseDir = AppDomain.CurrentDomain.BaseDirectory;
        cfgPath = Path.Combine(baseDir, "CC_launcher.txt");
        LoadCfg();
        Version v = Assembly.GetExecutingAssembly().GetName().Version;
        Text = "CrimeCraft GangWars launcher " + v.Major + "." + v.Minor + "." + v.Build;
        ClientSize = new Size(1120, 720);
        MinimumSize = new Size(900, 660);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Concrete; ForeColor = Chalk;
        Font = new Font("Segoe UI", 9.5f);
        // If the icon cannot be extracted, the form keeps the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
        BuildUi();
        // Order matters: the first-time dialog appears only when no config file exists, and Apply
        // then reloads cfg and starts the timers. PlayOnStart is cleared, and Play is posted with
        // BeginInvoke so it runs after this handler returns.
        Shown += delegate {
            if (!File.Exists(cfgPath)) ShowSettings(true);
            Apply();
            UpdatePlayState();
            if (PlayOnStart) { PlayOnStart = false; BeginInvoke((MethodInvoker)delegate { Play(); }); }
        };
        // Stops the timers so no more PingNow or CheckUpdates ticks start during close. Workers
        // already running have their BeginInvoke calls wrapped in try.
        FormClosing += delegate {
            if (pingTimer != null) pingTimer.Stop();
            if (updTimer != null) updTimer.Stop();
        };
    }

    string Host {
        // A blank or whitespace-only entry yields DefaultHost, so this never returns an empty
        // string.
        get { string h = Get("host", "").Trim(); return h.Length > 0 ? h : DefaultHost; }
    }
    string SiteUrl {
        get {
            string s = Get("site", "").Trim();
            if (s.Length == 0) s = "http://" + Host + "/crimecraft/";
            if (!s.EndsWith("/")) s = s + "/";
            return s;
        }
    }

    /// <summary>
    /// If the identity check throws, this reports administrator, and Main then skips the relaunch.
    /// </summary>
    static bool IsAdmin() {
        try {
            using (System.Security.Principal.WindowsIdentity wi = System.Security.Principal.WindowsIdentity.GetCurrent()) {
                return new System.Security.Principal.WindowsPrincipal(wi).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
        } catch { return true; }
    }

    /// <summary>
    /// Exact, case-insensitive match, so "--PLAY" counts as "--play".
    /// </summary>
    static bool HasArg(string[] a, string n) {
        foreach (string s in a) if (string.Equals(s, n, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // One UAC prompt at start instead of a prompt every time an update is installed.
        if (!HasArg(args, "--noelevate") && Environment.OSVersion.Platform == PlatformID.Win32NT && !IsAdmin()) {
            try {
                // The "runas" verb with shell execute asks for elevation. The same arguments are
                // forwarded, so --play survives the relaunch, and this instance then exits.
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, String.Join(" ", args)) { UseShellExecute = true, Verb = "runas" });
                return; // elevated copy takes over
            } catch (System.ComponentModel.Win32Exception) {
                if (MessageBox.Show("The launcher needs administrator rights to install the game and updates.\n\nContinue without them? (installing may fail)",
                        "CrimeCraft launcher", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            }
        }
        // Read after the elevation step, so in the relaunched instance it comes from the forwarded
        // arguments.
        PlayOnStart = HasArg(args, "--play");
        // IE11 renderer for the WebBrowser control.
        try {
            // A per-user value named after this executable's file name, so the setting affects
            // only WebBrowser controls hosted by this program.
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION")) {
                rk.SetValue(Path.GetFileName(Application.ExecutablePath), 11001, RegistryValueKind.DWord);
            }
        } catch {}
        // Runs old-file cleanup on a pool thread so it does not hold up the window.
        ThreadPool.QueueUserWorkItem(delegate { Updater.CleanupOld(Application.ExecutablePath); });
        try {
            // Any exception that escapes the message loop is shown with its full text instead of
            // ending the process silently.
            Application.Run(new Launcher());
        } catch (Exception ex) {
            MessageBox.Show("The launcher hit a problem:\n\n" + ex, "CrimeCraft launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // ---------------- settings ----------------

    string Get(string k, string d) { lock (cfg) { string v; return cfg.TryGetValue(k, out v) ? v : d; } }
    /// <summary>
    /// Saves the whole file on each change. Updater's setter reaches this only through BeginInvoke,
    /// so it runs on the UI thread.
    /// </summary>
    void SetCfgValue(string k, string v) {
        lock (cfg) { cfg[k] = v; }
        SaveCfg();
    }

    void LoadCfg() {
        cfg.Clear();
        try {
            if (File.Exists(cfgPath)) {
                foreach (string raw in File.ReadAllLines(cfgPath)) {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    cfg[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        } catch {}
    }

    void SaveCfg() {
        // Rewrites the file from cfg, so comment lines other than this header are lost. A failed
        // write is reported, not thrown.
        StringBuilder sb = new StringBuilder("# CrimeCraft launcher settings. Delete this file to run the first-time setup again.\r\n");
        foreach (KeyValuePair<string, string> kv in cfg) sb.Append(kv.Key + "=" + kv.Value + "\r\n");
        try { File.WriteAllText(cfgPath, sb.ToString()); }
        catch (Exception ex) { MessageBox.Show("Could not save " + cfgPath + ":\n" + ex.Message); }
    }

    // ---------------- UI ----------------

    Button MakeBtn(string text, int w, int h, bool primary) {
        Button b = new Button();
        b.Text = text;
        b.Size = new Size(w, h);
        // The flat style with no border, and UseVisualStyleBackColor off, let BackColor alone show
        // state, which ShowUpd and HighlightNav rely on.
        b.FlatStyle = FlatStyle.Flat;
        b.Cursor = Cursors.Hand;
        b.FlatAppearance.BorderSize = 0;
        b.BackColor = primary ? Brick : Slab;
        b.ForeColor = primary ? Color.White : Chalk;
        b.Font = primary ? new Font("Impact", 20) : new Font("Segoe UI Semibold", 9.5f);
        b.UseVisualStyleBackColor = false;
        return b;
    }

    /// <summary>
    /// Places the left panel's controls at fixed coordinates. The bottom three buttons are moved by
    /// LayoutLeft instead, so they stay at the bottom when the panel resizes.
    /// </summary>
    void BuildUi() {
        left = new Panel();
        left.Dock = DockStyle.Left;
        left.Width = 250;
        left.BackColor = Slab;
        left.Padding = new Padding(18);
        lblTitle = new Label();
        lblTitle.Text = "CRIMECRAFT";
        lblTitle.Font = new Font("Impact", 26);
        lblTitle.ForeColor = Chalk;
        lblTitle.AutoSize = false;
        lblTitle.SetBounds(16, 16, 220, 44);
        Label lblSubtitle = new Label(); lblSubtitle.Text = "GANGWARS"; lblSubtitle.Font = new Font("Impact", 16); lblSubtitle.ForeColor = Brick;
        lblSubtitle.AutoSize = false; lblSubtitle.SetBounds(18, 58, 220, 30);
        lblStatus = new Label(); lblStatus.Font = new Font("Segoe UI Semibold", 10f);
        lblStatus.SetBounds(18, 108, 214, 40); lblStatus.Text = "Server: checking...";
        lblAccount = new Label(); lblAccount.ForeColor = Muted;
        lblAccount.SetBounds(18, 150, 214, 40); lblAccount.Text = "Not signed in on the website";
        btnPlay = MakeBtn("PLAY", 214, 64, true);
        btnPlay.Location = new Point(18, 205);
        btnPlay.Click += delegate { Play(); };
        lblHint = new Label();
        lblHint.ForeColor = Muted;
        lblHint.Font = new Font("Segoe UI", 8.5f);
        lblHint.SetBounds(18, 276, 214, 70);
        lblHint.Text = "Sign in on the website tab, then type the same name in the game's login screen.";
        lblUpdate = new Label();
        lblUpdate.ForeColor = Tape;
        lblUpdate.Font = new Font("Segoe UI", 9f);
        lblUpdate.SetBounds(18, 352, 214, 56);
        lblUpdate.Visible = false;
        prog = new ProgressBar();
        prog.SetBounds(18, 410, 214, 10);
        prog.Minimum = 0; prog.Maximum = 100;
        prog.Visible = false;
        btnUpdate = MakeBtn("Check for updates", 214, 34, false);
        btnUpdate.Location = new Point(18, 426);
        // With a pending patch this installs it. Otherwise it runs a manual check with apply set,
        // so a patch that is found installs right away.
        btnUpdate.Click += delegate {
            if (pending != null) DoUpdate(); else CheckUpdates(true, true);
        };
        btnServer = MakeBtn("Start server", 214, 34, false);
        btnServer.Click += delegate { ToggleServer(); };
        btnRefresh = MakeBtn("Check connection", 214, 34, false);
        // Pings the server and reloads the current page.
        btnRefresh.Click += delegate { PingNow(); web.Refresh(); };
        btnSettings = MakeBtn("Settings", 214, 34, false);
        btnSettings.Click += delegate {
            // Settings are reapplied only when the dialog was saved.
            if (ShowSettings(false)) Apply();
        };
        left.Controls.Add(lblTitle);
        left.Controls.Add(lblSubtitle);
        left.Controls.Add(lblStatus);
        left.Controls.Add(lblAccount);
        left.Controls.Add(btnPlay);
        left.Controls.Add(lblHint);
        left.Controls.Add(lblUpdate);
        left.Controls.Add(prog);
        left.Controls.Add(btnUpdate);
        left.Controls.Add(btnServer);
        left.Controls.Add(btnRefresh);
        left.Controls.Add(btnSettings);
        // Decided once at build time, from whether CC_Server.exe exists next to the launcher.
        btnServer.Visible = File.Exists(Path.Combine(baseDir, "CC_Server.exe"));
        left.Resize += delegate { LayoutLeft(); };
        LayoutLeft();

        // navigation + browser
        navBar = new Panel();
        navBar.Dock = DockStyle.Top;
        navBar.Height = 46;
        navBar.BackColor = Concrete;
        // Each entry is a label and a page path; GoPage appends the path to SiteUrl.
        string[][] nav = new string[][] {
            new string[] {"News", "news.php"},
            new string[] {"Home", "index.php"},
            new string[] {"Most wanted", "leaderboard.php"},
            new string[] {"My file", "account.php"},
            new string[] {"Sign in / Register", "index.php#enter"}
        };
        int nx = 10;
        foreach (string[] n in nav) {
            // Each click handler captures its own page string.
            string page = n[1];
            // Labels over 12 characters get a wider button: "Sign in / Register" (18) gets 150,
            // "Most wanted" (11) gets 110. nx advances by width plus a 6-pixel gap.
            Button b = MakeBtn(n[0], n[0].Length > 12 ? 150 : 110, 32, false);
            b.Location = new Point(nx, 7);
            nx += b.Width + 6;
            b.Tag = page;
            b.Click += delegate { GoPage(page); };
            navButtons.Add(b);
            navBar.Controls.Add(b);
        }
        web = new WebBrowser();
        web.Dock = DockStyle.Fill;
        web.ScriptErrorsSuppressed = true;
        web.WebBrowserShortcutsEnabled = true;
        web.IsWebBrowserContextMenuEnabled = false;
        // Every finished load in the visible browser goes through OnDoc.
        web.DocumentCompleted += delegate(object s, WebBrowserDocumentCompletedEventArgs e) { OnDoc(e); };
        // Hidden control used only to read the account the website is signed in with.
        probe = new WebBrowser();
        probe.ScriptErrorsSuppressed = true;
        // One pixel in size, left visible and sent behind the other left-panel controls, so it
        // loads pages without taking up space.
        probe.SetBounds(0, 0, 1, 1);
        probe.Visible = true;
        probe.DocumentCompleted += delegate { ReadAccount(); };
        left.Controls.Add(probe);
        probe.SendToBack();
        Controls.Add(web);
        Controls.Add(navBar);
        Controls.Add(left);
        // Bringing the Fill browser to the front of the z-order makes it dock last, so it gets
        // only the space left by the left panel and the top bar.
        web.BringToFront();
        pingTimer = new System.Windows.Forms.Timer();
        // Ticks every 10 seconds, but the timer starts only in Apply.
        pingTimer.Interval = 10000;
        pingTimer.Tick += delegate { PingNow(); };
    }

    void LayoutLeft() {
        // Stacks buttons upward from the bottom: 18 padding and a 34-pixel button, then steps of
        // 40 (34 + 6 gap). A client height of 660 puts Settings at 608, Check connection at 568
        // and Start server at 528.
        int y = left.ClientSize.Height - 18 - 34;
        btnSettings.Location = new Point(18, y);
        y -= 40;
        btnRefresh.Location = new Point(18, y);
        y -= 40;
        btnServer.Location = new Point(18, y);
    }

    void Apply() {
        // Reloads settings, restarts pinging, returns to the news page and runs a silent update
        // check.
        LoadCfg();
        pingTimer.Start();
        PingNow();
        GoPage("news.php");
        CheckUpdates(false, false);
        // The update timer is created once, so reapplying after Settings does not add more Tick
        // handlers.
        if (updTimer == null) {
            updTimer = new System.Windows.Forms.Timer();
            updTimer.Interval = 30 * 60 * 1000; // 30 minutes
            updTimer.Tick += delegate { CheckUpdates(false, false); };
        }
        updTimer.Start();
    }

    // Folder the game is installed in (parent of Binaries when it is there), else our folder.
    string GameRoot() {
        // C:\G\Binaries\CrimeCraft.exe gives C:\G, and C:\G\CrimeCraft.exe also gives C:\G. With
        // no game found, the launcher folder is used as the install target.
        string exe = FindGameExe();
        if (exe != null) {
            string dir = Path.GetDirectoryName(exe);
            if (string.Equals(Path.GetFileName(dir), "Binaries", StringComparison.OrdinalIgnoreCase))
                return Path.GetDirectoryName(dir);
            return dir;
        }
        return baseDir;
    }

    Updater MakeUpdater() {
        // Each call builds a new Updater from the current site URL and game root. The setter posts
        // to the UI thread and ignores failure once the form is gone.
        return new Updater(SiteUrl, GameRoot(), baseDir, delegate(string k) { return Get(k, ""); },
            delegate(string k, string v) { try { BeginInvoke((MethodInvoker)delegate { SetCfgValue(k, v); }); } catch {} });
    }

    bool GameRunning() { return gameProc != null && !gameProc.HasExited; }

    void UpdatePlayState() {
        bool running = GameRunning();
        bool installed = FindGameExe() != null;
        // Play is disabled while the game runs, while a patch applies, or when a required patch
        // exists for an installed game. A missing game keeps Play enabled even if a patch is
        // required, so pressing it takes the install path.
        btnPlay.Enabled = !running && !updApplying && !(updRequired && installed);
        btnPlay.Text = running ? "RUNNING" : (updRequired && installed ? "UPDATE FIRST" : "PLAY");
        if (!installed && !running && !updApplying)
            lblHint.Text = "The game is not installed yet. Press PLAY and the launcher downloads it from the update server.";
    }

    void ShowUpd(string text, bool button) {
        // Empty text hides the label. The button flag switches to "Update now" in Tape colors, and
        // the button is re-enabled in every case.
        lblUpdate.Text = text;
        lblUpdate.Visible = text.Length > 0;
        btnUpdate.Text = button ? "Update now" : "Check for updates";
        btnUpdate.BackColor = button ? Tape : Slab;
        btnUpdate.ForeColor = button ? Color.FromArgb(34, 34, 34) : Chalk;
        btnUpdate.Visible = true;
        btnUpdate.Enabled = true;
    }

    static string FirstLine(string s) {
        // Keeps the first line only and caps it at 70 characters: an 80-character line becomes its
        // first 67 characters plus "...". Null gives "".
        if (s == null) return "";
        s = s.Trim();
        int i = s.IndexOf('\n');
        if (i >= 0) s = s.Substring(0, i);
        return s.Length > 70 ? s.Substring(0, 67) + "..." : s;
    }

    /// <summary>
    /// 1572864 bytes gives "1.5 MB". 1048575 gives "1023 KB", and 500 gives "1 KB" because of the
    /// floor of 1.
    /// </summary>
    static string Mb(long b) { return b >= 1048576 ? (b / 1048576.0).ToString("0.0") + " MB" : Math.Max(1, b / 1024) + " KB"; }

    void CheckUpdates(bool manual, bool apply) {
        // Checks are skipped while a patch is applying.
        if (updApplying) return;
        // Exchange returns the old value, so a caller that finds 1 returns at once without
        // touching the UI.
        if (Interlocked.Exchange(ref updBusy, 1) == 1) return;   // one check at a time
        if (manual) { ShowUpd("Checking for updates...", false); btnUpdate.Enabled = false; }
        ThreadPool.QueueUserWorkItem(delegate {
            string err = null;
            PatchInfo info = null;
            // A null result means failure; err carries the message either from Check or from the
            // exception.
            try { info = MakeUpdater().Check(out err); } catch (Exception ex) { err = ex.Message; }
            // The busy flag is cleared before the result is posted, so a new check can start
            // before OnUpdateChecked runs.
            Interlocked.Exchange(ref updBusy, 0);
            // BeginInvoke throws once the form's handle is gone; the result is then dropped.
            try { BeginInvoke((MethodInvoker)delegate { OnUpdateChecked(info, err, manual, apply); }); } catch {}
        });
    }

    /// <summary>
    /// Handles three cases: a failed check (null info), nothing pending, and a pending patch.
    /// Results that arrive while a patch is applying are ignored.
    /// </summary>
    void OnUpdateChecked(PatchInfo info, string err, bool manual, bool apply) {
        if (updApplying) return;
        if (info == null) {
            // A failure ends any install-then-play request and, if one was waiting, explains why
            // nothing was downloaded.
            bool needPlay = playAfterApply; playAfterApply = false;
            if (manual) ShowUpd("Update check failed:\n" + err, false);
            else if (!lblUpdate.Visible) { lblUpdate.ForeColor = Muted; }
            UpdatePlayState();
            if (needPlay) MessageBox.Show("The game could not be downloaded:\n\n" + err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!info.Pending) {
            pending = null; updRequired = false;
            // Writes the version only when it is positive and has changed, so silent checks do not
            // rewrite the file each time.
            if (info.Version > 0 && Get("patch", "") != info.Version.ToString()) SetCfgValue("patch", info.Version.ToString());
            lblUpdate.ForeColor = Muted;
            if (manual) ShowUpd(info.Version > 0 ? "Up to date (patch " + info.Version + ")." : "Up to date.", false);
            else ShowUpd("", false);
            UpdatePlayState();
            // An install request that finds nothing to download plays if the game now exists, and
            // otherwise explains that nothing can be fetched.
            if (playAfterApply) {
                playAfterApply = false;
                if (FindGameExe() != null) Play();
                else MessageBox.Show("CrimeCraft.exe is not in " + GameRoot() +
                    " and the update server has no game files to download (patch 1 is not published yet).\n\nAsk the server owner to publish the game files in EZ Patch, or set the game path under Settings.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return;
        }
        pending = info;
        updRequired = info.Required;
        lblUpdate.ForeColor = Tape;
        // For example "Update available: patch 7 (12.3 MB) - required", plus a new-launcher line
        // if one applies. The first line of the notes is appended below.
        ShowUpd("Update available: patch " + info.Version + " (" + Mb(info.DownloadBytes) + ")" +
            (info.Required ? " - required" : "") + (info.LauncherNew ? "\nNew launcher " + info.LauncherVersion : ""),
            true);
        lblUpdate.Text += "\n" + FirstLine(info.Notes);
        UpdatePlayState();
        // In the install flow the user must confirm the download, and declining ends the request.
        // Otherwise, apply set by the manual button goes straight to DoUpdate.
        if (playAfterApply) {
            if (MessageBox.Show("CrimeCraft is not installed in:\n" + GameRoot() + "\n\nDownload it now from the update server? (" + Mb(info.DownloadBytes) + ")",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                playAfterApply = false;
                return;
            }
            DoUpdate();
        } else if (apply) DoUpdate();
    }

    void DoUpdate() {
        // Works on a snapshot of pending, so a later check replacing the field does not change
        // what this run installs.
        PatchInfo info = pending;
        if (info == null || updApplying) return;
        // A running game blocks installing, and any install-then-play request is dropped.
        if (GameRunning()) {
            playAfterApply = false;
            MessageBox.Show("Close the game first, then press Update now.", Text);
            return;
        }
        updApplying = true;
        btnUpdate.Enabled = false; btnUpdate.Text = "Updating...";
        prog.Value = 0; prog.Visible = true;
        lblUpdate.ForeColor = Tape;
        UpdatePlayState();
        ThreadPool.QueueUserWorkItem(delegate {
            string err = null; bool admin = false; bool ok = false;
            // Progress is posted only when the whole percent changes: 0.421 and 0.425 both give
            // 42, so only the first is sent. The clamp keeps ProgressBar.Value inside 0–100, where
            // it would otherwise throw.
            int lastPc = -1;
            try {
                ok = MakeUpdater().Apply(info,
                    delegate(string st) { try { BeginInvoke((MethodInvoker)delegate { lblUpdate.Text = st; }); } catch {} },
                    delegate(double p) {
                        int pc = (int)(p * 100);
                        if (pc == lastPc) return;
                        lastPc = pc;
                        try { BeginInvoke((MethodInvoker)delegate { prog.Value = Math.Max(0, Math.Min(100, pc)); }); } catch {}
                    },
                    out err, out admin);
            } catch (Exception ex) { err = ex.Message; }
            // OnApplied is posted even after an exception; ok is then false.
            try { BeginInvoke((MethodInvoker)delegate { OnApplied(info, ok, err, admin); }); } catch {}
        });
    }

    /// <summary>
    /// Starts an elevated copy without arguments and closes this one. Returns false if elevation is
    /// refused or fails.
    /// </summary>
    bool RestartAsAdmin() {
        try {
            Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true, Verb = "runas" });
            Close();
            return true;
        } catch { return false; }
    }

    void OnApplied(PatchInfo info, bool ok, string err, bool admin) {
        updApplying = false;
        prog.Visible = false;
        // On failure the button still offers "Update now" for a retry. If Updater flagged a
        // permission problem, the user may restart elevated.
        if (!ok) {
            playAfterApply = false;
            ShowUpd("Update failed:\n" + err, true);
            UpdatePlayState();
            if (admin && MessageBox.Show("The launcher is not allowed to change files in this folder.\n\nRestart the launcher as administrator and try again?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                RestartAsAdmin();
            return;
        }
        // The patch number is stored before any launcher swap, so a relaunched launcher already
        // sees it.
        SetCfgValue("patch", info.Version.ToString());
        pending = null; updRequired = false;
        if (info.LauncherNew) {
            string swapErr;
            string me = Application.ExecutablePath;
            // On a successful swap, the new executable starts with --cleanup, and with --play when
            // an install-then-play was pending; Main turns that into PlayOnStart.
            if (Updater.SwapLauncher(me, Path.Combine(baseDir, "CC_Launcher.new.exe"), out swapErr)) {
                try { Process.Start(me, "--cleanup" + (playAfterApply ? " --play" : "")); } catch {}
                Close();
                return;
            }
            playAfterApply = false;
            // Swap errors prefixed "NEEDADMIN " signal a permission problem; the prefix is removed
            // for display and tested below.
            ShowUpd("The game files are updated, but the new launcher could not be installed:\n" + swapErr.Replace("NEEDADMIN ", ""), false);
            UpdatePlayState();
            if (swapErr.StartsWith("NEEDADMIN") && MessageBox.Show("The launcher itself needs administrator rights to update.\n\nRestart as administrator and press Update again?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                RestartAsAdmin();
            return;
        }
        ShowUpd("Patch " + info.Version + " installed.", false);
        lblUpdate.ForeColor = Ok;
        UpdatePlayState();
        // Reloads the site page after a successful install.
        web.Refresh();
        if (playAfterApply) {
            playAfterApply = false;
            if (FindGameExe() != null) Play();
            else MessageBox.Show("The update was installed, but it does not contain Binaries\\CrimeCraft.exe. Ask the server owner to publish the game files (patch 1) in EZ Patch.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    // ---------------- navigation ----------------

    void HighlightNav() {
        // The button whose Tag equals currentPage gets Tape colors; all others are reset to Slab.
        foreach (Button b in navButtons) {
            bool on = (string)b.Tag == currentPage;
            b.BackColor = on ? Tape : Slab;
            b.ForeColor = on ? Color.FromArgb(34, 34, 34) : Chalk;
        }
    }

    void GoPage(string page) {
        // The page is recorded and highlighted before navigating, so the highlight changes even if
        // Navigate throws and the offline page is shown.
        currentPage = page;
        HighlightNav();
        try { web.Navigate(SiteUrl + page); }
        catch (Exception ex) { ShowOffline(ex.Message); }
    }

    void OnDoc(WebBrowserDocumentCompletedEventArgs e) {
        string u = e.Url == null ? "" : e.Url.ToString();
        if (u.StartsWith("res://", StringComparison.OrdinalIgnoreCase)) {
            ShowOffline("The website at " + SiteUrl + " did not answer.");
            return;
        }
        if (u.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return;
        RefreshAccount();
    }

    void ShowOffline(string why) {
        // The reason and the URL are HTML-encoded before being placed in the page.
        string html = "<html><body style='background:#2c2e30;color:#ecebe4;font-family:Segoe UI,Arial;padding:40px'>" +
            "<h1 style='font-family:Impact;font-weight:normal;letter-spacing:1px'>THE WEBSITE IS NOT REACHABLE</h1>" +
            "<p>" + System.Net.WebUtility.HtmlEncode(why) + "</p>" +
            "<p>The game server can still work without the website. Check that the host PC is on, Apache is running and port 80 is allowed through its firewall, then press <b>Check connection</b>. The address used is <b>" +
            System.Net.WebUtility.HtmlEncode(SiteUrl) + "</b> (change it under Settings).</p></body></html>";
        web.DocumentText = html;
    }

    void RefreshAccount() {
        // The tick count makes each URL unique, so the browser cannot answer from its cache.
        try { probe.Navigate(SiteUrl + "launcher_info.php?t=" + DateTime.Now.Ticks); }
        catch {}
    }

    /// <summary>
    /// Reads the probe's body text. {"signedIn": true, "name": "Rook"} gives "Rook", and the key
    /// order must be signedIn then name. Text containing "signedIn" in any other form clears the
    /// name. Text without it, such as an error page, keeps the previous name. The label changes
    /// only when the name changes.
    /// </summary>
    void ReadAccount() {
        try {
            if (probe.Document == null || probe.Document.Body == null) return;
            string t = probe.Document.Body.InnerText ?? "";
            Match m = Regex.Match(t, "\"signedIn\"\\s*:\\s*true\\s*,\\s*\"name\"\\s*:\\s*\"([^\"]*)\"");
            string name = m.Success ? m.Groups[1].Value : (Regex.IsMatch(t, "\"signedIn\"") ? "" : accountName);
            if (name != accountName) {
                accountName = name;
                lblAccount.Text = accountName.Length > 0 ? "Signed in on the website as:\r\n" + accountName : "Not signed in on the website";
                lblAccount.ForeColor = accountName.Length > 0 ? Tape : Muted;
            }
        } catch {}
    }

    // ---------------- server ping ----------------

    void PingNow() {
        string host = Host;
        if (host.Length == 0) return;
        // Only one ping runs at a time; overlapping timer ticks and button presses are dropped.
        if (Interlocked.Exchange(ref pingBusy, 1) == 1) return;
        ThreadPool.QueueUserWorkItem(delegate {
            string res; bool up = false;
            try {
                using (UdpClient c = new UdpClient()) {
                    // No reply within 1.5 s raises SocketException, which is reported as "Server
                    // offline".
                    c.Client.ReceiveTimeout = 1500;
                    IPAddress ip;
                    // A host name is resolved by DNS, and the first address returned is used.
                    if (!IPAddress.TryParse(host, out ip)) ip = Dns.GetHostAddresses(host)[0];
                    IPEndPoint ep = new IPEndPoint(ip, GamePort);
                    byte[] q = Encoding.ASCII.GetBytes("CCPING");
                    Stopwatch sw = Stopwatch.StartNew();
                    c.Send(q, q.Length, ep);
                    IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] r = c.Receive(ref remote);
                    string reply = Encoding.ASCII.GetString(r);
                    if (reply.StartsWith("CCPONG")) {
                        up = true;
                        // Text after the 6-character prefix becomes a second line: "CCPONG 3
                        // players" shows "Server online (12 ms)" over "3 players".
                        res = "Server online (" + sw.ElapsedMilliseconds + " ms)\r\n" + reply.Substring(6).Trim();
                    } else res = "Server answered, but not as expected";
                }
            } catch (SocketException) {
                res = "Server offline";
            } catch (Exception ex) {
                res = "Check failed: " + ex.Message;
            }
            // The flag is cleared before the UI update is posted.
            Interlocked.Exchange(ref pingBusy, 0);
            try {
                BeginInvoke((MethodInvoker)delegate {
                    lblStatus.Text = res;
                    lblStatus.ForeColor = up ? Ok : Brick;
                });
            } catch {}
        });
    }

    // ---------------- game and server processes ----------------

    string FindGameExe() {
        string p = Get("game", "");
        // A configured path wins only if the file exists. Otherwise the fixed candidates are tried
        // relative to the launcher folder, and null means not installed.
        if (p.Length > 0 && File.Exists(p)) return p;
        foreach (string cand in new string[] { @"Binaries\CrimeCraft.exe", @"binaries\CrimeCraft.exe", "CrimeCraft.exe" }) {
            string full = Path.Combine(baseDir, cand);
            if (File.Exists(full)) return full;
        }
        return null;
    }

    void StartGameInstall() {
        // CompareExchange(0, 0) only reads the flag atomically. A busy check would make
        // CheckUpdates return early, leaving playAfterApply set with no check behind it.
        if (Interlocked.CompareExchange(ref updBusy, 0, 0) != 0) {
            MessageBox.Show("An update check is still running. Try again in a moment.", Text);
            return;
        }
        playAfterApply = true;
        lblHint.Text = "Looking for the game files on the update server...";
        CheckUpdates(true, true);
    }

    void Play() {
        // Checks run in order: already running, patch applying, game missing (install flow), then
        // a required patch blocks launch.
        if (gameProc != null && !gameProc.HasExited) return;
        if (updApplying) return;
        string exe = FindGameExe();
        if (exe == null) {
            StartGameInstall();
            return;
        }
        if (updRequired) {
            MessageBox.Show("A required update must be installed first. Press Update now.", Text);
            return;
        }
        string host = Host;
        string logPath = Path.Combine(baseDir, "CC_friend_client.log");
        try {
            // Keeps one previous log. Errors are ignored, so a locked log does not stop the
            // launch.
            if (File.Exists(logPath)) {
                string old = Path.Combine(baseDir, "CC_friend_client_previous.log");
                if (File.Exists(old)) File.Delete(old);
                File.Move(logPath, old);
            }
        } catch {}
        string args = "-LANG=INT -YAKAADDRESS=" + host + " -YAKAPORT=" + GamePort + " -OVERRIDEYAKAADDRESS" +
            (Get("steam", "0") == "1" ? " -STEAM" : "") +
            " -log -nosplash -forcelogflush -nohomedir -ABSLOG=\"" + logPath + "\"";
        try {
            ProcessStartInfo p = new ProcessStartInfo(exe, args);
            p.UseShellExecute = false;
            p.WorkingDirectory = Path.GetDirectoryName(exe);
            gameProc = Process.Start(p);
            gameProc.EnableRaisingEvents = true;
            // Exited fires off the UI thread and is marshalled back. It re-enables Play and runs a
            // silent update check after the game closes.
            gameProc.Exited += delegate { try { BeginInvoke((MethodInvoker)delegate { UpdatePlayState(); CheckUpdates(false, false); }); } catch {} };
            UpdatePlayState();
            if (accountName.Length > 0) {
                // Clipboard access can throw when another program holds it; the hint still tells
                // the user the name.
                try { Clipboard.SetText(accountName); } catch {}
                lblHint.Text = "Your name \"" + accountName + "\" is copied: paste it (Ctrl+V) in the game's login screen. The password is not checked yet.";
            } else {
                lblHint.Text = "Type your account name in the game's login screen. Register or sign in on the website tab first if you have no account.";
            }
        } catch (Exception ex) {
            MessageBox.Show("Could not start the game:\n" + ex.Message, Text);
        }
    }

    void ToggleServer() {
        try {
            // A running server is killed. Its Exited handler then also resets the text and pings.
            if (serverProc != null && !serverProc.HasExited) {
                serverProc.Kill();
                btnServer.Text = "Start server";
                return;
            }
            string exe = Path.Combine(baseDir, "CC_Server.exe");
            ProcessStartInfo p = new ProcessStartInfo(exe);
            p.UseShellExecute = false;
            p.WorkingDirectory = baseDir;
            serverProc = Process.Start(p);
            serverProc.EnableRaisingEvents = true;
            serverProc.Exited += delegate { try { BeginInvoke((MethodInvoker)delegate { btnServer.Text = "Start server"; PingNow(); }); } catch {} };
            btnServer.Text = "Stop server";
            // Blocks the UI thread for 1.5 s before the first ping after starting the server.
            Thread.Sleep(1500);
            PingNow();
        } catch (Exception ex) {
            MessageBox.Show("Server: " + ex.Message, Text);
        }
    }

    // ---------------- settings dialog ----------------

    bool ShowSettings(bool first) {
        // Reuses one modal form in a loop, so an invalid host reopens the dialog with the entered
        // values kept. Returns true only after a valid save, false on Cancel or close.
        using (Form f = new Form()) {
            f.Text = first ? "CrimeCraft launcher - first start" : "Settings";
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.StartPosition = FormStartPosition.CenterParent;
            f.MaximizeBox = false; f.MinimizeBox = false;
            f.ClientSize = new Size(520, 270);
            f.BackColor = Concrete; f.ForeColor = Chalk;
            f.Font = Font;
            Label lblHost = new Label();
            lblHost.Text = "Server address (IP or name of the PC that runs the CrimeCraft server). Default: " + DefaultHost;
            lblHost.SetBounds(16, 14, 488, 48);
            TextBox tbHost = new TextBox();
            tbHost.SetBounds(16, 66, 488, 24);
            // Shows the effective host, so DefaultHost appears when none is set and is written on
            // save.
            tbHost.Text = Host;
            Label lblSite = new Label();
            lblSite.Text = "Website address (leave empty for http://<server address>/crimecraft/):";
            lblSite.SetBounds(16, 100, 488, 20);
            TextBox tbSite = new TextBox();
            tbSite.SetBounds(16, 122, 488, 24);
            tbSite.Text = Get("site", "");
            CheckBox cbSteam = new CheckBox();
            cbSteam.Text = "Start the game with the -STEAM flag (normally off)";
            cbSteam.SetBounds(16, 158, 488, 24);
            cbSteam.Checked = Get("steam", "0") == "1";
            Label lblGame = new Label();
            lblGame.Text = "Game program (empty = Binaries\\CrimeCraft.exe next to this launcher):";
            lblGame.SetBounds(16, 186, 488, 20);
            TextBox tbGame = new TextBox();
            tbGame.SetBounds(16, 206, 488, 24);
            tbGame.Text = Get("game", "");
            Button save = MakeBtn("Save", 100, 32, true);
            save.Font = new Font("Segoe UI Semibold", 10f);
            save.Location = new Point(300, 232);
            save.DialogResult = DialogResult.OK;
            Button cancel = MakeBtn("Cancel", 100, 32, false);
            cancel.Location = new Point(404, 232);
            cancel.DialogResult = DialogResult.Cancel;
            Button forget = MakeBtn("Forget update key", 150, 32, false);
            forget.Location = new Point(16, 232);
            // Removing the key takes effect and is saved at once, whether the dialog is later
            // saved or cancelled.
            forget.Click += delegate {
                if (MessageBox.Show("Forget the trusted update key? The next key the update server shows is trusted instead. Only do this if the server owner made a new key.",
                        Text, MessageBoxButtons.YesNo) == DialogResult.Yes) {
                    lock (cfg) { cfg.Remove("patchkey"); }
                    SaveCfg();
                }
            };
            f.Controls.Add(lblHost); f.Controls.Add(tbHost);
            f.Controls.Add(lblSite); f.Controls.Add(tbSite);
            f.Controls.Add(cbSteam);
            f.Controls.Add(lblGame); f.Controls.Add(tbGame);
            f.Controls.Add(save); f.Controls.Add(cancel); f.Controls.Add(forget);
            f.AcceptButton = save; f.CancelButton = cancel;
            while (true) {
                if (f.ShowDialog(this) != DialogResult.OK) return false;
                string h = tbHost.Text.Trim();
                if (h.Length == 0 || h.IndexOfAny(new char[] { ' ', '/', '\\', '"' }) >= 0) {
                    MessageBox.Show("Enter the server address as an IP like " + DefaultHost + " (no spaces or slashes).", Text);
                    continue;
                }
                // Empty site and game values are stored as empty strings, which SiteUrl and
                // FindGameExe treat as unset.
                lock (cfg) {
                    cfg["host"] = h;
                    cfg["site"] = tbSite.Text.Trim();
                    cfg["steam"] = cbSteam.Checked ? "1" : "0";
                    cfg["game"] = tbGame.Text.Trim();
                }
                SaveCfg();
                return true;
            }
        }
    }
}
