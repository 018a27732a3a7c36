using System.Runtime.CompilerServices;
using CybeRia.Core;
using CybeRia.Wpf.Services;

namespace CybeRia.Wpf.Tests;

/// <summary>
/// Text keys the screens build from names (game rules, Minecraft chat colours and events, colour
/// mixes) and the confirmation buttons' defaults must have English text, or the screen shows
/// "[Key]".
/// </summary>
public sealed class LocalizationCatalogTests
{
    [Fact]
    public void KeysBuiltFromNamesHaveEnglishText()
    {
        // The constructor builds the automatic language option on WPF's weak event manager; the
        // English key set is static, so an instance without constructor reads it.
        var manager = (LocalizationManager)RuntimeHelpers.GetUninitializedObject(typeof(LocalizationManager));
        var english = new HashSet<string>(manager.TextKeys, StringComparer.OrdinalIgnoreCase);
        // The colour key as MinecraftChatSettingsViewModel builds it: "dark_red" gives "MinecraftColorDarkRed".
        var keys = MinecraftGameRules.All.SelectMany(rule => new[] { rule.LabelKey, rule.HelpKey })
            .Concat(MinecraftChatColors.All.Select(code => "MinecraftColor" + string.Concat(code.Split('_').Select(part => char.ToUpperInvariant(part[0]) + part[1..]))))
            .Concat(MinecraftChatSettings.Defaults().Select(chatEvent => "MinecraftChatEvent" + chatEvent.Type))
            .Concat(OverlayColorMix.All.Select(mix => mix.LabelKey))
            .Concat(["Yes", "No"]);
        Assert.Empty(keys.Where(key => !english.Contains(key)));
    }
}
