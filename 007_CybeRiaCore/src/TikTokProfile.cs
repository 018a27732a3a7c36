namespace CybeRia.Core;

public sealed class TikTokProfile
{
    public string Username { get; set; } = "";
    public string AvatarUrl { get; set; } = "";
}
