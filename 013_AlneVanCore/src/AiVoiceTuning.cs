/*
 * Bundles a VoiceSettings snapshot with an AiQuality value into one immutable record.
 */
namespace AlneVan.Core;

public sealed record AiVoiceTuning(VoiceSettings Voice, AiQuality Quality);
