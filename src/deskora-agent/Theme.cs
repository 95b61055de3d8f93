using System.Drawing;

namespace Deskora;

/// <summary>Deskora's font, colours and icon.</summary>
internal static class Theme
{
    /// <summary>
    /// These live as long as the app and are never disposed; callers must not dispose Body.
    /// </summary>
    public static readonly Font Body = new("Segoe UI", 9f);
    public static readonly Color Muted = Color.FromArgb(100, 110, 125);
    public static readonly Color Green = Color.FromArgb(25, 135, 70);
    public static readonly Color Red = Color.FromArgb(200, 35, 45);
    private static readonly Color Brand = Color.FromArgb(30, 90, 170);

    /// <summary>A blank placeholder, drawn in code, until the app has its icon.</summary>
    public static Icon AppIcon(int size)
    {
        // Disposing the bitmap is fine, because GetHicon makes a separate icon handle.
        using var bmp = new Bitmap(size, size);
        using (var g = Graphics.FromImage(bmp)) g.Clear(Brand);
        return Icon.FromHandle(bmp.GetHicon());
    }
}
