using System;

namespace HybridVTube.Core;

// The latest upper-body pose: the flat feature layout plus the part groups it covers.
public sealed record UpperBodyFrame(double[] Features, GestureParts Available, DateTimeOffset Timestamp);

// The stacked point the recognizer works on: the 12 face channels followed by
// the 91 upper-body ones.
public sealed record GestureSnapshot(double[] Features, GestureParts Available, DateTimeOffset Timestamp)
{
	/// <summary>
	/// Face is optional; with neither face nor body the snapshot is all zeros, has no parts and is
	/// stamped with the current time.
	/// </summary>
	public static GestureSnapshot From(FaceFrame? face, UpperBodyFrame? body = null)
	{
		var v = new double[UpperBodyFeatures.Count];
		if (face is not null)
			GestureFeatures.From(face).CopyTo(v, 0);
		// Face is only reported as available at confidence 0.5 or above, even though its channels
		// are copied regardless.
		GestureParts available = face is { Confidence: >= 0.5 } ? GestureParts.Face : GestureParts.None;

		// A body sample is only used when it lies within 300 ms of the face
		// sample; without a face it is always used.
		var paired = body is not null
			&& (face is null || Math.Abs((face.Timestamp - body.Timestamp).TotalMilliseconds) <= 300);
		// A body sample that fails validation leaves channels 12 onward at zero and adds no body
		// parts.
		if (body is not null && paired && UpperBodyFeatures.Valid(body))
		{
			body.Features.CopyTo(v, GestureFeatures.Count);
			available |= body.Available;
		}

		// The later of the face and paired body timestamps wins, so a body sample up to 300 ms
		// newer moves the stamp forward.
		var timestamp = face?.Timestamp ?? body?.Timestamp ?? DateTimeOffset.UtcNow;
		if (body is not null && paired && body.Timestamp > timestamp)
			timestamp = body.Timestamp;
		return new GestureSnapshot(v, available, timestamp);
	}
}
