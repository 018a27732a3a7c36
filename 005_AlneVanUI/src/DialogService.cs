/*
 * Implements IDialogService with WPF and Win32 common dialogs, each made modal to whichever
 * application window is currently active, when there is one.
 */
using System.IO;
using System.Linq;
using AlneVan.Core;
using Microsoft.Win32;
using System.Windows;
namespace AlneVan.UI;
internal static class DialogOwnerResolver
{
    /// <summary>
    /// Returns null when no window is active or there is no current Application.
    /// </summary>
    public static Window? FindActiveOwner() =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive);
}
public sealed class DialogService : IDialogService
{
    private static bool Show(CommonDialog dialog)
    {
        var owner = DialogOwnerResolver.FindActiveOwner();
        // Only an explicit true result counts as confirmation; cancelling or closing gives false.
        return owner is null ? dialog.ShowDialog() == true : dialog.ShowDialog(owner) == true;
    }
    public string? SelectFolder(string title, string initialDirectory)
    {
        // A folder that does not exist is replaced by an empty initial directory.
        var dialog = new OpenFolderDialog { Title = title, InitialDirectory = Directory.Exists(initialDirectory) ? initialDirectory : "" };
        return Show(dialog) ? dialog.FolderName : null;
    }
    public string? OpenFile(string title, string filter, string? initialDirectory = null)
    {
        // A null or nonexistent initialDirectory becomes empty, since Directory.Exists returns
        // false for it.
        var dialog = new OpenFileDialog { Title = title, Filter = filter, InitialDirectory = Directory.Exists(initialDirectory) ? initialDirectory : "", CheckFileExists = true, Multiselect = false, RestoreDirectory = true };
        return Show(dialog) ? dialog.FileName : null;
    }
    public string[] OpenFiles(string title, string filter)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true, Multiselect = true, RestoreDirectory = true };
        // Cancelling yields an empty array rather than null.
        return Show(dialog) ? dialog.FileNames : [];
    }
    public VoiceEdits? EditVoice(VoiceProfile profile, string language)
    {
        var dialog = new EditVoiceWindow(profile, language) { Owner = DialogOwnerResolver.FindActiveOwner() };
        // The edited values are returned only when the window's DialogResult is true.
        return dialog.ShowDialog() == true ? dialog.Result : null;
    }

    public string? SaveFile(string title, string filter, string fileName)
    {
        var dialog = new SaveFileDialog { Title = title, Filter = filter, FileName = fileName };
        return Show(dialog) ? dialog.FileName : null;
    }
    public void ShowDetails(VoiceChangerViewModel viewModel, int selectedTab)
    {
        // Blocks until the details window closes.
        new DetailsWindow { DataContext = viewModel, Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive), SelectedSection = selectedTab }.ShowDialog();
    }
}
