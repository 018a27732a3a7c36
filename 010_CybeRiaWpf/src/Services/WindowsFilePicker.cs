/*
 * Implements the file picker with the WPF open, folder and save dialogs. Each public method builds
 * one dialog, passes it to Show and returns the chosen path, or null when the dialog is dismissed.
 */
using System.Windows;
using Microsoft.Win32;

namespace CybeRia.Wpf.Services;

/// <summary>The Windows common file dialogs, owned by the main window; null means cancelled.</summary>
public sealed class WindowsFilePicker : IFilePicker
{
    public string? PickFile(string filter)
    {
        var dialog = new OpenFileDialog { Filter = filter, CheckFileExists = true };
        return Show(dialog) ? dialog.FileName : null;
    }

    public string? PickFolder(string? initialDirectory = null)
    {
        var dialog = new OpenFolderDialog();
        // A blank or missing folder is ignored, and the dialog keeps its own starting folder.
        if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
        {
            dialog.InitialDirectory = initialDirectory;
        }

        return Show(dialog) ? dialog.FolderName : null;
    }

    public string? SaveFile(string filter, string defaultFileName)
    {
        var dialog = new SaveFileDialog { Filter = filter, FileName = defaultFileName, OverwritePrompt = true };
        return Show(dialog) ? dialog.FileName : null;
    }

    private static bool Show(CommonDialog dialog)
    {
        var owner = Application.Current?.MainWindow;
        // The main window owns the dialog only while it is visible; otherwise the dialog opens
        // unowned. Only an explicit true from ShowDialog counts as confirmed.
        return (owner is { IsVisible: true } ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true;
    }
}
