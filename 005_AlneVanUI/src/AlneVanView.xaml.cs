/*
 * Shows voice tiles in a grid, with an "add voice" tile always placed last. Each time the
 * DataContext changes, the grid's item list is rebuilt from the view model. The view model also
 * decides whether a tile's context menu may open; opening it selects that voice. Held-down F5 key
 * repeats are swallowed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using AlneVan.Core;

namespace AlneVan.UI;

public partial class AlneVanView : UserControl
{
    public AlneVanView()
    {
        InitializeComponent();
        // Only auto-repeated F5 events are marked handled, so the first press still gets through.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.F5 && e.IsRepeat) e.Handled = true; };
        DataContextChanged += BindVoiceTiles;
    }

    void BindVoiceTiles(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Cleared before the type check, so a context that is not a VoiceChangerViewModel leaves
        // the grid empty.
        VoiceGrid.ItemsSource = null;
        if (e.NewValue is not VoiceChangerViewModel vm) return;
        var addTile = (ListBoxItem)VoiceGrid.Resources["AddVoiceTile"];
        addTile.DataContext = vm;
        // CompositeCollection puts the voices from VoiceView first and the single add tile after
        // them.
        VoiceGrid.ItemsSource = new CompositeCollection
        {
            new CollectionContainer { Collection = vm.VoiceView },
            addTile
        };
    }

    void VoiceSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // OriginalSource is checked because SelectionChanged bubbles up from nested selectors; the
        // add tile is not a VoiceProfile, so it is never scrolled to.
        if (ReferenceEquals(e.OriginalSource, VoiceGrid) && VoiceGrid.SelectedItem is VoiceProfile v)
            VoiceGrid.ScrollIntoView(v);
    }

    void OpenAddVoiceMenu(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
    }

    void OpenVoiceContextMenu(object sender, ContextMenuEventArgs e)
    {
        // The menu is blocked if the event is already handled, the context or tile is the wrong
        // type, selection is disabled, or the tile is not the current voice while running.
        if (e.Handled || DataContext is not VoiceChangerViewModel vm || sender is not ListBoxItem item
            || item.DataContext is not VoiceProfile voice || !vm.CanSelectVoice || (vm.Running && vm.SelectedVoice?.Id != voice.Id))
        {
            e.Handled = true;
            return;
        }
        // The clicked voice is selected before the menu opens, so the menu's commands act on it.
        vm.SelectedVoice = voice;
        item.ContextMenu.DataContext = vm;
    }
}
