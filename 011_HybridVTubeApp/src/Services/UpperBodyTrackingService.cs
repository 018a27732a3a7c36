/*
 * Validates body-tracking frames that arrive as JSON and keeps the latest accepted one, along with
 * frame rate, inference time and per-hand gesture labels. FrameReceived is raised after each
 * accepted frame. A rejected frame clears Latest but leaves the other readings, while SetState and
 * Clear reset them all.
 */
using System.Text.Json;
using HybridVTube.Core;

namespace HybridVTube.App.Services;

public sealed class UpperBodyTrackingService
{
    public UpperBodyFrame? Latest { get; private set; }
    public event Action? FrameReceived;
    public string State { get; private set; } = "Off";
    public double InferenceMs { get; private set; }
    public double Fps { get; private set; }
    public string LeftGesture { get; private set; } = "";
    public string RightGesture { get; private set; } = "";

    public void Clear()
    {
        Latest = null; LeftGesture = RightGesture = ""; Fps = 0; State = "Off";
    }

    public void SetState(string state)
    {
        State = state is "Loading" or "Ready" or "Error" ? state : "Off";
        Latest = null; LeftGesture = RightGesture = ""; Fps = 0;
    }

    public void Accept(JsonElement p)
    {
        // Missing, non-numeric or non-finite numbers read as 0. Gesture strings of 32 characters
        // or more read as empty.
        double Number(string key) => p.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && double.IsFinite(d) ? d : 0;
        string Gesture(string key) => p.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: < 32 } g ? g : "";

        // available may set only bits 1 through 5 (mask 62): 6 passes, while 1 or 64 rejects the
        // frame.
        if(!p.TryGetProperty("features",out var features)||features.ValueKind!=JsonValueKind.Array||features.GetArrayLength()!=UpperBodyFeatures.BodyCount
            ||!p.TryGetProperty("available",out var available)||available.ValueKind!=JsonValueKind.Number||!available.TryGetInt32(out var availableBits)||availableBits<0||(availableBits&~62)!=0)
        {Latest=null;return;}
        var values=new double[UpperBodyFeatures.BodyCount]; int index=0;
        foreach(var number in features.EnumerateArray())
        {
            // Every feature must be finite with a magnitude of at most 4.
            if(number.ValueKind!=JsonValueKind.Number||!number.TryGetDouble(out var value)||!double.IsFinite(value)||Math.Abs(value)>4)
            {Latest=null;return;}
            values[index++]=value;
        }
        // Capture age must be 0 to 300 ms. A missing age counts as 0, so the frame is stamped as
        // now.
        var age=Number("captureAgeMs");if(age is < 0 or > 300){Latest=null;return;}
        var timestamp=DateTimeOffset.UtcNow.AddMilliseconds(-age);
        // Fps comes from the gap to the previous frame, floored at 1 ms: frames 40 ms apart give
        // 25. The first frame after a rejection or reset gives 0.
        Fps=Latest is null?0:1000/Math.Max(1,(timestamp-Latest.Timestamp).TotalMilliseconds);
        Latest=new UpperBodyFrame(values,(GestureParts)availableBits,timestamp);
        State="Ready";InferenceMs=Math.Clamp(Number("inferenceMs"),0,10000);LeftGesture=Gesture("leftGesture");RightGesture=Gesture("rightGesture");
        FrameReceived?.Invoke();
    }
}
