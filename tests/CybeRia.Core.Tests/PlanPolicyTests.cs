/*
 * Tests PlanPolicy, PlanStatePolicy.Normalize and EventAlertPolicy.Effective. PlanPolicy resolves
 * an account's plan and looks up the lowest plan covering a need. Normalize strips from the app
 * state whatever a plan does not allow and reports whether it changed anything. Effective derives
 * the alert a plan actually shows, from either a stored alert or a published overlay event,
 * without modifying its source.
 */
using CybeRia.Core;

namespace CybeRia.Core.Tests;

/// <summary>Plan choice, limits, state normalisation and alert rules per plan.</summary>
public class PlanPolicyTests
{
    [Theory]
    [InlineData(true, "USER", "PRO", -1, "GOD")]      // admin wins over an expired plan
    [InlineData(false, "admin", "FREE", null, "GOD")]
    [InlineData(false, "USER", "PREMIUM", -1, "FREE")] // expired
    [InlineData(false, "USER", " pro-", 24, "PRO")]   // code normalised, expiry ahead
    [InlineData(false, "USER", "premium", null, "PREMIUM")]
    [InlineData(false, "USER", "gold", null, "FREE")]
    public void Account_gets_its_plan(bool isAdmin, string role, string plan, int? expiresInHours, string expected)
    {
        // Negative hours put the expiry in the past; null means the plan never expires.
        var account = new AccountState
        {
            IsAdmin = isAdmin, Role = role, Plan = plan,
            PlanExpiresAtUtc = expiresInHours is { } hours ? DateTime.UtcNow.AddHours(hours) : null
        };
        // The admin flag, or the role "admin" in any case, gives GOD whatever the plan or expiry.
        // " pro-" still resolves to PRO, an unknown code such as "gold" falls to FREE, and a null
        // account is FREE.
        Assert.Equal(expected, PlanPolicy.For(account).Code);
        Assert.Equal("FREE", PlanPolicy.For(null).Code);
    }

    [Fact]
    public void Required_plan_is_the_lowest_that_covers_the_need()
    {
        // Each lookup returns the lowest plan whose limit covers the amount: 4 presets fit FREE,
        // 15 need PRO and 51 need GOD.
        Assert.Equal("FREE", PlanPolicy.RequiredForPresetCount(4));
        Assert.Equal("PRO", PlanPolicy.RequiredForPresetCount(15));
        Assert.Equal("GOD", PlanPolicy.RequiredForPresetCount(51));
        Assert.Equal("GOD", PlanPolicy.RequiredForCommandCount(5000));
        Assert.Equal("PREMIUM", PlanPolicy.RequiredForEventCount(100));
        Assert.Equal("FREE", PlanPolicy.RequiredForOverlayLayout(0));
        Assert.Equal("PRO", PlanPolicy.RequiredForOverlayLayout(12));
        Assert.Equal("PREMIUM", PlanPolicy.RequiredForCapability(limits => limits.CanStartGachaFromEvent));
        // A capability that no plan grants still reports PREMIUM, not GOD.
        Assert.Equal("PREMIUM", PlanPolicy.RequiredForCapability(_ => false));
    }

    /// <summary>
    /// Builds a state that uses every paid option: overlay layout 5 with filter, colour, animation,
    /// margin and multi-page paging; a customised image alert with a Gacha overlay action; a GIF
    /// alert using media duration; text-to-speech; and a custom title on the likes widget.
    /// </summary>
    private static AppState StateUsingEverything()
    {
        var preset = new PresetState
        {
            OverlayLayout = 5, OverlayColumns = 4, OverlayMultiPageEnabled = true, OverlayFilter = "Sepia",
            OverlayCardColor = "#FF0000", OverlayPageAnimation = "Slide", OverlayCardMargin = 12
        };
        preset.Events.Add(new PresetEventState
        {
            Alert = new AlertConfiguration { Enabled = true, MediaKind = "Image", DurationMs = 3000, UseMediaDuration = true, Animation = "Bounce", ShowUsername = true },
            OverlayActions = [new OverlayEventAction { Enabled = true, WidgetKey = "Gacha" }]
        });
        preset.Events.Add(new PresetEventState { Alert = new AlertConfiguration { MediaKind = "gif", DurationMs = 4200, UseMediaDuration = true } });
        var state = new AppState { Settings = new ApplicationSettings { TextToSpeechEnabled = true }, Presets = [preset] };
        state.EnsureOverlayWidget("likes").Title = "My goal";
        return state;
    }

