/*
 * Sends console commands on Enter and keeps the log list scrolled to its newest line. It
 * subscribes to the view model's Lines collection on load and on every DataContext change, and it
 * unsubscribes on unload.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using CybeRia.Wpf.ViewModels;

namespace CybeRia.Wpf.Views;

public partial class ServerConsoleDialogView : System.Windows.Controls.UserControl
{
    private INotifyCollectionChanged? _observedLines;

    public ServerConsoleDialogView()
    {
        InitializeComponent();
        Loaded += (_, _) => ObserveLines();
        Unloaded += (_, _) => StopObservingLines();
        DataContextChanged += (_, _) => ObserveLines();
    }

    private void CommandInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter sends only when the command can execute. The key is then marked handled so it
        // isn't processed further.
        if (e.Key != System.Windows.Input.Key.Enter || DataContext is not ServerConsoleDialogViewModel model || !model.SendCommand.CanExecute(null)) return;
        model.SendCommand.Execute(null);
        e.Handled = true;
    }

    private void ObserveLines()
    {
        // Detaching first means a DataContext swap never leaves a second subscription or a handler
        // on the old collection.
        StopObservingLines();
        if (DataContext is not ServerConsoleDialogViewModel model) return;
        _observedLines = model.Lines;
        _observedLines.CollectionChanged += Lines_CollectionChanged;
        ScrollToLatest();
    }

    private void StopObservingLines()
    {
        if (_observedLines is not null) _observedLines.CollectionChanged -= Lines_CollectionChanged;
        _observedLines = null;
    }

    private void Lines_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => ScrollToLatest();

    private void ScrollToLatest()
    {
        if (LogList.Items.Count > 0) LogList.ScrollIntoView(LogList.Items[LogList.Items.Count - 1]);
    }
}
