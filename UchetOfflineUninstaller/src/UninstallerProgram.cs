using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class UninstallerProgram
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    private static int Main(string[] args)
    {
        // Must run before any window is created so the forms render at native DPI; a failure is
        // ignored so uninstall can still proceed.
        try { SetProcessDPIAware(); } catch { }
        // BaseDirectory ends with a separator, so "C:\App\" becomes "C:\App".
        string installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        bool quiet = false, purge = false;
        // Matching ignores case; "/S" acts the same as "--quiet", and unrecognised arguments are
        // ignored.
        foreach (string a in args)
        {
            if (string.Equals(a, "--quiet", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a, "/S",      StringComparison.OrdinalIgnoreCase)) quiet = true;
            if (string.Equals(a, "--purge-data", StringComparison.OrdinalIgnoreCase)) purge = true;
        }
        // Quiet mode never shows a form and returns 0 regardless of the result.
        if (quiet)
        {
            UninstallerForm.PerformQuietUninstall(installDir, purge);
            return 0;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new UninstallerForm(installDir));
        return 0;
    }
}
