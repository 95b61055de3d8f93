using System.Drawing;
using System.Windows.Forms;

namespace Deskora;

/// <summary>The title and subtitle band at the top of a form.</summary>
internal sealed class Header : Control
{
    private readonly string _subtitle;

    public Header(string title, string subtitle)
    {
        Text = title;
        _subtitle = subtitle;
        Dock = DockStyle.Top;
        Height = 64;
        BackColor = Color.FromArgb(245, 247, 250);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // This font is made and disposed on each paint. Theme.Body is shared and must not be
        // disposed here.
        using var bold = new Font(Theme.Body.FontFamily, 13f, FontStyle.Bold);
        TextRenderer.DrawText(e.Graphics, Text, bold, new Point(16, 10), Color.Black);
        TextRenderer.DrawText(e.Graphics, _subtitle, Theme.Body, new Point(18, 38), Theme.Muted);
    }
}
