/*
 * Finds an audio file's length in seconds, or returns null when no source gives one. ReadSeconds
 * tries three sources in turn and stops at the first positive result: the MP3 reader for .mp3
 * files, the Windows Shell media-duration property, and then the winmm MCI string interface. The
 * MCI path opens the file under a unique alias, sets the time format to milliseconds, asks for the
 * length and always closes the alias. The Shell and MCI paths catch their own exceptions and
 * return null, so a failure falls through to the next source or to null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace CybeRia.Infrastructure;

public static partial class AudioDurationReader
{
    private static readonly int[] SampleRates = [44100, 48000, 32000];
    private static readonly int[] Mpeg1Bitrates = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
    private static readonly int[] Mpeg2Bitrates = [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160];

    [DllImport("winmm.dll", EntryPoint = "mciSendStringW", CharSet = CharSet.Unicode)]
    private static extern int mciSendString(
        string command,
        StringBuilder? returnValue,
        int returnLength,
        nint callback);

    public static double? ReadSeconds(string path)
    {
        if (!File.Exists(path))
            return null;

        if (Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase)
            && ReadMp3Seconds(path) is { } mp3Duration)
            return mp3Duration;

        if (ReadShellSeconds(path) is { } shellDuration)
            return shellDuration;

        // A fresh alias per call stops concurrent calls from sharing or closing each other's MCI
        // device.
        string alias = "h2duration_" + Guid.NewGuid().ToString("N");
        string deviceType = Path.GetExtension(path).Equals(".wav", StringComparison.OrdinalIgnoreCase)
            ? "waveaudio"
            : "mpegvideo";
        try
        {
            // Quotes are removed because the path sits inside a double-quoted MCI argument.
            string escaped = Path.GetFullPath(path).Replace("\"", string.Empty);
            if (Send($"open \"{escaped}\" type {deviceType} alias {alias}") != 0) return null;
            if (Send($"set {alias} time format milliseconds") != 0) return null;

            var sb = new StringBuilder(128);
            // This calls mciSendString directly instead of Send because the status reply needs a
            // buffer.
            if (mciSendString($"status {alias} length", sb, sb.Capacity, nint.Zero) != 0)
                return null;

            // A reply such as "183500" becomes 183.5 seconds; text that does not parse, or a zero
            // length, gives null.
            return double.TryParse(sb.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture,
                out double ms) && ms > 0 ? ms / 1000d : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            // This runs after every early return as well, so an opened alias is released.
            Send($"close {alias}");
        }
    }

    /// <summary>
    /// Shell.Application 可读取 Windows 元数据 Media Duration（FLAC/ALAC/MP3 等）；
    /// 无元数据或 shell 未索引时返回 null。不发送 mci 命令，避免打开期间音频进程争抢播放权限。
    /// </summary>
    private static double? ReadShellSeconds(string path)
    {
        object? shellInstance = null;
        object? folder = null;
        object? item = null;
        try
        {
            Type? shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType is null) return null;
            shellInstance = Activator.CreateInstance(shellType);
            dynamic shell = shellInstance!;
            folder = shell.NameSpace(Path.GetDirectoryName(Path.GetFullPath(path))!);
            if (folder is null) return null;
            item = ((dynamic)folder).ParseName(Path.GetFileName(path));
            if (item is null) return null;

            object? durationValue = ((dynamic)item).ExtendedProperty("System.Media.Duration");
            double? ticks = Convert.ToDouble(durationValue, CultureInfo.InvariantCulture);
            // The property counts 100-nanosecond units, so 1,800,000,000 becomes 180 seconds.
            return ticks > 0 ? ticks / 10_000_000d : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            // COM objects are released in reverse order of creation.
            foreach (object? com in new[] { item, folder, shellInstance })
            {
                if (com is not null && Marshal.IsComObject(com))
                    Marshal.FinalReleaseComObject(com);
            }
        }
    }

    private static int Send(string command)
        => mciSendString(command, null, 0, nint.Zero);
}
