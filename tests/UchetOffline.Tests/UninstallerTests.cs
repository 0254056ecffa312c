/*
 * Checks the uninstaller both as its own process started with command-line flags and as
 * UninstallerForm shown in this process. Each test works on a fresh install folder in temp,
 * holding copies of the built programs, app.ico, a tray.log and a backup under data\backups. The
 * tests check which of these entries are left and what the window tells the user.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public sealed class UninstallerTests
{
    // A scratch install folder: the programs, app.ico and data\ with a backup in it.
    static string Install()
    {
        string dir = Path.Combine(Path.GetTempPath(), "uchet-install-" + Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(dir, "data", "backups"));
        foreach (string f in new[] { "UchetOfflineUninstaller.exe", "UchetOfflineTray.exe", "UchetOfflineServer.exe", "app.ico" })
            File.Copy(Path.Combine(Harness.Dir, f), Path.Combine(dir, f));
        File.WriteAllText(Path.Combine(dir, "data", "backups", "base.bak"), "records");
        File.WriteAllText(Path.Combine(dir, "tray.log"), "log");
        return dir;
    }

    [Theory]
    [InlineData("--quiet", true)]
    [InlineData("/S --purge-data", false)]
    public void Quiet_RemovesTheProgramAndKeepsDataUnlessPurged(string args, bool dataKept)
    {
        string dir = Install();
        var p = Process.Start(new ProcessStartInfo(Path.Combine(dir, "UchetOfflineUninstaller.exe"), args) { UseShellExecute = false });
        // WaitForExit returns false once 30 s pass, which fails the test instead of letting it
        // hang.
        Assert.True(p.WaitForExit(30000));
        Assert.Equal(0, p.ExitCode);
        // The folder stays only while data\ is kept in it. When data is purged, the folder itself
        // is deleted.
        Assert.Equal(dataKept, Directory.Exists(dir));
        if (dataKept)
        {
            // GetFileSystemEntries returns full paths, so only the names are compared. Just data
            // must be left.
            Assert.Equal(new[] { "data" }, Directory.GetFileSystemEntries(dir).Select(Path.GetFileName));
            Assert.Equal("records", File.ReadAllText(Path.Combine(dir, "data", "backups", "base.bak")));
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Window_RemovesProgramAndDataWhenTickedAndShowsTheOutcome()
    {
        string dir = Install();
        using (var form = new UninstallerForm(dir))
        {
            form.Show();
            // The window has one check box, and ticking it asks for data\ to be deleted too.
            form.Controls.OfType<CheckBox>().Single().Checked = true;
            form.Controls.OfType<Button>().Single(b => b.Text == "Удалить").PerformClick();
            Assert.False(Directory.Exists(dir));
            Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "Учёт Офлайн и его данные удалены.");
        }
    }

    [Fact]
    public void Window_CancelRemovesNothing()
    {
        string dir = Install();
        var form = new UninstallerForm(dir);
        form.Show();
        form.Controls.OfType<Button>().Single(b => b.Text == "Отмена").PerformClick();
        // Closing a modeless form disposes it, which shows that Cancel closed the window.
        Assert.True(form.IsDisposed);
        // Six entries: the four copied files, tray.log and data, so nothing was deleted.
        Assert.Equal(6, Directory.GetFileSystemEntries(dir).Length);
        Directory.Delete(dir, true);
    }
}
