/*
 * Binds one Live2D expression action to a quick button; Name reads through to the action, while
 * Active and Portrait raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using HybridVTube.Core;

namespace HybridVTube.App.ViewModels;

public partial class QuickExpressionItem(Live2DAction action) : ObservableObject
{
	public Live2DAction Action { get; } = action;
	public string Name => Action.Name;
	/// <summary>
	/// When this is already set, the main view model's QuickExpression clears the flash instead of
	/// replaying it.
	/// </summary>
	[ObservableProperty] bool active;
	[ObservableProperty] System.Windows.Media.Imaging.BitmapSource portrait;
}
