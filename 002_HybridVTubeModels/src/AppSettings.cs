/*
 * Holds the user's application preferences, including nested tracking, audio and output groups,
 * and stores them as one JSON document at root/Settings/settings.json. LoadAsync reads that file
 * through AtomicJson, and SaveAsync writes the whole object back to the same path. The property
 * initializers are the values that a new instance starts with.
 */
using System.Text.Json.Serialization;
using HybridVTube.Core;

namespace HybridVTube.Models;

public sealed class AppSettings
{
    public string Language { get; set; } = "vi";
    public bool SetupComplete { get; set; }
    public bool ReducedMotion { get; set; }
    public string Performance { get; set; } = "Eco";
    public bool HardwareAcceleration { get; set; } = true;
    public bool Autosave { get; set; } = true;
    public string? LastModelId { get; set; }
    public string? MicrophoneId { get; set; }
    public string? CameraId { get; set; }
    public int CameraWidth { get; set; } = 640;
    public int CameraHeight { get; set; } = 480;
    public int TrackingFps { get; set; } = 25;
    public int RenderFps { get; set; } = 30;
    public string FaceSelection { get; set; } = "Center";
    public FaceTrackingSettings Tracking { get; set; } = new();
    public AudioSettings Audio { get; set; } = new();
    public OutputSettings Output { get; set; } = new();

    /// <summary>
    /// When the read returns null, the caller gets a new instance that holds the initializer
    /// defaults, so the result is never null.
    /// </summary>
    public static async Task<AppSettings> LoadAsync(string root)
    {
        var path = Path.Combine(root, "Settings", "settings.json");
        return await AtomicJson.ReadAsync<AppSettings>(path) ?? new AppSettings();
    }

    /// <summary>
    /// This builds the same path that LoadAsync reads, so both calls must be given the same root
    /// for a save to be reloaded.
    /// </summary>
    public Task SaveAsync(string root) => AtomicJson.WriteAsync(Path.Combine(root, "Settings", "settings.json"), this);
}

public sealed class OutputSettings
{
    public int Width { get; set; } = 800;
    public int Height { get; set; } = 800;
    public bool AlwaysOnTop { get; set; }
    public bool LockPosition { get; set; }
    public bool Flip { get; set; }
    public string Background { get; set; } = "#00FF00";
    public int Fps { get; set; } = 30;
    public bool ShowAvatar { get; set; } = true;
    public double Scale { get; set; } = 1.0;
}
