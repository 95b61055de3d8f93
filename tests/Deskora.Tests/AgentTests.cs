using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using DeskoraServer;

namespace Deskora.Tests;

public sealed class AgentTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder for settings and
    /// queue.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "deskora-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A separate port for each instance, so no test talks to another test's server.
    /// </summary>
    private readonly string _url = "http://127.0.0.1:" + FreePort();
    private string SettingsFile => Path.Combine(_dir, "settings.json");
    private string Queue => Path.Combine(_dir, "queue");

    // Settings as a user sets them to run on the QuickBooks stand-in and its sample company.
    private Config Settings()
    {
        var cfg = Config.Load(SettingsFile);
        cfg.RequestProcessor = "QuickBooks.RequestProcessor, QuickBooks";
        // The sample company file sits beside the test binaries.
        cfg.CompanyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "company.xml");
        return cfg;
    }

    private Server StartServer()
    {
        // HttpListener needs the trailing slash. A one-second hold makes empty polls return
        // quickly, so Stop does not wait long.
        var server = new Server(_url + "/", Queue, null, "Harbor Lane Bikes", 1);
        server.Start();
        return server;
    }

    [Fact]
    public void CheckServer_takes_https_and_loopback_http_only()
    {
        Assert.Equal("The server address is missing.", Agent.CheckServer(" "));
        Assert.Contains("is not valid", Agent.CheckServer("erp.example.com"));
        Assert.Contains("must start with https://", Agent.CheckServer("http://erp.example.com"));
        Assert.Null(Agent.CheckServer("http://127.0.0.1:5080"));
        Assert.Null(Agent.CheckServer("https://erp.example.com"));
    }

    [Fact]
    public void Pair_checks_the_code_and_the_address_before_calling_a_server()
    {
        var agent = new Agent(Settings());
        Assert.Equal("Type the pairing code.", agent.Pair(" ", "https://erp.example.com"));
        Assert.Contains("is not valid", agent.Pair("ABCD1234", "erp"));
        Assert.Null(agent.Config.ServerUrl);
        // Input that is rejected must leave no settings file behind.
        Assert.False(File.Exists(SettingsFile));
    }

    [Fact]
    public void Test_answers_from_QuickBooks_or_says_what_is_wrong()
    {
        var cfg = Settings();
        Assert.Equal("OK: Harbor Lane Bikes | " + cfg.CompanyFile + " | QuickBooks stand-in 1.0", new Agent(cfg).Test());

        cfg.CompanyFile = Path.Combine(_dir, "missing.xml");
        var closed = Assert.Throws<COMException>(() => new Agent(cfg).Test());
        // Describe puts the HRESULT in hex before the message.
        Assert.StartsWith("0x80040408 The QuickBooks stand-in has no company open", Agent.Describe(closed));

        cfg.RequestProcessor = "No.Such.RequestProcessor, Nowhere";
        Assert.Contains("QuickBooks Desktop is not installed", Assert.Throws<InvalidOperationException>(() => new Agent(cfg).Test()).Message);
    }

    [Fact]
    public void Pairing_saves_the_link_until_another_pairing_replaces_it()
    {
        using var server = StartServer();
        var agent = new Agent(Settings());
        agent.Start();
        try
        {
            Assert.Contains("wrong or has expired", agent.Pair("WRONG123", _url));
            // A wrong code must not save anything.
            Assert.False(File.Exists(SettingsFile));

            Assert.Null(agent.Pair(server.Code, _url));
            var saved = Config.Load(SettingsFile);
            // The tuple checks all three saved fields in one assert.
            Assert.Equal((_url, "Harbor Lane Bikes", agent.Config.Token), (saved.ServerUrl, saved.Company, saved.Token));
            WaitFor(() => agent.State == LinkState.Working);

            // Pairing a second agent with the same code replaces the server's token, so the first
            // agent's polls are refused and it should show Unpaired.
            Assert.Null(new Agent(Config.Load(Path.Combine(_dir, "other.json"))).Pair(server.Code, _url));
            WaitFor(() => agent.State == LinkState.Unpaired);
        }
        finally { agent.Stop(1000); }
    }

    [Fact]
    public void Serving_answers_queries_and_keeps_to_the_allow_lists()
    {
        using var server = StartServer();
        var agent = new Agent(Settings());
        // Here pairing comes before Start, unlike the previous test.
        Assert.Null(agent.Pair(server.Code, _url));
        agent.Start();
        try
        {
            Assert.Contains("<Name>Alder Street Cafe</Name>", Serve("customers", "<CustomerQueryRq requestID=\"1\"/>", ".ok"));

            var add = "<CustomerAddRq requestID=\"2\"><CustomerAdd><Name>Pine Ridge Farm</Name></CustomerAdd></CustomerAddRq>";
            Assert.Contains("writing to QuickBooks is switched off", Serve("add-off", add, ".failed"));
            // This changes the running agent's settings, and the next request must see the change
            // without a restart.
            agent.Config.AllowWrites = true;
            Assert.Contains("<Name>Pine Ridge Farm</Name>", Serve("add-on", add, ".ok"));
            Assert.Contains("<Name>Pine Ridge Farm</Name>", Serve("customers-again", "<CustomerQueryRq requestID=\"3\"/>", ".ok"));

            Assert.Contains("'DataExtDefDelRq' is not an allowed QuickBooks request", Serve("delete", "<DataExtDefDelRq requestID=\"4\"/>", ".failed"));
        }
        finally { agent.Stop(1000); }
    }

    [Fact]
    public void An_unreachable_server_is_shown_and_Stop_ends_the_loop()
    {
        var cfg = Settings();
        // Nothing listens on this port, so the agent cannot reach a server; the token value does
        // not matter.
        cfg.ServerUrl = _url;
        cfg.Token = "token";
        var agent = new Agent(cfg);
        agent.Start();
        WaitFor(() => agent.State == LinkState.ServerUnreachable);
        agent.Stop(5000);
        Assert.Equal(LinkState.Stopped, agent.State);
    }

    // Queue a request with the server stand-in and read the answer the agent sends back.
    private string Serve(string name, string request, string answer)
    {
        // The server skips an empty .xml, so it does not hand out a file that is only partly
        // written.
        File.WriteAllText(Path.Combine(Queue, name + ".xml"), request);
        var path = Path.Combine(Queue, name + answer);
        WaitFor(() => File.Exists(path));
        return File.ReadAllText(path);
    }

    private static void WaitFor(Func<bool> done)
    {
        // Waits at most 300 × 100 ms, about 30 s. The final assert fails the test if the condition
        // never held.
        for (var i = 0; i < 300 && !done(); i++) Thread.Sleep(100);
        Assert.True(done());
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // Binding port 0 makes the OS pick a free port, which is read back here.
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
