using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

sealed class UninstallerForm : Form
{
    public UninstallerForm(string installDir)
    {
        Text = "Удаление Учёт Офлайн";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 170);

        var info = new Label { Text = "Учёт Офлайн будет удалён из папки:\r\n" + installDir, Location = new Point(12, 12), Size = new Size(436, 44) };
        // Off by default, like --purge-data: the data folder holds the user's records and backups.
        var purge = new CheckBox { Text = "Удалить также данные (папка data)", Location = new Point(12, 62), AutoSize = true };
        var outcome = new Label { Location = new Point(12, 92), Size = new Size(436, 36) };
        var remove = new Button { Text = "Удалить", Location = new Point(272, 134), Size = new Size(85, 26) };
        var cancel = new Button { Text = "Отмена", Location = new Point(363, 134), Size = new Size(85, 26) };

        remove.Click += delegate
        {
            bool all = Remove(installDir, purge.Checked);
            outcome.Text = !all ? "Не все файлы удалось удалить. Удалите оставшееся вручную:\r\n" + installDir
                : purge.Checked ? "Учёт Офлайн и его данные удалены."
                : "Учёт Офлайн удалён. Данные остались в папке data.";
            // Nothing is left to undo, so the dialog can only be closed now.
            remove.Enabled = false;
            purge.Enabled = false;
            cancel.Text = "Закрыть";
        };
        cancel.Click += delegate { Close(); };
        AcceptButton = remove;
        CancelButton = cancel;
        Controls.AddRange(new Control[] { info, purge, outcome, remove, cancel });
    }

    public static void PerformQuietUninstall(string installDir, bool purge)
    {
        Remove(installDir, purge);
    }

    // Deletes installDir with everything in it, except data\ unless purge is set. A file that can't
    // be deleted is skipped, so the rest still goes; returns false if anything but data\ is left.
    static bool Remove(string installDir, bool purge)
    {
        try { return DeleteTree(installDir, !purge); }
        catch { return false; }
    }

    static bool DeleteTree(string dir, bool keepData)
    {
        bool all = true;
        foreach (string f in Directory.GetFiles(dir))
        {
            try { File.Delete(f); } catch { all = false; }
        }
        foreach (string d in Directory.GetDirectories(dir))
        {
            if (keepData && string.Equals(Path.GetFileName(d), "data", StringComparison.OrdinalIgnoreCase)) continue;
            try { all &= DeleteTree(d, false); } catch { all = false; }
        }
        // The folder itself goes only once it is empty; with data\ kept it stays.
        try { if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir); } catch { all = false; }
        return all;
    }
}
