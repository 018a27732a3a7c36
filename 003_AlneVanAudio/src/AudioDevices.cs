using AlneVan.Core;
using NAudio.CoreAudioApi;

namespace AlneVan.Audio;

/// <summary>Windows audio endpoints (WASAPI through NAudio) and the pairing of virtual cables.</summary>
public static class AudioDevices
{
    private static readonly string[] VirtualMarkers = ["CABLE", "VB-Audio", "Virtual", "VoiceMeeter"];

    /// <summary>Opens an endpoint by id, or the default render (or capture) endpoint when no id is given.</summary>
    public static MMDevice Open(string? id = null, bool input = false)
    {
        using var enumerator = new MMDeviceEnumerator();
        return string.IsNullOrEmpty(id)
            ? enumerator.GetDefaultAudioEndpoint(input ? DataFlow.Capture : DataFlow.Render, Role.Multimedia)
            : enumerator.GetDevice(id);
    }

    public static IEnumerable<AudioDevice> Enumerate(bool input = false)
    {
        using var enumerator = new MMDeviceEnumerator();
        var devices = new List<AudioDevice>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(input ? DataFlow.Capture : DataFlow.Render, DeviceState.Active))
        {
            using (device)
            {
                // EndpointFormFactor: 3 is Headphones, 5 is Headset.
                var formFactor = device.Properties.Contains(PropertyKeys.PKEY_AudioEndpoint_FormFactor) ? Convert.ToInt32(device.Properties[PropertyKeys.PKEY_AudioEndpoint_FormFactor].Value) : -1;
                devices.Add(new AudioDevice(device.ID, device.FriendlyName, IsVirtualName(device.FriendlyName)) { IsHeadphones = formFactor is 3 or 5 });
            }
        }
        return devices;
    }

    public static bool IsVirtualName(string friendlyName) =>
        VirtualMarkers.Any(marker => friendlyName.Contains(marker, StringComparison.OrdinalIgnoreCase));

    /// <summary>True when both ids name the same render endpoint; an empty id is the default output.</summary>
    public static bool SameRenderEndpoint(string? a, string? b)
    {
        a = string.IsNullOrEmpty(a) ? DefaultOutputId() : a;
        b = string.IsNullOrEmpty(b) ? DefaultOutputId() : b;
        return a is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public static string? DefaultOutputId() => DefaultId(DataFlow.Render);
    public static string? DefaultInputId() => DefaultId(DataFlow.Capture);

    private static string? DefaultId(DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        if (!enumerator.HasDefaultAudioEndpoint(flow, Role.Multimedia)) return null;
        using var device = enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
        return device.ID;
    }

    /// <summary>
    /// Pairs each virtual render endpoint (e.g. "CABLE Input (VB-Audio Virtual Cable)") with the
    /// virtual capture endpoint of the same cable ("CABLE Output (VB-Audio Virtual Cable)").
    /// </summary>
    public static IEnumerable<(AudioDevice Cable, AudioDevice Receiver)> FindStreamingCables(IEnumerable<AudioDevice> outputs, IEnumerable<AudioDevice> inputs)
    {
        var receivers = inputs.Where(device => device.IsVirtual).ToList();
        foreach (var cable in outputs.Where(device => device.IsVirtual))
        {
            var receiver = receivers.FirstOrDefault(device => CableKey(device.Name) == CableKey(cable.Name));
            if (receiver is not null) yield return (cable, receiver);
        }
    }

    private static string CableKey(string name) =>
        string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(word => !word.Equals("Input", StringComparison.OrdinalIgnoreCase) && !word.Equals("Output", StringComparison.OrdinalIgnoreCase))).ToUpperInvariant();
}