    [Fact]
    public void Free_plan_strips_what_it_lacks_once()
    {
        var state = StateUsingEverything();

        // Returns true because something changed; the second call returns false, so a normalised
        // state stays as it is.
        Assert.True(PlanStatePolicy.Normalize(state, PlanPolicy.Free));

        var preset = state.Presets[0];
        Assert.False(state.Settings.TextToSpeechEnabled);
        // FREE resets the layout to 1, keeps 4 columns, turns multi-page off and restores the
        // default filter, card colour, page animation and margin.
        Assert.Equal((1, 4, false, "None", "#111923", "None", (int?)null),
            (preset.OverlayLayout, preset.OverlayColumns, preset.OverlayMultiPageEnabled, preset.OverlayFilter,
             preset.OverlayCardColor, preset.OverlayPageAnimation, preset.OverlayCardMargin));
        var alert = preset.Events[0].Alert;
        // The image alert is cut to 1000 ms and loses media duration, animation and username,
        // while the brand is switched on.
        Assert.Equal((1000, false, "None", false, true), (alert.DurationMs, alert.UseMediaDuration, alert.Animation, alert.ShowUsername, alert.ShowBrand));
        Assert.False(preset.Events[0].OverlayActions[0].Enabled);
        Assert.Equal((4200, true), (preset.Events[1].Alert.DurationMs, preset.Events[1].Alert.UseMediaDuration)); // GIF keeps its own length
        // The custom goal title reverts to the widget's default title.
        Assert.Equal("Spawn Ghast", state.EnsureOverlayWidget("likes").Title);

        Assert.False(PlanStatePolicy.Normalize(state, PlanPolicy.Free));
    }

    [Fact]
    public void Premium_plan_keeps_settings_but_not_an_unknown_layout()
    {
        var state = StateUsingEverything();
        // PREMIUM allows everything this state uses, so nothing changes and the result is false.
        Assert.False(PlanStatePolicy.Normalize(state, PlanPolicy.Premium));
        Assert.Equal((5, "Sepia", 3000, true), (state.Presets[0].OverlayLayout, state.Presets[0].OverlayFilter,
            state.Presets[0].Events[0].Alert.DurationMs, state.Presets[0].Events[0].OverlayActions[0].Enabled));

        state.Presets[0].OverlayLayout = 11;
        // Layout 11 is reset to 1 even on PREMIUM, so an unknown layout is never kept.
        Assert.True(PlanStatePolicy.Normalize(state, PlanPolicy.Premium));
        Assert.Equal(1, state.Presets[0].OverlayLayout);
    }

    [Theory]
    [InlineData("FREE", "Gift", "Image", false, false, true, 1000, false)]
    [InlineData("FREE", "Chat", "Image", false, false, false, 1000, false)]  // alerts on gifts only
    [InlineData("FREE", "gift", "Gif", true, false, true, 4200, true)]
    [InlineData("PRO", "Chat", "Video", false, false, false, 4200, false)]  // video needs PREMIUM
    [InlineData("PRO", "Gift", "Video", false, true, true, 4200, false)]    // ...unless the gift image is shown
    [InlineData("PREMIUM", "Follow", "Video", true, false, true, 4200, true)]
    public void Alert_follows_the_plan(string plan, string trigger, string kind, bool useMediaDuration, bool useGiftImage,
        bool enabled, int durationMs, bool keepsMediaDuration)
    {
        var source = new AlertConfiguration { Enabled = true, MediaKind = kind, DurationMs = 4200, UseMediaDuration = useMediaDuration, UseGiftImage = useGiftImage, Animation = "Bounce" };
        var limits = PlanPolicy.ForCode(plan);

        // The result must be a separate alert: the assertion after it checks that the source still
        // has Enabled, 4200 ms and "Bounce". On FREE only gift triggers alert, in any case, and
        // non-GIF media is cut to 1000 ms. On PRO video is disabled unless the gift image is
        // shown. The brand is shown exactly on FREE, and the animation survives only with
        // CanCustomizeEventAlert.
        var effective = EventAlertPolicy.Effective(source, limits, trigger);

        Assert.Equal((enabled, durationMs, keepsMediaDuration, limits.IsFree), (effective.Enabled, effective.DurationMs, effective.UseMediaDuration, effective.ShowBrand));
        Assert.Equal(limits.CanCustomizeEventAlert ? "Bounce" : "None", effective.Animation);
        Assert.Equal((true, 4200, "Bounce"), (source.Enabled, source.DurationMs, source.Animation));
    }

    [Theory]
    [InlineData("FREE", "gift", "Image", true, 1000)]
    [InlineData("FREE", "chat", "Image", false, 1000)]
    [InlineData("FREE", "gift", "Gif", true, 4200)]
    [InlineData("PRO", "gift", "Video", false, 4200)]
    [InlineData("PREMIUM", "like", "Video", true, 4200)]
    public void Published_alert_follows_the_current_plan(string plan, string type, string kind, bool enabled, int durationMs)
    {
        var limits = PlanPolicy.ForCode(plan);
        var effective = EventAlertPolicy.Effective(new OverlayPublishedEvent
        {
            Type = type, AlertEnabled = true, AlertMediaKind = kind, AlertDurationMs = 4200, AlertUseMediaDuration = true, AlertShowUsername = true
        }, limits);

        // For published events, media duration and username survive only on paid plans and the
        // brand only on FREE. A FREE GIF therefore keeps 4200 ms but loses its media-duration
        // flag, unlike the stored alert above.
        Assert.Equal((enabled, durationMs, !limits.IsFree, !limits.IsFree, limits.IsFree),
            (effective.AlertEnabled, effective.AlertDurationMs, effective.AlertUseMediaDuration, effective.AlertShowUsername, effective.AlertShowBrand));
    }
}
