/*
 * Holds the studio's text state in static members. Languages and Translations must be assigned
 * before SetLanguage is called. SetLanguage keeps the table that was shown until now, swaps in the
 * new table and raises LanguageChanged so views can refresh. Get and Format read the current table
 * and fall back to English. Translate turns texts already on screen into the new language.
 */
using System.Globalization;
using HybridVTube.Models;

namespace HybridVTube.App.Services;

/// <summary>A language the studio can show; the host hands in the list it offers.</summary>
public sealed record LanguageOption(string Code, string DisplayName)
{
    /// <summary>
    /// Lists that show LanguageOption values without a template display the language name.
    /// </summary>
    public override string ToString() => DisplayName;
}

/// <summary>
/// The studio's text table. SourceStrings is the English catalogue of every key the studio asks
/// for; the host translates it per language through Translations. A key missing from both tables
/// is shown as the key itself.
/// </summary>
public static class Localization
{
    /// <summary>
    /// Entries are set through the indexer, so a repeated key silently keeps its later text. Texts
    /// holding {0} or {1} are meant for Format.
    /// </summary>
    public static IReadOnlyDictionary<string, string> SourceStrings { get; } = new Dictionary<string, string>
    {
        ["save"] = "Save", ["rename"] = "Rename", ["delete"] = "Delete", ["deletePrompt"] = "Delete \"{0}\"?",
        ["compact.noModel"] = "No model", ["compact.live2d"] = "Live2D avatar", ["compact.png"] = "PNG avatar",
        ["compact.meter"] = "Voice {0}", ["compact.speakValue"] = "Speak at {0}", ["compact.loudValue"] = "Loud at {0}",
        ["compact.start"] = "Start", ["compact.stop"] = "Stop", ["compact.output"] = "Output window", ["compact.closeOutput"] = "Close output",
        ["compact.expressionOn"] = "Expression on", ["compact.expressionOff"] = "Expression off",
        ["compact.ready"] = "Ready.", ["compact.needThree"] = "Upload the three pictures (idle, talking, loud) first.",
        ["compact.speaking"] = "Speaking", ["compact.mute"] = "Muted", ["compact.micActive"] = "Microphone active", ["compact.inputOff"] = "No input",
        ["compact.selectInput"] = "Select a microphone or turn the camera on.", ["compact.started"] = "Started.", ["compact.stopped"] = "Stopped.",
        ["compact.pngName"] = "Name of the PNG avatar", ["compact.defaultPng"] = "My PNG avatar", ["compact.uploadThree"] = "Now upload the three pictures.",
        ["compact.pngOnly"] = "Only PNG pictures can be used here.", ["compact.twoOnly"] = "Only PNG and Live2D avatars can be imported.",
        ["compact.builtInModel"] = "Built-in avatars cannot be deleted.", ["compact.saved"] = "Saved.", ["compact.urlCopied"] = "Browser source URL copied.",
        ["input.simulation"] = "Simulation", ["l2d.faceActive"] = "Face tracked", ["l2d.imported"] = "Live2D model imported.",
        ["l2d.filter"] = "Live2D model (*.zip;*.model3.json)|*.zip;*.model3.json", ["l2d.importWarnings"] = "Imported with {0} warning(s): {1}",
        ["text.hybird.vtube.package.hyvtube.656ca9"] = "HYBIRD VTUBE package (*.hyvtube)|*.hyvtube",
        ["text.use.a.background.hex.color.such.as.00ff00.9602d7"] = "Use a background hex color such as #00FF00.",
        ["slot.Idle"] = "Idle", ["slot.TalkSoft"] = "Talking", ["slot.TalkLoud"] = "Loud",
        ["tracking.rigLoading"] = "Checking the model's face rig…", ["tracking.rigStatus"] = "Smirk: {0} · Iris: {1}",
        ["tracking.rigAvailable"] = "available", ["tracking.rigMissing"] = "missing",
        ["track.needCamera"] = "Start with the camera on and face it.", ["track.lookScreen"] = "Look at the screen and hold still.",
        ["track.calibration.Idle"] = "Not calibrating", ["track.calibration.Preparing"] = "Get ready…", ["track.calibration.Collecting"] = "Hold still…",
        ["track.calibration.Complete"] = "Calibrated", ["track.calibration.Failed"] = "Calibration failed, try again",
        ["workspace.motionPriority"] = "Playing motion: {0}", ["workspace.expressionPriority"] = "Expressions: {0}", ["workspace.trackingPriority"] = "Following tracking",
        ["gesture.triggered"] = "Gesture: {0}", ["gesture.ambiguous"] = "Two gestures match this pose.", ["gesture.match"] = "Closest: {0} ({1})",
        ["gesture.limit"] = "At most 24 gestures can be learned.", ["gesture.saved"] = "Gesture saved.", ["gesture.practice"] = "Try the gesture now.",
        ["gesture.state.Idle"] = "Ready to record", ["gesture.state.Preparing"] = "Get ready", ["gesture.state.Recording"] = "Recording",
        ["gesture.state.Ready"] = "Recorded", ["gesture.state.LostFace"] = "Face lost", ["gesture.state.MissingParts"] = "Parts left the camera",
        ["gesture.state.TooShort"] = "Too short", ["gesture.state.TooStill"] = "Too still, move more",
        ["gesture.kind.Motion"] = "Motion", ["gesture.kind.Expression"] = "Expression",
        ["gesture.step.Pose"] = "1. Strike the pose", ["gesture.step.Recording"] = "2. Recording", ["gesture.step.Save"] = "3. Save or record again",
        ["body.chooseParts"] = "Choose the parts to record.", ["body.missing"] = "Not in view: {0}", ["body.ready"] = "All chosen parts are in view.",
        ["body.recordHint"] = "Hold the pose when recording starts.", ["body.originalMissing"] = "The gesture being replaced was deleted.",
        ["body.part.Face"] = "Face", ["body.part.Torso"] = "Torso", ["body.part.LeftArm"] = "Left arm", ["body.part.RightArm"] = "Right arm",
        ["body.part.LeftHand"] = "Left hand", ["body.part.RightHand"] = "Right hand",
        ["body.state.Off"] = "Body tracking off", ["body.state.Loading"] = "Body tracking loading", ["body.state.Ready"] = "Body tracking ready", ["body.state.Error"] = "Body tracking failed"
    };

