/*
 * Holds the interface text for a fixed set of languages and turns a text key, or a whole sentence
 * already shown on screen, into text for the current language. A static catalog is built once from
 * an English table, a full Vietnamese table and short per-language tables laid over copies of
 * English, and embedded JSON resources may then overlay it. Each instance records the requested
 * language, which may be automatic, resolves it to an effective code and raises change
 * notifications so bound views re-read the indexer. Free text is translated by indexing one
 * language's texts as exact strings and as regex patterns built from format placeholders, then
 * filling the matched key's template in another language. A separate lookup serves studio strings,
 * first from embedded per-language files and then through the English text's key.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CybeRia.Core;
using System.Text.RegularExpressions;

namespace CybeRia.Wpf.Services;

/// <summary>
/// Instances share the static catalog and caches; only the selection, the effective language and
/// the detected country belong to one instance. Views bind to the indexer, Language and Selection,
/// and refresh when PropertyChanged fires.
/// </summary>
public sealed class LocalizationManager : INotifyPropertyChanged
{
    /// <summary>
    /// Built on first use of the type. Static initializers run in text order, so this runs before
    /// Placeholder exists; BuildCatalog and CompleteCatalog never touch Placeholder, so that order
    /// is harmless. Codes compare ignoring case, so Catalog["DE"] finds the German table, and every
    /// inner table also compares keys ignoring case. Each language other than en and vi starts as a
    /// full copy of English, so a lookup there finds English text for any key it does not
    /// translate.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Catalog = BuildCatalog();
    /// <summary>
    /// Matches a composite format item such as {0}, {1:N0} or {0,-5} and captures the digit index
    /// in group 1. The lookbehind and lookahead reject an item wrapped in doubled braces, so {{0}}
    /// is not a placeholder. Items without digits, such as {} or {command}, never match and stay
    /// literal text. TextIndex and the substitution step in TranslateFrom both depend on this one
    /// definition, so changing it changes which catalog entries become patterns and which stay
    /// exact strings.
    /// </summary>
    private static readonly Regex Placeholder = new(@"(?<!\{)\{(\d+)(?:,-?\d+)?(?::[^{}]+)?\}(?!\})", RegexOptions.CultureInvariant);
    /// <summary>
    /// One TextIndex per source language code, built on the first translation from that language
    /// and reused for the life of the process. The dictionary uses the default ordinal comparer, so
    /// codes that differ only in case get separate entries. GetOrAdd may run the factory more than
    /// once under contention, but only one result is kept and returned.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TextIndex> TextIndexes = new();
    /// <summary>
    /// Reverse map from an English text to its key, used by FindStudioText when a studio string has
    /// no dedicated translation. Blank values are skipped. Texts that are equal ignoring case fall
    /// into one group, and only the first key of each group in enumeration order is kept. For
    /// example, PluginDescription and PresetDescription both read "Description", so only one of
    /// those keys can be reached this way. Lazy defers the work until the first studio lookup.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> StudioSourceKeys = new(() =>
        Catalog["en"].Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
            .GroupBy(pair => pair.Value, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Key, StringComparer.OrdinalIgnoreCase));
    /// <summary>
    /// Per-language cache of the embedded studio translation files, filled on the first request for
    /// a code. A code with no resource caches an empty dictionary, so the resource is searched for
    /// once per code string, apart from GetOrAdd races.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> StudioTranslations = new();
    /// <summary>
    /// Effective language used for every lookup. After any change through the setter it names a
    /// code that has a table in Catalog, falling back to en.
    /// </summary>
    private string _language = "en";
    /// <summary>
    /// The requested choice: the literal auto or a lowercased catalog code. It starts at en to
    /// match _language, so constructing with en passes the setter's unchanged check and raises
    /// nothing.
    /// </summary>
    private string _selection = "en";
    /// <summary>
    /// Country handed to AppLanguagePolicy.Resolve while the selection is automatic. It stays null
    /// until SetDetectedCountry is called and is passed on as is.
    /// </summary>
    private string? _detectedCountry;

    /// <summary>
    /// Options for the language picker: auto first, then one entry per catalog code, each named in
    /// its own language. Every code listed here apart from auto has a table in Catalog, so choosing
    /// any entry never falls back to en in the setter. The constructor replaces this initial list,
    /// so the auto entry built here is never the one exposed.
    /// </summary>
    public IReadOnlyList<LanguageOption> Languages { get; } =
    [
        new("auto", "Automatic"), new("en", "English"), new("ja", "日本語"), new("de", "Deutsch"), new("fr", "Français"),
        new("uk", "Українська"), new("tr", "Türkçe"), new("es", "Español"), new("pt", "Português"), new("pl", "Polski"),
        new("ru", "Русский"), new("ro", "Română"), new("it", "Italiano"), new("th", "ไทย"), new("ko", "한국어"),
        new("id", "Bahasa Indonesia"), new("vi", "Tiếng Việt"), new("cs", "Čeština"), new("zh", "中文"), new("nl", "Nederlands"),
        new("hr", "Hrvatski"), new("sk", "Slovenčina"), new("lt", "Lietuvių"), new("bg", "Български"), new("ms", "Bahasa Melayu"),
        new("az", "Azərbaycanca"), new("tl", "Tagalog"), new("sv", "Svenska"), new("ka", "ქართული"), new("sr", "Српски"),
        new("bn", "বাংলা"), new("sl", "Slovenščina"), new("hu", "Magyar"), new("el", "Ελληνικά"), new("fi", "Suomi")
    ];

    /// <summary>
    /// Property initializers run before this body, so Languages already holds the default list when
    /// it is rebuilt below.
    /// </summary>
    public LocalizationManager(string language)
    {
        // Rebuilds the list so the auto option is created with a reference to this manager; every
        // other option object is reused. ToArray fixes the result, so each later read of Languages
        // returns the same items.
        Languages = Languages.Select(option => option.Code == "auto" ? new(option.Code, option.DisplayName, this) : option).ToArray();
        // Goes through the setter so the argument is normalized like any later choice: "Auto"
        // becomes auto, "JA" becomes ja and an unknown code such as "xx" becomes en. A null
        // argument reaches Catalog.ContainsKey, which throws ArgumentNullException. No handler can
        // be attached yet, so any notifications raised here reach nobody.
        Language = language;
    }

    /// <summary>
    /// The requested choice, which may be auto. Language, by contrast, is the resolved code
    /// actually used for text.
    /// </summary>
    public string Selection => _selection;
    /// <summary>
    /// True only while the stored selection is the literal auto; the setter stores that literal for
    /// any casing of the input.
    /// </summary>
    public bool IsAutomatic => _selection == "auto";

    /// <summary>
    /// Raised only by the Language setter, with three property names in a fixed order.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Reading returns the effective code. Writing takes a code or auto and updates both the
    /// selection and the effective language.
    /// </summary>
    public string Language
    {
        get => _language;
        set
        {
            // Normalizes the request with three cases, checked in order. Any casing of auto
            // becomes auto; a code known to Catalog, compared ignoring case, becomes its lowercase
            // form; anything else becomes en. For example "FR" becomes fr and "klingon" becomes
            // en.
            var requested = string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase) ? "auto" : Catalog.ContainsKey(value) ? value.ToLowerInvariant() : "en";
            // Only an automatic selection asks AppLanguagePolicy.Resolve for a code, passing the
            // last detected country. An explicit choice is its own effective language.
            var effective = requested == "auto" ? AppLanguagePolicy.Resolve(_detectedCountry) : requested;
            // Skips the update and all notifications only when both the effective code and the
            // selection are unchanged. Both must be compared: moving from an explicit en to an
            // auto that resolves to en changes only the selection, and bindings on Selection still
            // need the event.
            if (_language == effective && _selection == requested) return;
            _selection = requested;
            // A resolved code without a table is replaced by en, so _language always names a table
            // and the indexer's first lookup has something to search.
            _language = Catalog.ContainsKey(effective) ? effective : "en";
            // Selection is announced first, then Language, then the indexer, so handlers reacting
            // to Language already see the new Selection.
            PropertyChanged?.Invoke(this, new(nameof(Selection)));
            PropertyChanged?.Invoke(this, new(nameof(Language)));
            // "Item[]" is the property name WPF bindings use for indexer paths, so every binding
            // of the form [Key] re-reads its text in the new language. It is raised last, once
            // both fields hold their new values.
            PropertyChanged?.Invoke(this, new("Item[]"));
        }
    }

    /// <summary>
    /// Looks the key up in the effective language, then in English, and finally returns the key in
    /// square brackets so a missing entry shows on screen; this["Nope"] gives "[Nope]". Keys
    /// compare ignoring case in every table. Because each table except vi was copied from English,
    /// the English step mainly serves vi, whose built-in table lacks English-only keys such as Yes
    /// or GameRules, and keys that an overlay added to English only.
    /// </summary>
    public string this[string key] =>
        Catalog.TryGetValue(Language, out var values) && values.TryGetValue(key, out var text) ? text :
        Catalog["en"].TryGetValue(key, out text) ? text : $"[{key}]";

    /// <summary>
    /// Records the country used for automatic resolution. If the selection is automatic, the setter
    /// runs again with auto so the effective language follows the new country. With an explicit
    /// selection the value is only stored, and it is used the next time auto is chosen.
    /// </summary>
    public void SetDetectedCountry(string? country)
    {
        _detectedCountry = country;
        // Setting auto again is not a no-op: the setter resolves with the new country and raises
        // events only if the effective code changed.
        if (IsAutomatic) Language = "auto";
    }

    /// <summary>
    /// Creates the English and Vietnamese tables, adds further keys to them one by one, derives
    /// each other language from English plus a short list of translated core texts, and then
    /// overlays embedded JSON. All tables are filled here; in this class none is changed after the
    /// static field is assigned.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> BuildCatalog()
    {
        // The master table. Core copies it whole, and the indexer falls back to it, so its keys
        // form the full set the other languages start from. The initializer uses indexer
        // assignments, so a key written twice keeps its last value without an error; UploadImage
        // and Value each appear twice here with the same text.
        var en = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["AppName"] = "H2STREAM", ["Dashboard"] = "Dashboard", ["Presets"] = "Presets", ["Overlays"] = "Overlays", ["Settings"] = "Settings",
            ["DashboardSubtitle"] = "Control TikTok LIVE interactions and your Minecraft server.", ["LiveSettings"] = "LIVE settings", ["TikTokId"] = "TikTok ID", ["MinecraftPlayer"] = "Minecraft player",
            ["GoogleAccount"] = "Google account", ["Plan"] = "Plan", ["Language"] = "Language", ["SaveSettings"] = "Save settings", ["GiftRegion"] = "Gift region",
            ["GiftRegionAutomaticFormat"] = "Automatic ({0})", ["GiftRegionUpdated"] = "Gift region updated.",
            ["GlobalCatalog"] = "Global catalog", ["ConnectTikTok"] = "Connect TikTok", ["DisconnectTikTok"] = "Disconnect TikTok",
            ["Connected"] = "Connected", ["Disconnected"] = "Disconnected", ["Connecting"] = "Connecting", ["RunEventsWithoutMinecraft"] = "Run events without Minecraft", ["RunEventsWithoutMinecraftHint"] = "Alerts, overlays, speech, and audio stay active while PaperMC is stopped.", ["ViewerCount"] = "Viewers",
            ["Activity"] = "Recent activity", ["NoActivity"] = "Activity from your LIVE will appear here.", ["Events"] = "Events",
            ["PauseEvents"] = "Pause events", ["ResumeEvents"] = "Resume events", ["AddEvent"] = "Add event", ["Test"] = "Test", ["Edit"] = "Edit", ["Duplicate"] = "Duplicate", ["Delete"] = "Delete",
            ["Trigger"] = "Trigger", ["Function"] = "Function", ["Audio"] = "Audio", ["Enabled"] = "Enabled", ["Disabled"] = "Disabled", ["NoAudio"] = "No audio",
            ["MinecraftServer"] = "Minecraft server", ["ServerDescription"] = "Install, configure and run PaperMC without leaving H2STREAM.", ["StartServer"] = "Start server", ["StopServer"] = "Stop server", ["StartingServer"] = "MC server starting…", ["StoppingServer"] = "MC server stopping…", ["Disconnecting"] = "Disconnecting…", ["ServerSettings"] = "Server settings",
            ["Plugins"] = "Games", ["ServerConsole"] = "Server console", ["ServerStopped"] = "Stopped", ["ServerRunning"] = "Online", ["ServerReady"] = "Stopped",
            ["PresetLibrary"] = "Preset library", ["PresetSubtitle"] = "Create and organize interaction profiles.", ["NewPreset"] = "New preset", ["ImportPreset"] = "Import preset", ["ExportPreset"] = "Export preset", ["PresetImported"] = "{0} was imported successfully.", ["PresetExported"] = "{0} was exported successfully.", ["PresetIcon"] = "Preset icon", ["UploadIcon"] = "Upload icon", ["UseDefault"] = "Use default", ["Rename"] = "Rename", ["Created"] = "Created", ["Actions"] = "Actions",
            ["OverlayLinks"] = "Overlay links", ["OverlaySubtitle"] = "Use these browser-source URLs in OBS or another streaming tool.", ["PresetPreview"] = "Preset preview", ["CopyUrl"] = "Copy URL", ["OpenPreview"] = "Open preview",
            ["OverlayStudio"] = "Overlay studio", ["OverlayStudioSubtitle"] = "Eleven compact live-overlay cards with sample data, OBS URLs, sounds, and visual customization.", ["ActivePreset"] = "Active preset",
            ["Customize"] = "Customize", ["CustomizeOverlay"] = "Customize overlay", ["SaveCustomization"] = "Save customization", ["Style"] = "Style", ["Font"] = "Font",
            ["TextColor"] = "Text color", ["BackgroundColor"] = "Background color", ["AccentColor"] = "Accent color", ["ColorPalettes"] = "Quick color palettes", ["OverlaySound"] = "Sound",
            ["SoundVolume"] = "Sound volume", ["TestSound"] = "Test sound", ["OverlaySoundMissing"] = "The selected overlay sound is missing.", ["OverlaySoundPlayed"] = "Overlay sound played.",
            ["OverlayPreviewSample"] = "Live style preview · colors and sound are saved per overlay", ["OverlayLikes"] = "Likes goal",
            ["OverlayLikesDescription"] = "Count all LIVE likes, show goal progress, and execute a selected preset event whenever the goal is reached.",
            ["OverlayFollow"] = "Follow goal", ["OverlayFollowDescription"] = "Count new LIVE followers and run the chosen preset event at each goal.",
            ["OverlayTopGift"] = "Top Gift", ["OverlayTopGiftDescription"] = "Show the viewer who sent the highest-value gift, including its image, name, and coin value.",
            ["OverlayTopStreak"] = "Top Streak", ["OverlayTopStreakDescription"] = "Show the viewer with the largest gift combo and its current streak count.", ["OverlayCountdown"] = "CountDown",
            ["OverlayCountdownDescription"] = "Start a countdown automatically when the TikTok LIVE connection becomes active.", ["OverlayWinCount"] = "Win Count",
            ["OverlayWinCountDescription"] = "Track wins with buttons or global keyboard shortcuts that work while another app has focus.", ["OverlaySmartBar"] = "Smart Bar",
            ["OverlaySmartBarDescription"] = "One compact bar for LIVE duration, earned coins, follows, and current viewers.",
            ["OverlayGacha"] = "Gacha", ["OverlayGachaDescription"] = "Animate through selected events from the active preset, choose a winner, and execute it in Minecraft.",
            ["OverlayTopDonators"] = "Top Donators", ["OverlayTopDonatorsDescription"] = "Rank viewers by total coins donated during the current LIVE.",
            ["OverlayTopLikes"] = "Top Likes", ["OverlayTopLikesDescription"] = "Rank viewers by their total likes during the current LIVE.",
            ["OverlayChatCommand"] = "Chat Command", ["OverlayChatCommandDescription"] = "Scroll the Message value and function image for Chat triggers in the active preset.",
            ["WinCountImage"] = "Win Count image", ["WinCountImageHint"] = "Upload any image. H2STREAM scales it into the trophy slot without stretching or using its original dimensions.", ["OverlayImageReady"] = "The image is ready. Save customization to apply it.",
            ["SmartBarVisibleItems"] = "Visible Smart Bar information", ["SmartBarVisibleItemsHint"] = "Choose the information shown in OBS. At least one item must remain enabled.", ["SmartBarMinimumOne"] = "At least one Smart Bar item must remain enabled.",
            ["SmartBarWinCount"] = "Win count", ["SmartBarLiveDuration"] = "LIVE duration", ["SmartBarTotalFollows"] = "Total follows", ["SmartBarTotalCoins"] = "Total coins", ["SmartBarTotalLikes"] = "Total likes", ["SmartBarViewerCount"] = "Current viewers",
            ["Title"] = "Title", ["Goal"] = "Goal", ["GoalEvent"] = "Event executed at the goal", ["SelectEvent"] = "Select event",
            ["SelectEventHint"] = "Choose one enabled event from the active preset.", ["GoalResetHint"] = "Progress resets after reaching the goal; the same selected event can run again at the next goal.",
            ["LiveDrivenOverlay"] = "Updated automatically from TikTok LIVE", ["GiftOverlayHint"] = "Gift image and coin value come from the bundled TikTok gift catalog.",
            ["CustomizeHint"] = "Customize its style, font, text, background, and accent colors.",
            ["CountdownMinutes"] = "Countdown duration (minutes)", ["CountdownHint"] = "The timer resets and starts as soon as TikTok reports Connected.",
            ["ManualWinControls"] = "Manual controls", ["IncreaseHotkey"] = "Increase hotkey", ["DecreaseHotkey"] = "Decrease hotkey",
            ["SmartBarHint"] = "LIVE duration, coin income, follows, and current viewers share one OBS-safe bar.", ["SmartBarResetHint"] = "Session statistics reset automatically on every new TikTok LIVE connection.",
            ["GachaEvents"] = "Events in the draw", ["SelectGachaEvents"] = "Select Gacha events", ["SelectGachaEventsHint"] = "Select cards and assign White 50%, Green 25%, Blue 15%, Purple 5%, Yellow 1%, or Red 0.1% rarity weight.",
            ["AllPresetEvents"] = "All enabled preset events", ["SelectedEventsCount"] = "{0} selected events", ["WaitSeconds"] = "Draw duration (seconds)",
            ["RunGacha"] = "Gacha", ["GachaQueued"] = "Queued spins: {0}", ["DisplayCount"] = "Number of entries",
            ["LeaderboardHint"] = "The ranking is rebuilt from the current LIVE session and resets when reconnecting.",
            ["ChatCommandOverlayHint"] = "Only Chat triggers with a Message value are shown. The OBS URL animates the cards continuously.", ["Profile"] = "Profile",
            ["MyPresets"] = "My presets", ["SelectPreset"] = "Select preset", ["Account"] = "Google account", ["Close"] = "Close", ["Cancel"] = "Cancel", ["Save"] = "Save", ["Apply"] = "Apply",
            ["Browse"] = "Browse", ["Copy"] = "Copy", ["Add"] = "Add", ["Remove"] = "Remove", ["ServerFolder"] = "Server folder", ["ServerJar"] = "Server JAR", ["MinecraftVersion"] = "Minecraft version",
            ["JavaPath"] = "Java path", ["WorldName"] = "World name", ["MemoryMinimum"] = "Minimum memory (MB)", ["MemoryMaximum"] = "Maximum memory (MB)", ["Port"] = "Port",
            ["MaximumPlayers"] = "Maximum players", ["Motd"] = "Server message", ["OnlineMode"] = "Online mode", ["InstallPaper"] = "Install PaperMC", ["InstallingPaper"] = "Installing PaperMC…",
            ["SelectJar"] = "Select JAR", ["ChooseFolder"] = "Choose folder", ["PluginManager"] = "Game manager", ["AddPlugin"] = "Add game", ["PluginName"] = "Game name",
            ["PluginDescription"] = "Description", ["PluginJar"] = "Game JAR", ["PluginImage"] = "Illustration", ["CustomPluginHint"] = "Create a private game entry by naming it, describing it, and selecting its plugin JAR. The illustration is optional.",
            ["PluginNameHint"] = "Enter the name shown in your game library.", ["PluginDescriptionHint"] = "Describe what this game or plugin does.",
            ["PluginJarHint"] = "Select the .jar plugin file to install on the Minecraft server.", ["PluginImageHint"] = "Optional cover image: PNG, JPG, WebP, or GIF.",
            ["Installed"] = "Installed", ["NotInstalled"] = "Not installed", ["RemoveFromServer"] = "Remove from server", ["AddToServer"] = "Add to server", ["EditEvent"] = "Edit event",
            ["TriggerType"] = "Trigger type", ["Audience"] = "Audience", ["Value"] = "Value", ["Comparison"] = "Comparison",
            ["GiftName"] = "Gift name", ["Cooldown"] = "Cooldown (seconds)",
            ["FunctionName"] = "Function name", ["Commands"] = "Minecraft commands", ["Repetition"] = "Repetition", ["Delay"] = "Delay (ms)", ["Interval"] = "Interval (ms)",
            ["HideOverlay"] = "Hide in overlay", ["MultiplyTrigger"] = "Multiply by trigger count",
            ["AudioFile"] = "Audio file", ["PlayerType"] = "Player type", ["Volume"] = "Volume", ["TextToSpeech"] = "Chat to speech", ["Voice"] = "Voice", ["SpeechRate"] = "Speech rate", ["SystemDefaultVoice"] = "System default", ["SpeechDemoText"] = "Demo text", ["TestVoice"] = "Test voice", ["SpeechDemoDefault"] = "Hello", ["SpeechTestCompleted"] = "Voice test completed.", ["InstallVoices"] = "Install more voices", ["RefreshVoices"] = "Refresh installed voices", ["VoiceNotInstalled"] = "not installed", ["InstallVoicesHint"] = "Windows Speech settings opened. Install a voice, then return and press Refresh.", ["VoiceListRefreshed"] = "The installed Windows voice list was refreshed.",
            ["WorldSettings"] = "World settings", ["WorldSettingsHint"] = "Import existing Minecraft worlds or create a seeded world template, then safely switch the active Paper world.", ["SaveWorldProgress"] = "Save progress when switching worlds", ["SaveWorldProgressHint"] = "Enabled by default. H2STREAM archives current progress before switching. Turn it off to discard changes made since the last saved library copy.", ["AddWorld"] = "Add a world", ["WorldFolder"] = "Minecraft world folder", ["WorldImage"] = "Illustration (optional)", ["CreateWorldHint"] = "Import requires level.dat. Create generates a random seed and an empty template that Paper builds on first start.", ["ImportWorld"] = "Import folder", ["CreateWorld"] = "Create world", ["WorldLibrary"] = "World library", ["WorldLibrarySummary"] = "{0} stored · {1} active", ["ImportedWorld"] = "Imported existing world", ["WorldNotGenerated"] = "Not generated yet", ["ActiveWorld"] = "ACTIVE", ["StoredWorld"] = "STORED", ["WorldSwitchNotice"] = "Selecting stops Paper before changing the active world.", ["SelectWorld"] = "Select world", ["NewWorldDefaultName"] = "New Minecraft World", ["WorldImported"] = "World folder imported into the H2STREAM library.", ["WorldCreated"] = "World created with random seed {0}.", ["WorldSelected"] = "{0} is now the active world. Start the server when ready.", ["WorldDeleted"] = "{0} was removed from the world library.", ["WorldSeedValue"] = "Seed: {0}", ["RenamePreset"] = "Rename preset", ["PresetName"] = "Preset name",
            ["PresetDescription"] = "Description", ["Status"] = "Status", ["Ready"] = "Ready", ["Unknown"] = "Unknown", ["GoogleLoginTitle"] = "Sign in to H2STREAM",
            ["GoogleLoginDescription"] = "Continue with Google. Your account status and plan are verified securely by the H2STREAM server.",
            ["ContinueWithGoogle"] = "Continue with Google", ["WaitingForGoogle"] = "Waiting for Google…", ["GoogleLoginSecurityNote"] = "Your browser handles Google credentials. H2STREAM never receives your Google password.",
            ["GoogleLoginTimedOut"] = "Google Login timed out. Please try again.", ["SessionExpired"] = "Your H2STREAM session expired or the account is no longer active.",
            ["SignOut"] = "Sign out", ["NotSignedIn"] = "Not signed in", ["PresetsPlanRequired"] = "PRO, PREMIUM, or GOD plan required", ["OverlaysPlanRequired"] = "PREMIUM or GOD plan required",
            ["Saved"] = "Settings saved.", ["Copied"] = "Copied to clipboard.", ["NoServerFolder"] = "Select a Minecraft server folder first.", ["CommandPlaceholder"] = "One command per line",
            ["Search"] = "Search", ["All"] = "All", ["Active"] = "Active", ["Blocked"] = "Blocked", ["Expired"] = "Expired", ["Unused"] = "Unused", ["EmptyPlugins"] = "No games in your library yet.", ["EmptyPresets"] = "No presets available.",
            ["Minimize"] = "Minimize", ["Maximize"] = "Maximize", ["CloseApplication"] = "Close application",
            ["Success"] = "Success", ["Error"] = "Error", ["Gift"] = "Gift", ["LikesByPerson"] = "Likes by person", ["AllLikes"] = "All likes", ["Follow"] = "Follow", ["GiftCoinRange"] = "Gift coin range",
            ["ViewerJoin"] = "Viewer join", ["Chat"] = "Chat", ["Share"] = "Share", ["SuperFan"] = "Super Fan", ["Used"] = "USED",
            ["GiftTriggerTitle"] = "Gift trigger", ["LikesByPersonTriggerTitle"] = "Likes by person trigger", ["AllLikesTriggerTitle"] = "All likes trigger", ["FollowTriggerTitle"] = "Follow trigger",
            ["GiftCoinRangeTriggerTitle"] = "Gift coin range trigger", ["ViewerJoinTriggerTitle"] = "Viewer join trigger", ["ChatTriggerTitle"] = "Chat trigger", ["ShareTriggerTitle"] = "Share trigger", ["SuperFanTriggerTitle"] = "Super Fan trigger",
            ["GiftTriggerDescription"] = "Run when a viewer sends the selected TikTok gift.", ["LikesByPersonTriggerDescription"] = "Run when one viewer reaches the configured like threshold.",
            ["AllLikesTriggerDescription"] = "Run when total likes in the current LIVE reach the configured interval.", ["FollowTriggerDescription"] = "Run when someone follows the account during the current broadcast.",
            ["GiftCoinRangeTriggerDescription"] = "Accept any gift whose coin value is inside this range.", ["ViewerJoinTriggerDescription"] = "Run when a viewer enters the LIVE. A cooldown prevents join spikes from flooding the server.",
            ["ChatTriggerDescription"] = "Run when a viewer sends a matching message. Leave the value empty to accept any message.", ["ShareTriggerDescription"] = "Run when a viewer shares the LIVE broadcast.",
            ["SuperFanTriggerDescription"] = "Run when someone becomes or renews a paid Super Fan subscription.", ["AudienceFilter"] = "Audience filter", ["AudienceValue"] = "Username or audience value",
            ["ChooseTikTokEvent"] = "Choose the TikTok event that starts this action.", ["ChooseGift"] = "Choose gift", ["BrowseGifts"] = "Browse gifts", ["GiftQuantity"] = "Minimum gift quantity",
            ["InstantCall"] = "Instant call — do not wait for the combo to finish", ["MatchMode"] = "Match mode", ["MessageValue"] = "Message value",
            ["PerViewerCooldown"] = "Per-viewer cooldown (seconds)", ["CaseSensitive"] = "Case-sensitive match", ["LikesRequired"] = "Likes required", ["AfterFiring"] = "After firing",
            ["TotalLikesInterval"] = "Total likes interval", ["Behaviour"] = "Behaviour", ["MinimumCoins"] = "Minimum coins", ["MaximumCoins"] = "Maximum coins",
            ["OncePerViewer"] = "Trigger only once per viewer during this LIVE", ["BurstHandling"] = "Burst handling", ["NewSubscription"] = "New subscription",
            ["SubscriptionRenewal"] = "Subscription renewal", ["Execution"] = "Execution", ["UploadImage"] = "Upload image", ["SelectAudio"] = "Select audio", ["EventEditorHint"] = "Trigger, function, and audio are saved together.",
            ["SaveEvent"] = "Save event", ["GiftPicker"] = "TikTok gift library", ["GiftPickerSubtitle"] = "Select a gift to save and close automatically.", ["GiftImportCatalogUnavailable"] = "Gift catalog is unavailable. Connect to the internet or select a gift region before importing this preset.", ["GiftImportSummary"] = "Gifts adapted to {0}: {1} updated; {2} events disabled because no distinct gift with equal or higher coins is available.", ["GiftImportDisabled"] = "{0} ({1:N0} coins): event disabled; select a replacement gift.", ["SearchGift"] = "Search by gift name or coin value",
            ["HideUsedGifts"] = "Hide gifts already used in this preset", ["GiftCatalogSummary"] = "{0:N0} gifts · {1} gifts per row · scroll to browse",
            ["LoadingEvents"] = "Loading events…",
            ["LoadingCommands"] = "Loading command library…",
            ["LoadingContent"] = "Loading content…",
            ["LoadingPreview"] = "Loading preview…",
            ["LoadingImages"] = "Loading images…",
            ["LoadingAudio"] = "Loading audio library…",
            ["MediaStorage"] = "Uploaded images + sounds",
            ["LoadingGifts"] = "Loading gift catalog…",
            ["GiftCatalogUnavailable"] = "The country gift catalog could not be loaded.",
            ["SelectGiftFirst"] = "Choose a gift before saving.",
            ["CoinCount"] = "{0:N0} coins",
            ["TriggerAudienceRequired"] = "Enter the TikTok username required by this audience filter.",
            ["TriggerCooldownInvalid"] = "Cooldown cannot be negative.",
            ["TriggerPositiveNumber"] = "Enter a whole number greater than zero.",
            ["TriggerCoinRangeInvalid"] = "Enter a valid coin range; maximum must be greater than or equal to minimum.",
            ["TriggerRegexInvalid"] = "The regular expression is invalid.",
            ["TriggerSuperFanRequired"] = "Select new subscription, renewal, or both.",
            ["TriggerCustomNameRequired"] = "Enter the custom event name.",
            ["AudioPickerSubtitle"] = "Choose an audio file, preview it, then save it to this event.",
            ["EventVolume"] = "Event volume",
            ["PlayEveryRepetition"] = "Play for every trigger repetition",
            ["AudioLibrary"] = "Audio library",
            ["AudioCount"] = "{0:N0} available files",
            ["UploadAudio"] = "Upload audio",
            ["Bundled"] = "Bundled",
            ["Select"] = "Select",
            ["Selected"] = "Selected",
            ["UnselectEvent"] = "Unselect event",
            ["Unselect"] = "Unselect",
            ["SaveAudio"] = "Save audio",
            ["PlayingAudio"] = "Playing {0}…",
            ["DeleteUploadedAudio"] = "Delete uploaded audio",
            ["AudioDeleted"] = "Deleted {0}.",
            ["PluginSummary"] = "{0} games · {1} installed", ["FunctionNameRequired"] = "Enter a function name.",
            ["OfficialPlugins"] = "Official games", ["OfficialPluginCatalogHint"] = "Install official games from the catalog. Installed games update automatically; updates wait until Minecraft is stopped.", ["SearchPlugins"] = "Search games", ["InstalledOnly"] = "Installed only", ["OfficialPluginSummary"] = "{0} shown · {1} official · {2} installed", ["PluginDescriptionPending"] = "Description will be added in Admin.",
            ["PluginFilePending"] = "JAR not uploaded",
            ["Unassigned"] = "UNASSIGNED",
            ["PluginCommandsCount"] = "{0:N0} commands", ["Details"] = "Details", ["AddPreset"] = "Add preset", ["AddCustomPlugin"] = "Add custom game",
			["MinecraftLibrary"] = "Minecraft",
			["News"] = "NEWS", ["NewsSubtitle"] = "Announcements, releases, maintenance, and H2STREAM updates.", ["Refresh"] = "Refresh", ["NoNews"] = "No published news yet.", ["Dismiss"] = "Dismiss",            ["PresetEventOverlay"] = "Preset event overlay",
            ["TriggerOverlayPreview"] = "Trigger action overlay preview",
            ["TriggerOverlayUrl"] = "Trigger action overlay URL", ["OverlayUrlCopied"] = "OBS overlay URL copied.", ["Preview"] = "PREVIEW", ["Layout"] = "Layout", ["Game"] = "Game",
            ["OverlayMultiPage"] = "Multi-page",
            ["OverlayMultiPageHint"] = "Split the enabled events across rotating pages.",
            ["OverlayEventsPerPage"] = "Events / page (1–100)",
            ["OverlayPageSeconds"] = "Next page after (seconds)",
            ["OverlayPageAnimation"] = "Page transition",
            ["OverlayPageSummary"] = "{0} events · {1} pages",
            ["OverlayMultiPageAnimationHint"] = "Card animation stays None while Multi-page is on. Page transitions use Pro animation access.",
            ["OverlayFilter"] = "Overlay filter",
            ["OverlayFilterNone"] = "None", ["OverlayFilterGrayscale"] = "Black & white",
            ["OverlayFilterOpacity50"] = "50% opacity", ["OverlayFilterSepia"] = "Sepia", ["OverlayFilterCoolTint"] = "Cool tint",
            ["OverlayBackgroundColor"] = "Canvas: color", ["OverlayBackgroundImage"] = "Canvas: image",
            ["OverlayNoBackgroundImage"] = "Choose an image from the library or upload one.", ["OverlayRepeatInterval"] = "Repeat after (seconds)", ["OverlayRepeatIntervalHint"] = "0 = play once. 1–300 = wait after a cycle, then replay.", ["OverlayFunctionName"] = "Function name", ["OverlayFunctionImage"] = "Function image",
            ["OverlayCardBorder"] = "Card border color", ["OverlayCardAnimation"] = "Card animation", ["OverlayCardSpacing"] = "Card spacing (cardMargin)", ["OverlayRepetition"] = "Repetition",
            ["OverlayLayoutColor"] = "Use layout color", ["OverlayOpacity"] = "Opacity", ["Done"] = "Done",
            ["OverlayAnimationNone"] = "None",
            ["OverlayAnimationFallingText"] = "Falling Text",
            ["OverlayAnimationTypewriter"] = "Typewriter",
            ["OverlayAnimationFadeZoom"] = "Fade Zoom",
            ["OverlayAnimationSlideIn"] = "Slide In",
            ["OverlayAnimationFloat"] = "Float",
            ["OverlayAnimationBounceIn"] = "Bounce In",
            ["OverlayAnimationFlipIn"] = "Flip In",
            ["OverlayAnimationRotateIn"] = "Rotate In",
            ["OverlayAnimationWipeUp"] = "Wipe Up",
            ["OverlayAnimationPulse"] = "Pulse",
            ["OverlaySettings"] = "Overlay settings", ["OverlaySettingsDescription"] = "Customize the layout, colors, font, spacing and animation. Preview changes instantly before saving.",
            ["OverlayColumns"] = "Columns (4–15)", ["Show"] = "Show", ["ShowChatValue"] = "Chat value", ["ShowLikesRequired"] = "Likes required", ["ShowAllLikesRequired"] = "All likes required", ["CanvasBackground"] = "Canvas background",
            ["EventCardBackground"] = "Event card background", ["ChooseOverlayLayout"] = "Choose an overlay layout", ["SaveOverlaySettings"] = "Save overlay settings", ["OverlayColorInvalid"] = "Enter Transparent, a color name, #RRGGBB, or #AARRGGBB.", ["OverlaySettingsSummary"] = "Layout {0} · {1} columns", ["OverlayLayoutVerticalTotem"] = "Vertical totem", ["OverlayLayoutGiftToFunction"] = "Gift → function", ["OverlayLayoutDarkSplit"] = "Dark split rows", ["OverlayLayoutArcadeFrame"] = "Arcade frames", ["OverlayLayoutPastelDuo"] = "Pastel duo", ["OverlayLayoutCurrencyBadge"] = "Currency badge", ["OverlayLayoutNamedSplit"] = "Named split", ["OverlayLayoutIconLabel"] = "Icon label grid", ["OverlayLayoutGoldenLabel"] = "Golden label tile", ["OverlayLayoutGiftBadge"] = "Rounded gift badge",
            ["SampleSkeleton"] = "Skeleton", ["SampleTnt"] = "TNT", ["SampleZombie"] = "Zombie", ["SampleClear"] = "Clear", ["SampleTntRain"] = "TNT Rain!", ["SampleLose"] = "Lose", ["SampleWin"] = "Win",
            ["OpenLibrary"] = "Open library",
            ["ImportPlugin"] = "Import game", ["OpenFolder"] = "Folder", ["OpenTerminal"] = "Terminal",
            ["EffectsVolume"] = "Effects volume",
            ["EffectsVolumeHint"] = "Master volume for event sounds, previews, and tests.",
            ["ColorTransparent"] = "Transparent", ["ColorBlack"] = "Black", ["ColorDark"] = "Dark", ["ColorWhite"] = "White",
            ["ColorRed"] = "Red", ["ColorBlue"] = "Blue", ["ColorGreen"] = "Green", ["ColorGraphite"] = "Graphite", ["ColorCyan"] = "Cyan", ["ColorMint"] = "Mint",
            ["ColorSoftGreen"] = "Soft green", ["ColorNavy"] = "Navy", ["ColorSlate"] = "Slate", ["ColorPurple"] = "Purple", ["ColorMagenta"] = "Magenta",
            ["ColorOrange"] = "Orange", ["ColorGold"] = "Gold", ["ColorTeal"] = "Teal", ["ColorBurgundy"] = "Burgundy",
            ["ServerConsoleHint"] = "Live Paper log and Minecraft console commands.", ["ClearConsole"] = "Clear log", ["ConsoleCommandHint"] = "Enter a Minecraft console command", ["SendCommand"] = "Send command",
            ["EditPreset"] = "Edit preset", ["EditTrigger"] = "Edit trigger", ["EditFunction"] = "Edit function",
            ["MoveEventUp"] = "Move event up", ["MoveEventDown"] = "Move event down",
            ["SaveFunction"] = "Save function", ["SaveTrigger"] = "Save trigger",
            ["TriggerEditorHint"] = "Choose and configure the TikTok event for this row.",
            ["SelectImage"] = "Select", ["AddCommand"] = "Add command", ["Command"] = "Command", ["ClickEventParts"] = "Click Trigger, Function, or Audio to edit", ["TikTokLiveConnection"] = "TikTok LIVE connection", ["MinecraftLocalServer"] = "Minecraft local server", ["Vertical"] = "Vertical", ["Transparent"] = "Transparent", ["Variables"] = "{}", ["InsertVariable"] = "Insert variable",
            ["DeleteCommand"] = "Delete command", ["DuplicateCommand"] = "Duplicate command", ["TestCommand"] = "Run this command", ["SelectUploadedImage"] = "Select function image", ["ImageLibraryHint"] = "Choose an uploaded image or artwork from an official game command. Server artwork is copied locally when selected.", ["NoUploadedImages"] = "No uploaded or official command images are available.",
            ["DeleteUploadedImage"] = "Delete uploaded image",
            ["ImageDeleted"] = "Deleted {0}.",
            ["MediaInUseDeleteBlocked"] = "This file is still used by a saved preset or overlay. Remove that reference before deleting it.",
            ["Custom"] = "Custom",
            ["CustomTriggerTitle"] = "Custom event trigger",
            ["CustomTriggerDescription"] = "Run when the TikTok bridge sends the named custom event; optionally require matching payload text.",
            ["CustomEventName"] = "Custom event name",
            ["PayloadContains"] = "Payload contains (optional)",
            ["SelectInLibrary"] = "Select in library", ["CommandLibrary"] = "Minecraft command library", ["CommandLibraryHint"] = "Choose a ready-made action. H2STREAM will add its command and use its image for this function.", ["SearchCommands"] = "Search by action or command", ["Category"] = "Category",
            ["SelectCommandHint"] = "Select a card to add it", ["NoLibraryCommands"] = "No matching commands.", ["CommandLibrarySummary"] = "{0:N0} of {1:N0} actions · 8 per row",
            ["CommandLibraryAdded"] = "Added {0} from the command library.",
            ["Mobs"] = "Mobs", ["Equipment"] = "Equipment", ["ItemsAndEffects"] = "Items & effects",
			["GiftCountry"] = "Gift country",
            ["Alerts"] = "Alerts",
            ["EventAlert"] = "Event alert",
            ["EventAlertHint"] = "Select an image or video, then Save Alert to enable it automatically.",
            ["EnableAlert"] = "Enable alert for this event", ["AlertMediaDuration"] = "Media duration · one play", ["UseGiftImage"] = "Use the selected gift image",
            ["AlertRepeatHint"] = "The alert runs once per matched event, even when the Minecraft function repeats.",
            ["DisplayDuration"] = "Display duration (ms)", ["AlertAnimation"] = "Display animation", ["ShowAlertUsername"] = "Show username", ["ShowAlertEventName"] = "Show event name", ["ShowAlertBrand"] = "Show Logo + H2STREAM", ["AlertSelectToEnable"] = "Adjust the options, then click media to apply this alert.",
            ["UploadImage"] = "Upload image", ["UploadVideo"] = "Upload video", ["MediaLibrary"] = "Image & video library",
            ["SaveAlert"] = "Save alert", ["UnselectAlert"] = "Unselect alert", ["SelectAlertMedia"] = "Choose an image, GIF, or video for this alert.",
            ["OverlayEvent"] = "Overlay event", ["OverlayEventHint"] = "Update overlay values or start Gacha whenever this event fires.", ["WinControlOverlay"] = "Win Control for Overlay", ["TimerControlOverlay"] = "Timer Control for Overlay", ["GachaControlOverlay"] = "Start Gacha Overlay", ["GachaAnimationDuration"] = "Animation duration (seconds)",
            ["Operation"] = "Operation", ["Value"] = "Value", ["CopyAlertsUrl"] = "Copy Alerts URL", ["AlertsUrlCopied"] = "Alerts overlay URL copied.",
            ["PlayerQueue"] = "Queue", ["PlayerOverlap"] = "Overlap", ["PlayQuantity"] = "Play count", ["PlayQuantityHint"] = "1–200 complete event activations. Each keeps its configured function repetition.", ["CancelRepeatedEventsHint"] = "Cancel all running and queued manual Play batches. LIVE events continue.",
            ["AlertPriority"] = "Alert priority (0–100)", ["AlertPriorityHint"] = "Higher priority wins. At equal priority, later preset events interrupt earlier ones.",
            ["AlertVideoLimits"] = "Each video: smaller than 20 MB and at most 20 seconds. Wait for Ready before selecting it.", ["AlertVideoChecking"] = "1/3 · Checking video size and duration…", ["AlertVideoPreparing"] = "2/3 · Preparing video…", ["AlertVideoUploading"] = "3/3 · Uploading video to overlays…", ["AlertVideoUploadProgress"] = "3/3 · Uploading video: {0}%", ["AlertVideoReady"] = "Ready · Click the video to apply it to this event.", ["AlertVideoFailed"] = "Video not applied: {0}", ["AlertVideoRetry"] = "Select the video again to retry, or choose another file.",
            ["SoundPriority"] = "Sound priority (0–100)",
            ["SoundPriorityHint"] = "Higher priority wins. At the same priority, an event lower in the preset list can interrupt an event above it; an earlier event cannot interrupt a later one.",
            ["SoundDuration"] = "Length", ["SoundDurationUnknown"] = "Unknown length", ["SoundSource"] = "Source", ["SoundSort"] = "Order within groups",
            ["SoundLengthAll"] = "All lengths", ["SoundLengthShort"] = "Up to 5 seconds", ["SoundLengthMedium"] = "Over 5 to 15 seconds", ["SoundLengthLong"] = "Over 15 seconds",
            ["SoundSourceAll"] = "All sounds", ["SoundUploaded"] = "Uploaded", ["SoundSortName"] = "Name A–Z", ["SoundSortNameDescending"] = "Name Z–A",
            ["SoundSortShortest"] = "Shortest first", ["SoundSortLongest"] = "Longest first",
            ["ComparisonEquals"] = "Equals", ["ComparisonContains"] = "Contains", ["ComparisonStartsWith"] = "Starts with", ["ComparisonEndsWith"] = "Ends with", ["ComparisonRegex"] = "Regular expression",
            ["AudienceAnyone"] = "Anyone", ["AudienceFollower"] = "Follower", ["AudienceSuperFan"] = "Super Fan", ["AudienceTopDonator"] = "Top donator", ["AudienceSpecificUsername"] = "Specific username",
            ["ThresholdRepeat"] = "Repeat every threshold", ["ThresholdFireOnce"] = "Fire once", ["BurstQueue"] = "Queue up to 20", ["BurstDrop"] = "Drop while busy",
            ["AnimationFadeZoom"] = "Fade & zoom", ["AnimationSlideUp"] = "Slide up", ["AnimationSlideLeft"] = "Slide left", ["AnimationPop"] = "Pop", ["AnimationBounce"] = "Bounce", ["AnimationNone"] = "None",
            ["OperationAdd"] = "Add", ["OperationSubtract"] = "Subtract", ["OperationMultiply"] = "Multiply", ["OperationDivide"] = "Divide",
            ["RarityWhite"] = "White", ["RarityGreen"] = "Green", ["RarityBlue"] = "Blue", ["RarityPurple"] = "Purple", ["RarityYellow"] = "Yellow", ["RarityRed"] = "Red",
            ["OverlayActionGacha"] = "Gacha", ["OverlayActionTimer"] = "Timer", ["OverlayActionWin"] = "Win",
            ["StyleModern"] = "Modern", ["StyleAngled"] = "Angled", ["StyleNeon"] = "Neon", ["StyleCandy"] = "Candy", ["StyleMinimal"] = "Minimal",
            ["StyleGlass"] = "Glass", ["StyleCircularGoal"] = "Circular Goal", ["StyleArcGoal"] = "Arc Goal", ["StyleSoftPill"] = "Soft Pill",
            ["StyleFlatMinimal"] = "Flat Minimal", ["StyleOutline"] = "Outline", ["StyleCleanCard"] = "Clean Card", ["StyleCyber"] = "Cyber",
            ["StyleSegmented"] = "Segmented", ["StylePixelMinecraft"] = "Pixel Minecraft", ["StyleTechHUD"] = "Tech HUD", ["StyleBadge"] = "Badge", ["StyleJetBlue"] = "Jet Blue",
            ["StyleGoldStrike"] = "Gold Strike", ["StyleCosmicRose"] = "Cosmic Rose", ["StyleDigital"] = "Digital", ["StyleOutlined"] = "Outlined",
            ["StyleGoldenTrophy"] = "Golden Trophy", ["StyleCompact"] = "Compact", ["StyleCarbonHUD"] = "Carbon HUD", ["StyleArcade"] = "Arcade",
            ["StyleHorizontal"] = "Horizontal", ["StyleCircle"] = "Circle", ["StyleSquare"] = "Square", ["StyleCarousel"] = "Carousel", ["StyleRibbon"] = "Ribbon", ["StyleCards"] = "Cards",
            ["StyleClassicVertical"] = "Classic Vertical", ["StyleArenaWide"] = "Arena Wide", ["StyleChampionship"] = "Championship", ["StyleNeonGrid"] = "Neon Grid", ["StyleLeaderboard"] = "Leaderboard", ["StylePodium"] = "Podium",
            ["StyleStyle1"] = "Style 1", ["StyleStyle2"] = "Style 2", ["StyleStyle3"] = "Style 3", ["StyleStyle4"] = "Style 4", ["StyleStyle5"] = "Style 5", ["StyleStyle6"] = "Style 6", ["StyleStyle7"] = "Style 7", ["StyleStyle8"] = "Style 8", ["StyleStyle9"] = "Style 9", ["StyleStyle10"] = "Style 10",
            ["PaletteCyber"] = "Cyber", ["PaletteCandy"] = "Candy", ["PaletteMint"] = "Mint", ["PaletteSunset"] = "Sunset", ["PaletteRoyal"] = "Royal", ["PaletteMono"] = "Monochrome",
            ["PaletteChampionship"] = "Championship", ["PaletteArctic"] = "Arctic", ["PaletteCrimson"] = "Crimson", ["PaletteEmerald"] = "Emerald",
            ["FileTypeAudio"] = "Audio", ["FileTypeImages"] = "Images", ["FileTypeVideos"] = "Videos", ["FileTypeImagesAndGif"] = "Images and GIF",
            ["FileTypeJavaArchive"] = "Java archive", ["FileTypeJavaExecutable"] = "Java executable", ["FileTypeMinecraftPlugin"] = "Minecraft plugin", ["FileTypeH2StreamPreset"] = "H2STREAM preset",
            ["PlansAndLimits"] = "Plans & limits", ["PlansAndLimitsSubtitle"] = "Compare every H2STREAM plan. Limits are enforced immediately without deleting your saved data.",
            ["CurrentPlan"] = "CURRENT", ["CurrentPlanFormat"] = "Current plan: {0}", ["ExpiresFormat"] = "Expires: {0}", ["NoPlanExpiry"] = "No expiry date",
            ["NoExpiryShort"] = "No expiry", ["OneDayLeft"] = "1 day left", ["DaysLeft"] = "{0} days left", ["TikTokNotConfigured"] = "TikTok not configured", ["TikTokSavedAccount"] = "Saved TikTok account",
            ["PlanOption"] = "Option\\Plan", ["PlanTime"] = "Time", ["PlanOneMonth"] = "1 month", ["PlanOneYear"] = "1 year", ["PlanTenYears"] = "10 years",
            ["PlanPerMonth"] = "/ month", ["PlanPerYear"] = "/ year", ["PlanMonthly"] = "Monthly", ["PlanYearly"] = "Yearly", ["PlanBillingCycle"] = "Billing cycle", ["PlanOverlayLayout"] = "Overlay layout",
            ["PlanOverlayColumns"] = "Columns", ["PlanOverlayFont"] = "Font", ["PlanCardSpacing"] = "Card spacing", ["PlanOverlayAnimation"] = "Card animation", ["PlanOverlayFlags"] = "Visibility controls (6)", ["PlanOverlayColors"] = "Color controls (3)",
            ["PlanCustomizeTab"] = "Customize Overlay tab", ["PlanChatCommand"] = "Chat command", ["PlanRequired"] = "Required", ["PlanOptional"] = "Optional", ["PlanAll"] = "All",
            ["PlanEventsPerPreset"] = "Event/preset", ["PlanCommandsPerEvent"] = "Command/event", ["PlanBrand"] = "Logo + H2STREAM", ["PlanOn"] = "ON", ["PlanOff"] = "OFF", ["PlanLockedOn"] = "Locked ON", ["PlanOnOff"] = "ON / OFF",
            ["PlanStartGachaOverlay"] = "Overlay event - start Gacha overlay", ["PlanGachaOverlay"] = "Gacha Overlay", ["PlanChatComments"] = "Chat comment", ["PlanPluginGroupOne"] = "Plugins: H2Jump, H2Draw, H2Gate, H2Grow, H2Subway",
            ["PlanPluginGroupTwo"] = "Plugins: H2Fly, H2TNT, H2Templerun, H2Crossy", ["PlanMonthlyPrice"] = "Monthly price", ["PlanYearlyPrice"] = "Yearly price", ["PlanPrice"] = "Price",
            ["UpgradePlan"] = "Upgrade plan", ["SelectPlan"] = "Select plan", ["BuyPlan"] = "Buy Plan", ["OpeningCheckout"] = "Opening secure checkout...", ["WaitingForPayment"] = "Complete payment in your browser. H2STREAM will update your plan automatically.", ["PlanUpdated"] = "Your H2STREAM plan has been updated.", ["DowngradeScheduled"] = "Your downgrade is scheduled for {0}.", ["PlanFeatured"] = "MOST POPULAR",
            ["PlanFREEDescription"] = "Start streaming with the essential H2STREAM tools.", ["PlanPRODescription"] = "More presets, voice tools, and overlay customization.", ["PlanPREMIUMDescription"] = "Unlock the complete creator and gaming toolkit.",
            ["PlanPresetLimitFormat"] = "{0} presets", ["PlanEventLimitFormat"] = "{0} events per preset", ["PlanCommandLimitFormat"] = "{0} commands per event", ["PlanLayoutLimitFormat"] = "{0} overlay layouts", ["PlanLimitReached"] = "Your {0} plan limit has been reached.", ["PlanRequiredBadge"] = "{0} required", ["UsageFormat"] = "{0}/{1}",
            ["StartupStarting"] = "Starting H2STREAM…", ["StartupLoadingSettings"] = "Loading settings…", ["StartupPreparing"] = "Preparing overlays and media…", ["StartupOpening"] = "Opening workspace…"
        };

        // A complete hand-written table rather than a copy of English. Keys added only to en later
        // in this method are therefore missing from it and resolve to English through the
        // indexer's fallback. As in English, a repeated key such as UploadImage or Value keeps its
        // last assignment.
        var vi = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["AppName"] = "H2STREAM", ["Dashboard"] = "Trang chính", ["Presets"] = "Preset", ["Overlays"] = "Overlay", ["Settings"] = "Cài đặt", ["DashboardSubtitle"] = "Điều khiển tương tác TikTok LIVE và máy chủ Minecraft.",
            ["LiveSettings"] = "Cài đặt LIVE", ["TikTokId"] = "TikTok ID", ["MinecraftPlayer"] = "Người chơi Minecraft", ["GoogleAccount"] = "Tài khoản Google", ["Plan"] = "Gói", ["Language"] = "Ngôn ngữ",
            ["SaveSettings"] = "Lưu cài đặt", ["GiftRegion"] = "Khu vực quà tặng", ["GiftRegionAutomaticFormat"] = "Tự động ({0})", ["GiftRegionUpdated"] = "Đã cập nhật khu vực quà tặng.",
            ["GlobalCatalog"] = "Danh sách toàn cầu", ["ConnectTikTok"] = "Kết nối TikTok", ["DisconnectTikTok"] = "Ngắt kết nối TikTok",
            ["Connected"] = "Đã kết nối", ["Disconnected"] = "Chưa kết nối", ["Connecting"] = "Đang kết nối", ["RunEventsWithoutMinecraft"] = "Chạy event không cần Minecraft", ["RunEventsWithoutMinecraftHint"] = "Alerts, overlay, giọng đọc và âm thanh vẫn hoạt động khi PaperMC đang tắt.", ["ViewerCount"] = "Người xem",
            ["Activity"] = "Hoạt động gần đây", ["NoActivity"] = "Hoạt động từ LIVE sẽ xuất hiện tại đây.", ["Events"] = "Sự kiện",
            ["PauseEvents"] = "Tạm dừng sự kiện", ["ResumeEvents"] = "Tiếp tục sự kiện", ["AddEvent"] = "Thêm sự kiện", ["Test"] = "Chạy thử", ["Edit"] = "Sửa", ["Duplicate"] = "Nhân bản", ["Delete"] = "Xóa",
            ["Trigger"] = "Kích hoạt", ["Function"] = "Chức năng", ["Audio"] = "Âm thanh", ["Enabled"] = "Đang bật", ["Disabled"] = "Đang tắt", ["NoAudio"] = "Không có âm thanh",
            ["MinecraftServer"] = "Máy chủ Minecraft", ["ServerDescription"] = "Cài đặt, cấu hình và chạy PaperMC ngay trong H2STREAM.", ["StartServer"] = "Chạy máy chủ", ["StopServer"] = "Dừng máy chủ", ["StartingServer"] = "Máy chủ MC đang khởi động…", ["StoppingServer"] = "Máy chủ MC đang dừng…", ["Disconnecting"] = "Đang ngắt kết nối…", ["ServerSettings"] = "Cài đặt máy chủ",
            ["Plugins"] = "Games", ["ServerConsole"] = "Bảng lệnh máy chủ", ["ServerStopped"] = "Đã dừng", ["ServerRunning"] = "Trực tuyến", ["ServerReady"] = "Đã dừng",
            ["PresetLibrary"] = "Thư viện preset", ["PresetSubtitle"] = "Tạo và sắp xếp hồ sơ tương tác.", ["NewPreset"] = "Preset mới", ["ImportPreset"] = "Nhập preset", ["ExportPreset"] = "Xuất preset", ["PresetImported"] = "Đã nhập {0} thành công.", ["PresetExported"] = "Đã xuất {0} thành công.", ["PresetIcon"] = "Icon preset", ["UploadIcon"] = "Tải icon lên", ["UseDefault"] = "Dùng mặc định", ["Rename"] = "Đổi tên", ["Created"] = "Ngày tạo", ["Actions"] = "Thao tác",
            ["OverlayLinks"] = "Liên kết overlay", ["OverlaySubtitle"] = "Dùng các URL nguồn trình duyệt này trong OBS hoặc công cụ phát trực tiếp.", ["PresetPreview"] = "Xem trước preset", ["CopyUrl"] = "Sao chép URL", ["OpenPreview"] = "Mở xem trước",
            ["OverlayStudio"] = "Xưởng overlay", ["OverlayStudioSubtitle"] = "Mười một thẻ overlay gọn có dữ liệu mẫu, URL OBS, âm thanh và tùy chỉnh trực quan.", ["ActivePreset"] = "Preset đang dùng",
            ["Customize"] = "Tùy chỉnh", ["CustomizeOverlay"] = "Tùy chỉnh overlay", ["SaveCustomization"] = "Lưu tùy chỉnh", ["Style"] = "Kiểu", ["Font"] = "Phông chữ",
            ["TextColor"] = "Màu chữ", ["BackgroundColor"] = "Màu nền", ["AccentColor"] = "Màu nhấn", ["ColorPalettes"] = "Bảng màu nhanh", ["OverlaySound"] = "Âm thanh",
            ["SoundVolume"] = "Âm lượng", ["TestSound"] = "Nghe thử", ["OverlaySoundMissing"] = "Không tìm thấy âm thanh overlay đã chọn.", ["OverlaySoundPlayed"] = "Đã phát âm thanh overlay.",
            ["OverlayPreviewSample"] = "Xem trước phong cách · màu và âm thanh được lưu riêng", ["OverlayLikes"] = "Mục tiêu lượt thích",
            ["OverlayLikesDescription"] = "Đếm toàn bộ like LIVE, hiển thị tiến độ và chạy event đã chọn mỗi khi đạt mục tiêu.",
            ["OverlayFollow"] = "Mục tiêu theo dõi", ["OverlayFollowDescription"] = "Đếm người theo dõi mới trong LIVE và chạy event đã chọn khi đạt mục tiêu.",
            ["OverlayTopGift"] = "Quà tặng cao nhất", ["OverlayTopGiftDescription"] = "Hiển thị người gửi quà giá trị nhất cùng ảnh, tên và số coin của quà.", ["OverlayTopStreak"] = "Combo cao nhất",
            ["OverlayTopStreakDescription"] = "Hiển thị người có combo quà lớn nhất và số lần combo hiện tại.", ["OverlayCountdown"] = "Đếm ngược", ["OverlayCountdownDescription"] = "Tự bắt đầu đếm ngược khi kết nối TikTok LIVE thành công.",
            ["OverlayWinCount"] = "Đếm chiến thắng", ["OverlayWinCountDescription"] = "Tăng giảm số trận thắng bằng nút hoặc phím tắt toàn hệ thống, kể cả khi đang dùng ứng dụng khác.", ["OverlaySmartBar"] = "Thanh LIVE thông minh",
            ["OverlaySmartBarDescription"] = "Một thanh gọn hiển thị thời gian LIVE, coin, follow và số người xem hiện tại.",
            ["OverlayGacha"] = "Gacha", ["OverlayGachaDescription"] = "Quay các event đã chọn trong preset hiện tại, chọn kết quả và chạy trong Minecraft.", ["OverlayTopDonators"] = "Người tặng coin nhiều nhất",
            ["OverlayTopDonatorsDescription"] = "Xếp hạng người xem theo tổng coin đã tặng trong LIVE hiện tại.", ["OverlayTopLikes"] = "Người thả like nhiều nhất",
            ["OverlayTopLikesDescription"] = "Xếp hạng người xem theo tổng lượt thích trong LIVE hiện tại.", ["OverlayChatCommand"] = "Lệnh chat", ["OverlayChatCommandDescription"] = "Chạy ngang Message value và ảnh function của các trigger Chat trong preset hiện tại.",
            ["WinCountImage"] = "Ảnh Win Count", ["WinCountImageHint"] = "Tải ảnh bất kỳ. H2STREAM tự co ảnh vừa vùng cúp, không kéo méo và không dùng kích thước gốc.", ["OverlayImageReady"] = "Ảnh đã sẵn sàng. Hãy lưu tùy chỉnh để áp dụng.",
            ["SmartBarVisibleItems"] = "Thông tin hiển thị trên Smart Bar", ["SmartBarVisibleItemsHint"] = "Chọn thông tin xuất hiện trong OBS. Luôn phải bật ít nhất một mục.", ["SmartBarMinimumOne"] = "Smart Bar phải còn ít nhất một mục được bật.",
            ["SmartBarWinCount"] = "Số trận thắng", ["SmartBarLiveDuration"] = "Thời gian LIVE", ["SmartBarTotalFollows"] = "Tổng follow", ["SmartBarTotalCoins"] = "Tổng coin", ["SmartBarTotalLikes"] = "Tổng likes", ["SmartBarViewerCount"] = "Viewer hiện tại",
            ["Title"] = "Tiêu đề", ["Goal"] = "Mục tiêu", ["GoalEvent"] = "Event chạy khi đạt mục tiêu", ["SelectEvent"] = "Chọn event",
            ["SelectEventHint"] = "Chọn một event đang bật trong preset hiện tại.", ["GoalResetHint"] = "Tiến độ trở về đầu sau khi đạt mục tiêu; event sẽ chạy lại ở mục tiêu kế tiếp.",
            ["LiveDrivenOverlay"] = "Tự cập nhật từ TikTok LIVE", ["GiftOverlayHint"] = "Ảnh và giá coin được lấy từ danh mục quà TikTok đi kèm ứng dụng.", ["CustomizeHint"] = "Có thể đổi kiểu, phông chữ, màu chữ, nền và màu nhấn.",
            ["CountdownMinutes"] = "Thời gian đếm ngược (phút)", ["CountdownHint"] = "Đồng hồ đặt lại và chạy ngay khi TikTok báo đã kết nối.", ["ManualWinControls"] = "Điều khiển thủ công", ["IncreaseHotkey"] = "Phím tăng", ["DecreaseHotkey"] = "Phím giảm",
            ["SmartBarHint"] = "Thời gian LIVE, coin, follow và người xem nằm trên cùng một thanh dùng cho OBS.", ["SmartBarResetHint"] = "Số liệu tự đặt lại ở mỗi lần kết nối TikTok LIVE mới.", ["GachaEvents"] = "Event trong vòng quay",
            ["SelectGachaEvents"] = "Chọn event Gacha", ["SelectGachaEventsHint"] = "Chọn card và đặt độ hiếm White 50%, Green 25%, Blue 15%, Purple 5%, Yellow 1% hoặc Red 0,1%.", ["AllPresetEvents"] = "Tất cả event đang bật", ["SelectedEventsCount"] = "Đã chọn {0} event", ["WaitSeconds"] = "Thời gian quay (giây)",
            ["RunGacha"] = "Quay Gacha", ["GachaQueued"] = "Lượt đang chờ: {0}", ["DisplayCount"] = "Số mục hiển thị", ["LeaderboardHint"] = "Bảng xếp hạng được tính theo LIVE hiện tại và đặt lại khi kết nối lại.",
            ["ChatCommandOverlayHint"] = "Chỉ hiển thị trigger Chat có Message value. URL OBS tự chạy animation các thẻ.", ["Profile"] = "Hồ sơ", ["MyPresets"] = "Preset của tôi", ["SelectPreset"] = "Chọn preset", ["Account"] = "Tài khoản Google", ["Close"] = "Đóng", ["Cancel"] = "Hủy", ["Save"] = "Lưu", ["Apply"] = "Áp dụng",
            ["Browse"] = "Chọn", ["Copy"] = "Sao chép", ["Add"] = "Thêm", ["Remove"] = "Gỡ", ["ServerFolder"] = "Thư mục máy chủ", ["ServerJar"] = "JAR máy chủ", ["MinecraftVersion"] = "Phiên bản Minecraft", ["JavaPath"] = "Đường dẫn Java",
            ["WorldName"] = "Tên thế giới", ["MemoryMinimum"] = "Bộ nhớ tối thiểu (MB)", ["MemoryMaximum"] = "Bộ nhớ tối đa (MB)", ["Port"] = "Cổng", ["MaximumPlayers"] = "Số người chơi tối đa", ["Motd"] = "Thông báo máy chủ", ["OnlineMode"] = "Chế độ online",
            ["InstallPaper"] = "Cài PaperMC", ["InstallingPaper"] = "Đang cài PaperMC…", ["SelectJar"] = "Chọn JAR", ["ChooseFolder"] = "Chọn thư mục", ["PluginManager"] = "Quản lý Games",
            ["AddPlugin"] = "Thêm game", ["PluginName"] = "Tên game", ["PluginDescription"] = "Mô tả", ["PluginJar"] = "Game JAR", ["PluginImage"] = "Ảnh minh họa", ["CustomPluginHint"] = "Tạo game riêng bằng cách nhập tên, mô tả và chọn file plugin JAR. Ảnh minh họa là tùy chọn.",
            ["PluginNameHint"] = "Nhập tên hiển thị trong thư viện game.", ["PluginDescriptionHint"] = "Mô tả chức năng của game hoặc plugin này.",
            ["PluginJarHint"] = "Chọn file plugin .jar sẽ được cài vào máy chủ Minecraft.", ["PluginImageHint"] = "Ảnh bìa không bắt buộc: PNG, JPG, WebP hoặc GIF.",
            ["Installed"] = "Đã thêm", ["NotInstalled"] = "Chưa thêm", ["RemoveFromServer"] = "Gỡ khỏi máy chủ", ["AddToServer"] = "Thêm vào máy chủ", ["EditEvent"] = "Sửa sự kiện",
            ["TriggerType"] = "Loại kích hoạt", ["Audience"] = "Đối tượng", ["Value"] = "Giá trị", ["Comparison"] = "So sánh",
            ["GiftName"] = "Tên quà", ["Cooldown"] = "Thời gian chờ (giây)",
            ["FunctionName"] = "Tên chức năng", ["Commands"] = "Lệnh Minecraft", ["Repetition"] = "Số lần lặp", ["Delay"] = "Trì hoãn (ms)", ["Interval"] = "Khoảng cách (ms)",
            ["HideOverlay"] = "Ẩn khỏi overlay", ["MultiplyTrigger"] = "Nhân theo số lần kích hoạt", ["AudioFile"] = "Tệp âm thanh", ["PlayerType"] = "Kiểu phát", ["Volume"] = "Âm lượng",
            ["TextToSpeech"] = "Đọc bình luận", ["Voice"] = "Giọng đọc", ["SpeechRate"] = "Tốc độ đọc", ["SystemDefaultVoice"] = "Giọng mặc định hệ thống", ["SpeechDemoText"] = "Nội dung đọc thử", ["TestVoice"] = "Nghe thử giọng", ["SpeechDemoDefault"] = "Hello", ["SpeechTestCompleted"] = "Đã đọc thử giọng.",
            ["InstallVoices"] = "Cài thêm giọng đọc", ["RefreshVoices"] = "Làm mới giọng đã cài", ["VoiceNotInstalled"] = "chưa cài", ["InstallVoicesHint"] = "Đã mở cài đặt Speech của Windows. Cài giọng rồi quay lại nhấn Làm mới.", ["VoiceListRefreshed"] = "Đã làm mới danh sách giọng Windows.", ["WorldSettings"] = "Cài đặt world", ["WorldSettingsHint"] = "Nhập world Minecraft có sẵn hoặc tạo world với seed ngẫu nhiên, sau đó chuyển world Paper một cách an toàn.", ["SaveWorldProgress"] = "Lưu tiến trình khi đổi world",
               ["SaveWorldProgressHint"] = "Mặc định bật. H2STREAM lưu tiến trình hiện tại trước khi đổi world. Khi tắt, thay đổi kể từ bản lưu gần nhất trong thư viện sẽ bị bỏ.", ["AddWorld"] = "Thêm world", ["WorldFolder"] = "Thư mục world Minecraft",
            ["WorldImage"] = "Ảnh tượng trưng (không bắt buộc)", ["CreateWorldHint"] = "World nhập cần level.dat. Tạo world sẽ sinh seed ngẫu nhiên và Paper tạo dữ liệu khi chạy lần đầu.", ["ImportWorld"] = "Tải thư mục lên", ["CreateWorld"] = "Tạo world", ["WorldLibrary"] = "Danh sách world", ["WorldLibrarySummary"] = "{0} world · {1} đang dùng",
            ["ImportedWorld"] = "World đã nhập", ["WorldNotGenerated"] = "Chưa tạo dữ liệu", ["ActiveWorld"] = "ĐANG DÙNG", ["StoredWorld"] = "ĐÃ LƯU", ["WorldSwitchNotice"] = "Khi chọn, H2STREAM sẽ dừng Paper trước khi đổi world.", ["SelectWorld"] = "Chọn world", ["NewWorldDefaultName"] = "World Minecraft mới", ["WorldImported"] = "Đã nhập thư mục world vào thư viện H2STREAM.",
            ["WorldCreated"] = "Đã tạo world với seed ngẫu nhiên {0}.", ["WorldSelected"] = "{0} đã trở thành world hiện tại. Hãy chạy server khi sẵn sàng.", ["WorldDeleted"] = "Đã xóa {0} khỏi danh sách world.", ["WorldSeedValue"] = "Seed: {0}",
            ["RenamePreset"] = "Đổi tên preset", ["PresetName"] = "Tên preset",
            ["PresetDescription"] = "Mô tả", ["Status"] = "Trạng thái", ["Ready"] = "Sẵn sàng", ["Unknown"] = "Không xác định", ["GoogleLoginTitle"] = "Đăng nhập H2STREAM",
            ["GoogleLoginDescription"] = "Tiếp tục bằng Google. Trạng thái tài khoản và gói được máy chủ H2STREAM xác thực an toàn.",
            ["ContinueWithGoogle"] = "Tiếp tục bằng Google", ["WaitingForGoogle"] = "Đang chờ Google…", ["GoogleLoginSecurityNote"] = "Trình duyệt xử lý thông tin Google. H2STREAM không bao giờ nhận mật khẩu Google của bạn.",
            ["GoogleLoginTimedOut"] = "Đăng nhập Google quá thời gian. Vui lòng thử lại.", ["SessionExpired"] = "Phiên H2STREAM đã hết hạn hoặc tài khoản không còn hoạt động.",
            ["SignOut"] = "Đăng xuất", ["NotSignedIn"] = "Chưa đăng nhập", ["PresetsPlanRequired"] = "Cần gói PRO, PREMIUM hoặc GOD", ["OverlaysPlanRequired"] = "Cần gói PREMIUM hoặc GOD",
            ["Saved"] = "Đã lưu cài đặt.", ["Copied"] = "Đã sao chép.", ["NoServerFolder"] = "Hãy chọn thư mục máy chủ Minecraft trước.", ["CommandPlaceholder"] = "Mỗi dòng một lệnh",
            ["Search"] = "Tìm kiếm", ["All"] = "Tất cả", ["Active"] = "Hoạt động", ["Blocked"] = "Đã khóa", ["Expired"] = "Hết hạn", ["Unused"] = "Chưa dùng", ["EmptyPlugins"] = "Thư viện chưa có game.", ["EmptyPresets"] = "Chưa có preset.",
            ["Minimize"] = "Thu nhỏ", ["Maximize"] = "Phóng to", ["CloseApplication"] = "Đóng ứng dụng",
            ["Success"] = "Thành công", ["Error"] = "Lỗi", ["Gift"] = "Quà tặng", ["LikesByPerson"] = "Lượt thích theo người", ["AllLikes"] = "Tổng lượt thích", ["Follow"] = "Theo dõi",
            ["GiftCoinRange"] = "Khoảng coin quà tặng", ["ViewerJoin"] = "Người xem tham gia", ["Chat"] = "Bình luận", ["Share"] = "Chia sẻ", ["SuperFan"] = "Super Fan", ["Used"] = "ĐÃ DÙNG",
            ["GiftTriggerTitle"] = "Kích hoạt bằng quà tặng", ["LikesByPersonTriggerTitle"] = "Kích hoạt bằng lượt thích theo người", ["AllLikesTriggerTitle"] = "Kích hoạt bằng tổng lượt thích", ["FollowTriggerTitle"] = "Kích hoạt khi theo dõi",
            ["GiftCoinRangeTriggerTitle"] = "Kích hoạt theo khoảng coin", ["ViewerJoinTriggerTitle"] = "Kích hoạt khi người xem tham gia", ["ChatTriggerTitle"] = "Kích hoạt bằng bình luận", ["ShareTriggerTitle"] = "Kích hoạt khi chia sẻ", ["SuperFanTriggerTitle"] = "Kích hoạt Super Fan",
            ["GiftTriggerDescription"] = "Chạy khi người xem gửi quà TikTok đã chọn.", ["LikesByPersonTriggerDescription"] = "Chạy khi một người xem đạt ngưỡng lượt thích đã đặt.",
            ["AllLikesTriggerDescription"] = "Chạy khi tổng lượt thích trong LIVE đạt khoảng đã đặt.", ["FollowTriggerDescription"] = "Chạy khi có người theo dõi tài khoản trong phiên LIVE hiện tại.",
            ["GiftCoinRangeTriggerDescription"] = "Nhận mọi quà có giá trị coin trong khoảng này.", ["ViewerJoinTriggerDescription"] = "Chạy khi người xem vào LIVE. Thời gian chờ giúp tránh gửi quá nhiều lệnh.",
            ["ChatTriggerDescription"] = "Chạy khi người xem gửi tin nhắn khớp. Để trống để nhận mọi tin nhắn.", ["ShareTriggerDescription"] = "Chạy khi người xem chia sẻ phiên LIVE.",
            ["SuperFanTriggerDescription"] = "Chạy khi có người đăng ký hoặc gia hạn Super Fan.", ["AudienceFilter"] = "Bộ lọc khán giả", ["AudienceValue"] = "Tên người dùng hoặc giá trị khán giả",
            ["ChooseTikTokEvent"] = "Chọn sự kiện TikTok bắt đầu hành động này.", ["ChooseGift"] = "Chọn quà", ["BrowseGifts"] = "Mở thư viện quà", ["GiftQuantity"] = "Số lượng quà tối thiểu",
            ["InstantCall"] = "Chạy ngay — không chờ combo kết thúc", ["MatchMode"] = "Kiểu khớp", ["MessageValue"] = "Nội dung tin nhắn",
            ["PerViewerCooldown"] = "Thời gian chờ mỗi người (giây)", ["CaseSensitive"] = "Phân biệt hoa thường", ["LikesRequired"] = "Số lượt thích cần", ["AfterFiring"] = "Sau khi kích hoạt",
            ["TotalLikesInterval"] = "Khoảng tổng lượt thích", ["Behaviour"] = "Hành vi", ["MinimumCoins"] = "Coin tối thiểu", ["MaximumCoins"] = "Coin tối đa",
            ["OncePerViewer"] = "Chỉ kích hoạt một lần cho mỗi người trong LIVE này", ["BurstHandling"] = "Xử lý khi dồn sự kiện", ["NewSubscription"] = "Đăng ký mới",
            ["SubscriptionRenewal"] = "Gia hạn đăng ký", ["Execution"] = "Thực thi", ["UploadImage"] = "Tải ảnh lên", ["SelectAudio"] = "Chọn âm thanh", ["EventEditorHint"] = "Kích hoạt, chức năng và âm thanh được lưu cùng nhau.",
            ["SaveEvent"] = "Lưu sự kiện", ["GiftPicker"] = "Thư viện quà TikTok", ["GiftPickerSubtitle"] = "Chọn quà để tự lưu và đóng popup.", ["GiftImportCatalogUnavailable"] = "Chưa có danh sách quà. Hãy kết nối mạng hoặc chọn khu vực quà trước khi import preset này.", ["GiftImportSummary"] = "Đã đối chiếu quà với khu vực {0}: cập nhật {1}; tắt {2} event vì không còn quà riêng biệt có giá coin bằng hoặc cao hơn.", ["GiftImportDisabled"] = "{0} ({1:N0} coin): đã tắt event; hãy chọn quà thay thế.", ["SearchGift"] = "Tìm theo tên quà hoặc giá trị coin",
            ["HideUsedGifts"] = "Ẩn quà đã dùng trong preset này", ["GiftCatalogSummary"] = "{0:N0} quà · {1} quà mỗi hàng · cuộn để xem",
            ["LoadingEvents"] = "Đang tải sự kiện…",
            ["LoadingCommands"] = "Đang tải thư viện command…",
            ["LoadingContent"] = "Đang tải nội dung…",
            ["LoadingPreview"] = "Đang tải preview…",
            ["LoadingImages"] = "Đang tải ảnh…",
            ["LoadingAudio"] = "Đang tải thư viện âm thanh…",
            ["MediaStorage"] = "Dung lượng ảnh + âm thanh tải lên",
            ["LoadingGifts"] = "Đang tải danh sách quà…",
            ["GiftCatalogUnavailable"] = "Không thể tải danh sách quà theo quốc gia.",
            ["SelectGiftFirst"] = "Hãy chọn quà trước khi lưu.",
            ["CoinCount"] = "{0:N0} coin",
            ["TriggerAudienceRequired"] = "Hãy nhập tên người dùng TikTok cho bộ lọc khán giả này.",
            ["TriggerCooldownInvalid"] = "Thời gian chờ không được là số âm.",
            ["TriggerPositiveNumber"] = "Hãy nhập số nguyên lớn hơn 0.",
            ["TriggerCoinRangeInvalid"] = "Hãy nhập khoảng coin hợp lệ; giá trị tối đa phải lớn hơn hoặc bằng tối thiểu.",
            ["TriggerRegexInvalid"] = "Biểu thức Regex không hợp lệ.",
            ["TriggerSuperFanRequired"] = "Hãy chọn đăng ký mới, gia hạn hoặc cả hai.",
            ["TriggerCustomNameRequired"] = "Hãy nhập tên sự kiện tùy chỉnh.",
            ["AudioPickerSubtitle"] = "Chọn tệp âm thanh, nghe thử rồi lưu vào sự kiện.",
            ["EventVolume"] = "Âm lượng sự kiện",
            ["PlayEveryRepetition"] = "Phát ở mỗi lần lặp",
            ["AudioLibrary"] = "Thư viện âm thanh",
            ["AudioCount"] = "Có {0:N0} tệp khả dụng",
            ["UploadAudio"] = "Tải âm thanh",
            ["Bundled"] = "Đi kèm",
            ["Select"] = "Chọn",
            ["Selected"] = "Đã chọn",
            ["UnselectEvent"] = "Bỏ chọn event",
            ["Unselect"] = "Bỏ chọn",
            ["SaveAudio"] = "Lưu âm thanh",
            ["PlayingAudio"] = "Đang phát {0}…",
            ["DeleteUploadedAudio"] = "Xóa âm thanh đã tải lên",
            ["AudioDeleted"] = "Đã xóa {0}.", ["PluginSummary"] = "{0} game · {1} đã cài", ["FunctionNameRequired"] = "Hãy nhập tên chức năng.", ["OfficialPlugins"] = "Game chính thức", ["OfficialPluginCatalogHint"] = "Cài game chính thức từ catalog. Game đã cài sẽ tự cập nhật; bản mới được áp dụng khi Minecraft đã dừng.", ["SearchPlugins"] = "Tìm game", ["InstalledOnly"] = "Chỉ game đã cài", ["OfficialPluginSummary"] = "Đang hiện {0} · {1} game chính thức · {2} đã cài", ["PluginDescriptionPending"] = "Mô tả sẽ được thêm trong Admin.",
            ["PluginFilePending"] = "Chưa tải JAR",
            ["Unassigned"] = "CHƯA GÁN",
            ["PluginCommandsCount"] = "{0:N0} lệnh", ["Details"] = "Chi tiết", ["AddPreset"] = "Thêm preset", ["AddCustomPlugin"] = "Thêm game riêng",
			["MinecraftLibrary"] = "Minecraft",
			["News"] = "TIN TỨC", ["NewsSubtitle"] = "Thông báo, bản phát hành, bảo trì và cập nhật H2STREAM.", ["Refresh"] = "Làm mới", ["NoNews"] = "Chưa có thông báo được phát hành.", ["Dismiss"] = "Đóng",            ["PresetEventOverlay"] = "Overlay sự kiện preset",
            ["TriggerOverlayPreview"] = "Xem trước overlay hành động",
            ["TriggerOverlayUrl"] = "URL overlay hành động", ["OverlayUrlCopied"] = "Đã sao chép URL overlay cho OBS.", ["Preview"] = "XEM TRƯỚC", ["Layout"] = "Bố cục", ["Game"] = "Trò chơi",
            ["OverlayMultiPage"] = "Nhiều trang",
            ["OverlayMultiPageHint"] = "Chia event đang bật thành các trang luân phiên.",
            ["OverlayEventsPerPage"] = "Event / trang (1–100)",
            ["OverlayPageSeconds"] = "Chuyển trang sau (giây)",
            ["OverlayPageAnimation"] = "Hiệu ứng chuyển trang",
            ["OverlayPageSummary"] = "{0} event · {1} trang",
            ["OverlayMultiPageAnimationHint"] = "Hiệu ứng card luôn là None khi bật nhiều trang. Hiệu ứng chuyển trang dùng quyền animation của Pro.",
            ["OverlayFilter"] = "Bộ lọc overlay",
            ["OverlayFilterNone"] = "Không", ["OverlayFilterGrayscale"] = "Trắng đen",
            ["OverlayFilterOpacity50"] = "Trong suốt 50%", ["OverlayFilterSepia"] = "Nâu cổ điển", ["OverlayFilterCoolTint"] = "Tông lạnh",
            ["OverlayBackgroundColor"] = "Canvas: màu", ["OverlayBackgroundImage"] = "Canvas: ảnh",
            ["OverlayNoBackgroundImage"] = "Chọn ảnh trong thư viện hoặc tải ảnh mới.", ["OverlayRepeatInterval"] = "Lặp lại sau (giây)", ["OverlayRepeatIntervalHint"] = "0 = chạy một lần. 1–300 = thời gian chờ sau mỗi lượt.", ["OverlayFunctionName"] = "Tên chức năng", ["OverlayFunctionImage"] = "Ảnh chức năng",
            ["OverlayCardBorder"] = "Màu viền card", ["OverlayCardAnimation"] = "Hiệu ứng card", ["OverlayCardSpacing"] = "Khoảng cách card (cardMargin)", ["OverlayRepetition"] = "Số lần lặp",
            ["OverlayLayoutColor"] = "Dùng màu của bố cục", ["OverlayOpacity"] = "Độ đậm màu", ["Done"] = "Xong",
            ["OverlayAnimationNone"] = "Không",
            ["OverlayAnimationFallingText"] = "Falling Text · Card rơi",
            ["OverlayAnimationTypewriter"] = "Typewriter · Hiện dần card",
            ["OverlayAnimationFadeZoom"] = "Fade Zoom · Hiện và phóng nhẹ",
            ["OverlayAnimationSlideIn"] = "Slide In · Trượt vào",
            ["OverlayAnimationFloat"] = "Float · Chuyển động nhẹ",
            ["OverlayAnimationBounceIn"] = "Bounce In · Nảy vào vị trí",
            ["OverlayAnimationFlipIn"] = "Flip In · Lật card",
            ["OverlayAnimationRotateIn"] = "Rotate In · Xoay vào vị trí",
            ["OverlayAnimationWipeUp"] = "Wipe Up · Hiện từ dưới lên",
            ["OverlayAnimationPulse"] = "Pulse · Nhịp phóng nhẹ",
            ["OverlaySettings"] = "Tùy chỉnh overlay", ["OverlaySettingsDescription"] = "Chỉnh bố cục, màu sắc, font, khoảng cách và hiệu ứng. Xem thay đổi ngay trước khi lưu.",
            ["OverlayColumns"] = "Số cột (4–15)", ["Show"] = "Hiện", ["ShowChatValue"] = "Nội dung Chat", ["ShowLikesRequired"] = "Like yêu cầu", ["ShowAllLikesRequired"] = "Tổng like yêu cầu",
            ["CanvasBackground"] = "Màu nền canvas", ["EventCardBackground"] = "Màu nền ô sự kiện", ["ChooseOverlayLayout"] = "Chọn bố cục overlay", ["SaveOverlaySettings"] = "Lưu tùy chỉnh overlay", ["OverlayColorInvalid"] = "Hãy nhập Transparent, tên màu, #RRGGBB hoặc #AARRGGBB.", ["OverlaySettingsSummary"] = "Bố cục {0} · {1} cột", ["OverlayLayoutVerticalTotem"] = "Cột dọc hai tầng", ["OverlayLayoutGiftToFunction"] = "Quà → chức năng", ["OverlayLayoutDarkSplit"] = "Hàng chia đôi tối", ["OverlayLayoutArcadeFrame"] = "Khung arcade", ["OverlayLayoutPastelDuo"] = "Cặp ảnh pastel", ["OverlayLayoutCurrencyBadge"] = "Huy hiệu Currency", ["OverlayLayoutNamedSplit"] = "Cặp ảnh có tên", ["OverlayLayoutIconLabel"] = "Lưới icon có nhãn", ["OverlayLayoutGoldenLabel"] = "Ô nhãn vàng", ["OverlayLayoutGiftBadge"] = "Huy hiệu quà bo tròn",
            ["SampleSkeleton"] = "Skeleton", ["SampleTnt"] = "TNT", ["SampleZombie"] = "Zombie", ["SampleClear"] = "Dọn sạch", ["SampleTntRain"] = "Mưa TNT!", ["SampleLose"] = "Thua", ["SampleWin"] = "Thắng",
            ["OpenLibrary"] = "Mở thư viện",
            ["ImportPlugin"] = "Nhập game", ["OpenFolder"] = "Thư mục", ["OpenTerminal"] = "Terminal",
            ["EffectsVolume"] = "Âm lượng hiệu ứng",
            ["EffectsVolumeHint"] = "Âm lượng tổng cho âm thanh event, nghe thử và kiểm tra.",
            ["ColorTransparent"] = "Trong suốt", ["ColorBlack"] = "Đen", ["ColorDark"] = "Tối", ["ColorWhite"] = "Trắng", ["ColorRed"] = "Đỏ",
            ["ColorBlue"] = "Xanh dương", ["ColorGreen"] = "Xanh lá", ["ColorGraphite"] = "Xám than", ["ColorCyan"] = "Xanh cyan", ["ColorMint"] = "Xanh bạc hà",
            ["ColorSoftGreen"] = "Xanh lá nhạt", ["ColorNavy"] = "Xanh navy", ["ColorSlate"] = "Xám xanh", ["ColorPurple"] = "Tím", ["ColorMagenta"] = "Hồng tím",
            ["ColorOrange"] = "Cam", ["ColorGold"] = "Vàng gold", ["ColorTeal"] = "Xanh teal", ["ColorBurgundy"] = "Đỏ burgundy",
            ["ServerConsoleHint"] = "Log Paper trực tiếp và lệnh console Minecraft.", ["ClearConsole"] = "Xóa log", ["ConsoleCommandHint"] = "Nhập lệnh console Minecraft", ["SendCommand"] = "Gửi lệnh",
            ["EditPreset"] = "Sửa preset", ["EditTrigger"] = "Sửa kích hoạt", ["EditFunction"] = "Sửa chức năng",
            ["MoveEventUp"] = "Di chuyển sự kiện lên", ["MoveEventDown"] = "Di chuyển sự kiện xuống",
            ["SaveFunction"] = "Lưu chức năng", ["SaveTrigger"] = "Lưu kích hoạt",
            ["TriggerEditorHint"] = "Chọn và cấu hình sự kiện TikTok cho hàng này.",
            ["SelectImage"] = "Chọn", ["AddCommand"] = "Thêm lệnh", ["Command"] = "Lệnh", ["ClickEventParts"] = "Nhấn Trigger, Function hoặc Audio để sửa", ["TikTokLiveConnection"] = "Kết nối TikTok LIVE", ["MinecraftLocalServer"] = "Máy chủ Minecraft cục bộ", ["Vertical"] = "Dọc", ["Transparent"] = "Trong suốt", ["Variables"] = "{}", ["InsertVariable"] = "Chèn biến",
            ["DeleteCommand"] = "Xóa lệnh", ["DuplicateCommand"] = "Nhân đôi lệnh", ["TestCommand"] = "Chạy lệnh này", ["SelectUploadedImage"] = "Chọn ảnh function", ["ImageLibraryHint"] = "Chọn ảnh đã tải lên hoặc ảnh command của game chính thức. Ảnh trên server sẽ được lưu cục bộ khi chọn.", ["NoUploadedImages"] = "Không có ảnh đã tải lên hoặc ảnh command chính thức.",
            ["DeleteUploadedImage"] = "Xóa ảnh đã tải lên",
            ["ImageDeleted"] = "Đã xóa {0}.",
            ["MediaInUseDeleteBlocked"] = "Tệp này vẫn đang được một preset hoặc overlay đã lưu sử dụng. Hãy gỡ liên kết đó trước khi xóa.",
            ["Custom"] = "Tùy chỉnh",
            ["CustomTriggerTitle"] = "Kích hoạt sự kiện tùy chỉnh",
            ["CustomTriggerDescription"] = "Chạy khi TikTok Bridge gửi sự kiện có tên đã đặt; có thể lọc thêm theo nội dung payload.",
            ["CustomEventName"] = "Tên sự kiện tùy chỉnh",
            ["PayloadContains"] = "Payload chứa (không bắt buộc)",
            ["SelectInLibrary"] = "Chọn trong thư viện", ["CommandLibrary"] = "Thư viện lệnh Minecraft", ["CommandLibraryHint"] = "Chọn một hành động có sẵn. H2STREAM sẽ thêm lệnh và dùng ảnh đó cho chức năng này.", ["SearchCommands"] = "Tìm theo hành động hoặc câu lệnh", ["Category"] = "Danh mục",
            ["SelectCommandHint"] = "Chọn một thẻ để thêm", ["NoLibraryCommands"] = "Không có lệnh phù hợp.", ["CommandLibrarySummary"] = "{0:N0}/{1:N0} hành động · 8 mục mỗi hàng",
            ["CommandLibraryAdded"] = "Đã thêm {0} từ thư viện lệnh.",
            ["Mobs"] = "Sinh vật", ["Equipment"] = "Trang bị", ["ItemsAndEffects"] = "Vật phẩm & hiệu ứng",
			["GiftCountry"] = "Quốc gia của danh sách quà",
            ["Alerts"] = "Cảnh báo",
            ["EventAlert"] = "Cảnh báo sự kiện",
            ["EventAlertHint"] = "Chọn ảnh hoặc video rồi Lưu cảnh báo để tự động bật.",
            ["EnableAlert"] = "Bật cảnh báo cho sự kiện này", ["AlertMediaDuration"] = "Theo media · phát một lần", ["UseGiftImage"] = "Dùng ảnh quà đang chọn",
            ["AlertRepeatHint"] = "Cảnh báo chỉ chạy một lần cho mỗi sự kiện, kể cả khi chức năng Minecraft lặp nhiều lần.",
            ["DisplayDuration"] = "Thời gian hiển thị (ms)", ["AlertAnimation"] = "Animation hiển thị", ["ShowAlertUsername"] = "Hiện tên người kích hoạt", ["ShowAlertEventName"] = "Hiện tên event", ["ShowAlertBrand"] = "Hiện Logo + H2STREAM", ["AlertSelectToEnable"] = "Chỉnh tùy chọn, rồi nhấn chọn media để áp dụng cảnh báo.",
            ["UploadImage"] = "Tải ảnh lên", ["UploadVideo"] = "Tải video lên", ["MediaLibrary"] = "Thư viện ảnh và video",
            ["SaveAlert"] = "Lưu cảnh báo", ["UnselectAlert"] = "Bỏ chọn cảnh báo", ["SelectAlertMedia"] = "Hãy chọn ảnh, GIF hoặc video cho cảnh báo.",
            ["OverlayEvent"] = "Sự kiện overlay", ["OverlayEventHint"] = "Cập nhật giá trị overlay hoặc bắt đầu Gacha mỗi khi event kích hoạt.", ["WinControlOverlay"] = "Điều khiển Win Count", ["TimerControlOverlay"] = "Điều khiển Countdown", ["GachaControlOverlay"] = "Bắt đầu Gacha Overlay", ["GachaAnimationDuration"] = "Thời gian animation (giây)",
            ["Operation"] = "Phép tính", ["Value"] = "Giá trị", ["CopyAlertsUrl"] = "Sao chép URL Alerts", ["AlertsUrlCopied"] = "Đã sao chép URL overlay Alerts.",
            ["PlayerQueue"] = "Phát lần lượt", ["PlayerOverlap"] = "Phát chồng nhau", ["PlayQuantity"] = "Số lượt Play", ["PlayQuantityHint"] = "1–200 lượt chạy toàn bộ event. Mỗi lượt giữ số lần lặp function đã đặt.", ["CancelRepeatedEventsHint"] = "Huỷ mọi lượt Play lặp đang chạy và đang chờ. Event LIVE vẫn hoạt động.",
            ["AlertPriority"] = "Ưu tiên alert (0–100)", ["AlertPriorityHint"] = "Số cao hơn được ưu tiên. Nếu bằng nhau, event đứng sau được ngắt alert của event đứng trước.",
            ["AlertVideoLimits"] = "Mỗi video: dưới 20 MB và tối đa 20 giây. Chờ Sẵn sàng rồi nhấn chọn video.", ["AlertVideoChecking"] = "1/3 · Kiểm tra dung lượng và thời lượng…", ["AlertVideoPreparing"] = "2/3 · Chuẩn bị video…", ["AlertVideoUploading"] = "3/3 · Tải video lên overlay…", ["AlertVideoUploadProgress"] = "3/3 · Tải video lên: {0}%", ["AlertVideoReady"] = "Sẵn sàng · Nhấn chọn video để áp dụng cho event.", ["AlertVideoFailed"] = "Chưa áp dụng video: {0}", ["AlertVideoRetry"] = "Nhấn chọn lại video để thử lại, hoặc chọn file khác.",
            ["SoundPriority"] = "Ưu tiên sound (0–100)",
            ["SoundPriorityHint"] = "Số cao hơn được ưu tiên. Nếu bằng nhau, event đứng sau trong preset được ngắt sound của event đứng trước; event đứng trước không được ngắt sound của event đứng sau.",
            ["SoundDuration"] = "Độ dài", ["SoundDurationUnknown"] = "Chưa rõ độ dài", ["SoundSource"] = "Nguồn", ["SoundSort"] = "Sắp xếp trong nhóm",
            ["SoundLengthAll"] = "Mọi độ dài", ["SoundLengthShort"] = "Tối đa 5 giây", ["SoundLengthMedium"] = "Trên 5 đến 15 giây", ["SoundLengthLong"] = "Trên 15 giây",
            ["SoundSourceAll"] = "Tất cả sound", ["SoundUploaded"] = "Đã tải lên", ["SoundSortName"] = "Tên A–Z", ["SoundSortNameDescending"] = "Tên Z–A",
            ["SoundSortShortest"] = "Ngắn nhất trước", ["SoundSortLongest"] = "Dài nhất trước",
            ["ComparisonEquals"] = "Bằng", ["ComparisonContains"] = "Có chứa", ["ComparisonStartsWith"] = "Bắt đầu bằng", ["ComparisonEndsWith"] = "Kết thúc bằng", ["ComparisonRegex"] = "Biểu thức chính quy",
            ["AudienceAnyone"] = "Bất kỳ ai", ["AudienceFollower"] = "Người theo dõi", ["AudienceSuperFan"] = "Super Fan", ["AudienceTopDonator"] = "Người tặng nhiều nhất", ["AudienceSpecificUsername"] = "Tên người dùng cụ thể",
            ["ThresholdRepeat"] = "Lặp lại ở mỗi ngưỡng", ["ThresholdFireOnce"] = "Chỉ chạy một lần", ["BurstQueue"] = "Xếp hàng tối đa 20", ["BurstDrop"] = "Bỏ qua khi đang bận",
            ["AnimationFadeZoom"] = "Mờ dần và phóng", ["AnimationSlideUp"] = "Trượt lên", ["AnimationSlideLeft"] = "Trượt sang trái", ["AnimationPop"] = "Bật ra", ["AnimationBounce"] = "Nảy", ["AnimationNone"] = "Không dùng",
            ["OperationAdd"] = "Cộng", ["OperationSubtract"] = "Trừ", ["OperationMultiply"] = "Nhân", ["OperationDivide"] = "Chia",
            ["RarityWhite"] = "Trắng", ["RarityGreen"] = "Xanh lá", ["RarityBlue"] = "Xanh dương", ["RarityPurple"] = "Tím", ["RarityYellow"] = "Vàng", ["RarityRed"] = "Đỏ",
            ["OverlayActionGacha"] = "Gacha", ["OverlayActionTimer"] = "Hẹn giờ", ["OverlayActionWin"] = "Thắng",
            ["StyleModern"] = "Hiện đại", ["StyleAngled"] = "Góc cạnh", ["StyleNeon"] = "Neon", ["StyleCandy"] = "Kẹo ngọt", ["StyleMinimal"] = "Tối giản",
            ["StyleGlass"] = "Kính", ["StyleCircularGoal"] = "Vòng tròn tiến trình", ["StyleArcGoal"] = "Cung tròn tiến trình", ["StyleSoftPill"] = "Viên mềm",
            ["StyleFlatMinimal"] = "Phẳng tối giản", ["StyleOutline"] = "Viền", ["StyleCleanCard"] = "Thẻ sạch", ["StyleCyber"] = "Cyber",
            ["StyleSegmented"] = "Phân đoạn", ["StylePixelMinecraft"] = "Pixel Minecraft", ["StyleTechHUD"] = "HUD công nghệ", ["StyleBadge"] = "Huy hiệu", ["StyleJetBlue"] = "Xanh phản lực",
            ["StyleGoldStrike"] = "Sắc vàng", ["StyleCosmicRose"] = "Hồng vũ trụ", ["StyleDigital"] = "Kỹ thuật số", ["StyleOutlined"] = "Viền nét",
            ["StyleGoldenTrophy"] = "Cúp vàng", ["StyleCompact"] = "Gọn", ["StyleCarbonHUD"] = "HUD carbon", ["StyleArcade"] = "Trò chơi điện tử",
            ["StyleHorizontal"] = "Ngang", ["StyleCircle"] = "Tròn", ["StyleSquare"] = "Vuông", ["StyleCarousel"] = "Băng chuyền", ["StyleRibbon"] = "Dải băng", ["StyleCards"] = "Thẻ",
            ["StyleClassicVertical"] = "Dọc cổ điển", ["StyleArenaWide"] = "Đấu trường rộng", ["StyleChampionship"] = "Vô địch", ["StyleNeonGrid"] = "Lưới neon", ["StyleLeaderboard"] = "Bảng xếp hạng", ["StylePodium"] = "Bục xếp hạng",
            ["StyleStyle1"] = "Mẫu 1", ["StyleStyle2"] = "Mẫu 2", ["StyleStyle3"] = "Mẫu 3", ["StyleStyle4"] = "Mẫu 4", ["StyleStyle5"] = "Mẫu 5", ["StyleStyle6"] = "Mẫu 6", ["StyleStyle7"] = "Mẫu 7", ["StyleStyle8"] = "Mẫu 8", ["StyleStyle9"] = "Mẫu 9", ["StyleStyle10"] = "Mẫu 10",
            ["PaletteCyber"] = "Công nghệ", ["PaletteCandy"] = "Kẹo ngọt", ["PaletteMint"] = "Bạc hà", ["PaletteSunset"] = "Hoàng hôn", ["PaletteRoyal"] = "Hoàng gia", ["PaletteMono"] = "Đơn sắc",
            ["PaletteChampionship"] = "Vô địch", ["PaletteArctic"] = "Bắc cực", ["PaletteCrimson"] = "Đỏ thẫm", ["PaletteEmerald"] = "Ngọc lục bảo",
            ["FileTypeAudio"] = "Âm thanh", ["FileTypeImages"] = "Hình ảnh", ["FileTypeVideos"] = "Video", ["FileTypeImagesAndGif"] = "Hình ảnh và GIF",
            ["FileTypeJavaArchive"] = "Tệp lưu trữ Java", ["FileTypeJavaExecutable"] = "Chương trình Java", ["FileTypeMinecraftPlugin"] = "Plugin Minecraft", ["FileTypeH2StreamPreset"] = "Preset H2STREAM",
            ["PlansAndLimits"] = "Gói & giới hạn", ["PlansAndLimitsSubtitle"] = "So sánh toàn bộ gói H2STREAM. Giới hạn được áp dụng ngay mà không xóa dữ liệu đã lưu.",
            ["CurrentPlan"] = "HIỆN TẠI", ["CurrentPlanFormat"] = "Gói hiện tại: {0}", ["ExpiresFormat"] = "Hết hạn: {0}", ["NoPlanExpiry"] = "Không có ngày hết hạn",
            ["NoExpiryShort"] = "Không thời hạn", ["OneDayLeft"] = "Còn 1 ngày", ["DaysLeft"] = "Còn {0} ngày", ["TikTokNotConfigured"] = "Chưa lưu TikTok", ["TikTokSavedAccount"] = "Tài khoản TikTok đã lưu",
            ["PlanOption"] = "Tùy chọn\\Gói", ["PlanTime"] = "Thời hạn", ["PlanOneMonth"] = "1 tháng", ["PlanOneYear"] = "1 năm", ["PlanTenYears"] = "10 năm",
            ["PlanPerMonth"] = "/ tháng", ["PlanPerYear"] = "/ năm", ["PlanMonthly"] = "Theo tháng", ["PlanYearly"] = "Theo năm", ["PlanBillingCycle"] = "Chu kỳ thanh toán", ["PlanOverlayLayout"] = "Bố cục overlay",
            ["PlanOverlayColumns"] = "Số cột", ["PlanOverlayFont"] = "Phông chữ", ["PlanCardSpacing"] = "Khoảng cách card", ["PlanOverlayAnimation"] = "Hiệu ứng card", ["PlanOverlayFlags"] = "Điều khiển ẩn/hiện (6)", ["PlanOverlayColors"] = "Điều chỉnh màu (3)",
            ["PlanCustomizeTab"] = "Tùy chỉnh tab Overlay", ["PlanChatCommand"] = "Lệnh chat", ["PlanRequired"] = "Bắt buộc", ["PlanOptional"] = "Tùy chọn", ["PlanAll"] = "Tất cả",
            ["PlanEventsPerPreset"] = "Event/preset", ["PlanCommandsPerEvent"] = "Lệnh/event", ["PlanBrand"] = "Logo + H2STREAM", ["PlanOn"] = "BẬT", ["PlanOff"] = "TẮT", ["PlanLockedOn"] = "Khóa BẬT", ["PlanOnOff"] = "BẬT / TẮT",
            ["PlanStartGachaOverlay"] = "Overlay event - bắt đầu Gacha overlay", ["PlanGachaOverlay"] = "Gacha Overlay", ["PlanChatComments"] = "Bình luận chat", ["PlanPluginGroupOne"] = "Plugin: H2Jump, H2Draw, H2Gate, H2Grow, H2Subway",
            ["PlanPluginGroupTwo"] = "Plugin: H2Fly, H2TNT, H2Templerun, H2Crossy", ["PlanMonthlyPrice"] = "Giá theo tháng", ["PlanYearlyPrice"] = "Giá theo năm", ["PlanPrice"] = "Giá",
            ["UpgradePlan"] = "Nâng cấp gói", ["SelectPlan"] = "Chọn gói", ["BuyPlan"] = "Mua gói", ["OpeningCheckout"] = "Đang mở trang thanh toán bảo mật...", ["WaitingForPayment"] = "Hãy hoàn tất thanh toán trong trình duyệt. H2STREAM sẽ tự cập nhật gói.", ["PlanUpdated"] = "Gói H2STREAM của bạn đã được cập nhật.", ["DowngradeScheduled"] = "Gói thấp hơn sẽ có hiệu lực vào {0}.", ["PlanFeatured"] = "NỔI BẬT",
            ["PlanFREEDescription"] = "Bắt đầu livestream với các công cụ H2STREAM thiết yếu.", ["PlanPRODescription"] = "Thêm preset, giọng đọc và tùy chỉnh overlay.", ["PlanPREMIUMDescription"] = "Mở khóa toàn bộ công cụ creator và gaming.",
            ["PlanPresetLimitFormat"] = "{0} preset", ["PlanEventLimitFormat"] = "{0} event mỗi preset", ["PlanCommandLimitFormat"] = "{0} lệnh mỗi event", ["PlanLayoutLimitFormat"] = "{0} bố cục overlay", ["PlanLimitReached"] = "Đã đạt giới hạn của gói {0}.", ["PlanRequiredBadge"] = "Cần gói {0}", ["UsageFormat"] = "{0}/{1}",
            ["StartupStarting"] = "Đang khởi động H2STREAM…", ["StartupLoadingSettings"] = "Đang tải cài đặt…", ["StartupPreparing"] = "Đang chuẩn bị overlay và media…", ["StartupOpening"] = "Đang mở không gian làm việc…"
        };
        // Keys added after both initializers, mostly as English and Vietnamese pairs. Indexer
        // assignment adds a missing key or overwrites an existing one. The order within a pair
        // does not matter, because everything is in place before Core copies English below;
        // ResumeCheckout, for instance, gets its Vietnamese text several lines after its English
        // text.
        en["BillingManagement"] = "Payments and subscription";
        vi["BillingManagement"] = "Thanh toán và gói đăng ký";
        en["AccountInformation"] = "Account information";
        vi["AccountInformation"] = "Thông tin tài khoản";
        en["SigningOut"] = "Signing out…";
        vi["SigningOut"] = "Đang đăng xuất…";
        en["ManageSubscription"] = "Manage subscription / invoices";
        vi["ManageSubscription"] = "Quản lý gói / hoá đơn";
        en["CheckPayment"] = "Check payment / refresh";
        vi["CheckPayment"] = "Kiểm tra thanh toán / làm mới";
        en["ResumeCheckout"] = "Resume payment";
        // Both languages keep {0} before {1}. TranslateFrom matches placeholders by number, not by
        // position, so a translation could reorder them and still receive the right values.
        en["BuyPlanResumeHint"] = "Your {0} ({1}) checkout is still open. Buy Plan reopens it when the plan and billing cycle match. For a different selection, H2STREAM cancels the unpaid checkout before opening a new one.";
        vi["BuyPlanResumeHint"] = "Checkout {0} ({1}) đang chờ. Mua gói sẽ mở lại khi gói và chu kỳ trùng khớp. Nếu chọn khác, H2STREAM huỷ checkout chưa thanh toán trước khi mở checkout mới.";
        en["ReplacingCheckout"] = "Verifying and cancelling the previous unpaid checkout before opening your new selection…";
        vi["ReplacingCheckout"] = "Đang xác minh và huỷ checkout cũ chưa thanh toán trước khi mở lựa chọn mới…";
        en["CheckoutSelectionMismatch"] = "The checkout does not match your selected plan and billing cycle. It was not opened. Check payment and try again.";
        vi["CheckoutSelectionMismatch"] = "Checkout không khớp gói và chu kỳ đã chọn nên chưa được mở. Hãy kiểm tra thanh toán và thử lại.";
        en["BillingUpgradeTo"] = "Your new plan";
        vi["BillingUpgradeTo"] = "Gói mới của bạn";
        en["BillingPayNow"] = "Pay now";
        vi["BillingPayNow"] = "Thanh toán ngay";
        en["BillingRecurringTotal"] = "Recurring total";
        vi["BillingRecurringTotal"] = "Tổng tiền gia hạn";
        en["BillingUpgradeChargeNotice"] = "Paddle will charge your saved payment method after you confirm. Your plan changes only after the server verifies payment.";
        vi["BillingUpgradeChargeNotice"] = "Paddle sẽ thu tiền từ phương thức đã lưu sau khi bạn xác nhận. Gói chỉ đổi sau khi máy chủ xác minh thanh toán.";
        en["BillingConfirmAndPay"] = "Confirm and pay";
        vi["BillingConfirmAndPay"] = "Xác nhận và thanh toán";
        vi["ResumeCheckout"] = "Tiếp tục thanh toán";
        en["CancelCheckout"] = "Cancel unpaid checkout";
        vi["CancelCheckout"] = "Huỷ checkout chưa thanh toán";
        en["CheckoutExpiresAt"] = "Checkout expires at {0}. Processing payments are verified before cancellation.";
        vi["CheckoutExpiresAt"] = "Checkout hết hạn lúc {0}. Giao dịch đang xử lý được xác minh trước khi huỷ.";
        en["BillingActionPending"] = "Billing changes are still being verified. Use Check payment or contact support before purchasing again.";
        vi["BillingActionPending"] = "Thay đổi thanh toán đang được xác minh. Hãy kiểm tra lại hoặc liên hệ hỗ trợ trước khi mua tiếp.";
        en["CheckoutCancelled"] = "Unpaid checkout cancelled or expired. You can start a new purchase.";
        vi["CheckoutCancelled"] = "Checkout chưa thanh toán đã huỷ hoặc hết hạn. Bạn có thể bắt đầu giao dịch mới.";
        en["BillingPolicyWindow"] = "Refund request window for this purchase: {0} hours. Policy: {1}. Existing invoices keep their original terms.";
        vi["BillingPolicyWindow"] = "Thời hạn yêu cầu hoàn tiền của giao dịch: {0} giờ. Chính sách: {1}. Hóa đơn cũ giữ điều khoản đã lưu.";
        en["BillingPriceNote"] = "Base prices are synchronized from the payment provider. Final taxes and total are shown at checkout.";
        // The escaped line breaks make this a multi-line message. Regex.Escape turns them into \n
        // in the TextIndex pattern, and the Singleline option lets a captured value span line
        // breaks as well.
        en["BillingConfirmUpgrade"] = "Upgrade to {0}?\n\nPay now: {1}\nRecurring total: {2} ({3})\n\nPaddle will charge your saved payment method after you confirm. The plan changes only after payment is verified.";
        vi["BillingConfirmUpgrade"] = "Nâng cấp lên {0}?\n\nThanh toán ngay: {1}\nTổng tiền gia hạn: {2} ({3})\n\nPaddle sẽ thu tiền từ phương thức đã lưu sau khi bạn xác nhận. Gói chỉ đổi sau khi thanh toán được xác minh.";
        vi["BillingPriceNote"] = "Giá cơ bản được đồng bộ từ nhà cung cấp. Thuế và tổng tiền cuối cùng hiển thị tại checkout.";
        en["BillingInvoice"] = "Paid invoice";
        vi["BillingInvoice"] = "Hoá đơn đã thanh toán";
        en["RefundReason"] = "Reason for refund request";
        vi["RefundReason"] = "Lý do yêu cầu hoàn tiền";
        en["RequestRefund"] = "Send refund request";
        vi["RequestRefund"] = "Gửi yêu cầu hoàn tiền";
        en["RefundRequestHint"] = "Eligible invoices follow the server refund policy. Requests require administrator review; money is not refunded automatically. For other invoices, contact support.";
        vi["RefundRequestHint"] = "Hoá đơn hợp lệ theo chính sách hoàn tiền của server. Yêu cầu cần admin xét duyệt, không tự động hoàn tiền. Với hoá đơn khác, hãy liên hệ hỗ trợ.";
        en["BillingServerRequired"] = "Payment verification requires the updated account server. Please contact the administrator.";
        vi["BillingServerRequired"] = "Xác minh thanh toán cần server tài khoản đã cập nhật. Hãy liên hệ quản trị viên.";
        en["WaitingForApproval"] = "Approve the subscription change in your browser. Waiting for payment confirmation.";
        vi["WaitingForApproval"] = "Hãy xác nhận đổi gói trong trình duyệt. Đang chờ xác nhận thanh toán.";
        en["PaymentNotConfirmed"] = "Payment has not been confirmed yet. Use Check payment to try again; a delayed confirmation can still update your plan.";
        vi["PaymentNotConfirmed"] = "Chưa nhận được xác nhận thanh toán. Nhấn Kiểm tra thanh toán để thử lại; xác nhận đến chậm vẫn có thể cập nhật gói.";
        en["PaymentNeedsReview"] = "The payment needs provider review. Check again or contact support before starting another payment.";
        vi["PaymentNeedsReview"] = "Giao dịch cần kiểm tra với nhà cung cấp. Kiểm tra lại hoặc liên hệ hỗ trợ trước khi thanh toán lại.";
        en["PaymentFailed"] = "Payment was not completed. Your existing paid access is preserved.";
        vi["PaymentFailed"] = "Thanh toán chưa hoàn tất. Quyền đã thanh toán trước đó được giữ nguyên.";
        en["PaymentRefunded"] = "This payment has been refunded.";
        vi["PaymentRefunded"] = "Giao dịch này đã được hoàn tiền.";
        en["BillingCancelledUntil"] = "Renewal is cancelled. Access until {0}.";
        vi["BillingCancelledUntil"] = "Đã tắt gia hạn. Quyền sử dụng đến {0}.";
        en["BillingRenewsAt"] = "Next renewal: {0}.";
        vi["BillingRenewsAt"] = "Gia hạn tiếp theo: {0}.";
        en["BillingNoSubscription"] = "No subscription is currently linked to this account.";
        vi["BillingNoSubscription"] = "Chưa có gói đăng ký liên kết với tài khoản này.";
        en["BillingTestMode"] = "Test payments";
        vi["BillingTestMode"] = "Thanh toán thử nghiệm";
        en["BillingRefundStatus"] = "Refund request";
        vi["BillingRefundStatus"] = "Yêu cầu hoàn tiền";
        en["RefundRequestSent"] = "Refund request sent for administrator review.";
        vi["RefundRequestSent"] = "Đã gửi yêu cầu hoàn tiền để admin xét duyệt.";
        // Keys ending in an uppercase state name. The indexer compares keys ignoring case, so a
        // lookup with any casing of the suffix finds the same entry.
        en["BillingRefundPENDING"] = "Pending review";
        vi["BillingRefundPENDING"] = "Chờ xét duyệt";
        en["BillingRefundPROCESSING"] = "Processing";
        vi["BillingRefundPROCESSING"] = "Đang xử lý";
        en["BillingRefundAWAITING_WEBHOOK"] = "Waiting for provider confirmation";
        vi["BillingRefundAWAITING_WEBHOOK"] = "Chờ nhà cung cấp xác nhận";
        en["BillingRefundREVIEW_REQUIRED"] = "Provider review required";
        vi["BillingRefundREVIEW_REQUIRED"] = "Cần kiểm tra với nhà cung cấp";
        en["BillingRefundCOMPLETED"] = "Completed";
        vi["BillingRefundCOMPLETED"] = "Đã hoàn tất";
        en["BillingRefundREJECTED"] = "Rejected";
        vi["BillingRefundREJECTED"] = "Đã từ chối";
        // Texts for the stages of an in-app update, each given in English and Vietnamese.
        en["StoreUpdateQueued"] = "Waiting for Microsoft Store…";
        vi["StoreUpdateQueued"] = "Đang chờ Microsoft Store…";
        en["StoreUpdateDownloading"] = "Downloading update from Microsoft Store…";
        vi["StoreUpdateDownloading"] = "Đang tải bản cập nhật từ Microsoft Store…";
        en["StoreUpdateDeploying"] = "Installing update. Windows is preparing the new version…";
        vi["StoreUpdateDeploying"] = "Đang cài đặt. Windows đang chuẩn bị phiên bản mới…";
        en["StoreUpdateManagedByWindows"] = "Progress is reported by Windows. Please keep this window open.";
        vi["StoreUpdateManagedByWindows"] = "Tiến độ do Windows cung cấp. Vui lòng giữ cửa sổ này mở.";
        // Keys the views and view models ask for that had no text; the other languages show them
        // in English until translated.
        en["Yes"] = "Yes";
        en["No"] = "No";
        en["AutomaticLanguage"] = "Automatic";
        en["UnexpectedError"] = "An unexpected error occurred.";
        en["AlertTriggerPlanHint"] = "Alerts on this trigger need a higher plan. Gift triggers can always show an alert.";
        en["AllTypes"] = "All types";
        en["GIF"] = "GIF";
        en["AnyDuration"] = "Any length";
        en["DurationUnder3"] = "Up to 3 seconds";
        en["Duration3to6"] = "Over 3 to 6 seconds";
        en["Duration6to10"] = "Over 6 to 10 seconds";
        en["DurationOver10"] = "Over 10 seconds";
        en["DurationNotApplicable"] = "No length";
        en["AllSources"] = "All sources";
        en["BuiltIn"] = "Built-in";
        en["Uploaded"] = "Uploaded";
        en["CommandNewlinesTitle"] = "Line breaks in commands";
        en["CommandNewlinesMessage"] = "Some commands contain line breaks, but each Minecraft command must be a single line. Replace the line breaks with spaces and save?";
        en["RemoveNewlinesAndSave"] = "Replace line breaks and save";
        en["CommandInvalidCharacter"] = "A command contains an invalid character. Remove it and save again.";
        // Two numeric items separated by literal text. The resulting pattern can only split a
        // shown sentence at the literal " command slots, but only " between them, so each number
        // is captured separately.
        en["LibraryCommandSlotsRequired"] = "This action needs {0} command slots, but only {1} are free on your plan.";
        en["GameRulesStartServer"] = "Start the Minecraft server to read and change its game rules.";
        en["GameRulesUnavailable"] = "The game rules could not be read or changed. Check the server console.";
        en["LocalAlertsUnavailable"] = "The local overlay server could not start. Another program may be using its port.";
        en["TikTokIdSyncFailed"] = "The TikTok ID was saved on this computer but could not be synced to your account.";
        en["PresetLanguageTitle"] = "Preset language";
        en["PresetLanguagePrompt"] = "Use {0} for the function names of this preset? Choose No to keep them in English.";
        en["ReplaceGamesTitle"] = "Replace games";
        // {1} comes before {0}, and {0} appears twice. TextIndex therefore names the first capture
        // p1 and the second p0, and matches the repeat with a back-reference to p0. A sentence
        // that names one game after "adding" and a different one after "next to" does not match
        // this template and is returned untranslated.
        en["ReplaceGamesPrompt"] = "These games are already on the server: {1}. Remove them before adding {0}? Choose No to keep them next to {0}.";
        en["ResetServer"] = "Reset server";
        en["ResetServerConfirm"] = "Delete everything in {0} and install a fresh PaperMC server? Worlds, plugins and settings in this folder are lost.";
        en["ResettingServer"] = "Resetting the Minecraft server…";
        en["ServerResetComplete"] = "The Minecraft server was reset.";
        en["ServerOperationFailed"] = "The server operation failed. Check the server folder and try again.";
        en["ServerSlotsTitle"] = "Minecraft server slots";
        en["ServerSlotsSummary"] = "Your account has {0} registered Minecraft servers; your plan allows {1}.";
        en["ServerSlotsSelect"] = "Select at least {0} servers to release.";
        en["ServerSlotsLastSeen"] = "Last seen {0}";
        en["ServerSlotsConfirm"] = "Release the selected servers from my account.";
        en["ServerSlotsReplace"] = "Release and continue";
        en["WorldSeed"] = "World seed";
        // {command} has no digits, so Placeholder ignores it. This text is indexed as an exact
        // string and is translated only when it appears verbatim.
        en["AllowViewerCommands"] = "Allow viewer commands ({command})";
        en["ViewerCommandAllowlist"] = "Allowed viewer command names (comma-separated)";
        en["GiftComboCounting"] = "Count gifts while a combo is still running";
        en["ColorPalette"] = "Color palette";
        en["PaletteMix"] = "Color mix";
        en["PaletteOcean"] = "Ocean";
        en["PaletteLagoon"] = "Lagoon";
        en["PalettePeach"] = "Peach";
        en["PaletteLavender"] = "Lavender";
        en["PaletteAurora"] = "Aurora";
        en["PaletteCoral"] = "Coral";
        en["PaletteMidnight"] = "Midnight";
        en["PaletteRose"] = "Rose";
        // PaletteGold reads the same "Gold" as ColorGold and a color key below. The exact-match
        // index and StudioSourceKeys each keep only one key for that text, so reverse lookups of
        // "Gold" resolve through whichever key they met first.
        en["PaletteGold"] = "Gold";
        en["PaletteFlame"] = "Flame";
        en["PaletteGlacier"] = "Glacier";
        en["PaletteOrchid"] = "Orchid";
        en["PaletteForest"] = "Forest";
        en["RuleKeepInventory"] = "Keep inventory";
        en["RuleKeepInventoryHelp"] = "Players keep their items and experience when they die.";
        en["RuleMobSpawning"] = "Mob spawning";
        en["RuleMobSpawningHelp"] = "Mobs spawn naturally in the world.";
        en["RuleMobGriefing"] = "Mob griefing";
        en["RuleMobGriefingHelp"] = "Mobs such as creepers and endermen can change or destroy blocks.";
        en["RuleMobLoot"] = "Mob loot";
        en["RuleMobLootHelp"] = "Mobs drop items when they are killed.";
        en["RuleDaylightCycle"] = "Daylight cycle";
        en["RuleDaylightCycleHelp"] = "The time of day advances.";
        en["RuleWeatherCycle"] = "Weather cycle";
        en["RuleWeatherCycleHelp"] = "The weather changes over time.";
        en["RuleCommandFeedback"] = "Command feedback";
        en["RuleCommandFeedbackHelp"] = "Players see the results of commands in chat.";
        en["RuleImmediateRespawn"] = "Immediate respawn";
        en["RuleImmediateRespawnHelp"] = "Players respawn at once, without the death screen.";
        en["MinecraftColorBlack"] = "Black";
        en["MinecraftColorDarkBlue"] = "Dark blue";
        en["MinecraftColorDarkGreen"] = "Dark green";
        en["MinecraftColorDarkAqua"] = "Dark aqua";
        en["MinecraftColorDarkRed"] = "Dark red";
        en["MinecraftColorDarkPurple"] = "Dark purple";
        en["MinecraftColorGold"] = "Gold";
        en["MinecraftColorGray"] = "Gray";
        en["MinecraftColorDarkGray"] = "Dark gray";
        en["MinecraftColorBlue"] = "Blue";
        en["MinecraftColorGreen"] = "Green";
        en["MinecraftColorAqua"] = "Aqua";
        en["MinecraftColorRed"] = "Red";
        en["MinecraftColorLightPurple"] = "Light purple";
        en["MinecraftColorYellow"] = "Yellow";
        en["MinecraftColorWhite"] = "White";
        en["MinecraftChatEventGift"] = "Gift";
        en["MinecraftChatEventFollow"] = "New follower";
        en["MinecraftChatEventShare"] = "LIVE shared";
        en["MinecraftChatEventSubscribe"] = "New subscriber";
        en["MinecraftChatEventReconnect"] = "Reconnecting to TikTok";
        en["SpeechEveryone"] = "Everyone";
        en["SpeechFollowers"] = "Followers";
        en["SpeechSubscribers"] = "Subscribers";
        en["SpeechTextAndNumbers"] = "Letters and numbers";
        en["SpeechLettersOnly"] = "Letters only";
        en["SpeechReadLinks"] = "Read links";
        en["SpeechRemoveLinks"] = "Remove links";
        en["SpeechSkipLinks"] = "Skip messages with links";
        en["GameRules"] = "Game rules";
        en["MinecraftChat"] = "Minecraft chat";
        en["MinecraftChatForAllPlayers"] = "Show the messages to all players";
        en["AudienceFriend"] = "Friend";
        en["TikTokAutoReconnect"] = "Reconnect to TikTok automatically";
        en["Limit"] = "Number shown";
        en["SpeechPitch"] = "Speech pitch";
        en["SpeechAdvanced"] = "Advanced chat speech";
        en["SpeechRemoveEmoji"] = "Remove emoji";
        en["SpeechRemoveSymbols"] = "Remove symbols";
        en["SpeechPreventSpam"] = "Prevent spam";
        en["SpeechDropOldest"] = "Drop the oldest message when the queue is full";
        en["SpeechCharacterLimit"] = "Maximum characters";
        en["SpeechQueueLength"] = "Queue length";
        en["SpeechQueueAge"] = "Skip messages older than (seconds)";
        // Order matters. Core assigns its arguments to these keys by position, so the first
        // argument of each call becomes Dashboard, the second Presets, and so on through
        // EffectsVolume, twenty-one keys in all.
        var coreKeys = new[] { "Dashboard", "Presets", "Overlays", "Settings", "Language", "SaveSettings", "ConnectTikTok", "MinecraftLocalServer", "StartServer", "StopServer", "EditFunction", "Commands", "AddCommand", "SelectInLibrary", "CommandLibrary", "Search", "Cancel", "Select", "Category", "TextToSpeech", "EffectsVolume" };
        // Copies the whole English table, then overwrites the first Math.Min(coreKeys.Length,
        // values.Length) core keys with the given texts. With fewer arguments the remaining core
        // keys stay English; extra arguments are ignored, and arguments are matched only by
        // position. Each call returns an independent copy, so a later change to one language
        // reaches no other.
        Dictionary<string, string> Core(params string[] values) { var result = new Dictionary<string, string>(en, StringComparer.OrdinalIgnoreCase); for (var i = 0; i < Math.Min(coreKeys.Length, values.Length); i++) result[coreKeys[i]] = values[i]; return result; }
        // The outer table compares codes ignoring case. en is stored as the same instance built
        // above, and CompleteCatalog may later replace it with a merged copy.
        var catalog = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase) { ["en"] = en };
        // Passes all twenty-one core texts in coreKeys order, so ダッシュボード lands on Dashboard and
        // エフェクト音量 on EffectsVolume. Every other key keeps its English text unless an embedded
        // overlay supplies one, so TranslateText into this language returns most English sentences
        // unchanged.
        catalog["ja"] = Core("ダッシュボード", "プリセット", "オーバーレイ", "設定", "言語", "設定を保存", "TikTokに接続", "Minecraftローカルサーバー", "サーバーを起動", "サーバーを停止", "機能を編集", "Minecraftコマンド", "コマンドを追加", "ライブラリから選択", "Minecraftコマンドライブラリ", "検索", "キャンセル", "選択", "カテゴリ", "チャット読み上げ", "エフェクト音量");
        catalog["de"] = Core("Dashboard", "Voreinstellungen", "Overlays", "Einstellungen", "Sprache", "Einstellungen speichern", "TikTok verbinden", "Lokaler Minecraft-Server", "Server starten", "Server stoppen", "Funktion bearbeiten", "Minecraft-Befehle", "Befehl hinzufügen", "Aus Bibliothek wählen", "Minecraft-Befehlsbibliothek", "Suchen", "Abbrechen", "Auswählen", "Kategorie", "Chat-Sprachausgabe", "Effektlautstärke");
        catalog["fr"] = Core("Tableau de bord", "Préréglages", "Overlays", "Paramètres", "Langue", "Enregistrer les paramètres", "Connecter TikTok", "Serveur Minecraft local", "Démarrer le serveur", "Arrêter le serveur", "Modifier la fonction", "Commandes Minecraft", "Ajouter une commande", "Choisir dans la bibliothèque", "Bibliothèque de commandes Minecraft", "Rechercher", "Annuler", "Sélectionner", "Catégorie", "Synthèse vocale du chat", "Volume des effets");
        catalog["uk"] = Core("Панель", "Пресети", "Оверлеї", "Налаштування", "Мова", "Зберегти налаштування", "Підключити TikTok", "Локальний сервер Minecraft", "Запустити сервер", "Зупинити сервер", "Редагувати функцію", "Команди Minecraft", "Додати команду", "Вибрати з бібліотеки", "Бібліотека команд Minecraft", "Пошук", "Скасувати", "Вибрати", "Категорія", "Озвучення чату", "Гучність ефектів");
        catalog["tr"] = Core("Kontrol paneli", "Ön ayarlar", "Kaplamalar", "Ayarlar", "Dil", "Ayarları kaydet", "TikTok'a bağlan", "Yerel Minecraft sunucusu", "Sunucuyu başlat", "Sunucuyu durdur", "İşlevi düzenle", "Minecraft komutları", "Komut ekle", "Kitaplıktan seç", "Minecraft komut kitaplığı", "Ara", "İptal", "Seç", "Kategori", "Sohbeti seslendir", "Efekt ses düzeyi");
        catalog["es"] = Core("Panel", "Preajustes", "Overlays", "Configuración", "Idioma", "Guardar configuración", "Conectar TikTok", "Servidor local de Minecraft", "Iniciar servidor", "Detener servidor", "Editar función", "Comandos de Minecraft", "Añadir comando", "Seleccionar de la biblioteca", "Biblioteca de comandos de Minecraft", "Buscar", "Cancelar", "Seleccionar", "Categoría", "Texto a voz del chat", "Volumen de efectos");
        catalog["pt"] = Core("Painel", "Predefinições", "Overlays", "Definições", "Idioma", "Guardar definições", "Ligar ao TikTok", "Servidor Minecraft local", "Iniciar servidor", "Parar servidor", "Editar função", "Comandos Minecraft", "Adicionar comando", "Selecionar na biblioteca", "Biblioteca de comandos Minecraft", "Pesquisar", "Cancelar", "Selecionar", "Categoria", "Voz do chat", "Volume dos efeitos");
        catalog["pl"] = Core("Panel", "Ustawienia wstępne", "Nakładki", "Ustawienia", "Język", "Zapisz ustawienia", "Połącz TikTok", "Lokalny serwer Minecraft", "Uruchom serwer", "Zatrzymaj serwer", "Edytuj funkcję", "Polecenia Minecraft", "Dodaj polecenie", "Wybierz z biblioteki", "Biblioteka poleceń Minecraft", "Szukaj", "Anuluj", "Wybierz", "Kategoria", "Czytanie czatu", "Głośność efektów");
        catalog["ru"] = Core("Панель", "Пресеты", "Оверлеи", "Настройки", "Язык", "Сохранить настройки", "Подключить TikTok", "Локальный сервер Minecraft", "Запустить сервер", "Остановить сервер", "Изменить функцию", "Команды Minecraft", "Добавить команду", "Выбрать из библиотеки", "Библиотека команд Minecraft", "Поиск", "Отмена", "Выбрать", "Категория", "Озвучивание чата", "Громкость эффектов");
        catalog["ro"] = Core("Panou", "Presetări", "Suprapuneri", "Setări", "Limbă", "Salvează setările", "Conectează TikTok", "Server Minecraft local", "Pornește serverul", "Oprește serverul", "Editează funcția", "Comenzi Minecraft", "Adaugă comandă", "Selectează din bibliotecă", "Bibliotecă de comenzi Minecraft", "Caută", "Anulează", "Selectează", "Categorie", "Citire chat", "Volum efecte");
        catalog["it"] = Core("Dashboard", "Preimpostazioni", "Overlay", "Impostazioni", "Lingua", "Salva impostazioni", "Connetti TikTok", "Server Minecraft locale", "Avvia server", "Arresta server", "Modifica funzione", "Comandi Minecraft", "Aggiungi comando", "Seleziona dalla libreria", "Libreria comandi Minecraft", "Cerca", "Annulla", "Seleziona", "Categoria", "Lettura chat", "Volume effetti");
        catalog["th"] = Core("แดชบอร์ด", "พรีเซ็ต", "โอเวอร์เลย์", "การตั้งค่า", "ภาษา", "บันทึกการตั้งค่า", "เชื่อมต่อ TikTok", "เซิร์ฟเวอร์ Minecraft ในเครื่อง", "เริ่มเซิร์ฟเวอร์", "หยุดเซิร์ฟเวอร์", "แก้ไขฟังก์ชัน", "คำสั่ง Minecraft", "เพิ่มคำสั่ง", "เลือกจากไลบรารี", "ไลบรารีคำสั่ง Minecraft", "ค้นหา", "ยกเลิก", "เลือก", "หมวดหมู่", "อ่านข้อความแชท", "ระดับเสียงเอฟเฟกต์");
        catalog["ko"] = Core("대시보드", "프리셋", "오버레이", "설정", "언어", "설정 저장", "TikTok 연결", "로컬 Minecraft 서버", "서버 시작", "서버 중지", "기능 편집", "Minecraft 명령어", "명령어 추가", "라이브러리에서 선택", "Minecraft 명령어 라이브러리", "검색", "취소", "선택", "카테고리", "채팅 음성 읽기", "효과음 볼륨");
        catalog["id"] = Core("Dasbor", "Preset", "Overlay", "Pengaturan", "Bahasa", "Simpan pengaturan", "Hubungkan TikTok", "Server Minecraft lokal", "Mulai server", "Hentikan server", "Edit fungsi", "Perintah Minecraft", "Tambah perintah", "Pilih dari pustaka", "Pustaka perintah Minecraft", "Cari", "Batal", "Pilih", "Kategori", "Pembaca chat", "Volume efek");
        // Vietnamese uses the full table built earlier instead of a Core copy. Among the built-in
        // tables it is the one whose text differs from English beyond the core keys.
        catalog["vi"] = vi;
        catalog["cs"] = Core("Přehled", "Předvolby", "Překryvy", "Nastavení", "Jazyk", "Uložit nastavení", "Připojit TikTok", "Místní server Minecraft", "Spustit server", "Zastavit server", "Upravit funkci", "Příkazy Minecraft", "Přidat příkaz", "Vybrat z knihovny", "Knihovna příkazů Minecraft", "Hledat", "Zrušit", "Vybrat", "Kategorie", "Předčítání chatu", "Hlasitost efektů");
        catalog["zh"] = Core("控制面板", "预设", "叠加层", "设置", "语言", "保存设置", "连接 TikTok", "本地 Minecraft 服务器", "启动服务器", "停止服务器", "编辑功能", "Minecraft 命令", "添加命令", "从库中选择", "Minecraft 命令库", "搜索", "取消", "选择", "类别", "聊天朗读", "效果音量");
        catalog["nl"] = Core("Dashboard", "Voorinstellingen", "Overlays", "Instellingen", "Taal", "Instellingen opslaan", "TikTok verbinden", "Lokale Minecraft-server", "Server starten", "Server stoppen", "Functie bewerken", "Minecraft-opdrachten", "Opdracht toevoegen", "Uit bibliotheek kiezen", "Minecraft-opdrachtbibliotheek", "Zoeken", "Annuleren", "Selecteren", "Categorie", "Chat voorlezen", "Effectvolume");
        catalog["hr"] = Core("Nadzorna ploča", "Postavke", "Preklapanja", "Postavke", "Jezik", "Spremi postavke", "Poveži TikTok", "Lokalni Minecraft poslužitelj", "Pokreni poslužitelj", "Zaustavi poslužitelj", "Uredi funkciju", "Minecraft naredbe", "Dodaj naredbu", "Odaberi iz knjižnice", "Knjižnica Minecraft naredbi", "Traži", "Odustani", "Odaberi", "Kategorija", "Čitanje chata", "Glasnoća efekata");
        catalog["sk"] = Core("Prehľad", "Predvoľby", "Prekrytia", "Nastavenia", "Jazyk", "Uložiť nastavenia", "Pripojiť TikTok", "Miestny server Minecraft", "Spustiť server", "Zastaviť server", "Upraviť funkciu", "Príkazy Minecraft", "Pridať príkaz", "Vybrať z knižnice", "Knižnica príkazov Minecraft", "Hľadať", "Zrušiť", "Vybrať", "Kategória", "Čítanie chatu", "Hlasitosť efektov");
        catalog["lt"] = Core("Skydelis", "Išankstiniai nustatymai", "Perdangos", "Nustatymai", "Kalba", "Išsaugoti nustatymus", "Prijungti TikTok", "Vietinis Minecraft serveris", "Paleisti serverį", "Sustabdyti serverį", "Redaguoti funkciją", "Minecraft komandos", "Pridėti komandą", "Pasirinkti iš bibliotekos", "Minecraft komandų biblioteka", "Ieškoti", "Atšaukti", "Pasirinkti", "Kategorija", "Pokalbių skaitymas", "Efektų garsumas");
        catalog["bg"] = Core("Табло", "Предварителни настройки", "Овърлеи", "Настройки", "Език", "Запази настройките", "Свържи TikTok", "Локален Minecraft сървър", "Стартирай сървъра", "Спри сървъра", "Редактирай функция", "Minecraft команди", "Добави команда", "Избери от библиотеката", "Библиотека с Minecraft команди", "Търсене", "Отказ", "Избери", "Категория", "Озвучаване на чата", "Сила на ефектите");
        catalog["ms"] = Core("Papan pemuka", "Pratetap", "Tindanan", "Tetapan", "Bahasa", "Simpan tetapan", "Sambung TikTok", "Pelayan Minecraft tempatan", "Mulakan pelayan", "Hentikan pelayan", "Edit fungsi", "Perintah Minecraft", "Tambah perintah", "Pilih daripada pustaka", "Pustaka perintah Minecraft", "Cari", "Batal", "Pilih", "Kategori", "Bacaan sembang", "Kelantangan kesan");
        catalog["az"] = Core("İdarə paneli", "Ön ayarlar", "Örtüklər", "Parametrlər", "Dil", "Parametrləri saxla", "TikTok-a qoşul", "Yerli Minecraft serveri", "Serveri başlat", "Serveri dayandır", "Funksiyanı redaktə et", "Minecraft əmrləri", "Əmr əlavə et", "Kitabxanadan seç", "Minecraft əmr kitabxanası", "Axtar", "Ləğv et", "Seç", "Kateqoriya", "Söhbəti səsləndir", "Effekt səsi");
        catalog["tl"] = Core("Dashboard", "Mga preset", "Mga overlay", "Mga setting", "Wika", "I-save ang mga setting", "Ikonekta ang TikTok", "Lokal na Minecraft server", "Simulan ang server", "Itigil ang server", "I-edit ang function", "Mga command sa Minecraft", "Magdagdag ng command", "Pumili sa library", "Library ng command sa Minecraft", "Maghanap", "Kanselahin", "Piliin", "Kategorya", "Pagbasa ng chat", "Volume ng effects");
        catalog["sv"] = Core("Instrumentpanel", "Förinställningar", "Overlays", "Inställningar", "Språk", "Spara inställningar", "Anslut TikTok", "Lokal Minecraft-server", "Starta server", "Stoppa server", "Redigera funktion", "Minecraft-kommandon", "Lägg till kommando", "Välj från bibliotek", "Minecraft-kommandobibliotek", "Sök", "Avbryt", "Välj", "Kategori", "Uppläsning av chatt", "Effektvolym");
        catalog["ka"] = Core("სამართავი პანელი", "პრესეტები", "ოვერლეები", "პარამეტრები", "ენა", "პარამეტრების შენახვა", "TikTok-თან დაკავშირება", "ლოკალური Minecraft სერვერი", "სერვერის გაშვება", "სერვერის გაჩერება", "ფუნქციის რედაქტირება", "Minecraft ბრძანებები", "ბრძანების დამატება", "ბიბლიოთეკიდან არჩევა", "Minecraft ბრძანებების ბიბლიოთეკა", "ძიება", "გაუქმება", "არჩევა", "კატეგორია", "ჩატის გახმოვანება", "ეფექტების ხმა");
        catalog["sr"] = Core("Контролна табла", "Унапред подешено", "Оверлеји", "Подешавања", "Језик", "Сачувај подешавања", "Повежи TikTok", "Локални Minecraft сервер", "Покрени сервер", "Заустави сервер", "Уреди функцију", "Minecraft команде", "Додај команду", "Изабери из библиотеке", "Библиотека Minecraft команди", "Претрага", "Откажи", "Изабери", "Категорија", "Читање чета", "Јачина ефеката");
        catalog["bn"] = Core("ড্যাশবোর্ড", "প্রিসেট", "ওভারলে", "সেটিংস", "ভাষা", "সেটিংস সংরক্ষণ", "TikTok সংযোগ", "স্থানীয় Minecraft সার্ভার", "সার্ভার চালু করুন", "সার্ভার বন্ধ করুন", "ফাংশন সম্পাদনা", "Minecraft কমান্ড", "কমান্ড যোগ করুন", "লাইব্রেরি থেকে নির্বাচন", "Minecraft কমান্ড লাইব্রেরি", "অনুসন্ধান", "বাতিল", "নির্বাচন", "বিভাগ", "চ্যাট পড়া", "ইফেক্ট ভলিউম");
        catalog["sl"] = Core("Nadzorna plošča", "Prednastavitve", "Prekrivanja", "Nastavitve", "Jezik", "Shrani nastavitve", "Poveži TikTok", "Lokalni strežnik Minecraft", "Zaženi strežnik", "Ustavi strežnik", "Uredi funkcijo", "Ukazi Minecraft", "Dodaj ukaz", "Izberi iz knjižnice", "Knjižnica ukazov Minecraft", "Išči", "Prekliči", "Izberi", "Kategorija", "Branje klepeta", "Glasnost učinkov");
        catalog["hu"] = Core("Irányítópult", "Előbeállítások", "Átfedések", "Beállítások", "Nyelv", "Beállítások mentése", "TikTok csatlakoztatása", "Helyi Minecraft szerver", "Szerver indítása", "Szerver leállítása", "Funkció szerkesztése", "Minecraft parancsok", "Parancs hozzáadása", "Kiválasztás a könyvtárból", "Minecraft parancskönyvtár", "Keresés", "Mégse", "Kiválasztás", "Kategória", "Csevegés felolvasása", "Effektek hangereje");
        catalog["el"] = Core("Πίνακας", "Προεπιλογές", "Επικαλύψεις", "Ρυθμίσεις", "Γλώσσα", "Αποθήκευση ρυθμίσεων", "Σύνδεση TikTok", "Τοπικός διακομιστής Minecraft", "Εκκίνηση διακομιστή", "Διακοπή διακομιστή", "Επεξεργασία λειτουργίας", "Εντολές Minecraft", "Προσθήκη εντολής", "Επιλογή από βιβλιοθήκη", "Βιβλιοθήκη εντολών Minecraft", "Αναζήτηση", "Ακύρωση", "Επιλογή", "Κατηγορία", "Εκφώνηση συνομιλίας", "Ένταση εφέ");
        catalog["fi"] = Core("Hallintapaneeli", "Esiasetukset", "Peittokuvat", "Asetukset", "Kieli", "Tallenna asetukset", "Yhdistä TikTok", "Paikallinen Minecraft-palvelin", "Käynnistä palvelin", "Pysäytä palvelin", "Muokkaa toimintoa", "Minecraft-komennot", "Lisää komento", "Valitse kirjastosta", "Minecraft-komentokirjasto", "Hae", "Peruuta", "Valitse", "Luokka", "Chatin puhe", "Tehosteiden äänenvoimakkuus");
        // Hands back the dictionary typed as read-only; the rest of the class reaches it only
        // through the Catalog field.
        return CompleteCatalog(catalog);
    }
    /// <summary>
    /// For each catalog language, an embedded "CybeRia.Localization.{code}.json" file, if present,
    /// overlays its entries onto that language. Keys in the file win, and keys it lacks keep their
    /// built-in text. Codes without a catalog entry are never loaded.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> CompleteCatalog(Dictionary<string, IReadOnlyDictionary<string, string>> catalog)
    {
        // Loops over a copied array of codes because the body reassigns catalog[code], so those
        // assignments never run against a live enumeration of the dictionary being changed.
        foreach (var code in catalog.Keys.ToArray())
        {
            // The resource name is built from the code, so German looks for
            // CybeRia.Localization.de.json. GetManifestResourceStream returns null when no
            // resource has that name, and using var disposes the stream at the end of each
            // iteration.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"CybeRia.Localization.{code}.json");
            if (stream is null) continue;
            // The file must be one JSON object whose values are all strings; any other shape makes
            // Deserialize throw. Because this runs inside a static initializer, such a failure
            // surfaces as a TypeInitializationException on first use of the class. A document that
            // is just null yields null and is skipped.
            var overrides = JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
            if (overrides is null) continue;
            // Merges into a fresh ignore-case copy instead of the stored table, which is typed
            // read-only. For en this replaces the instance Core copied from, so an English
            // override does not reach the languages already copied from English.
            var completed = new Dictionary<string, string>(catalog[code], StringComparer.OrdinalIgnoreCase);
            // Overrides are written into the ignore-case copy, so a key whose casing differs from
            // the built-in one replaces it rather than adding a second entry. Keys new to the
            // table are added. If the file holds two keys differing only in case, the one
            // enumerated last wins.
            foreach (var (key, value) in overrides)
                completed[key] = value;
            catalog[code] = completed;
        }
        // Returns the same dictionary that was passed in, with a merged table in place of each
        // language that had a resource.
        return catalog;
    }
    /// <summary>
    /// A fresh array of the English keys on every read, in the English table's enumeration order.
    /// Keys that exist only in another language's overlay are not listed.
    /// </summary>
    public IReadOnlyCollection<string> TextKeys => Catalog["en"].Keys.ToArray();
    /// <summary>
    /// Translates English display text into the effective language. With Language vi, "Playing
    /// Boom…" has no exact entry but matches the PlayingAudio template "Playing {0}…", so it
    /// becomes "Đang phát Boom…".
    /// </summary>
    public string TranslateText(string text) => TranslateFrom(text, "en", Language);
    /// <summary>
    /// The reverse direction: turns text shown in the current language back into English. With
    /// Language vi, "Lưu cài đặt" becomes "Save settings"; with Language en the text returns
    /// unchanged before any index is built.
    /// </summary>
    public string CanonicalizeText(string text) => TranslateFrom(text, Language, "en");

    /// <summary>
    /// Maps text from the source language to the target by finding the key whose source text
    /// produced it, first as an exact string and then as a filled-in format template. Text that
    /// matches neither, or whose key the target lacks, comes back unchanged, so unknown text passes
    /// through as is.
    /// </summary>
    private static string TranslateFrom(string text, string source, string target)
    {
        // Three cheap exits come before any indexing: null or empty text, identical source and
        // target codes, and text longer than 8,192 characters, which is returned as is rather than
        // run through every pattern. The code comparison is ordinal, so en and EN count as
        // different here even though Catalog would accept both.
        if (string.IsNullOrEmpty(text) || source == target || text.Length > 8192) return text;
        // Builds or reuses the index for the source language. Catalog[code] throws
        // KeyNotFoundException for a code without a table; the public callers pass en and the
        // effective language, and both have one.
        var index = TextIndexes.GetOrAdd(source, code => new TextIndex(Catalog[code]));
        // An exact match wins over every template. GetValueOrDefault falls back to the input text
        // when the target has no entry for that key; with Language vi, TranslateText("Yes") finds
        // the English-only key Yes and returns "Yes".
        if (index.Exact.TryGetValue(text, out var exactKey)) return Catalog[target].GetValueOrDefault(exactKey, text);
        // Templates are tried longest literal prefix first, so a specific one such as "Playing
        // {0}…" is tested before templates that begin with a placeholder and could match far more
        // text, like "{0}/{1}".
        foreach (var format in index.Formats)
        {
            // An ordinal prefix test rules out most templates without running a regex; an empty
            // prefix passes for every text.
            if (!text.StartsWith(format.Prefix, StringComparison.Ordinal)) continue;
            Match match;
            // Each pattern carries a 20 ms timeout. A template that times out on this text is
            // skipped and the search goes on with the next one, so a slow match never fails the
            // whole translation.
            try { match = format.Pattern.Match(text); } catch (RegexMatchTimeoutException) { continue; }
            // A prefix hit is not enough: the pattern is anchored with \A and \z, so the whole
            // text must fit the template.
            if (!match.Success) continue;
            // The target's template for the same key, or the input text itself when the target
            // lacks that key.
            var translated = Catalog[target].GetValueOrDefault(format.Key, text);
            // Each {n} in the target template, including any width or format part such as {1:N0},
            // is replaced by the raw text captured for pn, so numbers keep the formatting they
            // were shown with. An index the source never captured becomes an empty string, because
            // a missing group name yields an unsuccessful group with an empty value. Example:
            // "1,234 gifts · 8 gifts per row · scroll to browse" fits GiftCatalogSummary with p0 =
            // 1,234 and p1 = 8.
            return Placeholder.Replace(translated, token => match.Groups["p" + token.Groups[1].Value].Value);
        }
        // Text from outside the catalog, such as names entered elsewhere, ends up here untouched.
        return text;
    }

    /// <summary>
    /// Translates one studio source string into the given language, or returns null when no
    /// translation is known so the caller can keep its own text. The code is checked against
    /// Catalog ignoring case, and an unknown code returns null before any resource is opened.
    /// </summary>
    internal string? FindStudioText(string language, string source)
    {
        if (!Catalog.TryGetValue(language, out var target)) return null;
        // Loads the embedded file for this code on first use and caches it, empty when the file is
        // absent.
        var translations = StudioTranslations.GetOrAdd(language, code =>
        {
            // The resource name follows the catalog overlay pattern with a StudioTranslations
            // prefix; the stream is disposed when the factory returns.
            using var stream = typeof(LocalizationManager).Assembly.GetManifestResourceStream($"CybeRia.StudioTranslations.{code}.json");
            // A missing resource and a document that is just null both become an empty dictionary,
            // which is cached so the search is not repeated. The dictionary uses the default
            // ordinal comparer, so studio source strings must match exactly, including case.
            return stream is null ? new Dictionary<string, string>()
                : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
        });
        // Lookup order: a dedicated studio translation for the exact source string; otherwise, if
        // the source equals some English catalog text ignoring case, that key's text in the target
        // language; otherwise null. For example, a studio string "Cancel" with no studio entry
        // gives "Abbrechen" for de, taken from the core table.
        return translations.TryGetValue(source, out var studio) ? studio
            : StudioSourceKeys.Value.TryGetValue(source, out var key) && target.TryGetValue(key, out var app) ? app : null;
    }

    /// <summary>
    /// Builds a key-to-text map for the given language by passing each source string's value
    /// through FindStudioText and keeping the source value wherever no translation is found.
    /// ToDictionary uses the default comparer, so keys in the result are case-sensitive.
    /// </summary>
    internal IReadOnlyDictionary<string, string> TranslateVtubeCatalog(string language)
        => HybridVTube.App.Services.Localization.SourceStrings.ToDictionary(pair => pair.Key, pair => FindStudioText(language, pair.Value) ?? pair.Value);
    /// <summary>
    /// One catalog template: its key, the literal text before its first placeholder, and the
    /// anchored regex that recognizes a filled-in copy.
    /// </summary>
    private sealed record TextFormat(string Key, string Prefix, Regex Pattern);
    /// <summary>
    /// Reverse index of one language's table. Plain texts are looked up by equality and templates
    /// are matched by regex. It is built once per source language and only read afterwards.
    /// </summary>
    private sealed class TextIndex
    {
        /// <summary>
        /// Maps a plain text to its key with an ordinal, case-sensitive comparer, unlike the
        /// catalog tables, so "save" does not match the text "Save".
        /// </summary>
        public Dictionary<string, string> Exact { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Templates, held in descending prefix-length order once the constructor has sorted them.
        /// </summary>
        public List<TextFormat> Formats { get; } = [];

        public TextIndex(IReadOnlyDictionary<string, string> values)
        {
            // Iterates the table in its own enumeration order, which decides which key wins when
            // two keys share one text.
            foreach (var (key, value) in values)
            {
                // Placeholder finds the numeric format items; a text with none goes to Exact.
                var matches = Placeholder.Matches(value);
                // TryAdd keeps the first key for a repeated text. In English, ServerStopped and
                // ServerReady both read "Stopped", so only one is recorded, and translating
                // "Stopped" uses that key's text in the target language.
                if (matches.Count == 0) { Exact.TryAdd(value, key); continue; }
                // \A anchors at the very start of the text; together with the \z added later, the
                // whole text must match.
                var pattern = new System.Text.StringBuilder(@"\A");
                // Tracks which placeholder numbers already have a capture group, so a repeated
                // number becomes a back-reference instead of a second group with the same name.
                var names = new HashSet<string>();
                // Index just past the previous placeholder; literal text between placeholders is
                // copied from here.
                var position = 0;
                foreach (Match match in matches)
                {
                    // Literal text between placeholders is escaped, so characters such as (, . or
                    // ? match themselves. In "Upgrade to {0}?" the trailing ? would otherwise make
                    // the preceding token optional.
                    pattern.Append(Regex.Escape(value[position..match.Index]));
                    // Groups are named by placeholder number, p0, p1 and so on, and TranslateFrom
                    // uses that name to find the value for the same number in the target. Format
                    // parts such as :N0 are not part of the name, so {0:N0} and {0} share p0.
                    var name = "p" + match.Groups[1].Value;
                    // The first occurrence of a number adds a lazy capture (?<pN>.*?); a repeat
                    // adds \k<pN>, which must match the same captured text. Lazy captures combined
                    // with the \z anchor grow each capture only as far as the rest of the pattern
                    // needs.
                    pattern.Append(names.Add(name) ? $@"(?<{name}>.*?)" : $@"\k<{name}>");
                    // Moves past the whole item, including any alignment or format part.
                    position = match.Index + match.Length;
                }
                // Appends the literal tail after the last placeholder and then \z, which rules out
                // trailing text. For "Playing {0}…" the full pattern is \APlaying\ (?<p0>.*?)…\z.
                pattern.Append(Regex.Escape(value[position..])).Append(@"\z");
                // The prefix is the text before the first placeholder, empty when the template
                // starts with one. Singleline lets . match line breaks so captures work in
                // multi-line texts, CultureInvariant avoids culture-dependent matching, and the 20
                // ms timeout bounds the cost of any single match.
                Formats.Add(new TextFormat(key, value[..matches[0].Index], new Regex(pattern.ToString(),
                    RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(20))));
            }
            // Sorts by prefix length, longest first, so the most specific template is tried first.
            // List.Sort is not stable, so templates with equal prefix lengths have no guaranteed
            // order among themselves.
            Formats.Sort((a, b) => b.Prefix.Length.CompareTo(a.Prefix.Length));
        }
    }
}
