/*
 * Builds default sprite sequences for each model type, upgrades the sequence lists of older
 * models, lists the asset paths a model uses, and maps elapsed seconds to a frame index.
 * SpriteAnimationController decides on each Update which sequence to show. Voice level picks Idle,
 * TalkSoft or TalkLoud, and on FramePng models face reactions can override that. A reaction must
 * persist and be past its cooldown, and is then held for its sequence's duration. Controller
 * fields carry the current sequence, its start time, the hold end and the pending reaction between
 * calls. They are reset when the model id changes.
 */
namespace HybridVTube.Core;

public record SpritePlayback(string? SequenceId, int FrameIndex, string Slot, double Rotation, bool Fallback = false);

public static class SpriteCatalog
{
    public static readonly SpriteSlot[] FrameSlots =
    [
        SpriteSlot.Idle, SpriteSlot.TalkSoft, SpriteSlot.TalkLoud, SpriteSlot.Laugh,
        SpriteSlot.Happy, SpriteSlot.Sad, SpriteSlot.Angry, SpriteSlot.Shy,
        SpriteSlot.Blink, SpriteSlot.TiltLeft, SpriteSlot.TiltRight, SpriteSlot.Playful
    ];

    /// <summary>
    /// SimplePng gets only the three base slots and other types get every FrameSlots entry. Loop is
    /// set only for slots whose enum value is at most TalkLoud's.
    /// </summary>
    public static List<SpriteSequence> Create(ModelType type) => (type == ModelType.SimplePng ? new[] { SpriteSlot.Idle, SpriteSlot.TalkSoft, SpriteSlot.TalkLoud } : FrameSlots)
        .Select(slot => new SpriteSequence { Name = slot.ToString(), Slot = slot, Loop = slot <= SpriteSlot.TalkLoud }).ToList();

    public static void Migrate(AvatarModel model)
    {
        // HybridLayered models are converted first so they pick up the FramePng or SimplePng steps
        // that follow only if they apply.
        if (model.Type == ModelType.HybridLayered) model.Type = ModelType.Advanced25D;
        if (model.Type == ModelType.SimplePng)
        {
            // The old Speaking sequence serves as the template for TalkSoft. TalkLoud copies the
            // first frame of TalkSoft, which may be the one created earlier in this same loop
            // because Idle, TalkSoft and TalkLoud run in that order. With no template, the Body
            // layer's asset (Idle) or the Mouth layer's asset is used. Otherwise the sequence is
            // added with no frames.
            var speaking = model.Sequences.FirstOrDefault(s => s.Slot == SpriteSlot.Speaking);
            foreach (var slot in new[] { SpriteSlot.Idle, SpriteSlot.TalkSoft, SpriteSlot.TalkLoud })
            {
                if (model.Sequences.Any(s => s.Slot == slot)) continue;
                var template = slot == SpriteSlot.TalkSoft ? speaking : slot == SpriteSlot.TalkLoud ? model.Sequences.FirstOrDefault(s => s.Slot == SpriteSlot.TalkSoft) : null;
                var layer = model.Layers.FirstOrDefault(l => l.Role == (slot == SpriteSlot.Idle ? LayerRole.Body : LayerRole.Mouth));
                var sequence = new SpriteSequence { Name = slot.ToString(), Slot = slot, Loop = true };
                if (template != null) sequence.Frames = template.Frames.Take(1).Select(f => Json.Clone(f)).ToList();
                else if (layer != null && layer.AssetPath.Length > 0) sequence.Frames.Add(new SpriteFrame { AssetPath = layer.AssetPath });
                model.Sequences.Add(sequence);
            }
            model.Sequences.RemoveAll(s => s.Slot == SpriteSlot.Speaking);
        }
        if (model.Type == ModelType.FramePng)
        {
            var speaking = model.Sequences.FirstOrDefault(s => s.Slot == SpriteSlot.Speaking);
            // The rename happens only when no TalkSoft exists. If one already does, the Speaking
            // sequence is kept as it is.
            if (speaking != null && !model.Sequences.Any(s => s.Slot == SpriteSlot.TalkSoft)) speaking.Slot = SpriteSlot.TalkSoft;
        }
        if (model.Type == ModelType.FramePng)
        {
            foreach (var slot in FrameSlots)
            {
                // A fresh default list is built for each missing slot, so nothing is shared
                // between models.
                if (!model.Sequences.Any(s => s.Slot == slot)) model.Sequences.Add(Create(ModelType.FramePng).Single(s => s.Slot == slot));
            }
        }
    }

