/*
 * Runs TrayApp inside the test process against the real UchetOfflineServer.exe in the test folder
 * and checks what it leaves behind: whether port 4175 answers /healthz, which addresses and
 * folders reached the BROWSER script, which balloon windows are open, and what tray.log holds.
 * Menu items are clicked by their exact text, and private fields are read by reflection. Each test
 * starts and ends with Reset, so no server, data folder, log or opened-list outlives it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Harness;

// The tray runs in the test process, as Program.Main joins it: new TrayApp, Start, then the menu.
public sealed class TrayTests : IDisposable
{
    const string Site = "http://127.0.0.1:4175/";
    readonly string _data = Path.Combine(Dir, "data");
    TrayApp _app;
    bool _exited;

    public TrayTests() { Reset(Dir); }

    public void Dispose()
    {
        // A tray that is still running is ended with the item that leaves the server up; Reset
        // below then kills that server by the pid in data\runtime.json.
        if (_app != null && !_exited) Click("Выход (сервер оставить)");
        // Balloons stay open as forms, so they are closed here or a later test's Balloon could
        // match one left over from this test.
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
        Environment.SetEnvironmentVariable("PORT", null);
        Reset(Dir);
    }

    void Tray(bool start = true)
    {
        _app = new TrayApp(null);
        // The flag records that the tray has ended its own run, which the exit tests assert.
        _app.ThreadExit += delegate { _exited = true; };
        if (start) _app.Start();
    }

    NotifyIcon Icon()
    {
        // Reads the private field, because the menu and the double-click are only reachable
        // through the icon.
        return (NotifyIcon)typeof(TrayApp).GetField("_icon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_app);
    }

    void Click(string item)
    {
        // First throws if no item has this exact text, so a renamed menu item fails the test here.
        Icon().ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick();
    }

    static bool Balloon(string text)
    {
        // Waits up to 5 s for an open form of type BalloonWindow whose Text matches exactly.
        return Until(() => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "BalloonWindow" && f.Text == text), 5000);
    }

    // Occupies a port and points the stand-in server at it, so every server the tray starts dies at once.
    static TcpListener BlockServer()
    {
        // Port 0 makes the OS pick a free loopback port, and the listener keeps it taken.
        var blocker = new TcpListener(IPAddress.Loopback, 0);
        blocker.Start();
        // Servers the tray starts later inherit PORT, try to listen on the taken port and fail
        // with "Address already in use".
        Environment.SetEnvironmentVariable("PORT", ((IPEndPoint)blocker.LocalEndpoint).Port.ToString());
        return blocker;
    }

    [Fact]
    public void Start_StartsTheServerOpensTheSiteAndLogsItsOutput()
    {
        Tray();
        Assert.True(Answers());
        Assert.True(WasOpened(Site));
        Assert.True(Balloon("Сервер работает в трее. Двойной клик — открыть программу."));
        // The server prints this line on start, so finding it in tray.log shows that the tray
        // copies the server's output there.
        Assert.Contains("listening on " + Site, Log(Dir));
    }

    [Fact]
    public void Start_ReusesAServerThatAlreadyAnswers()
    {
        var server = Process.Start(new ProcessStartInfo(Path.Combine(Dir, "UchetOfflineServer.exe")) { UseShellExecute = false, WorkingDirectory = Dir });
        Assert.True(Until(Answers));
        Tray();
        Assert.True(WasOpened(Site));
        // runtime.json still names the server started above, and the empty log shows that the tray
        // started none of its own.
        Assert.Equal(server.Id, ServerPid(Dir));
        Assert.Equal("", Log(Dir));
    }

    [Fact]
    public void Start_WhenTheServerCannotStart_ShowsTheErrorAndLogsTheServerError()
    {
        TcpListener blocker = BlockServer();
        // The port is freed as soon as Start returns, so the failure has already happened by then.
        try { Tray(); }
        finally { blocker.Stop(); }
        Assert.True(Balloon("Не удалось запустить сервер. Проверьте tray.log."));
        Assert.Contains("Address already in use", Log(Dir));
        // No file means nothing was opened at all.
        Assert.False(File.Exists(Opened));
    }

    [Fact]
    public void Start_AsAProcess_LogsAServerThatCannotBeStarted()
    {
        string dir = Path.Combine(Path.GetTempPath(), "uchet-tray-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        File.Copy(Path.Combine(Dir, "UchetOfflineTray.exe"), Path.Combine(dir, "UchetOfflineTray.exe"));
        // Only the tray is copied, and a text file sits where the server should be, so launching
        // the server throws and the tray writes "start error:" to the tray.log in its own folder.
        File.WriteAllText(Path.Combine(dir, "UchetOfflineServer.exe"), "not a program");
        using (var tray = Process.Start(new ProcessStartInfo(Path.Combine(dir, "UchetOfflineTray.exe")) { UseShellExecute = false }))
        {
            // The tray does not exit by itself here, so it is killed whatever the result.
            try { Assert.True(Until(() => Log(dir).Contains("start error:"))); }
            finally { tray.Kill(); }
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void SecondStart_OpensTheSiteFromRuntimeJsonAndExits()
    {
        Directory.CreateDirectory(_data);
        File.WriteAllText(Path.Combine(_data, "runtime.json"), "{\"port\": 4443, \"protocol\": \"https\"}");
        // Mono's named mutexes are per process: holding it here makes Main see another tray.
        using (var first = new Mutex(true, @"Local\UchetOfflineTray"))
        {
            // Main returns 0 after passing the address to the tray that holds the mutex.
            Assert.Equal(0, typeof(TrayApp).Assembly.EntryPoint.Invoke(null, null));
            first.ReleaseMutex();
        }
        Assert.True(WasOpened("https://127.0.0.1:4443/"));
    }

    [Fact]
    public void OpenItemAndDoubleClick_OpenTheSite()
    {
        Tray(start: false);
        Click("Открыть Учёт Офлайн");
        Assert.True(WasOpened(Site));
        // Clearing the list makes the second check prove that the double-click opened the site
        // again.
        File.Delete(Opened);
        // A double-click can't be simulated, so the protected handler is invoked directly.
        typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Icon(), new object[] { EventArgs.Empty });
        Assert.True(WasOpened(Site));
    }

    [Fact]
    public void SiteAddress_ComesFromRuntimeJson_DataFolderFirst()
    {
        Tray(start: false);
        Directory.CreateDirectory(_data);
        // WasOpened looks through every line written so far, so each case expects an address that
        // no earlier case opened.
        var cases = new[]
        {
            // data\runtime.json, program folder runtime.json, the address opened
            Tuple.Create((string)null, "{\"port\":5001,\"protocol\":\"https\"}", "https://127.0.0.1:5001/"),
            Tuple.Create("{\"port\":5002,\"url\":\"https://127.0.0.1:5002/\"}", "{\"port\":5001}", "https://127.0.0.1:5002/"),
            Tuple.Create("{\"protocol\":\"ftp\"}", (string)null, Site),
        };
        foreach (var c in cases)
        {
            foreach (var f in new[] { Tuple.Create(_data, c.Item1), Tuple.Create(Dir, c.Item2) })
            {
                string rf = Path.Combine(f.Item1, "runtime.json");
                // A null entry removes that file, so each case sees only its own files.
                if (f.Item2 == null) File.Delete(rf); else File.WriteAllText(rf, f.Item2);
            }
            Click("Открыть Учёт Офлайн");
            Assert.True(WasOpened(c.Item3), c.Item3);
        }
    }

    [Fact]
    public void FolderItems_OpenTheProgramFolderAndCreateBackups()
    {
        Tray(start: false);
        Click("Открыть папку программы и данных");
        Assert.True(WasOpened(Dir.TrimEnd('\\')));
        Click("Открыть резервные копии");
        Assert.True(Directory.Exists(Path.Combine(_data, "backups")));
        Assert.True(WasOpened(Path.Combine(_data, "backups")));
    }

    [Fact]
    public void Restart_StartsANewServerAndOpensTheSite()
    {
        Tray();
        int before = ServerPid(Dir);
        File.Delete(Opened);
        // ServerPid reads data\runtime.json, so a changed pid means a new server rewrote it.
        Click("Перезапустить сервер");
        Assert.NotEqual(before, ServerPid(Dir));
        Assert.True(Answers());
        Assert.True(WasOpened(Site));
        Assert.True(Balloon("Сервер перезапущен."));
    }

    [Fact]
    public void CheckStatus_SaysWhetherTheServerAnswers()
    {
        Tray(start: false);
        Click("Проверить состояние");
        Assert.True(Balloon("Сервер не отвечает. Нажмите «Перезапустить сервер»."));
        // Start launches a server, so the second check finds one that answers.
        _app.Start();
        Click("Проверить состояние");
        Assert.True(Balloon("Сервер отвечает: " + Site));
    }

    [Fact]
    public void HealthCheck_NeedsStatus200AndBothMarkers()
    {
        Tray(start: false);
        var cases = new[]
        {
            Tuple.Create(200, "{\"status\":\"ok\",\"app\":\"uchet-offline\"}", true),
            Tuple.Create(200, "{\"status\":\"ok\",\"app\":\"other\"}", false),
            Tuple.Create(200, "{\"status\":\"down\",\"app\":\"uchet-offline\"}", false),
            Tuple.Create(503, "{\"status\":\"ok\",\"app\":\"uchet-offline\"}", false),
        };
        foreach (var c in cases)
        {
            // Each case gets a fake listener on the tray's address that answers one request with
            // the given status and body. "Сервер отвечает" counts only for 200 together with both
            // "status":"ok" and "app":"uchet-offline".
            var fake = new HttpListener();
            fake.Prefixes.Add(Site);
            fake.Start();
            fake.BeginGetContext(r =>
            {
                var ctx = fake.EndGetContext(r);
                byte[] body = Encoding.UTF8.GetBytes(c.Item2);
                ctx.Response.StatusCode = c.Item1;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }, null);
            Click("Проверить состояние");
            // The check has already run inside Click, so the listener can be closed before the
            // balloon is awaited.
            fake.Close();
            Assert.True(Balloon(c.Item3 ? "Сервер отвечает: " + Site : "Сервер не отвечает. Нажмите «Перезапустить сервер»."), c.Item2);
            // Both outcomes reuse the same two texts, so the balloons are closed between cases.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
        }
    }

    [Fact]
    public void StopAndExit_StopsTheServerAndEndsTheTray()
    {
        Tray();
        Click("Остановить сервер и выйти");
        Assert.True(_exited);
        // A hidden icon shows that the tray has cleared its icon from the tray area.
        Assert.False(Icon().Visible);
        Assert.False(Answers());
    }

    [Fact]
    public void ExitTray_EndsTheTrayAndLeavesTheServer()
    {
        Tray();
        Click("Выход (сервер оставить)");
        Assert.True(_exited);
        // The server outlives the tray; Dispose kills it afterwards by its pid.
        Assert.True(Answers());
    }

    [Fact]
    public void Watchdog_StartsADeadServerAgain()
    {
        Tray();
        KillServer(Dir);
        // The limit of 20 s leaves room for the watchdog's normal period before it restarts the
        // server.
        Assert.True(Until(Answers, 20000));
        Assert.Contains("watchdog: сервер остановился, попытка 1", Log(Dir));
    }

    [Fact]
    public void Watchdog_WaitsForAnUpdateThenGivesUpAfterFiveTries()
    {
        Tray();
        // A shorter period keeps the test short; the watchdog's own rules are unchanged.
        ((System.Windows.Forms.Timer)typeof(TrayApp).GetField("_watchdog", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_app)).Interval = 300;
        foreach (string update in new[] { Path.Combine(Dir, "apply-update.cmd"), Path.Combine(_data, "updates", "apply-update.cmd") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(update));
            File.WriteAllText(update, "");
            KillServer(Dir);
            Assert.False(Until(Answers, 2000));
            File.Delete(update);
            Assert.True(Until(Answers));
            // A healthy tick resets the count of failed tries.
            Assert.False(Until(() => !Answers(), 1000));
        }

        // Only the log written after this point is counted, so the restarts from the loop above
        // don't add to the five.
        int logged = Log(Dir).Length;
        TcpListener blocker = BlockServer();
        try
        {
            KillServer(Dir);
            Assert.True(Balloon("Сервер не запускается. Откройте tray.log."));
            // Every restart fails on the blocked port: five logged tries, then the tray shows the
            // error and stops trying.
            Assert.Equal(5, Regex.Matches(Log(Dir).Substring(logged), "watchdog: сервер остановился").Count);
        }
        finally
        {
            blocker.Stop();
            // PORT is cleared before the menu click, so the refusal below can't come from the
            // blocked port.
            Environment.SetEnvironmentVariable("PORT", null);
        }
        // Once given up, the menu restart is refused too, until the tray starts again.
        Click("Перезапустить сервер");
        Assert.True(Balloon("Не удалось перезапустить сервер. Смотрите tray.log."));
        Assert.False(Answers());
    }
}
