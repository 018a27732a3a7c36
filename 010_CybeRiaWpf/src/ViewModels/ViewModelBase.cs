/*
 * Provides the shared view-model base types. ObservableObject raises PropertyChanged.
 * LocalizedViewModel re-raises every property when the localization manager's indexer changes.
 * LocalizedOption pairs a value with a localized label. RelayCommand and AsyncRelayCommand wrap
 * delegates as ICommand. AsyncRelayCommand disables itself while its task runs, so one instance
 * cannot run twice at once.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise nothing and return false, so callers can raise dependent properties
        // only on a real change.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    protected void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public abstract class LocalizedViewModel : ObservableObject
{
    public LocalizationManager Localization { get; }
    private readonly List<EventHandler<PropertyChangedEventArgs>> _localizationHandlers = [];

    protected LocalizedViewModel(LocalizationManager localization)
    {
        Localization = localization;
        // PropertyChangedEventManager subscribes weakly, so the localization manager does not keep
        // view models alive. The empty name listens to every property.
        PropertyChangedEventManager.AddHandler(localization, OnLocalizationChanged, string.Empty);
    }

    protected void ObserveLocalization(EventHandler<PropertyChangedEventArgs> handler)
    {
        // The list holds each handler strongly from this view model, because the weak event
        // manager alone does not keep it alive.
        _localizationHandlers.Add(handler);
        PropertyChangedEventManager.AddHandler(Localization, handler, string.Empty);
    }

    protected bool SetLocalized(ref string field, string? value, [CallerMemberName] string? name = null)
        => Set(ref field, Localization.CanonicalizeText(value), name);

    private void OnLocalizationChanged(object? sender, PropertyChangedEventArgs args)
    {
        // "Item[]" is the name bindings use for indexer changes. Raising an empty name tells
        // bindings that all properties changed, so localized labels are re-read.
        if (args.PropertyName == "Item[]") Raise(string.Empty);
    }
}

public sealed class LocalizedOption(string value, string labelKey, LocalizationManager localization, string prefix = "") : LocalizedViewModel(localization)
{
    public string Value { get; } = value;
    public string LabelKey { get; } = labelKey;
    public string Prefix { get; } = prefix;
    public string Label => Prefix + Localization[LabelKey];
    public override string ToString() => Label;
}

public sealed class RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null) : ICommand
{
    private readonly Action<object?> _execute = execute; private readonly Func<object?, bool>? _canExecute = canExecute;
    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// With no predicate, the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);
    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null) : ICommand, INotifyPropertyChanged
{
    private readonly Func<object?, Task> _execute = execute; private readonly Func<object?, bool>? _canExecute = canExecute; private bool _running;
    public bool IsRunning => _running;
    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? CanExecuteChanged;
    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke(parameter) ?? true);
    /// <summary>
    /// Execute returns void because ICommand requires it. The delegate's exceptions are not caught
    /// here, but finally still resets the running flag.
    /// </summary>
    public async void Execute(object? parameter)
    {
        // This is re-checked because Execute can be called without a prior CanExecute.
        if (!CanExecute(parameter)) return;
        _running = true;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRunning)));
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        try { await _execute(parameter); }
        finally
        {
            _running = false;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRunning)));
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
