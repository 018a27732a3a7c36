/*
 * Mirrors the view's visibility into the presets view model and passes false on unload. The
 * returned tasks are not awaited.
 */
using System.Windows;
using System.Windows.Controls;
using CybeRia.Wpf.ViewModels;

namespace CybeRia.Wpf.Views;

public partial class PresetsView : UserControl
{
    public PresetsView()
    {
        InitializeComponent();
        IsVisibleChanged += (_, _) =>
            (DataContext as PresetsViewModel)?.SetPresentationActiveAsync(IsVisible);

        Unloaded += (_, _) =>
            (DataContext as PresetsViewModel)?.SetPresentationActiveAsync(false);
    }
}
