/*
 * Declares a plugin library under one root directory. Items are loaded, or imported from a jar
 * path with an optional illustration. Each item can then be checked against, installed into or
 * removed from a given server directory.
 */
using System.Text.Json;

namespace CybeRia.Core;

public interface IPluginLibraryService
{
    string RootDirectory { get; }
    Task<IReadOnlyList<PluginLibraryItem>> LoadAsync(CancellationToken cancellationToken = default);
    Task<PluginLibraryItem> ImportAsync(
        string name,
        string description,
        string jarPath,
        string? illustrationPath,
        CancellationToken cancellationToken = default);
    bool IsInstalled(PluginLibraryItem item, string serverDirectory);
    Task InstallAsync(PluginLibraryItem item, string serverDirectory, CancellationToken cancellationToken = default);
    Task RemoveFromServerAsync(PluginLibraryItem item, string serverDirectory, CancellationToken cancellationToken = default);
}
