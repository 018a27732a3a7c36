/*
 * Shows a horizontal "Loading…" strip: a 22-pixel dashed ring followed by a caption taken from the
 * Text dependency property. The ring's single RotateTransform is driven by a repeating 0–360°
 * animation lasting 0.9 seconds. Loaded and IsVisibleChanged both re-evaluate whether it should
 * spin, and Unloaded removes the animation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace CybeRia.Wpf.Controls;

// A small "Loading…" indicator: a thin spinning ring next to a caption.
public sealed class LoadingIndicator : StackPanel
{
   /// <summary>
   /// The change callback writes straight into _label, so the caption follows Text without any
   /// binding.
   /// </summary>
   public static readonly DependencyProperty TextProperty =
      DependencyProperty.Register(nameof(Text), typeof(string), typeof(LoadingIndicator),
         new PropertyMetadata("Loading…", (target, args) => ((LoadingIndicator)target)._label.Text = (string)args.NewValue!));

   private readonly TextBlock _label;
   private readonly RotateTransform _rotation;

   public string Text
   {
      get => (string)GetValue(TextProperty);
      set => SetValue(TextProperty, value);
   }

   public LoadingIndicator()
   {
      _label = new TextBlock
      {
         Foreground = Brushes.LightSteelBlue,
         VerticalAlignment = VerticalAlignment.Center,
         Margin = new Thickness(9, 0, 0, 0),
         FontSize = 12
      };
      // One transform is shared by the ring and Animate, so replacing its animation is how
      // spinning is started, restarted or stopped.
      _rotation = new RotateTransform();

      Orientation = Orientation.Horizontal;
      // The indicator and its children take no mouse input.
      IsHitTestVisible = false;

      Ellipse ring = new()
      {
         Width = 22,
         Height = 22,
         Stroke = new SolidColorBrush(Color.FromRgb(22, 200, 255)),
         StrokeThickness = 2,
         StrokeDashArray = new DoubleCollection { 20, 10 },
         RenderTransform = _rotation,
         RenderTransformOrigin = new Point(0.5, 0.5)
      };

      // The change callback fires only when Text changes, so the default caption has to be copied
      // into the label by hand here.
      _label.Text = Text;

      Children.Add(ring);
      Children.Add(_label);

      // Spin only while loaded and visible.
      Loaded += (_, _) => Animate();
      IsVisibleChanged += (_, _) => Animate();
      Unloaded += (_, _) => _rotation.BeginAnimation(RotateTransform.AngleProperty, null);
   }

   private void Animate()
   {
      // Passing null removes the running animation. A non-null value replaces any earlier one, so
      // every call that starts the ring restarts it from 0°.
      _rotation.BeginAnimation(RotateTransform.AngleProperty, IsLoaded && IsVisible
         ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever }
         : null);
   }
}
