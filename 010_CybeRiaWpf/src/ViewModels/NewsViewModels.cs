/*
 * Loads the news catalog for the current account and keeps a bindable list of item view models in
 * step with it; a popup view model records a dismissed item. LoadAsync chooses between returning a
 * recent catalog, joining a running load, or starting one, and LoadCoreAsync fetches, compares and
 * applies the result in batches. An owner key built from account and plan is attached to the
 * cached catalog and to each load, so results fetched for an earlier account state are dropped.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
 using System.Windows.Input;
 using System.Windows.Threading;
 using System.Windows;
 using CybeRia.Core;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.ViewModels;

public sealed class NewsViewModel : LocalizedViewModel
{
    private readonly AppRuntime _runtime;
    private bool _isBusy;
    private string _status = string.Empty;
    private IReadOnlyList<NewsCatalogItem> _catalog = Array.Empty<NewsCatalogItem>();
    /// <summary>
    /// Serialized JSON of the catalog last fully applied to Items; an equal signature skips
    /// rebuilding the list.
    /// </summary>
    private string _catalogSignature = "";
    private string _catalogOwner = "";
    private string _loadOwner = "";
    /// <summary>
    /// Changes when account id, sign-in state, role or plan code changes; it is compared after each
    /// await to detect a stale result.
    /// </summary>
    private string Owner => _runtime.Account.Current.Id + "|" + _runtime.Account.Current.IsAuthenticated + "|" + _runtime.Account.Current.Role + "|" + _runtime.CurrentPlan.Code;
    public const string DiscordUrl = "https://discord.gg/placeholder";
    private Task<IReadOnlyList<NewsCatalogItem>>? _load;
    private DateTime _loadedAt;

    public NewsViewModel(AppRuntime runtime) : base(runtime.Localization)
    {
        _runtime = runtime;
        // HasItems and ShowEmpty depend on the item count, so every collection change raises both.
        Items.CollectionChanged += (_, _) =>
        {
            Raise(nameof(HasItems));
            Raise(nameof(ShowEmpty));
        };
        RefreshCommand = new AsyncRelayCommand(_ => LoadAsync(forceRefresh: true));
        OpenDiscordCommand = new RelayCommand(_ => NewsTextParser.OpenLink(new Uri(DiscordUrl)));
    }

    public ObservableCollection<NewsItemViewModel> Items { get; } = new();

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value))
                Raise(nameof(ShowEmpty));
        }
    }

    public string Status
    {
        get => Localization.TranslateText(_status);
        private set => SetLocalized(ref _status, value);
    }

    public bool HasItems => Items.Count > 0;
    public bool ShowEmpty => !HasItems && !IsBusy;

    public ICommand RefreshCommand { get; }
    public ICommand OpenDiscordCommand { get; }

    public Task<IReadOnlyList<NewsCatalogItem>> LoadAsync(bool forceRefresh = false)
    {
        // A non-forced call by the same owner within two minutes of the last success reuses the
        // cached catalog, e.g. 90 seconds after a load returns the cache, 120 seconds reloads.
        if (!forceRefresh && _catalogOwner == Owner && DateTime.UtcNow - _loadedAt < TimeSpan.FromMinutes(2))
            return Task.FromResult(_catalog);
        var current = _load;
        if (current is not null && !current.IsCompleted)
        {
            // Same owner joins the running load; a different owner clears the list and waits for
            // the stale load to end before loading again, so two loads never overlap.
            if (_loadOwner == Owner)
                return _load!;
            Items.Clear();
            _catalog = Array.Empty<NewsCatalogItem>();
            return ReloadAfterAsync(current, forceRefresh);
        }
        _loadOwner = Owner;
        return _load = LoadCoreAsync(forceRefresh);
    }

    private async Task<IReadOnlyList<NewsCatalogItem>> ReloadAfterAsync(Task<IReadOnlyList<NewsCatalogItem>> previous, bool forceRefresh)
    {
        await previous;
        // Re-entering LoadAsync repeats the cache and in-flight checks against the now-current
        // owner.
        return await LoadAsync(forceRefresh);
    }

    private async Task<IReadOnlyList<NewsCatalogItem>> LoadCoreAsync(bool forceRefresh)
    {
        var owner = Owner;
        IsBusy = true;
        // A new owner must not see the previous owner's items, so list and signature reset before
        // fetching.
        if (_catalogOwner != owner)
        {
            Items.Clear();
            _catalog = Array.Empty<NewsCatalogItem>();
            _catalogSignature = "";
            _catalogOwner = owner;
        }
        try
        {
            // Yields at background priority so the busy state can render before the fetch.
            await Dispatcher.Yield(DispatcherPriority.Background);
            var catalog = await _runtime.Account.LoadNewsAsync(forceRefresh: forceRefresh);
            if (owner != Owner)
                return Array.Empty<NewsCatalogItem>();
            var signature = JsonSerializer.Serialize(catalog);
            _catalog = catalog;
            if (signature != _catalogSignature)
            {
                // An existing item view model is reused when its id and serialized content match,
                // so unchanged rows keep their instance.
                var detached = catalog.Select(item => Items.FirstOrDefault(old =>
                    old.Model.Id == item.Id && JsonSerializer.Serialize(old.Model) == JsonSerializer.Serialize(item)) ?? new NewsItemViewModel(item)).ToArray();
                // The predicate lets the batch stop if the owner changes; the signature is stored
                // only after a full apply, so an interrupted apply is redone next time.
                await PresentationBatch.ApplyAsync(Items, detached, () => owner == Owner);
                if (owner != Owner) return Array.Empty<NewsCatalogItem>();
                _catalogSignature = signature;
            }
            Status = string.Empty;
            _loadedAt = DateTime.UtcNow;
            Raise(nameof(HasItems));
            return _catalog;
        }
        catch (Exception exception)
        {
            // On failure the message becomes the status and the last catalog, possibly empty, is
            // returned.
            Status = exception.Message;
            return _catalog;
        }
        finally
        {
            IsBusy = false;
            // Clearing _load lets the next LoadAsync start a new load.
            _load = null;
        }
    }
}

public sealed class NewsItemViewModel
{
    public NewsCatalogItem Model { get; }
    public string Title => Model.Title;
    public string Summary => Model.Summary;
    public string Body => Model.Body;
    public string Type => Model.Type;
    public string ImageSource => Model.ImageUrl;
    public string ActionLabel => Model.ActionLabel;
    public bool HasSummary => !string.IsNullOrWhiteSpace(Model.Summary);
    public bool HasImage => !string.IsNullOrWhiteSpace(Model.ImageUrl);
    /// <summary>
    /// Needs both a label and a URL that TryCreateLink accepts; OpenActionCommand's CanExecute uses
    /// the same test.
    /// </summary>
    public bool HasAction => !string.IsNullOrWhiteSpace(Model.ActionLabel) && NewsTextParser.TryCreateLink(Model.ActionUrl, out _);
    /// <summary>
    /// Publish time falls back to creation time, shown in local time as day/month/year
    /// hours:minutes; empty when both are null.
    /// </summary>
    public string PublishedText => (Model.PublishAt ?? Model.CreatedAt)?.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) ?? string.Empty;
    public ICommand OpenActionCommand { get; }

    public NewsItemViewModel(NewsCatalogItem model)
    {
        Model = model;
        OpenActionCommand = new RelayCommand(_ => OpenAction(), _ => HasAction);
    }

    private void OpenAction()
    {
        if (NewsTextParser.TryCreateLink(Model.ActionUrl, out var uri))
            NewsTextParser.OpenLink(uri);
    }
}

public sealed class NewsPopupViewModel : DialogViewModel
{
    private readonly AppRuntime _runtime;

    public NewsPopupViewModel(AppRuntime runtime, NewsCatalogItem item) : base(runtime.Localization)
    {
        _runtime = runtime;
        Item = new NewsItemViewModel(item);
        DismissCommand = new AsyncRelayCommand(_ => DismissAsync());
    }

    public NewsItemViewModel Item { get; }
    public ICommand DismissCommand { get; }

    private async Task DismissAsync()
    {
        // The id is stored once, compared ignoring case, and saved before closing; the popup
        // closes either way.
        if (!_runtime.State.Settings.DismissedNewsIds.Contains(Item.Model.Id, StringComparer.OrdinalIgnoreCase))
        {
            _runtime.State.Settings.DismissedNewsIds.Add(Item.Model.Id);
            await _runtime.SaveAsync();
        }
        Close();
    }
}
