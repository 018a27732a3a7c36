using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace CybeRia.Wpf.ViewModels;

/// <summary>
/// Brings a bound collection in line with the wanted list in place, by removing, moving and
/// inserting, so existing rows keep their containers. Changes are applied a few at a time and the
/// dispatcher gets a turn between batches, so a long list never freezes input.
/// </summary>
public static class PresentationBatch
{
    /// <summary>
    /// Stops as soon as keepGoing() is false, leaving the collection part way; callers compare it
    /// again on their next pass. Example: batch size 2 and five inserts yield twice.
    /// </summary>
    public static async Task ApplyAsync<T>(ObservableCollection<T> target, IReadOnlyList<T> desired, Func<bool> keepGoing, int batchSize = 8)
    {
        if (!keepGoing()) return;
        var size = Math.Max(1, batchSize);
        var changes = 0;
        async Task<bool> StepAsync()
        {
            if (++changes % size == 0) await Dispatcher.Yield(DispatcherPriority.Background);
            return keepGoing();
        }
        var wanted = new HashSet<T>(desired);
        // Removal runs backwards so the indexes still to visit stay valid.
        for (var index = target.Count - 1; index >= 0; index--)
        {
            if (wanted.Contains(target[index])) continue;
            target.RemoveAt(index);
            if (!await StepAsync()) return;
        }
        for (var index = 0; index < desired.Count; index++)
        {
            if (index < target.Count && EqualityComparer<T>.Default.Equals(target[index], desired[index])) continue;
            var existing = target.IndexOf(desired[index]);
            if (existing >= 0) target.Move(existing, index);
            else target.Insert(index, desired[index]);
            if (!await StepAsync()) return;
        }
    }
}
