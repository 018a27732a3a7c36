using System;
using System.Collections.Generic;
using System.Linq;

namespace HybridVTube.Core;

// The flat upper-body layout and its group mapping: a channel index maps to
// the GestureParts bit that owns it.
public static class UpperBodyFeatures
{
	/// <summary>
	/// Count is 12 face channels plus BodyCount 91; each hand spans 32 channels, 39..70 and
	/// 71..102.
	/// </summary>
	public const int Count = 103, BodyCount = 91;
	public const int LeftHand = 39, RightHand = 71, HandCount = 32;

	/// <summary>
	/// Rejects frames that have the wrong length, unknown part bits, or any value that is
	/// non-finite or beyond ±4.
	/// </summary>
	public static bool Valid(UpperBodyFrame f)
	{
		const double FeatureClamp = 4;
		const GestureParts known = GestureParts.Torso | GestureParts.LeftArm | GestureParts.RightArm
			| GestureParts.LeftHand | GestureParts.RightHand;
		return f.Features is not null && f.Features.Length == BodyCount
			&& (f.Available & ~known) == GestureParts.None
			&& f.Features.All(v => double.IsFinite(v) && Math.Abs(v) <= FeatureClamp);
	}

	/// <summary>
	/// Channels 12..38 form nine triples; triples 3 and 5 (21..23, 27..29) are the left arm, 4 and
	/// 6 (24..26, 30..32) the right arm, the rest torso.
	/// </summary>
	public static GestureParts Part(int channel) => channel < GestureFeatures.Count ? GestureParts.Face
		: channel < LeftHand ? ((channel - GestureFeatures.Count) / 3) switch { 3 or 5 => GestureParts.LeftArm, 4 or 6 => GestureParts.RightArm, _ => GestureParts.Torso }
		: channel < RightHand ? GestureParts.LeftHand : GestureParts.RightHand;

	// How many body regions a sign occupies.
	public static int Specificity(LearnedGesture g) => g.Channels.Select(Part).Distinct().Count();
	public static List<int> SelectChannels(IReadOnlyList<double[]> samples, GestureParts selected)
	{
		// Face channels are taken only when Face is selected; the body scan starts at 15, so
		// 12..14 are never picked here.
		var channels = GestureFeatures.SelectChannels(samples).Where(c => (selected & GestureParts.Face) != 0).ToList();
		for (var c = 15; c < Count; c++)
		{
			var part = Part(c);
			if ((selected & part) == 0) continue;
			var range = samples.Max(s => s[c]) - samples.Min(s => s[c]);
			var fingerPose = part is GestureParts.LeftHand or GestureParts.RightHand;
			// Hand-local index, e.g. channel 60 gives 60 - 39 = 21.
			var localIndex = c - (c < RightHand ? LeftHand : RightHand);
			// A channel that moves enough is kept; hand channels outside
			// local indices 19..24 are always kept.
			if (range >= 0.18 || (fingerPose && localIndex is < 19 or >= 25))
				channels.Add(c);
		}
		// Torso and arms: when the averaged pose shows the part clearly held
		// away from rest, all of that part's channels are kept.
		foreach (var part in new[] { GestureParts.Torso, GestureParts.LeftArm, GestureParts.RightArm })
			if ((selected & part) != 0 && (part switch
			{
				GestureParts.LeftArm => samples.Average(s => s[28]) > 0.15 || samples.Average(s => Math.Abs(s[27])) > 1.1,
				GestureParts.RightArm => samples.Average(s => s[31]) > 0.15 || samples.Average(s => Math.Abs(s[30])) > 1.1,
				_ => samples.Average(s => Math.Abs(s[16] - s[19])) > .25 || samples.Average(s => Math.Abs((s[33] + s[36]) / 2)) > .35
			}))
				channels.AddRange(Enumerable.Range(15, 24).Where(a => Part(a) == part));
		// The held-pose pass can add channels twice, so duplicates are removed and the result is
		// sorted.
		return channels.Distinct().Order().ToList();
	}
}
