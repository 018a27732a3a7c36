using System.Runtime.InteropServices;
using System.Text;

namespace CybeRia.Infrastructure;

public sealed partial class WindowsAudioPlaybackService
{
    [DllImport("winmm.dll", EntryPoint = "mciSendStringW", CharSet = CharSet.Unicode)]
    private static extern int mciSendString(
        string command,
        StringBuilder? returnValue,
        int returnLength,
        nint callback);

    [DllImport("winmm.dll", EntryPoint = "mciGetErrorStringW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool mciGetErrorString(
        int errorCode,
        StringBuilder errorText,
        int errorTextLength);
}
