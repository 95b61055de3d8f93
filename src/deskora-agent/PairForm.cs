/*
 * Shows the pairing dialog, where the user types a pairing code (and, if needed, a server address)
 * and clicks Connect, which runs Agent.Pair on a worker thread. The constructor lays the controls
 * out top to bottom and adds the server row only when Agent.CheckServer returns non-null for the
 * configured URL. Connect reads the fields and locks them while it waits for the result. On
 * success it shows the company and closes after a pause; on failure it shows the returned error
 * and unlocks the fields for another try.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Deskora;

/// <summary>
/// "Connect to your company" screen: the pairing code (and, when asked for,
/// the server address) for Agent.Pair.
/// </summary>
sealed class PairForm : Form
{
    readonly Agent _agent;
    /// <summary>
    /// The code box turns typed letters to upper case and takes at most 12 characters.
    /// </summary>
    readonly TextBox _code = new TextBox
    {
        CharacterCasing = CharacterCasing.Upper,
        MaxLength = 12,
        Font = new Font("Consolas", 20f, FontStyle.Bold),
        TextAlign = HorizontalAlignment.Center,
        Width = 260
    }, _server = new TextBox { Width = 400 };
    readonly Label _msg = new Label { AutoSize = false, Size = new Size(470, 40) };
    readonly Button _ok = new Button { Text = "Connect", AutoSize = true, Padding = new Padding(14, 3, 14, 3) };

    public PairForm(Agent agent)
    {
        _agent = agent;
        Text = "Deskora - connect to your company";
        Icon = Theme.AppIcon(32);
        Font = Theme.Body;
        BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;

        // The same flag decides the height, the server row and whether Connect passes a server, so
        // the three always agree.
        bool askServer = Agent.CheckServer(agent.Config.ServerUrl) != null;
        // The extra 60 pixels leave room for the 58-pixel server row.
        ClientSize = new Size(510, askServer ? 380 : 320);

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18) };
        var help = new Label
        {
            Text = "1. In the web, sign in as administrator and open Preferences > " +
                   "QuickBooks.\n2. Click \"Create pairing code\".\n3. Type the code here " +
                   "and click Connect (the code works for 10 minutes).",
            Location = new Point(18, 14),
            Size = new Size(470, 62)
        };
        // Running top coordinate: without the server row the code label sits at 84, the box at 104
        // and the message at 156; with it they move down 58, to 142, 162 and 214.
        int y = 84;
        if (askServer)
        {
            body.Controls.Add(new Label { Text = "Server address", ForeColor = Theme.Muted, AutoSize = true, Location = new Point(18, y) });
            _server.Location = new Point(18, y + 20);
            // With no configured URL the box starts with just the scheme for the user to complete.
            _server.Text = agent.Config.ServerUrl ?? "https://";
            body.Controls.Add(_server);
            y += 58;
        }
        body.Controls.Add(new Label { Text = "Pairing code", ForeColor = Theme.Muted, AutoSize = true, Location = new Point(18, y) });
        _code.Location = new Point(18, y + 20);
        _msg.Location = new Point(18, y + 72);
        body.Controls.AddRange(new Control[] { help, _code, _msg });
        Controls.Add(body);

        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 8, 12, 8), BackColor = Color.FromArgb(245, 247, 250)
        };
        var cancel = new Button { Text = "Cancel", AutoSize = true,
            Padding = new Padding(10, 3, 10, 3), DialogResult = DialogResult.Cancel };
        cancel.Click += delegate { Close(); };
        bottom.Controls.AddRange(new Control[] { cancel, _ok });
        // Passing askServer means Connect sends a server value only when the server box was shown.
        _ok.Click += async (o, e) => await Connect(askServer);
        Controls.Add(bottom);

        Controls.Add(new Header("Connect to your company",
            "Links QuickBooks on this computer to your company in the web"));
        AcceptButton = _ok;
        CancelButton = cancel;
        // TopMost brings the dialog to the front when it opens and is then cleared, so it does not
        // stay above other windows.
        Shown += delegate { _code.Focus(); TopMost = false; };
    }

    async System.Threading.Tasks.Task Connect(bool askServer)
    {
        // Both values are read before the await, while still on the UI thread.
        string code = _code.Text, server = askServer ? _server.Text : null;
        // Disabling the button and code box stops a second Connect from starting while the first
        // is running.
        _ok.Enabled = false; _code.Enabled = false;
        _msg.ForeColor = Theme.Muted;
        _msg.Text = "Connecting...";
        // Pair runs off the UI thread so the window stays responsive. A null result means success;
        // any other value is an error message to show.
        string error = await System.Threading.Tasks.Task.Run(() => _agent.Pair(code, server));
        if (error == null)
        {
            _msg.ForeColor = Theme.Green;
            _msg.Text = "Connected to " + (_agent.Config.Company ?? "your company") +
                ". The first time, QuickBooks asks to allow Deskora: choose \"Yes, always\".";
            // The success message stays up for 3.5 seconds before the dialog closes itself.
            await System.Threading.Tasks.Task.Delay(3500);
            Close();
            return;
        }
        _msg.ForeColor = Theme.Red;
        _msg.Text = error;
        // On failure the code is selected so the user can type over it.
        _ok.Enabled = true; _code.Enabled = true; _code.SelectAll(); _code.Focus();
    }
}
