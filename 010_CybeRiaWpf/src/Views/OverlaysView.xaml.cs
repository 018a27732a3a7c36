/*
 * Mirrors the view's visibility into the overlays view model through SetPresentationActiveAsync
 * and passes false on unload. The returned tasks are not awaited.
 */
using System.Windows;
using System.Windows.Controls;
using CybeRia.Wpf.ViewModels;

namespace CybeRia.Wpf.Views;

public partial class OverlaysView : System.Windows.Controls.UserControl
{
    public OverlaysView()
    {
        InitializeComponent();
        IsVisibleChanged += (_, _) =>
            (DataContext as OverlaysViewModel)?.SetPresentationActiveAsync(IsVisible);

        Unloaded += (_, _) =>
            (DataContext as OverlaysViewModel)?.SetPresentationActiveAsync(false);
    }
}
