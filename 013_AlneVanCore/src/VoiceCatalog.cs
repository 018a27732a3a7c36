/*
 * Supplies the fixed voice lists the library starts from. Basic presets are marked IsBasic and
 * Ready, so VoiceProfile.CanUse is true for them; showcase profiles keep the default status and no
 * ModelPath, so CanUse stays false for them.
 */
namespace AlneVan.Core;

/// <summary>The built-in voices: DSP presets and the AI showcase profiles awaiting a model.</summary>
public static class VoiceCatalog
{
    /// <summary>
    /// The ids here are what SelectedVoiceId holds; AppSettings falls back to "natural" when that
    /// field is blank.
    /// </summary>
    public static IReadOnlyList<VoiceProfile> Basic { get; } =
    [
        Preset("natural", "Natural", "Custom", "Uncolored, clean microphone", new()),
        Preset("deep", "Deep Voice", "Male", "Lower register with warm resonance", new() { Pitch = -4, Timbre = -2, Bass = 3 }),
        Preset("high", "High Pitch", "Female", "A lighter, lifted voice", new() { Pitch = 5, Timbre = 2, Treble = 2 }),
        Preset("robot", "Robot", "Fantasy", "Ring modulation and metallic edges", new() { Robot = true, RobotHz = 65 }),
        Preset("radio", "Radio", "Custom", "Narrow-band broadcast texture", new() { Telephone = true, Compressor = true }),
        Preset("warm", "Warm Voice", "Custom", "Full body and a softer top end", new() { Bass = 3, Mid = 1, Treble = -2 }),
        Preset("bright", "Bright Voice", "Custom", "Air and articulate presence", new() { Brightness = 3, Eq4000 = 2, Eq8000 = 2 }),
        Preset("monster", "Monster", "Fantasy", "Deep, saturated fantasy growl", new() { Pitch = -9, Timbre = -4, Distortion = true, Drive = 4 }),
        Preset("alien", "Alien", "Fantasy", "Shifted resonance with a moving double", new() { Pitch = 3, Timbre = 5, Chorus = true, ChorusMix = .4f }),
        Preset("cartoon", "Cartoon Voice", "Cartoon", "Playful high register", new() { Pitch = 9, Timbre = 4 })
    ];

    /// <summary>
    /// Each showcase carries only an id, a name, a category and an IndexRate of 0.5; usability
    /// depends on a model path and a Ready status being set elsewhere.
    /// </summary>
    public static IReadOnlyList<VoiceProfile> AiDefaults { get; } =
    [
        Showcase("0911497c05c34e8793c2941a94db3aa8", "Toji", "Male"),
        Showcase("a606a979c38941a5b4081f7978152e7d", "Furina", "Female"),
        Showcase("5401534178f44c5abcbda022d2e178bc", "Michael", "Male")
    ];

    /// <summary>
    /// "All" is matched exactly and acts as a wildcard; other categories ignore case, so "male"
    /// matches "Male" but "all" matches only a category named all.
    /// </summary>
    public static bool MatchesCategory(VoiceProfile profile, string category) =>
        category == "All" || string.Equals(profile.Category, category, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the settings given are set; the rest keep their defaults, so "natural" carries an
    /// unchanged VoiceSettings.
    /// </summary>
    private static VoiceProfile Preset(string id, string name, string category, string description, VoiceSettings settings) =>
        new() { Id = id, DisplayName = name, Category = category, Description = description, RecommendedSettings = settings, IsBasic = true, AvailabilityStatus = "Ready" };

    /// <summary>
    /// IsBasic stays false and AvailabilityStatus keeps its default, so these profiles are listed
    /// but not usable as built.
    /// </summary>
    private static VoiceProfile Showcase(string id, string name, string category) =>
        new() { Id = id, DisplayName = name, Category = category, Description = "Original style profile. Import your own compatible, licensed RVC v1/v2 checkpoint to use this voice.", RecommendedSettings = new() { IndexRate = .5f } };
}
