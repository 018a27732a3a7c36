/*
 * Sets the gift picker's column layout from the event dialog's width. When the gift list is hidden
 * it saves the list's scroll offset, and it restores that offset once the list is visible and laid
 * out again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CybeRia.Wpf.Views;

public partial class EventDialogView : UserControl
{
    /// <summary>
    /// Last vertical offset of the gift list's inner ScrollViewer, saved each time the list is
    /// hidden.
    /// </summary>
    private double _giftScrollOffset;
    /// <summary>
    /// Bumped on each visibility change so that queued restores from earlier changes can tell they
    /// are stale.
    /// </summary>
    private int _giftVisibilityVersion;

    public EventDialogView()
    {
        InitializeComponent();
    }

    private void EventDialog_Loaded(object sender, RoutedEventArgs e) => ConfigureGiftColumns();

    private void EventDialog_SizeChanged(object sender, SizeChangedEventArgs e) => ConfigureGiftColumns();

    private void ConfigureGiftColumns()
    {
        // The width passed on is the dialog width minus 70, but never below 620: 800 gives 730 and
        // 600 gives 620.
        if (DataContext is ViewModels.EventDialogViewModel vm)
            vm.GiftPicker.ConfigureColumns(Math.Max(620, ActualWidth - 70));
    }

    private void GiftList_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // For example, show, hide, show in quick order queues two restores. Only the one carrying
        // the latest version runs.
        var version = ++_giftVisibilityVersion;
        var scrollViewer = FindChild<ScrollViewer>(GiftList);
        // On hide, the offset is saved and nothing is queued.
        if (e.NewValue is bool visible && !visible)
        {
            if (scrollViewer is not null)
                _giftScrollOffset = scrollViewer.VerticalOffset;
            return;
        }

        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            // The restore is skipped if a newer change came in, if the list is hidden again, or if
            // it has no items.
            if (version != _giftVisibilityVersion || !GiftList.IsVisible || GiftList.Items.Count == 0)
                return;

            // Forcing measure and layout first means the offset is applied against the list's
            // current extent.
            GiftList.InvalidateMeasure();
            GiftList.UpdateLayout();
            FindChild<ScrollViewer>(GiftList)?.ScrollToVerticalOffset(_giftScrollOffset);
        }));
    }

    /// <summary>
    /// Depth-first, pre-order search of the visual tree that returns the first descendant of type
    /// T. The parent itself is not tested, and null is returned if nothing matches.
    /// </summary>
    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
                return typed;
            var nested = FindChild<T>(child);
            if (nested is not null)
                return nested;
        }
        return null;
    }
}
