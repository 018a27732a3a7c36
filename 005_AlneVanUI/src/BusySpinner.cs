/*
 * Draws a rotating arc that appears only after IsActive has stayed true for 150 ms, so short
 * operations never flash it. IsActive changes and Loaded run Schedule, which bumps a generation
 * counter so a delayed show is dropped if anything changed meanwhile. Show sets the read-only
 * IsShown flag and Visibility together, and Animate keeps the rotation running only while the
 * control is shown, visible and loaded.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Automation.Peers;
using System.Windows.Threading;
namespace AlneVan.UI;
public sealed class BusySpinner : FrameworkElement
{
    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        nameof(IsActive), typeof(bool), typeof(BusySpinner), new PropertyMetadata(false, static (d, _) => ((BusySpinner)d).Schedule()));
    private static readonly DependencyPropertyKey IsShownKey = DependencyProperty.RegisterReadOnly(
        nameof(IsShown), typeof(bool), typeof(BusySpinner), new PropertyMetadata(false));
    public static readonly DependencyProperty IsShownProperty = IsShownKey.DependencyProperty;
    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
        nameof(Stroke), typeof(Brush), typeof(BusySpinner),
        new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(111, 245, 243)), FrameworkPropertyMetadataOptions.AffectsRender));
    public bool IsActive { get => (bool)GetValue(IsActiveProperty); set => SetValue(IsActiveProperty, value); }
    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public bool IsShown => (bool)GetValue(IsShownProperty);
    public bool IsAnimating => _rotation.HasAnimatedProperties;
    private readonly RotateTransform _rotation = new();
    private int _generation;
    public BusySpinner()
    {
        Visibility = Visibility.Collapsed; IsHitTestVisible = false; RenderTransform = _rotation;
        RenderTransformOrigin = new Point(.5, .5);
        // Unloading bumps the generation so any pending delayed show is discarded.
        Loaded += (_, _) => Schedule(); Unloaded += (_, _) => { _generation++; Show(false); };
        IsVisibleChanged += (_, _) => Animate();
    }
    private async void Schedule()
    {
        int generation = ++_generation;
        if (!IsActive || !IsLoaded) { Show(false); return; }
        // Only the first appearance is delayed; when already shown, a repeated activation keeps it
        // visible without a gap.
        if (!IsShown) await Task.Delay(150);
        if (generation == _generation && IsActive && IsLoaded) Show(true);
    }
    private void Show(bool shown)
    {
        SetValue(IsShownKey, shown);
        Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        Animate();
    }
    private void Animate()
    {
        if (IsShown && IsVisible && IsLoaded)
        {
            // Skipping when already animated avoids restarting the turn from zero; one full turn
            // takes 750 ms and repeats forever.
            if (!_rotation.HasAnimatedProperties)
                _rotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(750)) { RepeatBehavior = RepeatBehavior.Forever });
        }
        else { _rotation.BeginAnimation(RotateTransform.AngleProperty, null); _rotation.Angle = 0; }
    }
    protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);
    protected override Size MeasureOverride(Size availableSize) => new(double.IsNaN(Width) ? 24 : Width, double.IsNaN(Height) ? 24 : Height);
    protected override void OnRender(DrawingContext drawing)
    {
        // For a 24x24 control the thickness is 2.64 (11%, clamped to 1.8–3.2) and the radius is
        // (24 − 2.64) / 2 − 1 = 9.68, keeping the stroke inside the bounds.
        double diameter = Math.Min(ActualWidth, ActualHeight), thickness = Math.Clamp(diameter * .11, 1.8, 3.2), radius = Math.Max(1, (diameter - thickness) / 2 - 1);
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // A clone is faded to 20% for the full-circle track, so the Stroke brush itself keeps its
        // opacity.
        var track = Stroke.CloneCurrentValue(); track.Opacity *= .2; track.Freeze();
        drawing.DrawEllipse(null, new Pen(track, thickness), center, radius, radius);
        var geometry = new StreamGeometry();
        using (StreamGeometryContext context = geometry.Open())
        {
            // The visible arc is a quarter circle running clockwise from the top point to the
            // right point, drawn with round caps.
            context.BeginFigure(new Point(center.X, center.Y - radius), false, false);
            context.ArcTo(new Point(center.X + radius, center.Y), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
        }
        geometry.Freeze();
        drawing.DrawGeometry(null, new Pen(Stroke, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, geometry);
    }
}