    /// <summary>
    /// A null thumbnail becomes an empty string and is dropped by the length filter. Duplicate
    /// paths are listed once.
    /// </summary>
    public static IEnumerable<string> Assets(AvatarModel model) => model.Layers.Select(l => l.AssetPath)
        .Concat(model.Sequences.SelectMany(s => s.Frames.Select(f => f.AssetPath)))
        .Concat(model.Live2D?.Assets ?? [])
        .Append(model.Thumbnail ?? "")
        .Where(p => p.Length > 0).Distinct();

    public static int FrameAt(SpriteSequence sequence, double seconds)
    {
        if (sequence.Frames.Count == 0) return -1;
        // Frames with no DelayMs of their own count FrameIntervalMs. Example: delays 100, 0 and
        // 200 with an interval of 50 give a cycle of 350.
        var cycle = sequence.Frames.Sum(f => f.DelayMs > 0 ? f.DelayMs : sequence.FrameIntervalMs);
        var duration = sequence.EffectiveDuration;
        // Time is scaled from EffectiveDuration onto the cycle. With a looping duration of 0.7 s
        // and 1.1 s elapsed, 0.4 s maps to 200. The cumulative sums 100, 150 and 350 then pick
        // index 2. Non-looping sequences clamp to the end and fall through to the last frame.
        var cyclePosition = (sequence.Loop ? Math.Max(0, seconds) % duration : Math.Clamp(seconds, 0, duration)) / duration * cycle;
        double at = 0;
        for (var i = 0; i < sequence.Frames.Count; i++)
        {
            at += sequence.Frames[i].DelayMs > 0 ? sequence.Frames[i].DelayMs : sequence.FrameIntervalMs;
            if (cyclePosition < at) return i;
        }
        return sequence.Frames.Count - 1;
    }
}

public sealed class SpriteAnimationController
{
    private string? _modelId, _sequenceId;
    /// <summary>
    /// Times are in seconds. The -1000 start keeps the first reaction from being blocked by a
    /// cooldown.
    /// </summary>
    private double _started, _heldUntil, _candidateSince, _lastReaction = -1000;
    private SpriteSlot _candidate = SpriteSlot.Idle;

