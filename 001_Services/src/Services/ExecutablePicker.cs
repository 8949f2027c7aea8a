/*
 * Opens a file dialog that accepts only existing .exe files with multiselect on and returns the
 * chosen paths; the single-pick call takes the first of those paths.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace windows_clementine.Services;

public static class ExecutablePicker
{
    public static string? PickExecutable(string title)
    {
        // Null when the dialog is cancelled, since cancelling yields an empty list.
        return PickExecutables(title).FirstOrDefault();
    }

    public static IReadOnlyList<string> PickExecutables(string title)
    {
        using var dialog = new OpenFileDialog
        {
            Title = title,
            CheckFileExists = true,
            Filter = "Applications (*.exe)|*.exe",
            Multiselect = true
        };
        return dialog.ShowDialog() == DialogResult.OK ? dialog.FileNames : [];
    }
}
