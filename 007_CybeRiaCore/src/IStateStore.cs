/*
 * Declares how the whole AppState is loaded and saved, and exposes the directory where that state
 * is kept.
 */
namespace CybeRia.Core;

public interface IStateStore
{
    string StateDirectory { get; }

    Task<AppState> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(AppState state, CancellationToken cancellationToken = default);
}
