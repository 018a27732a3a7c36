/*
 * Maps a trigger type name to a pack URI of its icon image. The name is normalized first, so
 * spacing, punctuation and letter case do not affect the match.
 */
namespace CybeRia.Wpf.ViewModels;

public static class TriggerVisuals
{
    public const string DefaultFunctionIconSource = "pack://application:,,,/WELVINEX;component/Assets/SystemIcons/dirt-block.png";

    public static string IconSource(string triggerType)
    {
        // Keeps only letters and digits, lowercased. For example "Likes By Person" becomes
        // "likesbyperson", and null becomes empty.
        var key = new string((triggerType ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        // Any unmatched key, including an empty one, falls back to the gift icon.
        var file = key switch
        {
            "chat" => "chaticon.png",
            "likesbyperson" => "likeicon.png",
            "alllikes" => "alllikeicon.png",
            "follow" => "followicon.png",
            "share" => "shareicon.png",
            "superfan" => "supperfanicon.png",
            "viewerjoin" => "viewjoinicon.png",
            "custom" => "alllikeicon.png",
            _ => "gifticon.png"
        };
        return $"pack://application:,,,/WELVINEX;component/Assets/SystemIcons/{file}";
    }
}
