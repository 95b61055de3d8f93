// Stands in for the company's Deskora web server, which commands the agent: pairing with a code,
// the long poll, and the answers. Requests are queued as files: NAME.xml in the queue folder is
// handed out once as id NAME, and its answer is written beside it as NAME.ok or NAME.failed.
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;

namespace DeskoraServer;

public sealed class Server : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _queue, _company;
    private readonly TimeSpan _hold;
    private readonly DateTime _codeExpires = DateTime.UtcNow.AddMinutes(10);
    private readonly Dictionary<string, bool> _handedOut = new();   // id -> answered
    private readonly object _gate = new();
    private string? _token, _status;
    private int _wrongCodes;

    public string Code { get; }

    public Server(string url, string queue, string? code, string company, int holdSeconds)
    {
        _listener.Prefixes.Add(url);
        _queue = Directory.CreateDirectory(queue).FullName;
        Code = code ?? Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
        _company = company;
        _hold = TimeSpan.FromSeconds(holdSeconds);
    }

    public static void Main(string[] args)
    {
        string? Arg(string name, string? fallback) { var i = Array.IndexOf(args, "--" + name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback; }
        var url = Arg("url", "http://127.0.0.1:5080/")!;
        var server = new Server(url, Arg("queue", "queue")!, Arg("code", null), Arg("company", "Harbor Lane Bikes")!, int.Parse(Arg("hold", "20")!));
        server.Start();
        Console.WriteLine("Deskora server stand-in at " + url + "\nPairing code: " + server.Code + " (good for 10 minutes)\nQueue folder: " + server._queue);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        _listener.Start();
        Task.Run(async () => { while (true) { var ctx = await _listener.GetContextAsync(); _ = Task.Run(() => Serve(ctx)); } });
    }

    public void Dispose() => _listener.Close();

    private void Serve(HttpListenerContext ctx)
    {
        var rq = ctx.Request;
        int status; string? json = null;
        try
        {
            if (rq.HttpMethod != "POST") status = 405;
            else if (rq.Url.AbsolutePath == "/agent/v1/pair") (status, json) = Pair(Read(rq.InputStream));
            else if (_token == null || rq.Headers["Authorization"] != "Bearer " + _token) status = 401;
            else if (rq.Url.AbsolutePath == "/agent/v1/poll") (status, json) = Poll(Read(rq.InputStream));
            else if (rq.Url.AbsolutePath == "/agent/v1/result") status = Result(rq.QueryString["id"], rq.QueryString["ok"] == "1", rq.InputStream);
            else status = 404;
        }
        catch (Exception ex) { Console.WriteLine("Bad request to " + rq.Url.AbsolutePath + ": " + ex.Message); status = 400; }
        ctx.Response.StatusCode = status;
        if (json != null)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
        ctx.Response.Close();
    }

    private static string Read(Stream body) => new StreamReader(body, Encoding.UTF8).ReadToEnd();

    // The right code gives a new token, which replaces the one before.
    private (int, string?) Pair(string body)
    {
        var rq = JsonDocument.Parse(body).RootElement;
        lock (_gate)
        {
            if (rq.GetProperty("code").GetString() != Code || DateTime.UtcNow > _codeExpires) return (++_wrongCodes >= 5 ? 429 : 404, null);
            _token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            Console.WriteLine("Paired with " + rq.GetProperty("machine").GetString() + ".");
            return (200, JsonSerializer.Serialize(new { company = _company, token = _token }));
        }
    }

    // Hold the poll until a request is queued, or the hold is over.
    private (int, string?) Poll(string agentStatus)
    {
        var until = DateTime.UtcNow + _hold;
        lock (_gate) if (agentStatus != _status) Console.WriteLine("Agent status: " + (_status = agentStatus));
        do
        {
            lock (_gate)
                foreach (var file in Directory.GetFiles(_queue, "*.xml").OrderBy(f => f))
                {
                    var id = Path.GetFileNameWithoutExtension(file);
                    if (_handedOut.ContainsKey(id) || new FileInfo(file).Length == 0) continue;   // empty: still being written
                    _handedOut[id] = false;
                    Console.WriteLine("Handed out " + id + ".");
                    return (200, JsonSerializer.Serialize(new { id, request = File.ReadAllText(file) }));
                }
            Thread.Sleep(200);
        } while (DateTime.UtcNow < until);
        return (204, null);
    }

    private int Result(string? id, bool ok, Stream body)
    {
        lock (_gate)
        {
            if (id == null || !_handedOut.TryGetValue(id, out var answered) || answered) return 410;
            _handedOut[id] = true;
        }
        var path = Path.Combine(_queue, id + (ok ? ".ok" : ".failed"));
        File.WriteAllText(path + ".part", Read(new GZipStream(body, CompressionMode.Decompress)));
        File.Move(path + ".part", path);   // whole, or not there yet
        Console.WriteLine("Answer to " + id + ": " + (ok ? "ok" : "failed") + ".");
        return 200;
    }
}
