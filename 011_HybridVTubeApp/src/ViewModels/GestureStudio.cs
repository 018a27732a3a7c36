/*
 * Immutable records that present gesture-studio data: an action choice with its label, and a
 * learned gesture card exposing its name, enabled flag and parts scope.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HybridVTube.App.Services;
using HybridVTube.Core;
using HybridVTube.Models;
using Microsoft.Win32;
using System.Windows.Media.Imaging;

namespace HybridVTube.App.ViewModels;

public sealed record GestureActionChoice(Live2DAction Action, bool Expression, string Label)
{
    /// <summary>
    /// Lists and combo boxes show the label text.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record GestureCard(LearnedGesture Gesture, string TargetLabel, BitmapSource? Thumbnail)
{
    public string Name => Gesture.Name;
    public bool Enabled => Gesture.Enabled;
    public string ScopeLabel => MainViewModel.PartsLabel(Gesture.RequiredParts);
}
