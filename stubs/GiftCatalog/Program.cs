// Stand-in for the gift catalogue web API that RemoteGiftCatalogService reads (AppRuntime's
// placeholder host https://gift-catalog.example). It serves a few countries with a few gifts each
// on loopback, in the shape that service reads:
//   GET /countries.json        the country list (GLOBAL is the worldwide list)
//   GET /gifts/<CODE>.json     the gifts of one country
//   GET /images/<id>.png       a blank placeholder picture for every gift
// Port: the first argument, else CYBERIA_GIFT_CATALOG_PORT, else 18690 (clear of the overlay
// server's 18473-18572). Point the program at it with CYBERIA_GIFT_CATALOG_URL=http://127.0.0.1:<port>.
// Stops on Ctrl+C.
using System.Net;
using System.Text;
using System.Text.Json;

var port = int.TryParse(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("CYBERIA_GIFT_CATALOG_PORT"), out var given) ? given : 18690;
var baseUrl = $"http://127.0.0.1:{port}";
(string Code, string Name, string Flag, (int Id, string Name, int Coins, string Status)[] Gifts)[] countries =
[
    ("GLOBAL", "Global", "🌐", [(5655, "Rose", 1, "active"), (5487, "Finger Heart", 5, "active"), (5760, "Weights", 1, "active"), (6064, "GG", 1, "inactive")]),
    ("US", "United States", "🇺🇸", [(5655, "Rose", 1, "active"), (5487, "Finger Heart", 5, "active"), (6369, "Lion", 29999, "active")]),
    ("VN", "Vietnam", "🇻🇳", [(5655, "Rose", 1, "active"), (5269, "TikTok", 1, "active"), (6427, "Hat and Mustache", 99, "active")]),
    ("JP", "Japan", "🇯🇵", [(5655, "Rose", 1, "active"), (5585, "Confetti", 100, "active"), (6369, "Lion", 29999, "active")]),
];
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var documents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
{
    ["/countries.json"] = JsonSerializer.Serialize(countries.Select(country =>
        new { code = country.Code, name = country.Name, flag = country.Flag, fileName = country.Code + ".json", giftCount = country.Gifts.Length }), json)
};
foreach (var country in countries)
    documents["/gifts/" + country.Code + ".json"] = JsonSerializer.Serialize(country.Gifts.Select(gift =>
        new { id = gift.Id, name = gift.Name, coins = gift.Coins, imageUrl = $"{baseUrl}/images/{gift.Id}.png", status = gift.Status }), json);
// A 1x1 transparent PNG.
var blank = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGNgYGBgAAAABQABpfZFQAAAAABJRU5ErkJggg==");

using var listener = new HttpListener();
listener.Prefixes.Add(baseUrl + "/");
listener.Start();
Console.WriteLine($"Gift catalogue stand-in on {baseUrl}");
Console.CancelKeyPress += (_, e) => { e.Cancel = true; listener.Stop(); };
while (listener.IsListening)
{
    HttpListenerContext context;
    try { context = await listener.GetContextAsync(); }
    catch (Exception error) when (error is HttpListenerException or ObjectDisposedException) { break; }
    var path = context.Request.Url?.AbsolutePath ?? "";
    byte[] body;
    if (documents.TryGetValue(path, out var document)) { context.Response.ContentType = "application/json; charset=utf-8"; body = Encoding.UTF8.GetBytes(document); }
    else if (path.StartsWith("/images/", StringComparison.Ordinal) && path.EndsWith(".png", StringComparison.Ordinal)) { context.Response.ContentType = "image/png"; body = blank; }
    else { context.Response.StatusCode = 404; body = []; }
    await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}
