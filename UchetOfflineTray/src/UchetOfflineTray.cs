/*
 * Runs a tray icon that keeps a local web server alive and opens it in the browser. Program.Main
 * takes a named mutex so only one tray runs; a second launch just opens the site and exits.
 * TrayApp starts a bundled server executable, or node with server.js, then polls a /healthz
 * endpoint until the server answers. A 15-second watchdog timer restarts a server it started, up
 * to five times in a row. The port, protocol and pid are read with regular expressions from
 * runtime.json in the data folder or the program folder, and Shell opens URLs and folders on
 * Windows and Unix.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Drawing;

sealed class TrayApp : ApplicationContext
{
    /// <summary>
    /// Used when runtime.json is missing or has no port; Program.Main also reads it when another
    /// instance is already running.
    /// </summary>
    internal const int DefaultPort = 4175;

    readonly string _dir;
    readonly string _dataDir;
    readonly string _node;
    readonly string _serverJs;
    readonly string _bundledServerExe;
    readonly string _log;
    /// <summary>
    /// Path of runtime.json inside the data folder; ReadRuntimePath falls back to a copy next to
    /// the executable.
    /// </summary>
    readonly string _runtimeFile;

    NotifyIcon _icon;
    Process _server;
    /// <summary>
    /// True only while the current server process was launched by this tray. The watchdog will not
    /// restart a server it did not start, and StopServer clears the flag.
    /// </summary>
    bool _startedByUs;
    /// <summary>
    /// Counts consecutive watchdog restarts; it is reset to zero whenever the health check passes
    /// and is capped at five.
    /// </summary>
    int _restarts;
    /// <summary>
    /// Cleared on exit or after too many failed restarts; once it is false, StartServer and
    /// WatchdogTick do nothing.
    /// </summary>
    bool _keepRunning = true;
    Mutex _mutex;
    System.Windows.Forms.Timer _watchdog;
    System.Windows.Forms.Timer _balloon;

    public TrayApp(Mutex mutex)
    {
        _mutex = mutex;
        // Removes the trailing backslash from the base directory before the paths below are
        // combined from it.
        _dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        _dataDir = Path.Combine(_dir, "data");
        _node = @"C:\Program Files\nodejs\node.exe";
        _serverJs = Path.Combine(_dir, "server.js");
        _bundledServerExe = Path.Combine(_dir, "UchetOfflineServer.exe");
        _log = Path.Combine(_dir, "tray.log");
        _runtimeFile = Path.Combine(_dataDir, "runtime.json");
        try
        {
            ServicePointManager.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
            {
                if (errors == SslPolicyErrors.None) return true;
                var request = sender as HttpWebRequest;
                return request != null && request.RequestUri != null && request.RequestUri.IsLoopback;
            };
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }
        catch { }
        BuildTray();

        // Works as a one-shot timer: Start begins it after the site opens, and the tick stops it
        // before showing the tip, so the hint appears once, 1.5 s later.
        _balloon = new System.Windows.Forms.Timer();
        _balloon.Interval = 1500;
        _balloon.Tick += delegate
        {
            _balloon.Stop();
            ShowBalloon("Сервер работает в трее. Двойной клик — открыть программу.", ToolTipIcon.Info);
        };

        // A Windows Forms timer ticks on the UI thread, so ticks and menu clicks run one at a
        // time. A restart inside a tick blocks the UI during StartServer's polling wait.
        _watchdog = new System.Windows.Forms.Timer();
        _watchdog.Interval = 15000;
        _watchdog.Tick += delegate { WatchdogTick(); };
        _watchdog.Start();
    }

    /// <summary>
    /// Each menu item forwards to one method below, and double-clicking the icon does the same as
    /// the bold first item.
    /// </summary>
    void BuildTray()
    {
        var menu = new ContextMenuStrip();

        var open = new ToolStripMenuItem("Открыть Учёт Офлайн");
        open.Font = new Font(open.Font, FontStyle.Bold);
        open.Click += delegate { OpenSite(); };
        menu.Items.Add(open);

        var folder = new ToolStripMenuItem("Открыть папку программы и данных");
        folder.Click += delegate { OpenFolder(_dir); };
        menu.Items.Add(folder);

        var backups = new ToolStripMenuItem("Открыть резервные копии");
        backups.Click += delegate { OpenFolder(Path.Combine(_dataDir, "backups")); };
        menu.Items.Add(backups);

        menu.Items.Add(new ToolStripSeparator());

        var restart = new ToolStripMenuItem("Перезапустить сервер");
        restart.Click += delegate { RestartServer(); };
        menu.Items.Add(restart);

        var check = new ToolStripMenuItem("Проверить состояние");
        check.Click += delegate { CheckStatus(); };
        menu.Items.Add(check);

        var exitAll = new ToolStripMenuItem("Остановить сервер и выйти");
        exitAll.Click += delegate { StopServerAndExit(); };
        menu.Items.Add(exitAll);

        var exitTray = new ToolStripMenuItem("Выход (сервер оставить)");
        exitTray.Click += delegate { ExitTray(false); };
        menu.Items.Add(exitTray);

        Icon icon;
        // A missing or unreadable app.ico falls back to the generic system icon instead of failing
        // the constructor.
        try { icon = new Icon(Path.Combine(_dir, "app.ico")); }
        catch { icon = SystemIcons.Application; }

        _icon = new NotifyIcon();
        _icon.Icon = icon;
        _icon.Text = "Учёт Офлайн — автономная CRM";
        _icon.ContextMenuStrip = menu;
        _icon.Visible = true;
        _icon.DoubleClick += delegate { OpenSite(); };
    }

    /// <summary>
    /// Called once from Main before Application.Run, so the wait in EnsureServer happens before the
    /// message loop starts.
    /// </summary>
    public void Start()
    {
        bool ok = EnsureServer();
        if (ok)
        {
            OpenSite();
            try { _balloon.Start(); } catch { }
        }
        else
        {
            ShowBalloon("Не удалось запустить сервер. Проверьте tray.log.", ToolTipIcon.Error);
        }
    }

    void ShowBalloon(string text, ToolTipIcon icon)
    {
        try { _icon.ShowBalloonTip(3500, "Учёт Офлайн", text, icon); } catch { }
    }

    /// <summary>
    /// Prefers data\runtime.json, then runtime.json beside the program. When neither exists it
    /// returns the data path, and callers then find it missing.
    /// </summary>
    string ReadRuntimePath()
    {
        if (File.Exists(_runtimeFile)) return _runtimeFile;
        string legacy = Path.Combine(_dir, "runtime.json");
        return File.Exists(legacy) ? legacy : _runtimeFile;
    }

    string BaseUrl()
    {
        int port = DefaultPort;
        string protocol = "http";
        try
        {
            string rf = ReadRuntimePath();
            if (File.Exists(rf))
            {
                string json = File.ReadAllText(rf, System.Text.Encoding.UTF8);
                Match m = Regex.Match(json, "\"port\"\\s*:\\s*(\\d+)");
                // A port too large for int makes int.Parse throw; the catch then returns the
                // defaults for both port and protocol.
                if (m.Success) port = int.Parse(m.Groups[1].Value);
                m = Regex.Match(json, "\"protocol\"\\s*:\\s*\"([a-z]+)\"");
                if (m.Success && m.Groups[1].Value == "https") protocol = "https";
                else if (Regex.IsMatch(json, "\"url\"\\s*:\\s*\"https://")) protocol = "https";
            }
        }
        catch { }
        return protocol + "://127.0.0.1:" + port + "/";
    }

    void OpenSite()
    {
        try
        {
            Shell.Open(BaseUrl());
        }
        catch (Exception ex)
        {
            ShowBalloon("Не удалось открыть программу: " + ex.Message, ToolTipIcon.Error);
        }
    }

    /// <summary>
    /// Creates the folder first, so the backups folder can be opened before any backup exists.
    /// </summary>
    void OpenFolder(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            Shell.Open(dir);
        }
        catch (Exception ex)
        {
            ShowBalloon("Не удалось открыть папку: " + ex.Message, ToolTipIcon.Error);
        }
    }

    /// <summary>
    /// Reuses any server that already passes the health check instead of starting a second copy.
    /// </summary>
    bool EnsureServer()
    {
        if (LooksLikeUchetOffline()) return true;
        return StartServer();
    }

    bool StartServer()
    {
        // After exit, or after the watchdog gives up, no further starts are made.
        if (!_keepRunning) return false;

        try
        {
            // The bundled executable takes priority. Node and server.js are used only when it is
            // absent, and both must exist.
            bool useBundled = File.Exists(_bundledServerExe);
            if (!useBundled && (!File.Exists(_node) || !File.Exists(_serverJs))) return false;

            Directory.CreateDirectory(Path.GetDirectoryName(_log));
            var psi = new ProcessStartInfo();
            psi.FileName = useBundled ? _bundledServerExe : _node;
            psi.Arguments = useBundled ? "" : "\"" + _serverJs + "\"";
            psi.WorkingDirectory = _dir;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // Sets NO_OPEN in the child's environment, alongside the variables inherited from this
            // process.
            psi.EnvironmentVariables["NO_OPEN"] = "1";

            // The previous server's process object is released before it is replaced.
            if (_server != null) { _server.Dispose(); _server = null; }
            _server = Process.Start(psi);
            _startedByUs = true;

            if (_server != null)
            {
                // Both output streams are appended line by line to tray.log from thread-pool
                // threads. AppendLog skips the null that marks the end of a stream.
                _server.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { AppendLog(e.Data); };
                _server.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { AppendLog(e.Data); };
                _server.BeginOutputReadLine();
                _server.BeginErrorReadLine();
            }

            // Polls up to 60 times at 400 ms, which is about 24 s plus up to 1.2 s per health
            // check. It returns true on the first healthy answer and false early if the process
            // has exited.
            for (int i = 0; i < 60; i++)
            {
                Thread.Sleep(400);
                if (LooksLikeUchetOffline()) return true;
                if (_server != null && _server.HasExited) return false;
            }
            return false;
        }
        catch (Exception ex)
        {
            AppendLog("start error: " + ex.Message);
            return false;
        }
    }

    void WatchdogTick()
    {
        if (!_keepRunning) return;

        if (File.Exists(Path.Combine(_dir, "apply-update.cmd")) || File.Exists(Path.Combine(_dataDir, "updates", "apply-update.cmd"))) return;

        // A healthy answer ends the restart streak, so only consecutive failures count toward the
        // limit.
        if (LooksLikeUchetOffline())
        {
            _restarts = 0;
            return;
        }

        // A running but unhealthy process is not restarted; only a process that has exited, or a
        // missing one, leads on to a restart.
        if (_server != null && !_server.HasExited) return;
        if (!_startedByUs) return;

        // After five failed restarts in a row, _keepRunning is cleared. Later ticks, and the
        // manual restart through StartServer, then stop until the tray is launched again.
        if (_restarts >= 5)
        {
            ShowBalloon("Сервер не запускается. Откройте tray.log.", ToolTipIcon.Error);
            _keepRunning = false;
            return;
        }
        _restarts++;
        AppendLog("watchdog: сервер остановился, попытка " + _restarts);
        StartServer();
    }

    void CheckStatus()
    {
        bool ok = LooksLikeUchetOffline();
        ShowBalloon(ok ? "Сервер отвечает: " + BaseUrl() : "Сервер не отвечает. Нажмите «Перезапустить сервер».",
            ok ? ToolTipIcon.Info : ToolTipIcon.Warning);
    }

    void RestartServer()
    {
        StopServer();
        bool ok = StartServer();
        if (ok)
        {
            OpenSite();
            ShowBalloon("Сервер перезапущен.", ToolTipIcon.Info);
        }
        else
        {
            ShowBalloon("Не удалось перезапустить сервер. Смотрите tray.log.", ToolTipIcon.Error);
        }
    }

    /// <summary>
    /// Kills the process this tray started, then also the process listening on the server port,
    /// which covers a server not started by this instance. The listener is killed only if its
    /// process name is node or uchetofflineserver.
    /// </summary>
    void StopServer()
    {
        try
        {
            if (_server != null && !_server.HasExited)
            {
                _server.Kill();
                _server.WaitForExit(4000);
            }
        }
        catch { }

        // The process object is disposed even if Kill failed, and the field is cleared.
        if (_server != null) _server.Dispose();
        _server = null;
        int listenerPid = FindServerPid();
        if (listenerPid > 0)
        {
            try
            {
                Process p = Process.GetProcessById(listenerPid);
                string n = p.ProcessName.ToLowerInvariant();
                if (n == "node" || n == "uchetofflineserver")
                {
                    p.Kill();
                    p.WaitForExit(4000);
                }
            }
            catch { }
        }
        _startedByUs = false;
    }

    void StopServerAndExit()
    {
        _keepRunning = false;
        StopServer();
        ExitTray(false);
    }

    /// <summary>
    /// Both call sites pass false; StopServerAndExit stops the server itself before calling this.
    /// </summary>
    void ExitTray(bool stopServer)
    {
        _keepRunning = false;
        try { _watchdog.Stop(); } catch { }
        try { if (stopServer) StopServer(); } catch { }
        try { _icon.Visible = false; _icon.Dispose(); } catch { }
        // ReleaseMutex must run on the owning thread, which is Main's UI thread here, so a new
        // tray can take the mutex once this one exits.
        try { if (_mutex != null) _mutex.ReleaseMutex(); } catch { }
        ExitThread();
    }

    /// <summary>
    /// Sends GET /healthz with 1.2 s timeouts. It is true only for status 200 with a body
    /// containing both "ok" and "uchet-offline" in quotes, case-insensitive, so another program on
    /// the port does not count. A non-success status makes GetResponse throw, which returns false.
    /// </summary>
    bool LooksLikeUchetOffline()
    {
        try
        {
            var req = (HttpWebRequest)WebRequest.Create(BaseUrl() + "healthz");
            req.Timeout = 1200;
            req.ReadWriteTimeout = 1200;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream()))
            {
                string body = sr.ReadToEnd();
                return resp.StatusCode == HttpStatusCode.OK
                    && body.IndexOf("\"ok\"", StringComparison.OrdinalIgnoreCase) >= 0
                    && body.IndexOf("\"uchet-offline\"", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Looks first for the pid in runtime.json and keeps it if that process still exists. Otherwise
    /// it takes the pid from a LISTENING TCP line in netstat output for the server port, and
    /// returns 0 when neither works.
    /// </summary>
    int FindServerPid()
    {
        try
        {
            string rf = ReadRuntimePath();
            if (File.Exists(rf))
            {
                string json = File.ReadAllText(rf, System.Text.Encoding.UTF8);
                Match m = Regex.Match(json, "\"pid\"\\s*:\\s*(\\d+)");
                if (m.Success)
                {
                    int pid = int.Parse(m.Groups[1].Value);
                    try { Process p = Process.GetProcessById(pid); if (!p.HasExited) return pid; } catch { }
                }
            }
        }
        catch { }

        try
        {
            using (var p = Process.Start(new ProcessStartInfo("netstat", "-ano -p tcp")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            }))
            {
                // The output is read to the end before WaitForExit, so a full pipe cannot block
                // netstat.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit(3000);
                int port = DefaultPort;
                Match um = Regex.Match(BaseUrl(), ":(\\d+)/");
                if (um.Success) port = int.Parse(um.Groups[1].Value);
                string suffix = ":" + port;
                foreach (string line in output.Split('\n'))
                {
                    string l = line.Trim();
                    if (l.IndexOf("LISTENING", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string[] parts = l.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 5) continue;
                    if (!parts[1].EndsWith(suffix, StringComparison.Ordinal)) continue;
                    int pid;
                    if (int.TryParse(parts[parts.Length - 1], out pid)) return pid;
                }
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Called from the UI thread and from output-handler threads. Write errors are swallowed so
    /// logging cannot break the caller.
    /// </summary>
    void AppendLog(string text)
    {
        if (text == null) return;
        try
        {
            string dir = Path.GetDirectoryName(_log);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.AppendAllText(_log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine, System.Text.Encoding.UTF8);
        }
        catch { }
    }
}

static class Program
{
    [STAThread]
    static int Main()
    {
        bool createdNew;
        // The Local\ prefix scopes the mutex to the logon session. With initial ownership, Main's
        // thread holds it until ExitTray releases it.
        Mutex mutex = new Mutex(true, @"Local\UchetOfflineTray", out createdNew);
        if (!createdNew)
        {
            // Другая копия трея уже работает — просто открываем программу.
            try
            {
                int port = TrayApp.DefaultPort;
                string protocol = "http";
                // Repeats the runtime.json lookup of ReadRuntimePath and BaseUrl, but without the
                // "url" fallback for https.
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                string rf = Path.Combine(dir, "data", "runtime.json");
                if (!File.Exists(rf)) rf = Path.Combine(dir, "runtime.json");
                if (File.Exists(rf))
                {
                    string json = File.ReadAllText(rf, System.Text.Encoding.UTF8);
                    Match m = Regex.Match(json, "\"port\"\\s*:\\s*(\\d+)");
                    if (m.Success) port = int.Parse(m.Groups[1].Value);
                    m = Regex.Match(json, "\"protocol\"\\s*:\\s*\"([a-z]+)\"");
                    if (m.Success && m.Groups[1].Value == "https") protocol = "https";
                }
                Shell.Open(protocol + "://127.0.0.1:" + port + "/");
            }
            catch { }
            return 0;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var app = new TrayApp(mutex);
        app.Start();
        // Runs the message loop until ExitTray calls ExitThread.
        Application.Run(app);
        // Keeps the mutex reachable until the loop ends, so it is not collected while the tray
        // runs.
        GC.KeepAlive(mutex);
        return 0;
    }
}

static class Shell
{
    // Opens a URL or a folder with the user's program. Mono cannot shell-execute either, so on
    // Unix xdg-open is started with the target instead.
    public static void Open(string target)
    {
        // On Unix, xdg-open receives the target wrapped in quotes as a single argument.
        if (Environment.OSVersion.Platform == PlatformID.Unix)
            using (Process.Start(new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false })) { }
        else
            using (Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })) { }
    }
}
