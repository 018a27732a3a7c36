/*
 * Tells DashboardViewModel when the dashboard is shown or hidden, and asks it to load its
 * presentation once the view loads. It also keeps the scroll position fixed when an event is
 * played.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CybeRia.Wpf.Views;

public partial class DashboardView
{
    public DashboardView()
    {
        InitializeComponent();
        // Visibility is passed on as-is, so hiding the view turns presentation off and showing it
        // turns presentation back on. The returned task is not awaited.
        IsVisibleChanged += (_, _) =>
        {
            if (DataContext is ViewModels.DashboardViewModel vm)
                _ = vm.SetPresentationActiveAsync(IsVisible);
        };
        // Unloading always switches presentation off, even if the view is still marked visible.
        Unloaded += (_, _) =>
        {
            if (DataContext is ViewModels.DashboardViewModel vm)
                _ = vm.SetPresentationActiveAsync(false);
        };
    }

    private async void Dashboard_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.DashboardViewModel vm)
            await vm.EnsurePresentationLoadedAsync().ConfigureAwait(true);
    }

    private void PlayEvent_Click(object sender, RoutedEventArgs e)
    {
        // The offset is read before the click changes the layout and is restored at Loaded
        // priority, after the next layout pass.
        var offset = DashboardScroll.VerticalOffset;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => DashboardScroll.ScrollToVerticalOffset(offset)));
    }
}
