// Stand-in for the hosted overlay page that the program's overlay addresses name
// (LocalAlertSocket.Origin, placeholder host https://overlay.alertpanel.example). It serves on
// loopback, in the paths the program hands out:
//   GET /local-alerts, /local/<widget>   index.html (port and token travel in the URL hash)
//   GET /assets/system/<name>.png        the system icons the preview state names
// Port: the first argument, else CYBERIA_OVERLAY_PAGE_PORT, else 18700. Point the program at it
// with CYBERIA_OVERLAY_ORIGIN=http://127.0.0.1:<port>. Stops on Ctrl+C.
using System.Net;

var port = int.TryParse(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("CYBERIA_OVERLAY_PAGE_PORT"), out var given) ? given : 18700;
var origin = $"http://127.0.0.1:{port}";
var page = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "index.html"));
var icons = Path.Combine(AppContext.BaseDirectory, "assets", "system");

using var listener = new HttpListener();
listener.Prefixes.Add(origin + "/");
listener.Start();
Console.WriteLine($"Overlay page stand-in on {origin} (CYBERIA_OVERLAY_ORIGIN={origin})");
Console.CancelKeyPress += (_, e) => { e.Cancel = true; listener.Stop(); };
while (listener.IsListening)
{
    HttpListenerContext context;
    try { context = await listener.GetContextAsync(); }
    catch (Exception error) when (error is HttpListenerException or ObjectDisposedException) { break; }
    var path = context.Request.Url?.AbsolutePath ?? "";
    var icon = Path.Combine(icons, Path.GetFileName(path));
    byte[] body;
    if (path == "/local-alerts" || path.StartsWith("/local/", StringComparison.Ordinal)) { context.Response.ContentType = "text/html; charset=utf-8"; body = page; }
    else if (path.StartsWith("/assets/system/", StringComparison.Ordinal) && icon.EndsWith(".png", StringComparison.Ordinal) && File.Exists(icon)) { context.Response.ContentType = "image/png"; body = File.ReadAllBytes(icon); }
    else { context.Response.StatusCode = 404; body = []; }
    await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}
