/*
 * Settings for what a matched live event does: a function with commands, repetition and timing, an
 * audio clip, an on-screen alert and an overlay widget action. Each settings class offers Clone so
 * a copy can be edited without changing the source. FunctionConfiguration copies its lists and
 * dictionary by hand; the others use MemberwiseClone, which is enough because their properties are
 * strings and value types. Event arguments and small records for gift countries and speech voices
 * round out the types.
 */
namespace CybeRia.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

public sealed class FunctionConfiguration
{
    public string NameKey { get; set; } = "";
    public string OriginalName { get; set; } = "";
    public string NameLanguage { get; set; } = "en";
    public Dictionary<string, string> NameTranslations { get; set; } = new();
    public string Name { get; set; } = "Custom";
    public int Repetition { get; set; } = 1;
    public int DelayMs { get; set; } = 100;
    public int IntervalMs { get; set; } = 100;
    public bool MultiplyByTrigger { get; set; } = true;
    public bool HideInOverlay { get; set; }
    public string ImagePath { get; set; } = "";
    public string BackgroundPath { get; set; } = "";
    public List<string> Commands { get; set; } = new();
    public bool AllowViewerCommands { get; set; }
    public List<string> ViewerCommandAllowlist { get; set; } = new();
    /// <summary>
    /// Builds new lists and a new dictionary so edits to the copy do not reach the original; a null
    /// NameTranslations becomes empty, and the copy compares keys case-insensitively whatever
    /// comparer the source used.
    /// </summary>
    public FunctionConfiguration Clone() => new()
    {
        Name = Name,
        NameKey = NameKey,
        OriginalName = OriginalName,
        NameLanguage = NameLanguage,
        NameTranslations = new Dictionary<string, string>(NameTranslations ?? new(), StringComparer.OrdinalIgnoreCase),
        Repetition = Repetition,
        DelayMs = DelayMs,
        IntervalMs = IntervalMs,
        MultiplyByTrigger = MultiplyByTrigger,
        HideInOverlay = HideInOverlay,
        ImagePath = ImagePath,
        BackgroundPath = BackgroundPath,
        Commands = Commands.ToList(),
        AllowViewerCommands = AllowViewerCommands,
        ViewerCommandAllowlist = ViewerCommandAllowlist.ToList(),
    };
}

public sealed class AudioConfiguration
{
    public string SelectedAudioId { get; set; } = "";
    public string FileName { get; set; } = "";
    public string PlayerType { get; set; } = "Queue";
    public int Volume { get; set; } = 100;
    public int Priority { get; set; }
    public bool PlayEveryRepetition { get; set; }
    /// <summary>
    /// A shallow copy is independent here because every property is a string or a value type.
    /// </summary>
    public AudioConfiguration Clone() => (AudioConfiguration)MemberwiseClone();
}

public sealed class AlertConfiguration
{
    public bool Enabled { get; set; }
    public string MediaPath { get; set; } = "";
    public string MediaKind { get; set; } = "Image";
    public int DurationMs { get; set; } = 1000;
    public int Volume { get; set; } = 100;
    public string Animation { get; set; } = "None";
    public bool UseGiftImage { get; set; }
    public bool UseMediaDuration { get; set; }
    public bool ShowUsername { get; set; }
    public bool ShowEventName { get; set; }
    public bool ShowBrand { get; set; }
    public int Priority { get; set; }
    /// <summary>
    /// Same shallow copy as AudioConfiguration; all properties are strings, ints or bools.
    /// </summary>
    public AlertConfiguration Clone() => (AlertConfiguration)MemberwiseClone();
}

public sealed class OverlayEventAction
{
    public bool Enabled { get; set; }
    public string WidgetKey { get; set; } = "";
    public string Operation { get; set; } = "Add";
    public double Value { get; set; } = 1.0;
    /// <summary>
    /// WidgetKey, Operation and Value are copied as is; no field is shared by reference.
    /// </summary>
    public OverlayEventAction Clone() => (OverlayEventAction)MemberwiseClone();
}

public sealed record GiftCountryInfo(string Code, string Name, string Flag, string FileName, int GiftCount)
{
    /// <summary>
    /// Flag, two spaces, then the name.
    /// </summary>
    public string DisplayName => $"{Flag}  {Name}";
    public bool HasGifts => GiftCount > 0;
}

public sealed class EventTriggeredEventArgs : EventArgs
{
    /// <summary>
    /// Quantity is raised to at least 1, so 0 or -3 both become 1 while 5 stays 5.
    /// </summary>
    public EventTriggeredEventArgs(PresetEventState presetEvent, TikTokEvent liveEvent, int quantity = 1)
    {
        PresetEvent = presetEvent;
        LiveEvent = liveEvent;
        Quantity = Math.Max(1, quantity);
    }

    public PresetEventState PresetEvent { get; }
    public TikTokEvent LiveEvent { get; }
    public int Quantity { get; }
}

public sealed record SpeechVoiceInfo(string Id, string DisplayName, string Language, string Gender);
