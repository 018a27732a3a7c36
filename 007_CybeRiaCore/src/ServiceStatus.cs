namespace CybeRia.Core;

/// <summary>A service's state as shown to the user (TikTok connection or Minecraft server).</summary>
public sealed class ServiceStatus
{
    public string State { get; set; } = "";
    public string Message { get; set; } = "";
    public bool IsConnected { get; set; }
    /// <summary>True when the connection came from a reconnect rather than the user's connect.</summary>
    public bool IsReconnect { get; set; }
    public TikTokDisconnectReason DisconnectReason { get; set; }
    public int RecoveryElapsedMilliseconds { get; set; }
    /// <summary>0-100, for long operations such as an install.</summary>
    public int Progress { get; set; }
}
