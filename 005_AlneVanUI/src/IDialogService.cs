/*
 * Abstracts file, folder and window dialogs; implementations that only open single files inherit a
 * one-item OpenFiles and a null EditVoice.
 */
using AlneVan.Core;
namespace AlneVan.UI;
public interface IDialogService
{
    string? OpenFile(string title, string filter, string? initialDirectory = null);
    string[] OpenFiles(string title, string filter) => OpenFile(title, filter) is { } path ? [path] : [];
    VoiceEdits? EditVoice(VoiceProfile profile, string language) => null;
    string? SaveFile(string title, string filter, string fileName);
    string? SelectFolder(string title, string initialDirectory);
    void ShowDetails(VoiceChangerViewModel viewModel, int selectedTab);
}
