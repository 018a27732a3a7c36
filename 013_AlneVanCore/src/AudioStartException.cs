namespace AlneVan.Core;

/// <summary>A start failure attributable to one of the paired audio endpoints.</summary>
public sealed class AudioStartException : InvalidOperationException
{
    /// <summary>
    /// Keeps the original failure as InnerException and records which endpoint role caused it.
    /// </summary>
    public AudioStartException(AudioDeviceRole role, string message, Exception inner) : base(message, inner) => Role = role;
    public AudioStartException(AudioDeviceRole role, Exception inner) : this(role, inner.Message, inner) { }
    public AudioDeviceRole Role { get; }
}
