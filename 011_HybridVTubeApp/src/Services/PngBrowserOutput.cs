using System.Security.Cryptography;
using HybridVTube.Core;

namespace HybridVTube.App.Services;

/// <summary>What the overlay page is told each frame (Slot as the sprite controller names it).</summary>
public sealed record PngOverlayState(bool Talking, double Level, bool MicrophoneActive, string Mode, long Sequence, long SentAt, string Slot, bool Enabled, double Scale, double X, double Y, double Rotation);
/// <summary>The three pictures of a PNG avatar as URLs the overlay page can load.</summary>
public sealed record PngOverlayImages(string IdleUrl, string TalkUrl, string LoudUrl, bool Enabled);

/// <summary>
/// The PNG avatar as an OBS browser source: a loopback PngOverlayServer that hands the overlay page
/// the model's three pictures (as data URLs) and, each frame, the talking state and placement.
/// </summary>
public sealed class PngBrowserOutput(AppRuntime runtime, int port) : IAsyncDisposable
{
    PngOverlayServer? _server;
    public string BrowserUrl => _server?.BrowserUrl ?? "";

    public Task PrepareAsync()
    {
        if (_server is not null) return Task.CompletedTask;
        _server = new PngOverlayServer(Images(), RandomNumberGenerator.GetHexString(64, true), port);
        runtime.ModelChanged += UpdateImages;
        runtime.FrameChanged += Publish;
        return Task.CompletedTask;
    }

    /// <summary>A model that is not a PNG avatar, or lacks a picture, disables the overlay.</summary>
    PngOverlayImages Images()
    {
        var model = runtime.Model;
        string Url(SpriteSlot slot)
        {
            var asset = model?.Sequences.Find(s => s.Slot == slot)?.Frames.FirstOrDefault()?.AssetPath;
            if (model is null || asset is null || !ModelValidator.SafeAssetPath(asset)) return "";
            var file = Path.Combine(runtime.Repository.DirectoryFor(model.Id), asset);
            return File.Exists(file) ? "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(file)) : "";
        }
        var images = new PngOverlayImages(Url(SpriteSlot.Idle), Url(SpriteSlot.TalkSoft), Url(SpriteSlot.TalkLoud), false);
        return images with { Enabled = model?.Type == ModelType.SimplePng && images.IdleUrl.Length > 0 && images.TalkUrl.Length > 0 && images.LoudUrl.Length > 0 };
    }

    void UpdateImages() => _server?.UpdateImages(Images());

    void Publish(AvatarFrame frame)
    {
        if (_server is not { } server) return;
        var presentation = runtime.Model?.Presentation ?? new ModelPresentation();
        var slot = frame.Sprite?.Slot ?? "Idle";
        server.Publish(server.State with
        {
            Talking = frame.State == BaseState.Speaking, Level = frame.VoiceLevel, MicrophoneActive = frame.AudioAvailable,
            Mode = runtime.Running ? "live" : "idle", SentAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Slot = slot,
            Scale = presentation.Scale, X = presentation.X, Y = presentation.Y, Rotation = frame.Sprite?.Rotation ?? 0
        });
    }

    public async ValueTask DisposeAsync()
    {
        runtime.ModelChanged -= UpdateImages;
        runtime.FrameChanged -= Publish;
        if (_server is not null) await _server.DisposeAsync();
        _server = null;
    }
}
