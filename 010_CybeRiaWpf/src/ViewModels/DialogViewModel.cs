/*
 * Base class for modal dialog view models: the hosting shell subscribes to RequestClose to remove
 * the dialog, and then calls NotifyClosed so listeners to Closed learn the dialog is gone.
 * Subclasses override CanClose to veto closing.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Windows.Input;
using System.Windows;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using CybeRia.Core;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

public abstract class DialogViewModel : LocalizedViewModel
{
    protected DialogViewModel(LocalizationManager localization) : base(localization)
    {
    }

    public event EventHandler? RequestClose;
    public event EventHandler? Closed;
    public virtual bool CanClose => true;

    public ICommand CloseCommand => new RelayCommand(_ => Close(), _ => CanClose);

    protected void Close()
    {
        // When CanClose is false the request is dropped silently, so callers cannot tell it was
        // refused.
        if (CanClose) RequestClose?.Invoke(this, EventArgs.Empty);
    }

    internal void NotifyClosed() => Closed?.Invoke(this, EventArgs.Empty);
}
