/*
 * Serves loopback-only HTTP that feeds PNG avatar state to browser overlays over WebSocket. The
 * accept loop hands each TCP client to Handle, which reads one request and does one of three
 * things: answers /health or /pngtuber/ directly, rejects it, or upgrades /stream once host,
 * origin, token and handshake headers pass. Publish and UpdateImages replace a shared snapshot
 * under a lock and then signal each viewer's one-slot channel. Each viewer's SendLoop sends the
 * hello when it has changed, followed by the newest state.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
namespace HybridVTube.App.Services;
public sealed class PngOverlayServer:IAsyncDisposable
{
 public const int DefaultPort=18767; public const string PublicPage="https://overlay.example/pngtuber/"; public const string Protocol="h2-pngtuber-v1";
 /// <summary>
 /// _viewers holds one signal channel per upgraded stream. _connections holds every open client, so
 /// DisposeAsync can close them, and _tasks holds the handlers it waits on. _snapshotGate guards
 /// _hello and _state together.
 /// </summary>
 readonly TcpListener _listener; readonly CancellationTokenSource _stop=new(); readonly ConcurrentDictionary<long,Channel<bool>> _viewers=new(); readonly ConcurrentDictionary<long,TcpClient> _connections=new(); readonly ConcurrentDictionary<long,Task> _tasks=new(); readonly object _snapshotGate=new(); string _hello; readonly string _token; Task? _accept; long _nextClient,_messages,_rejections; int _activeConnections;
 PngOverlayState _state=new(false,0,false,"idle",0,DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),"Idle",true,1,0,0,0);
 /// <summary>
 /// The token travels in the URL fragment, which browsers keep out of HTTP requests. An environment
 /// variable can replace the page base.
 /// </summary>
 public int Port{get;} public int ViewerCount=>_viewers.Count; public long MessagesSent=>Interlocked.Read(ref _messages); public long Rejections=>Interlocked.Read(ref _rejections); public string BrowserUrl=>$"{(Environment.GetEnvironmentVariable("CYBERIA_PNG_OVERLAY_PAGE") is {Length:>0} page?page:PublicPage)}?v=1.14.15#port={Port}&token={_token}"; public string LocalUrl=>$"http://127.0.0.1:{Port}/pngtuber/#port={Port}&token={_token}&debug=1"; public PngOverlayState State=>Volatile.Read(ref _state);
 public PngOverlayServer(PngOverlayImages images,string token,int port=DefaultPort)
 { if(token.Length!=64||!token.All(Uri.IsHexDigit)) throw new ArgumentException("Invalid local key.",nameof(token)); _token=token; _listener=new(IPAddress.Loopback,port); _listener.Start(8); Port=((IPEndPoint)_listener.LocalEndpoint).Port; _hello=Hello(images); _state=_state with{Enabled=images.Enabled}; _accept=Task.Run(AcceptLoop); }
 /// <summary>
 /// The overlay page LocalUrl opens, served from the loopback origin the stream accepts.
 /// </summary>
 static readonly Lazy<string> OverlayPage=new(()=>{using var reader=new StreamReader(typeof(PngOverlayServer).Assembly.GetManifestResourceStream("HybridVTube.PngOverlayPage.html")!);return reader.ReadToEnd();});
 static string Hello(PngOverlayImages images)=>JsonSerializer.Serialize(new{type="hello",protocol=1,configured=true,images=new{idle=images.IdleUrl,talk=images.TalkUrl,loud=images.LoudUrl}});
 /// <summary>
 /// New images reset the state to idle and not talking and bump the sequence, so viewers receive
 /// the new hello followed by a fresh idle state.
 /// </summary>
 public void UpdateImages(PngOverlayImages images){lock(_snapshotGate){_hello=Hello(images);_state=_state with{Enabled=images.Enabled,Talking=false,Slot="Idle",Sequence=_state.Sequence+1,SentAt=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()};}Signal();}
 /// <summary>
 /// The caller's sequence is replaced with the current value plus one, so the sequence rises with
 /// every publish or image update.
 /// </summary>
 public void Publish(PngOverlayState state){lock(_snapshotGate)_state=state with{Sequence=_state.Sequence+1};Signal();}
 void Signal(){foreach(var viewer in _viewers.Values)viewer.Writer.TryWrite(true);}
 (string Hello,string State) Snapshot(){lock(_snapshotGate)return(_hello,StateJson(_state));}
 static string StateJson(PngOverlayState state)=>JsonSerializer.Serialize(new{type="state",talking=state.Talking,level=state.Level,microphoneActive=state.MicrophoneActive,mode=state.Mode,sequence=state.Sequence,sentAt=state.SentAt,slot=state.Slot,enabled=state.Enabled,transform=new{scale=state.Scale,x=state.X,y=state.Y,rotation=state.Rotation}});
 async Task AcceptLoop()
 { while(!_stop.IsCancellationRequested){TcpClient client;try{client=await _listener.AcceptTcpClientAsync(_stop.Token);}catch(Exception ex)when(ex is OperationCanceledException or SocketException or ObjectDisposedException){break;}if(Interlocked.Increment(ref _activeConnections)>12){Interlocked.Decrement(ref _activeConnections);client.Dispose();continue;}var id=Interlocked.Increment(ref _nextClient);_connections[id]=client;var task=Handle(id,client);_tasks[id]=task;_=Observe(id,task);} }
 async Task Observe(long id,Task task)
 { try{await task;}catch(Exception ex)when(ex is IOException or SocketException or WebSocketException or OperationCanceledException or ObjectDisposedException){}finally{_tasks.TryRemove(id,out _);} }
 async Task Handle(long id,TcpClient client)
 { using(client)try{client.NoDelay=true;using var stream=client.GetStream();using var handshakeTimeout=CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);handshakeTimeout.CancelAfter(TimeSpan.FromSeconds(5));var raw=await ReadHeaders(stream,handshakeTimeout.Token);if(raw==null){await Reject(stream,431);return;}var lines=raw.Split("\r\n");var request=lines[0].Split(' ');var headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);foreach(var line in lines.Skip(1)){int split=line.IndexOf(':');if(split>0&&!headers.TryAdd(line[..split].Trim(),line[(split+1)..].Trim())){await Reject(stream,400);return;}}if(request.Length!=3||request[0]!="GET"||request[2]!="HTTP/1.1"||!headers.TryGetValue("Host",out var host)||host!=$"127.0.0.1:{Port}"){await Reject(stream,400);return;}var path=request[1].Split('?')[0];if(path=="/health"){await Http(stream,200,JsonSerializer.Serialize(new{name="welvinex-png-output",protocol=1,viewers=ViewerCount}),"application/json");return;}if(path=="/pngtuber/"){await Http(stream,200,OverlayPage.Value,"text/html; charset=utf-8");return;}if(path!="/stream"){await Reject(stream,404);return;}if(!headers.TryGetValue("Origin",out var origin)||(origin!="https://overlay.example"&&origin!=$"http://127.0.0.1:{Port}")){await Reject(stream,403);return;}var protocols=headers.GetValueOrDefault("Sec-WebSocket-Protocol","").Split(',').Select(s=>s.Trim()).ToArray();var clientToken=protocols.FirstOrDefault(p=>p.Length==64&&p.All(Uri.IsHexDigit))??"";if(!protocols.Contains(Protocol)||clientToken.Length!=_token.Length||!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(clientToken),Encoding.ASCII.GetBytes(_token))){await Reject(stream,401);return;}if(_viewers.Count>=8){await Reject(stream,429);return;}if(!headers.GetValueOrDefault("Upgrade","").Equals("websocket",StringComparison.OrdinalIgnoreCase)||!headers.GetValueOrDefault("Connection","").Split(',').Any(p=>p.Trim().Equals("Upgrade",StringComparison.OrdinalIgnoreCase))||headers.GetValueOrDefault("Sec-WebSocket-Version")!="13"||!headers.TryGetValue("Sec-WebSocket-Key",out var key)||!ValidWebSocketKey(key)){await Reject(stream,400);return;}var accept=Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key+"258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));var response=$"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\nSec-WebSocket-Protocol: {Protocol}\r\n\r\n";await stream.WriteAsync(Encoding.ASCII.GetBytes(response),_stop.Token);using var socket=WebSocket.CreateFromStream(stream,true,Protocol,TimeSpan.FromSeconds(20));using var sessionStop=CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);var newest=Channel.CreateBounded<bool>(new BoundedChannelOptions(1){FullMode=BoundedChannelFullMode.DropOldest,SingleReader=true});_viewers[id]=newest;try{newest.Writer.TryWrite(true);var sending=SendLoop(socket,newest.Reader,sessionStop.Token);var receiving=ReadLoop(socket,sessionStop.Token);await Task.WhenAny(sending,receiving);sessionStop.Cancel();socket.Abort();try{await Task.WhenAll(sending,receiving);}catch(Exception ex)when(ex is WebSocketException or OperationCanceledException or IOException or ObjectDisposedException){}}finally{_viewers.TryRemove(id,out _);newest.Writer.TryComplete();}}finally{_connections.TryRemove(id,out _);Interlocked.Decrement(ref _activeConnections);}
 }
 async Task SendLoop(WebSocket socket,ChannelReader<bool> reader,CancellationToken cancellationToken)
 { string? previousHello=null; await foreach(var _ in reader.ReadAllAsync(cancellationToken)){while(reader.TryRead(out var _)){}var snapshot=Snapshot();if(snapshot.Hello!=previousHello){await Send(socket,snapshot.Hello,cancellationToken);previousHello=snapshot.Hello;}await Send(socket,snapshot.State,cancellationToken);} }
 async Task Send(WebSocket socket,string message,CancellationToken cancellationToken)
 { using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);timeout.CancelAfter(TimeSpan.FromSeconds(3));await socket.SendAsync(Encoding.UTF8.GetBytes(message).AsMemory(),WebSocketMessageType.Text,true,timeout.Token);Interlocked.Increment(ref _messages); }
 static async Task ReadLoop(WebSocket socket,CancellationToken cancellationToken)
 { var buffer=new byte[256]; while(!cancellationToken.IsCancellationRequested){var result=await socket.ReceiveAsync(buffer.AsMemory(),cancellationToken);if(result.MessageType==WebSocketMessageType.Close)return;if(!result.EndOfMessage||result.MessageType!=WebSocketMessageType.Text||Encoding.UTF8.GetString(buffer,0,result.Count)!="ping")return;} }
 static bool ValidWebSocketKey(string key){try{return Convert.FromBase64String(key).Length==16;}catch(FormatException){return false;}}
 static async Task<string?> ReadHeaders(NetworkStream stream,CancellationToken cancellationToken)
 { var bytes=new byte[8192];var one=new byte[1];int count=0;while(count<bytes.Length){if(await stream.ReadAsync(one.AsMemory(),cancellationToken)==0)return null;bytes[count]=one[0];if(count>=3&&bytes[count-3]==13&&bytes[count-2]==10&&bytes[count-1]==13&&bytes[count]==10)return Encoding.ASCII.GetString(bytes,0,count+1);count++;}return null; }
 async Task Reject(NetworkStream stream,int status){Interlocked.Increment(ref _rejections);await Http(stream,status,"Local PNG output request rejected.","text/plain");}
 async Task Http(NetworkStream stream,int status,string text,string contentType)
 { var bytes=Encoding.UTF8.GetBytes(text);var head=$"HTTP/1.1 {status} Result\r\nContent-Type: {contentType}\r\nContent-Length: {bytes.Length}\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n";await stream.WriteAsync(Encoding.ASCII.GetBytes(head),_stop.Token);await stream.WriteAsync(bytes,_stop.Token); }
 public async ValueTask DisposeAsync(){await _stop.CancelAsync();_listener.Stop();foreach(var client in _connections.Values)client.Dispose();if(_accept!=null)await _accept;try{await Task.WhenAll(_tasks.Values).WaitAsync(TimeSpan.FromSeconds(4)); }catch(Exception ex)when(ex is TimeoutException or OperationCanceledException or IOException or SocketException or WebSocketException or ObjectDisposedException){}_stop.Dispose();}
}
