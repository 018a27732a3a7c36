/*
 * Code-behind that forwards a palette pick to the view model's ApplyPaletteCommand.
 */
using System.Windows.Controls;
using CybeRia.Wpf.ViewModels;

namespace CybeRia.Wpf.Views;

public partial class OverlayCustomizeDialogView : System.Windows.Controls.UserControl
{
    public OverlayCustomizeDialogView()
    {
        InitializeComponent();
    }

    private void Palette_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Deselections add no items, so they are skipped, and only the first added item is
        // applied.
        if (DataContext is OverlayCustomizeDialogViewModel model && e.AddedItems.Count > 0)
            model.ApplyPaletteCommand.Execute(e.AddedItems[0]);
    }
}