    public SpritePlayback Update(AvatarModel model, AvatarFrame frame)
    {
        var now = frame.Time;
        var settings = model.SpriteTracking;
        if (_modelId != model.Id) { _modelId = model.Id; _sequenceId = null; _heldUntil = 0; _lastReaction = -1000; }
        var tilt = settings.InvertTilt ? -frame.Roll : frame.Roll;
        var pitch = settings.InvertPitch ? -frame.Pitch : frame.Pitch;
        var speaking = frame.State == BaseState.Speaking;
        var desired = !speaking ? SpriteSlot.Idle : frame.VoiceLevel >= settings.LoudThreshold ? SpriteSlot.TalkLoud : SpriteSlot.TalkSoft;
        var unavailable = frame.State is BaseState.NoCamera or BaseState.TrackingLost;
        SpriteSlot? reaction = null;
        // The order is blink, then tilt, then automatic expressions. The first match wins.
        if (model.Type == ModelType.FramePng && frame.FaceAvailable && !unavailable)
        {
            if (Math.Max(frame.BlinkLeft, frame.BlinkRight) >= settings.BlinkThreshold) reaction = SpriteSlot.Blink;
            else if (tilt <= -settings.TiltThreshold) reaction = SpriteSlot.TiltLeft;
            else if (tilt >= settings.TiltThreshold) reaction = SpriteSlot.TiltRight;
            else if (settings.AutomaticExpressions)
            {
                if (frame.Smile > settings.SmileThreshold && frame.Mouth > .45 && speaking) reaction = SpriteSlot.Laugh;
                else if (frame.Smile > settings.SmileThreshold && pitch > 8) reaction = SpriteSlot.Shy;
                else if (frame.Smile > .3 && Math.Abs(frame.BlinkLeft - frame.BlinkRight) > .35) reaction = SpriteSlot.Playful;
                else if (frame.Smile > settings.SmileThreshold) reaction = SpriteSlot.Happy;
                else if (frame.Brow < -.3 && pitch > 8) reaction = SpriteSlot.Sad;
                else if (frame.Brow < -.3) reaction = SpriteSlot.Angry;
            }
        }

        var held = model.Sequences.Find(s => s.Id == _sequenceId && s.Enabled && s.Frames.Count > 0);
        // Lost tracking forces Idle and cancels any hold. Otherwise an active hold returns the
        // held sequence unchanged, with no rotation and "Manual" as the slot when the sequence has
        // none.
        if (unavailable) { desired = SpriteSlot.Idle; _heldUntil = 0; }
        else if (held != null && now < _heldUntil) return new(held.Id, SpriteCatalog.FrameAt(held, now - _started), held.Slot?.ToString() ?? "Manual", 0);
        if (reaction != null)
        {
            // A changed reaction restarts its timer, so it must last ExpressionHoldMs before it is
            // shown. A blink needs no wait.
            if (reaction != _candidate) { _candidate = reaction.Value; _candidateSince = now; }
            var candidate = model.Sequences.Find(s => s.Slot == reaction && s.Enabled && s.Frames.Count > 0);
            var required = reaction == SpriteSlot.Blink ? 0 : settings.ExpressionHoldMs / 1000d;
            if (candidate != null && now - _candidateSince >= required && now - _lastReaction >= candidate.CooldownMs / 1000d)
            {
                desired = reaction.Value; _heldUntil = now + candidate.EffectiveDuration; _lastReaction = now;
            }
        }
        else { _candidate = SpriteSlot.Idle; _candidateSince = now; }

        var sequence = model.Sequences.Find(s => s.Slot == desired && s.Enabled && s.Frames.Count > 0);
        var fallback = sequence == null;
        // The fallback flag stays true even when TalkSoft (only while speaking) or Idle is found.
        // If neither exists, the id is null and the frame is -1.
        sequence ??= model.Sequences.Find(s => s.Slot == SpriteSlot.TalkSoft && speaking && s.Enabled && s.Frames.Count > 0)
            ?? model.Sequences.Find(s => s.Slot == SpriteSlot.Idle && s.Enabled && s.Frames.Count > 0);
        // The frame clock restarts only when the chosen sequence changes.
        if (sequence?.Id != _sequenceId) { _sequenceId = sequence?.Id; _started = now; }
        var rotate = model.Type == ModelType.FramePng && frame.FaceAvailable && settings.RotateWhenTiltMissing
            && reaction is SpriteSlot.TiltLeft or SpriteSlot.TiltRight;
        // Rotation replaces a tilt reaction that has no usable sequence and is clamped to ±15.
        var rotation = rotate && !model.Sequences.Any(s => s.Slot == reaction && s.Enabled && s.Frames.Count > 0) ? Math.Clamp(tilt, -15, 15) : 0;
        // The slot reported is the desired one, even when a fallback sequence is playing.
        return new(sequence?.Id, sequence == null ? -1 : SpriteCatalog.FrameAt(sequence, now - _started), desired.ToString(), rotation, fallback);
    }
}
