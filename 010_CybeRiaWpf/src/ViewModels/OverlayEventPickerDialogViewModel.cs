/*
 * Lets the user pick events from the active preset's enabled events, in one of two modes chosen by
 * the constructor used. The string-id constructor works as single or multiple selection and hands
 * the chosen event ids to its callback; the gacha constructor always allows multiple selection,
 * attaches a rarity to each choice and hands back GachaEventSetting entries. Both modes build
 * Items once, change IsSelected through ToggleCommand and report through SaveCommand before
 * closing.
 */
using System.Security.Cryptography;
using CybeRia.Core;
using CybeRia.Infrastructure;
using CybeRia.Wpf.Services;
using Microsoft.Web.WebView2.Wpf;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Input;

namespace CybeRia.Wpf.ViewModels;

public sealed class OverlayEventPickerDialogViewModel : DialogViewModel
{
    private readonly bool _multiple;
    private readonly Action<IReadOnlyList<string>> _saved;
    private readonly Action<IReadOnlyList<GachaEventSetting>>? _savedGacha;

    public bool IsGachaMode => _savedGacha is not null;
    public string Title => _multiple ? Localization["SelectGachaEvents"] : Localization["SelectEvent"];
    public string Hint => _multiple
        ? Localization["SelectGachaEventsHint"]
        : Localization["SelectEventHint"];
    public ObservableCollection<OverlayEventChoiceViewModel> Items { get; } = [];
    public ICommand ToggleCommand { get; }
    public ICommand SaveCommand { get; }

    public OverlayEventPickerDialogViewModel(AppRuntime runtime, bool multiple, IEnumerable<string> selectedIds, Action<IReadOnlyList<string>> saved)
        : base(runtime.Localization)
    {
        _multiple = multiple;
        _saved = saved;
        // Blank ids are dropped and matching ignores case, so "ABC" preselects an event whose id
        // is "abc".
        var selected = selectedIds.Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var item in runtime.State.EnsureActivePreset().Events.Where(item => item.Enabled))
            Items.Add(new OverlayEventChoiceViewModel(item, selected.Contains(item.Id), Localization));
        ToggleCommand = new RelayCommand(value =>
        {
            if (value is not OverlayEventChoiceViewModel target) return;
            if (!_multiple)
            {
                // In single mode selecting an item clears all others, and clicking the selected
                // one keeps it selected, so after any toggle exactly one item is selected.
                foreach (var item in Items) item.IsSelected = ReferenceEquals(item, target);
            }
            else
            {
                target.IsSelected = !target.IsSelected;
            }
        });
        SaveCommand = new RelayCommand(_ =>
        {
            _saved(Items.Where(item => item.IsSelected).Select(item => item.Model.Id).ToArray());
            Close();
        });
    }

    public OverlayEventPickerDialogViewModel(
        AppRuntime runtime,
        IEnumerable<GachaEventSetting> current,
        Action<IReadOnlyList<GachaEventSetting>> saved
    ) : base(runtime.Localization)
    {
        _multiple = true;
        _savedGacha = saved;
        // Duplicate event ids collapse into one entry that keeps the normalized rarity of the last
        // duplicate.
        var selectedRarities = current
            .Where(item => !string.IsNullOrWhiteSpace(item.EventId))
            .GroupBy(item => item.EventId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => GachaRarity.Normalize(group.Last().Rarity), StringComparer.OrdinalIgnoreCase);
        // Only the first MaxEventsPerPreset enabled events allowed by the current plan are
        // offered.
        var activeEvents = runtime.State.EnsureActivePreset().Events
            .Where(item => item.Enabled)
            .Take(runtime.CurrentPlan.MaxEventsPerPreset)
            .ToArray();
        // True when no saved id matches any offered event, including when nothing was saved; then
        // every offered event starts selected, each with rarity "White" since none has a saved
        // one.
        var hasLegacySelection = selectedRarities.Keys.All(id =>
            activeEvents.All(item => !item.Id.Equals(id, StringComparison.OrdinalIgnoreCase)));
        foreach (var item in activeEvents)
        {
            Items.Add(new OverlayEventChoiceViewModel(
                item,
                hasLegacySelection || selectedRarities.ContainsKey(item.Id),
                Localization,
                true,
                selectedRarities.GetValueOrDefault(item.Id, "White")));
        }
        ToggleCommand = new RelayCommand(value =>
        {
            if (value is OverlayEventChoiceViewModel target) target.IsSelected = !target.IsSelected;
        });
        SaveCommand = new RelayCommand(_ =>
        {
            // Each selected item becomes a new setting holding its event id and the key of its
            // chosen rarity, in Items order.
            _savedGacha(Items
                .Where(item => item.IsSelected)
                .Select(item => new GachaEventSetting { EventId = item.Model.Id, Rarity = item.SelectedRarity.Key })
                .ToArray());
            Close();
        });
    }
}
