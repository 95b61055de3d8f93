/*
 * Runs a background loop that polls a paired server for one queued QuickBooks request at a time,
 * runs it against QuickBooks Desktop through QbSession, and posts the gzip-compressed answer back.
 * Pairing stores the server address and bearer token in Config and wakes the loop; until then the
 * loop only waits. Each poll also reports the QuickBooks connection, the write setting and the
 * last error, and the server's reply decides whether there is work. Every request passes through
 * Run, which checks only the root element name against the query and write patterns and refuses
 * writes unless AllowWrites is set. State and Detail feed the tray UI through the Changed event.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Deskora;

internal sealed class Agent
{
    private readonly Config _cfg;
    private readonly QbSession _qb;
    /// <summary>
    /// The five-minute timeout covers both polls and result uploads; a timed-out send throws into
    /// the loop's catch and is handled like an unreachable server.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Sleep waits on this event with a timeout, so Stop and Pair can end a wait early; a Set made
    /// while the loop is busy makes the next Sleep return at once.
    /// </summary>
    private readonly ManualResetEventSlim _wake = new(false);
    /// <summary>
    /// Written by the thread calling Stop and read by the loop thread.
    /// </summary>
    private volatile bool _stop;
    private Thread? _thread;

    // qbXML version used for the requests sent on behalf of the server.
    private const string QbXmlVersion = "16.0";

    public static string Version => typeof(Agent).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    // Only query requests are accepted from the server; writes only when explicitly allowed.
    // Every known write request is qbXML <Xxx>Add|Mod|Del</Xxx>; VoidRq covers transactions.
    private static readonly Regex QueryRq = new("^[A-Za-z0-9]+QueryRq$");
    /// <summary>
    /// The anchors require the whole root name to match: "InvoiceAddRq" and "CustomerModRq" pass,
    /// while a name such as "InvoiceDelRq" matches neither pattern and is refused.
    /// </summary>
    private static readonly Regex WriteRq = new("^([A-Za-z0-9]+(Add|Mod)Rq|TxnDelRq|ListDelRq|TxnVoidRq)$");

    public Agent(Config cfg)
    {
        _cfg = cfg;
        _qb = new QbSession(cfg);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Deskora/" + Version);
    }

    // ---- state, for the tray UI ----
    public Config Config => _cfg;
    public string Detail { get; private set; } = "Starting...";
    public LinkState State { get; private set; }
    public string? QbCompany => _qb.CompanyName;
    public string? QbFile => _qb.CompanyFile;
    public string? QbProduct => _qb.Product;
    public DateTime? LastContact { get; private set; }
    public event Action? Changed;
    private void Set(LinkState s, string detail)
    {
        // Handlers run on the loop thread, and any exception they throw is swallowed so it cannot
        // end the loop.
        if (s == State && detail == Detail) return;   // no news, keep the tray still
        State = s; Detail = detail;
        try { Changed?.Invoke(); } catch { }
    }

    public void Start()
    {
        // A background thread does not keep the process alive at exit.
        _thread = new Thread(Loop) { IsBackground = true, Name = "Deskora agent" };
        _thread.Start();
    }

    public void Stop(int waitMs)
    {
        _stop = true;
        _wake.Set();           // do not wait out a pending sleep
        // Join waits at most waitMs, so this can return while the loop is still inside an HTTP
        // call.
        _thread?.Join(waitMs);
    }

    /// <summary>Prove the QuickBooks connection right now; used by Preferences > Test.</summary>
    public string Test()
    {
        try
        {
            // Test shares the loop's session and always disposes it, so afterwards Connected is
            // false and the loop reconnects once its retry time has passed.
            _qb.Connect();
            return "OK: " + _qb.CompanyName + " | " + _qb.CompanyFile + " | " + _qb.Product;
        }
        finally { _qb.Dispose(); }
    }

    /// <summary>
    /// Trailing slashes are trimmed, so a base with or without one yields a single slash before
    /// "agent/v1/".
    /// </summary>
    private static Uri Api(string serverUrl, string path) =>
        new(serverUrl.TrimEnd('/') + "/agent/v1/" + path);

    /// <summary>Returns an error message when the chosen server address cannot work (https only; http is
    /// allowed for loopback / development), otherwise null.</summary>
    public static string? CheckServer(string? serverUrl)
    {
        if (string.IsNullOrWhiteSpace(serverUrl)) return "The server address is missing.";
        if (!Uri.TryCreate(serverUrl.Trim(), UriKind.Absolute, out var u) || (u.Scheme != "https" && u.Scheme != "http"))
            return "The server address is not valid (example: https://erp.yourcompany.com).";
        // Uri.IsLoopback is true for localhost and loopback addresses, the only hosts allowed over
        // plain http.
        if (u.Scheme != "https" && !u.IsLoopback)
            return "The server address must start with https://.";
        return null;
    }

    // ---- the loop ----

    private void Loop()
    {
        Log.Info("Deskora " + Version + " starting. Server " + (_cfg.ServerUrl ?? "-") + ", writes to QuickBooks " + (_cfg.AllowWrites ? "ALLOWED" : "off (read-only)") + ".");
        // MinValue makes the first pass try QuickBooks at once; backoff 0 means the server was
        // last reached, and lastError carries the QuickBooks failure into the poll body and status
        // text.
        var nextConnectTry = DateTime.MinValue;
        var backoff = 0;
        string? lastError = null;

        while (!_stop)
        {
            var token = _cfg.Token;
            var server = _cfg.ServerUrl;

            // Not paired yet: nothing to talk to, sit still and let the pairing find us.
            if (string.IsNullOrWhiteSpace(token) || CheckServer(server) != null)
            {
                Set(LinkState.NotPaired, "Not connected to a company yet. Enter a pairing code from the web (Preferences > QuickBooks).");
                // Waits up to an hour, but Pair sets the wake event so a new pairing is picked up
                // at once.
                Sleep(3600);
                continue;
            }

            // Reconnect to QuickBooks if we are not connected (also covers a closed company window).
            if (!_qb.Connected && DateTime.UtcNow >= nextConnectTry)
            {
                try
                {
                    _qb.Connect();
                    lastError = null;
                    Log.Info("Connected to QuickBooks: " + _qb.CompanyName + " (" + _qb.CompanyFile + ")");
                }
                catch (Exception ex)
                {
                    lastError = "QuickBooks: " + Describe(ex);
                    Log.Warn(lastError);
                    nextConnectTry = DateTime.UtcNow.AddSeconds(30);
                }
            }

            try
            {
                var body = new { version = Version, machine = Environment.MachineName, qbConnected = _qb.Connected, company = _qb.CompanyName, file = _qb.CompanyFile, product = _qb.Product, writesAllowed = _cfg.AllowWrites, error = lastError };
                using var poll = new HttpRequestMessage(HttpMethod.Post, Api(server!, "poll")) { Content = Json(body) };
                poll.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token!.Trim());
                // Blocking on the async call is acceptable here because the loop owns its own
                // thread; the poll also tells the server the agent's current state.
                using var resp = _http.SendAsync(poll).GetAwaiter().GetResult();
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // The error is logged only on the change into Unpaired, so the 60-second
                    // retries do not repeat it.
                    if (State != LinkState.Unpaired) Log.Error("This computer is no longer connected to the company (it was disconnected, or another computer was paired).");
                    Set(LinkState.Unpaired, "This computer was disconnected from the company, or another computer was paired. Enter a new pairing code.");
                    Sleep(60);
                    continue;
                }
                // Any other failing status throws into the catch below and is handled with
                // backoff.
                resp.EnsureSuccessStatusCode();
                if (backoff > 0) Log.Info("Server reachable again.");
                backoff = 0;
                LastContact = DateTime.Now;
                if (_qb.Connected) Set(LinkState.Working, "Connected: QuickBooks company " + _qb.CompanyName + ".");
                else Set(LinkState.QuickBooksClosed, "QuickBooks is not connected. Open QuickBooks Desktop with the company file on this computer." + (lastError != null ? " (" + lastError + ")" : ""));
                // With nothing queued the loop goes straight to the next poll without sleeping.
                if (resp.StatusCode == System.Net.HttpStatusCode.NoContent) continue;   // nothing queued

                // The reply must be a JSON object with string "id" and "request"; a missing
                // property throws into the outer catch and is treated as an unreachable server.
                var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult()).RootElement;
                var id = doc.GetProperty("id").GetString()!;
                var request = doc.GetProperty("request").GetString()!;
                bool ok; string answer;
                // A failed run still sends a reply, with ok=0 and the error text; a COMException
                // drops the session and shortens the reconnect wait to 5 s instead of 30.
                try { answer = Run(request); ok = true; }
                catch (Exception ex) { answer = Describe(ex); ok = false; Log.Warn("Request not run: " + answer); if (ex is System.Runtime.InteropServices.COMException) { _qb.Dispose(); lastError = "QuickBooks: " + answer; nextConnectTry = DateTime.UtcNow.AddSeconds(5); } }

                // The id is URL-escaped and ok is sent as 1 or 0 in the query string.
                using var report = new HttpRequestMessage(HttpMethod.Post, Api(server!, "result?id=" + Uri.EscapeDataString(id) + "&ok=" + (ok ? "1" : "0")))
                                    { Content = Gzip(answer) };
                report.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token!.Trim());
                answer = null!;   // let the answer text be collected before the reply
                using var reply = _http.SendAsync(report).GetAwaiter().GetResult();
                // A 410 answer is not logged; other failures are logged and the answer is not sent
                // again.
                if (!reply.IsSuccessStatusCode && reply.StatusCode != System.Net.HttpStatusCode.Gone)
                    Log.Warn("The server did not take the answer to " + RequestName(request) + " (HTTP " + (int)reply.StatusCode + ").");
            }
            catch (Exception ex) when (!_stop)
            {
                // Backoff runs 5, 10, 20, 40, then stays at 60 seconds until a poll succeeds and
                // resets it.
                backoff = Math.Min(backoff == 0 ? 5 : backoff * 2, 60);
                Log.Warn("Server not reachable (" + Describe(ex) + "); retrying in " + backoff + " s.");
                Set(LinkState.ServerUnreachable, "The server cannot be reached (" + Describe(ex) + "). Deskora tries again by itself.");
                Sleep(backoff);
            }
        }
        // Runs only after Stop, closing the QuickBooks session and marking the state Stopped.
        _qb.Dispose();
        Set(LinkState.Stopped, "Stopped.");
        Log.Info("Deskora stopped.");
    }

    /// <summary>Check the request against the allow lists, run it, return the response document.</summary>
    private string Run(string requestXml)
    {
        XElement rq;
        // DTDs are prohibited and no resolver is set, so request text cannot pull in entities; a
        // null request becomes "" and fails to parse, which reaches the caller as a failed answer.
        var readerSettings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null };
        using (var r = System.Xml.XmlReader.Create(new StringReader(requestXml ?? ""), readerSettings)) rq = XElement.Load(r);
        // LocalName ignores any namespace; child elements are not inspected.
        var name = rq.Name.LocalName;
        var isWrite = WriteRq.IsMatch(name);
        if (!QueryRq.IsMatch(name) && !isWrite) throw new InvalidOperationException("Refused by Deskora: '" + name + "' is not an allowed QuickBooks request.");
        if (isWrite && !_cfg.AllowWrites) throw new InvalidOperationException("Refused by Deskora: writing to QuickBooks is switched off (AllowWrites).");
        // Checked after the allow lists so a refused request reports why it was refused.
        if (!_qb.Connected) throw new InvalidOperationException("QuickBooks is not connected.");
        if (isWrite) Log.Info("WRITE " + name + " requestID=" + (string?)rq.Attribute("requestID"));

        var doc = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XProcessingInstruction("qbxml", "version=\"" + QbXmlVersion + "\""),
            new XElement("QBXML", new XElement("QBXMLMsgsRq", new XAttribute("onError", "stopOnError"), rq)));
        // XDocument.ToString omits the declaration, so it is written in front by hand.
        return _qb.Process(doc.Declaration + Environment.NewLine + doc.ToString(SaveOptions.DisableFormatting));
    }

    /// <summary>Pair this computer with the company, using a code from the web.</summary>
    public string? Pair(string code, string serverUrl)
    {
        // A blank serverUrl falls back to the saved one.
        var server = string.IsNullOrWhiteSpace(serverUrl) ? _cfg.ServerUrl : serverUrl.Trim();
        var err = CheckServer(server);
        if (err != null) return err;
        if (string.IsNullOrWhiteSpace(code)) return "Type the pairing code.";
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Api(server!, "pair"));
            req.Content = Json(new { code = code.Trim(), machine = Environment.MachineName });
            using var resp = _http.SendAsync(req).GetAwaiter().GetResult();
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return "That code is wrong or has expired. Create a new code in the web and try again.";
            if (resp.StatusCode == (System.Net.HttpStatusCode)429) return "Too many wrong codes from this computer. Try again in 15 minutes.";
            if (!resp.IsSuccessStatusCode) return "The server answered HTTP " + (int)resp.StatusCode + ". Check the server address.";
            // Config is saved only after the token is read; a reply without "token" throws and is
            // reported by the catch below.
            var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult()).RootElement;
            _cfg.ServerUrl = server;
            _cfg.Company = doc.TryGetProperty("company", out var c) ? c.GetString() : null;
            _cfg.Token = doc.GetProperty("token").GetString();
            _cfg.Save();
            Log.Info("Paired with " + (_cfg.Company ?? "the company") + " (" + server + ").");
            // Wakes the loop so it polls with the new token at once.
            _wake.Set();
            return null;
        }
        catch (Exception ex) { return "The server cannot be reached: " + Describe(ex); }
    }

    private static StringContent Json(object o) =>
        new(JsonSerializer.Serialize(o), Encoding.UTF8, "application/json");

    // A company can serialize to several megabytes of qbXML, so the answer goes back gzip-compressed.
    private static ByteArrayContent Gzip(string text)
    {
        var ms = new MemoryStream();
        // leaveOpen keeps the memory stream readable; disposing the writer and the gzip stream
        // flushes the gzip footer before Length is read.
        using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Fastest, true))
        using (var writer = new StreamWriter(gz, new UTF8Encoding(false))) writer.Write(text ?? "");
        // GetBuffer avoids a copy, and Length limits the content to the bytes actually written.
        return new ByteArrayContent(ms.GetBuffer(), 0, (int)ms.Length)
               { Headers = { ContentType = new MediaTypeHeaderValue("text/plain") { CharSet = "utf-8" }, ContentEncoding = { "gzip" } } };
    }

    private static string RequestName(string xml)
    {
        // Used only for log text: the first tag ending in "Rq" is taken, otherwise "a request".
        var m = Regex.Match(xml ?? "", @"<([A-Za-z0-9]+Rq)\b");
        return m.Success ? m.Groups[1].Value : "a request";
    }

    public static string Describe(Exception ex)
    {
        // COM errors get their HRESULT as eight hex digits, so -1 gives "0xFFFFFFFF "; for
        // HttpRequestException the inner exception's message is used when present.
        return (ex is System.Runtime.InteropServices.COMException ? "0x" + ex.HResult.ToString("X8") + " " : "") +
               ((ex.InnerException != null && ex is HttpRequestException) ? ex.InnerException.Message : ex.Message).Trim();
    }

    /// <summary>
    /// Reset after each wait so a Set is used up once.
    /// </summary>
    private void Sleep(int seconds) { _wake.Wait(TimeSpan.FromSeconds(seconds)); _wake.Reset(); }
}
