using System.Collections.Concurrent;
using System.Text.Json;

namespace CybeRia.Infrastructure;

/// <summary>
/// Process-wide request counters. LogAsync rewrites them to Logs/request-metrics.json under the
/// state folder once a minute and once more when its token is cancelled.
/// </summary>
public static class RequestMetrics
{
    private static readonly ConcurrentDictionary<string, long> Values = new(StringComparer.Ordinal);

    public static void Count(string name) => Add(name, 1);

    public static void Add(string name, long value) => Values.AddOrUpdate(name, value, (_, current) => current + value);

    public static void Set(string name, long value) => Values[name] = value;

    public static async Task<HttpResponseMessage> SendTrackedAsync(
        HttpClient client,
        HttpRequestMessage request,
        HttpCompletionOption completionOption,
        CancellationToken cancellationToken)
    {
        var host = request.RequestUri?.IsAbsoluteUri == true ? request.RequestUri.Host : client.BaseAddress?.Host ?? string.Empty;
        Count("http:" + host);
        try
        {
            var response = await client.SendAsync(request, completionOption, cancellationToken).ConfigureAwait(false);
            Count($"http:{host}:{(int)response.StatusCode}");
            if (response.Content.Headers.ContentLength is { } bytes) Add("bytes:http:" + host, bytes);
            return response;
        }
        catch
        {
            Count($"http:{host}:failed");
            throw;
        }
    }

    public static async Task LogAsync(string stateDirectory, CancellationToken cancellationToken)
    {
        var path = Path.Combine(stateDirectory, "Logs", "request-metrics.json");
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false)) Write(path);
        }
        catch (OperationCanceledException)
        {
        }
        Write(path);
    }

    private static void Write(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var snapshot = new SortedDictionary<string, long>(Values.ToDictionary(item => item.Key, item => item.Value), StringComparer.Ordinal);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new { writtenAtUtc = DateTimeOffset.UtcNow, counters = snapshot }));
            File.Move(temp, path, true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
