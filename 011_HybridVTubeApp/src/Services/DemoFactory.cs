/*
 * Each of the three faces is drawn by Face into PNG bytes and written to a temporary file under
 * the repository's Cache folder. The file is registered as an asset, and the returned asset path
 * becomes the single frame of its slot's sequence. The model is saved only after all three slots
 * are filled.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using HybridVTube.Core;
using HybridVTube.Models;

namespace HybridVTube.App.Services;

/// <summary>Builds the demo avatar an empty library starts with: a PNG avatar with three drawn faces.</summary>
public static class DemoFactory
{
    /// <summary>
    /// The write fails unless a Cache folder already exists under repository.Root.
    /// </summary>
    public static async Task<AvatarModel> CreateCompactAsync(ModelRepository repository)
    {
        var model = new AvatarModel { Name = "Demo", Type = ModelType.SimplePng, DemoTag = "compact", Sequences = SpriteCatalog.Create(ModelType.SimplePng) };
        // Mouth height per slot: closed, half open, open.
        foreach (var (slot, mouth) in new[] { (SpriteSlot.Idle, 0.0), (SpriteSlot.TalkSoft, 18.0), (SpriteSlot.TalkLoud, 40.0) })
        {
            // A GUID in "N" form (32 hex digits) gives each temporary file its own name.
            var file = Path.Combine(repository.Root, "Cache", Guid.NewGuid().ToString("N") + ".png");
            try
            {
                await File.WriteAllBytesAsync(file, Face(mouth));
                var asset = await repository.AddAssetAsync(model.Id, file);
                // Single throws unless the catalogue holds exactly one sequence for the slot.
                model.Sequences.Single(s => s.Slot == slot).Frames = [new SpriteFrame { AssetPath = asset }];
                if (slot == SpriteSlot.TalkLoud) model.Thumbnail = asset;
            }
            finally { File.Delete(file); }
        }
        await repository.SaveAsync(model);
        return model;
    }

    /// <summary>
    /// The face is drawn on a 512-pixel canvas: a head of radius 200 and two eyes at x 186 and 326.
    /// A mouth of 0 is drawn as a line; otherwise it is an ellipse 112 wide and twice the given
    /// height, so 18 gives 36 pixels and 40 gives 80.
    /// </summary>
    static byte[] Face(double mouth)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var outline = new Pen(new SolidColorBrush(Color.FromRgb(40, 44, 52)), 8);
            dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(255, 214, 170)), outline, new Point(256, 256), 200, 200);
            dc.DrawEllipse(Brushes.Black, null, new Point(186, 210), 18, 24);
            dc.DrawEllipse(Brushes.Black, null, new Point(326, 210), 18, 24);
            if (mouth == 0) dc.DrawLine(outline, new Point(200, 340), new Point(312, 340));
            else dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(150, 40, 50)), outline, new Point(256, 340), 56, mouth);
        }
        // At 96 DPI one drawing unit is one pixel, and Pbgra32 leaves the corners outside the head
        // transparent.
        var bitmap = new RenderTargetBitmap(512, 512, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