    /// <summary>
    /// Starts as the English table, so Translate maps English texts even before the first language
    /// switch.
    /// </summary>
    static IReadOnlyDictionary<string, string> _previous = SourceStrings;

    public static ModelRepository? Repository { get; set; }
    /// <summary>
    /// SetLanguage falls back to Languages[0], so this array must not be left empty.
    /// </summary>
    public static LanguageOption[] Languages { get; set; } = [new("en", "English")];
    /// <summary>Gives the table for a language code; without it every language shows English.</summary>
    public static Func<string, IReadOnlyDictionary<string, string>>? Translations { get; set; }
    /// <summary>
    /// Language only changes inside SetLanguage, which keeps it one of the offered codes.
    /// </summary>
    public static string Language { get; private set; } = "en";
    public static IReadOnlyDictionary<string, string> Strings { get; private set; } = SourceStrings;
    public static event Action? LanguageChanged;

    /// <summary>
    /// A code outside Languages falls back to English, else to the first offered language, so
    /// Language is always one of Languages.
    /// </summary>
    public static void SetLanguage(string code)
    {
        // Example: with Languages set to de and fr, the code "it" matches nothing and "en" is not
        // offered, so "de" is chosen.
        var option = Languages.FirstOrDefault(l => l.Code == code) ?? Languages.FirstOrDefault(l => l.Code == "en") ?? Languages[0];
        // The outgoing table is kept for Translate. Setting the same language twice makes it equal
        // to the current table, which Translate still handles.
        _previous = Strings;
        Language = option.Code;
        // Without Translations, or when it returns null, Language holds the chosen code while
        // Strings stays English.
        Strings = Translations?.Invoke(option.Code) ?? SourceStrings;
        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// Example: a key missing from the current table but found in English gives the English text. A
    /// key found in neither table, such as "foo", comes back as "foo".
    /// </summary>
    public static string Get(string key) => Strings.TryGetValue(key, out var text) || SourceStrings.TryGetValue(key, out text) ? text : key;
    /// <summary>
    /// Numbers are formatted in the current culture. Fewer arguments than placeholders make
    /// string.Format throw a FormatException.
    /// </summary>
    public static string Format(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, Get(key), args);

    /// <summary>
    /// A text shown in the previous language (or in English) is looked up by its key and given in
    /// the current one; any other text comes back unchanged.
    /// </summary>
    public static string Translate(string text)
    {
        // Null and empty texts are returned as they are.
        if (string.IsNullOrEmpty(text)) return text;
        // Each call scans both tables in full and compares whole texts. A text with a value
        // already filled in, such as "Voice 42", matches no entry. When two keys share the same
        // text, the first one met decides which key is used.
        foreach (var table in new[] { _previous, SourceStrings })
            foreach (var pair in table)
                if (pair.Value == text) return Get(pair.Key);
        // The text was not found in the previous or the English table, so it is treated as user
        // content and kept.
        return text;
    }
}
