/*
 * An observable collection whose ReplaceAll swaps every item while raising a single reset
 * notification.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace AlneVan.UI;

public sealed class VoiceCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> values)
    {
        // The sequence is snapshotted before the clear, so a source that reads from this
        // collection still works. Changing Items directly raises no per-item events.
        var items = values.ToArray();
        Items.Clear();
        foreach (var value in items) Items.Add(value);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
