/*
 * Starts the agent, puts it behind a tray icon and runs the message loop on that icon until the
 * user picks Exit. If no token is saved, the pairing dialog opens at start. Tray updates its
 * tooltip when the agent raises Changed, moving the update onto the UI thread. It also rebuilds
 * its menu from the agent's current state each time the menu opens.
 */
using System.Net.Http;
using System.Windows.Forms;

namespace Deskora;

internal enum LinkState { Starting, NotPaired, Working, QuickBooksClosed, ServerUnreachable, Unpaired, Stopped }

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        // The agent starts before the UI exists, so it runs whether or not pairing is done.
        var agent = new Agent(Config.Load());
        agent.Start();
        using (var tray = new Tray(agent))
        {
            if (string.IsNullOrWhiteSpace(agent.Config.Token)) new PairForm(agent).Show();
            Application.Run(tray);
        }
        // Stop is called only after the message loop has ended and the tray is disposed.
        agent.Stop(5000);
    }
}

/// <summary>The tray icon: the link's state in its tooltip and menu, and what the user can do.</summary>
internal sealed class Tray : ApplicationContext
{
    private readonly Agent _agent;
    private readonly ContextMenuStrip _menu = new();
    private readonly NotifyIcon _icon;
    private readonly SynchronizationContext _ui;

    public Tray(Agent agent)
    {
        _agent = agent;
        _ui = SynchronizationContext.Current!;   // the UI thread's, set up by the menu above
        _icon = new NotifyIcon { Icon = Theme.AppIcon(16), ContextMenuStrip = _menu, Visible = true };
        // The menu has no items until the first Fill, so Cancel is reset once the items are added,
        // letting the menu open.
        _menu.Opening += (o, e) => { Fill(); e.Cancel = false; };
        _agent.Changed += () => _ui.Post(_ => ShowDetail(), null);   // raised on the agent's thread
        ShowDetail();
    }

    // .NET Framework takes at most 63 characters for a tooltip.
    private void ShowDetail() => _icon.Text = _agent.Detail.Length > 63 ? _agent.Detail.Substring(0, 63) : _agent.Detail;

    /// <summary>
    /// Rebuilt on each opening, so the four disabled status lines always show current values.
    /// Missing values show as "-", "not paired" or "never".
    /// </summary>
    private void Fill()
    {
        _menu.Items.Clear();
        foreach (var line in new[] {
            _agent.Detail,
            "Company: " + (_agent.Config.Company ?? "not paired"),
            "QuickBooks: " + (_agent.QbCompany ?? "-") + " | " + (_agent.QbFile ?? "-") + " | " + (_agent.QbProduct ?? "-"),
            "Last contact: " + (_agent.LastContact?.ToString("g") ?? "never") })
            _menu.Items.Add(line).Enabled = false;
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Connect to your company...", null, delegate { new PairForm(_agent).Show(); });
        _menu.Items.Add("Test QuickBooks connection", null, async delegate
        {
            // Test runs off the UI thread, and any exception is turned into text with
            // Agent.Describe, so the message box always has something to show.
            var answer = await Task.Run(() => { try { return _agent.Test(); } catch (Exception ex) { return Agent.Describe(ex); } });
            MessageBox.Show(answer, "Deskora - QuickBooks connection");
        });
        // ExitThread ends Application.Run in Main, which then stops the agent.
        _menu.Items.Add("Exit", null, delegate { ExitThread(); });
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _icon.Dispose(); _menu.Dispose(); }
        base.Dispose(disposing);
    }
}
