/*
 * Wraps one gesture body part as a bindable choice with a localized label and Selected and Present
 * flags; any change to Selected calls the owner's supplied action.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using HybridVTube.App.Services;
using HybridVTube.Core;

namespace HybridVTube.App.ViewModels;

public partial class GesturePartChoice : ObservableObject
{
	Action _changed;
	public GesturePartChoice(HybridVTube.Core.GestureParts part, Action changed) { _changed = changed; Part = part; selected = true; }
	public HybridVTube.Core.GestureParts Part { get; }
	public string Label => Localization.Get("body.part." + Part.ToString());
	public void RefreshLabel() => OnPropertyChanged(nameof(Label));
	[ObservableProperty] bool selected;
	[ObservableProperty] bool present;
	/// <summary>
	/// This runs on every Selected change, including bulk ones, so the owner's action has to filter
	/// those itself.
	/// </summary>
	partial void OnSelectedChanged(bool value) => _changed();
}
