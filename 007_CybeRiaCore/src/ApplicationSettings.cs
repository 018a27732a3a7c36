/*
 * Holds the application's user settings as mutable properties with starting defaults: streaming
 * account, speech and effects audio, cloud overlay identity, window geometry and local server
 * launch options. CopyForPersistence produces a snapshot whose list, dictionary and nested chat
 * settings are separate instances, so a save can work on the copy while the live object keeps
 * changing.
 */
using System.Text.Json.Serialization;

namespace CybeRia.Core;

public sealed class ApplicationSettings
{
    /// <summary>
    /// MemberwiseClone first copies every property by value or by reference. Strings and numbers
    /// need nothing more, so only the mutable members are replaced below, and later edits to the
    /// live collections do not reach the copy.
    /// </summary>
    public ApplicationSettings CopyForPersistence()
    {
        var copy = (ApplicationSettings)MemberwiseClone();
        copy.DismissedNewsIds = DismissedNewsIds.ToList();
        // Passing the source Comparer keeps the same key matching rule, so a case-insensitive map
        // stays case-insensitive in the copy.
        copy.CloudOverlayIdentities = new Dictionary<string, CloudOverlayIdentity>(CloudOverlayIdentities, CloudOverlayIdentities.Comparer);
        // Both nested settings objects are replaced with their own Clone results instead of being
        // shared with the live instance.
        copy.MinecraftChat = MinecraftChat.Clone();
        copy.ChatSpeech = ChatSpeech.Clone();
        return copy;
    }
    public string TikTokId { get; set; } = string.Empty;
    public string TikTokAvatarUrl { get; set; } = string.Empty;
    public string MinecraftPlayerName { get; set; } = string.Empty;
    public string Language { get; set; } = "auto";
    public bool TextToSpeechEnabled { get; set; }
    public string SpeechVoice { get; set; } = string.Empty;
    public int SpeechRate { get; set; }
    public int SpeechPitch { get; set; }
    public int SpeechVolume { get; set; } = 100;
    public ChatSpeechSettings ChatSpeech { get; set; } = new();
    public int EffectsVolume { get; set; } = 100;
    public string GiftRegionMode { get; set; } = "AUTO";
    public string GiftCountryCode { get; set; } = "GLOBAL";
    public string LocalAlertPairingKey { get; set; } = string.Empty;
    public string CloudOverlayId { get; set; } = string.Empty;
    public string CloudOverlayOwnerId { get; set; } = string.Empty;
    /// <summary>
    /// CloudOverlayIdentities is replaced in CopyForPersistence, so the copy and the live
    /// settings do not share this dictionary instance.
    /// </summary>
    public Dictionary<string, CloudOverlayIdentity> CloudOverlayIdentities { get; set; } = new();
    public string CloudOverlayPublisherToken { get; set; } = string.Empty;
    public double WindowWidth { get; set; } = 1360;
    public double WindowHeight { get; set; } = 820;
    public double WindowLeft { get; set; } = -1;
    public double WindowTop { get; set; } = -1;
    /// <summary>
    /// Excluded from JSON, so it is never written out and reads back as false after every load.
    /// </summary>
    [JsonIgnore]
    public bool EventsPaused { get; set; }
    public bool RunEventsWithoutMinecraft { get; set; } = true;
    public MinecraftChatSettings MinecraftChat { get; set; } = new();
    public string ServerDirectory { get; set; } = @"C:\severMC";
    public string ServerJarPath { get; set; } = @"C:\severMC\paper-1.21.11-132.jar";
    public string ServerVersion { get; set; } = "1.21.11";
    public string ServerJavaPath { get; set; } = string.Empty;
    public string ServerWorldName { get; set; } = "h2";
    public string ServerWorldSeed { get; set; } = string.Empty;
    public string SelectedWorldId { get; set; } = string.Empty;
    public bool SaveWorldProgressOnSwitch { get; set; } = true;
    public int ServerXmxMb { get; set; } = 8192;
    public int ServerXmsMb { get; set; } = 4096;
    public int ServerPort { get; set; } = MinecraftServerDefaults.Port;
    public int ServerMaxPlayers { get; set; } = 20;
    public string ServerMotd { get; set; } = "H2STREAM PaperMC server";
    public List<string> DismissedNewsIds { get; set; } = [];
    public bool ServerOnlineMode { get; set; }
    public bool TikTokAutoReconnect { get; set; }
}
