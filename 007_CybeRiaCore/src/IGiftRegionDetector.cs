/*
 * Declares two country lookups, one asynchronous and one synchronous, and either may return null.
 */
namespace CybeRia.Core;

public interface IGiftRegionDetector
{
    Task<string?> DetectCloudflareCountryAsync(
        CancellationToken cancellationToken = default);
    string? DetectWindowsCountry();
}
