/*
 * Declares a world library under one root directory. Worlds can be listed, imported from a source
 * directory or created by name, each with an optional illustration.
 */
using System.Text.Json;

namespace CybeRia.Core;

public interface IWorldLibraryService
{
    string RootDirectory { get; }
    Task<IReadOnlyList<WorldLibraryItem>> LoadAsync(CancellationToken cancellationToken = default);
    Task<WorldLibraryItem> ImportAsync(
        string name,
        string sourceDirectory,
        string? illustrationPath,
        CancellationToken cancellationToken = default);
    Task<WorldLibraryItem> CreateAsync(
        string name,
        string? illustrationPath,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Deletion is given the id of the currently selected world and, optionally, a server
    /// directory, so an implementation can take both into account.
    /// </summary>
    Task DeleteAsync(
        WorldLibraryItem item,
        string selectedWorldId,
        CancellationToken cancellationToken = default,
        string? serverDirectory = null);
    /// <summary>
    /// Activation takes the settings and a Minecraft server service from the caller rather than
    /// from the library itself.
    /// </summary>
    Task ActivateAsync(
        WorldLibraryItem item,
        ApplicationSettings settings,
        IMinecraftServerService minecraft,
        CancellationToken cancellationToken = default);
}
