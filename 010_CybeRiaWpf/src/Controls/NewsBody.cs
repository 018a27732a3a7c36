/*
 * Rebuilds the panel from Text every time Text or any of the font or line-height properties
 * changes. Each source line becomes its own TextBlock, a spacer, or a heading.
 * NewsTextParser.ParseInline splits each line into runs, and runs that carry a link become
 * Hyperlinks whose clicks go to the Navigate delegate.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.Controls;

// Article body renderer: splits the text into lines, renders #/##/###
// headings and the inline parts from NewsTextParser, giving links the url
// as tooltip.
public sealed class NewsBody : StackPanel
{
   /// <summary>
   /// All four property callbacks redo the whole render. No children are kept between renders.
   /// </summary>
   public static readonly DependencyProperty TextProperty =
      DependencyProperty.Register(nameof(Text), typeof(string), typeof(NewsBody),
         new PropertyMetadata(string.Empty, (d, _) => ((NewsBody)d).RenderText()));

   public static readonly DependencyProperty FontSizeProperty =
      DependencyProperty.Register(nameof(FontSize), typeof(double), typeof(NewsBody),
         new PropertyMetadata(14d, (d, _) => ((NewsBody)d).RenderText()));

   public static readonly DependencyProperty FontWeightProperty =
      DependencyProperty.Register(nameof(FontWeight), typeof(FontWeight), typeof(NewsBody),
         new PropertyMetadata(FontWeights.Normal, (d, _) => ((NewsBody)d).RenderText()));

   public static readonly DependencyProperty LineHeightProperty =
      DependencyProperty.Register(nameof(LineHeight), typeof(double), typeof(NewsBody),
         new PropertyMetadata(22d, (d, _) => ((NewsBody)d).RenderText()));

   private static readonly Brush LinkBrush = new SolidColorBrush(Color.FromRgb(113, 221, 246));
   private static readonly Brush CopyBrush = new SolidColorBrush(Color.FromRgb(215, 228, 234));

   public string Text
   {
      get => (string)GetValue(TextProperty);
      set => SetValue(TextProperty, value);
   }

   public double FontSize
   {
      get => (double)GetValue(FontSizeProperty);
      set => SetValue(FontSizeProperty, value);
   }

   public FontWeight FontWeight
   {
      get => (FontWeight)GetValue(FontWeightProperty);
      set => SetValue(FontWeightProperty, value);
   }

   public double LineHeight
   {
      get => (double)GetValue(LineHeightProperty);
      set => SetValue(LineHeightProperty, value);
   }

   /// <summary>
   /// Can be replaced to change what a link click does; it defaults to NewsTextParser.OpenLink.
   /// </summary>
   public Action<Uri> Navigate { get; set; } = NewsTextParser.OpenLink;

   private void RenderText()
   {
      // Clearing first means a blank or whitespace-only Text leaves the panel empty.
      Children.Clear();

      if (string.IsNullOrWhiteSpace(Text))
      {
         return;
      }

      // CRLF and a lone CR are both turned into LF, so "a\r\nb\rc" splits into three lines.
      string[] paragraphs = (Text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

      foreach (string raw in paragraphs)
      {
         if (string.IsNullOrWhiteSpace(raw))
         {
            // Blank source lines carry the spacing between elements.
            Children.Add(new Border { Height = 12 });
            continue;
         }

         // Up to three leading '#' followed by a space make a heading;
         // anything else renders as body.
         string line = raw;
         int hashes = 0;

         // At most three '#' are counted. With "#### x", the count stops at 3, line[3] is '#'
         // rather than a space, and the line stays body text.
         while (hashes < Math.Min(3, line.Length) && line[hashes] == '#')
         {
            hashes++;
         }

         // A space must follow the hashes. "## Intro" becomes a level-2 heading reading "Intro",
         // while "#Intro" is body text and keeps its '#'.
         if (hashes > 0 && line.Length > hashes && line[hashes] == ' ')
         {
            line = line[(hashes + 1)..];
         }
         else
         {
            hashes = 0;
         }

         // Headings ignore the FontSize, FontWeight and LineHeight properties. Their size is 24 −
         // 2 × level, giving 22, 20 and 18.
         TextBlock block = new()
         {
            FontSize = hashes > 0 ? 24 - hashes * 2 : FontSize,
            FontWeight = hashes > 0 ? FontWeights.Bold : FontWeight,
            Foreground = CopyBrush,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = hashes > 0 ? 30 : LineHeight,
            Margin = hashes > 0 ? new Thickness(0, 12, 0, 8) : new Thickness(0),
            FontFamily = new FontFamily("Segoe UI")
         };

         foreach (NewsTextParser.Part part in NewsTextParser.ParseInline(line))
         {
            // Parts that are not bold take the block's weight, so every run in a heading stays
            // bold.
            Run run = new(part.Text) { FontWeight = part.Bold ? FontWeights.Bold : block.FontWeight };

            if (part.Link is not { } url)
            {
               block.Inlines.Add(run);
               continue;
            }

            Hyperlink hyperlink = new(run)
            {
               NavigateUri = url,
               Foreground = LinkBrush,
               ToolTip = url.AbsoluteUri
            };

            // Marking the event handled stops it from travelling further once Navigate has
            // received the URI.
            hyperlink.RequestNavigate += (_, e) =>
            {
               Navigate(e.Uri);
               e.Handled = true;
            };

            block.Inlines.Add(hyperlink);
         }

         Children.Add(block);
      }
   }
}
