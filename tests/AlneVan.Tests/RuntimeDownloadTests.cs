using System.Net;
using System.Security.Cryptography;
using AlneVan.RVC;

namespace AlneVan.Tests;

public class RuntimeDownloadTests
{
    /// <summary>Answers like a file server: the whole file, or 416 for a range that starts at its end.</summary>
    sealed class WheelServer(byte[] wheel) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(request.Headers.Range?.Ranges.First().From >= wheel.Length
                ? new HttpResponseMessage(HttpStatusCode.RequestedRangeNotSatisfiable)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(wheel) });
    }

    [Fact]
    public async Task A_wheel_left_whole_in_its_partial_file_is_downloaded_again()
    {
        var wheel = RandomNumberGenerator.GetBytes(4096);
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "torch.whl");
        // An earlier run stopped after the last byte and before the move.
        File.WriteAllBytes(path + ".part", wheel);

        await RvcWheelCache.DownloadAsync(new HttpClient(new WheelServer(wheel)), new Uri("http://localhost/torch.whl"),
            path, wheel.Length, Convert.ToHexString(SHA256.HashData(wheel)), null, CancellationToken.None);

        Assert.Equal(wheel, File.ReadAllBytes(path));
        Assert.False(File.Exists(path + ".part"));
    }
}
