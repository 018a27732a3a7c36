namespace CybeRia.Core;

/// <summary>One TikTok LIVE event as the services pass it on.</summary>
public sealed class TikTokEvent
{
    /// <summary>Used to drop a like or follow packet that arrives twice.</summary>
    public string EventId { get; set; } = "";
    public string Type { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Username { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string AvatarUrl { get; set; } = "";
    public string Comment { get; set; } = "";
    public string GiftName { get; set; } = "";
    /// <summary>0 means the gift id is unknown.</summary>
    public int GiftId { get; set; }
    public string GiftIdText { get; set; } = "";
    public string GiftImageUrl { get; set; } = "";
    public int GiftCount { get; set; }
    /// <summary>True on the packet that ends a gift combo.</summary>
    public bool GiftRepeatEnd { get; set; }
    /// <summary>Coin value of one gift; callers multiply it by GiftCount.</summary>
    public int Diamonds { get; set; }
    /// <summary>Likes in this packet.</summary>
    public int LikeCount { get; set; }
    /// <summary>The room's like total.</summary>
    public int LikeTotal { get; set; }
    public int ViewerCount { get; set; }
    /// <summary>1 follower, 2 friend.</summary>
    public int FollowRole { get; set; }
    public bool IsSubscriber { get; set; }
}
