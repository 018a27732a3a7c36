/*
 * Declares picking a file, a folder or a save path, each returning a nullable path.
 */
namespace CybeRia.Wpf.Services;

public interface IFilePicker
{
    string? PickFile(string filter);
    string? PickFolder(string? initialDirectory = null);
    string? SaveFile(string filter, string defaultFileName);
}
