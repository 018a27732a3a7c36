/*
 * Shows one sprite slot in the UI: its slot, label, asset path and thumbnail are fixed at
 * construction, and only IsActive changes and raises notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using HybridVTube.Core;

namespace HybridVTube.App.ViewModels;

public partial class PngSlotItem(SpriteSlot slot, string label, string assetPath, System.Windows.Media.Imaging.BitmapSource thumbnail) : ObservableObject
{
	public SpriteSlot Slot { get; } = slot;
	public string Label { get; } = label;
	public string AssetPath { get; } = assetPath;
	public System.Windows.Media.Imaging.BitmapSource Thumbnail { get; } = thumbnail;
	/// <summary>
	/// MainViewModel.ActiveSlotItem returns the first item that has this flag set.
	/// </summary>
	[ObservableProperty] bool isActive;
}
