using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

// The tray and the stand-in server share port 4175 and this folder, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class Harness
{
    // The test folder holds UchetOfflineTray.exe, UchetOfflineServer.exe and app.ico, as an install does.
    public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Opened = Path.Combine(Path.GetTempPath(), "uchet-opened-" + Process.GetCurrentProcess().Id);

    static Harness()
    {
        // With no desktop, xdg-open hands every URL and folder to BROWSER: this one writes them down.
        File.WriteAllText(Opened + ".sh", "#!/bin/sh\necho \"$1\" >> '" + Opened + "'\n");
        Process.Start("chmod", "+x " + Opened + ".sh").WaitForExit();
        Environment.SetEnvironmentVariable("BROWSER", Opened + ".sh");
    }

    // Pumps the message loop, so the tray's timers tick, until done() or the time runs out.
    public static bool Until(Func<bool> done, int ms = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            if (sw.ElapsedMilliseconds > ms) return false;
            Application.DoEvents();
            Thread.Sleep(50);
        }
        return true;
    }

    public static bool WasOpened(string target)
    {
        return Until(() => File.Exists(Opened) && File.ReadAllLines(Opened).Contains(target), 5000);
    }

    public static bool Answers()
    {
        try { using (var c = new WebClient()) return c.DownloadString("http://127.0.0.1:4175/healthz").Contains("uchet-offline"); }
        catch { return false; }
    }

    public static int ServerPid(string dir)
    {
        string rf = Path.Combine(dir, "data", "runtime.json");
        Match m = Regex.Match(File.Exists(rf) ? File.ReadAllText(rf) : "", "\"pid\":(\\d+)");
        return m.Success ? int.Parse(m.Groups[1].Value) : 0;
    }

    public static void KillServer(string dir)
    {
        try { using (var p = Process.GetProcessById(ServerPid(dir))) { p.Kill(); p.WaitForExit(5000); } }
        catch { }
    }

    public static void Reset(string dir)
    {
        KillServer(dir);
        if (Directory.Exists(Path.Combine(dir, "data"))) Directory.Delete(Path.Combine(dir, "data"), true);
        foreach (string f in new[] { "tray.log", "runtime.json", "apply-update.cmd" }) File.Delete(Path.Combine(dir, f));
        File.Delete(Opened);
    }

    public static string Log(string dir)
    {
        string log = Path.Combine(dir, "tray.log");
        return File.Exists(log) ? File.ReadAllText(log) : "";
    }
}
