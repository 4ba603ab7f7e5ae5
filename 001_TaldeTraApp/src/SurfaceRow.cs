using System.IO;
using System.Windows.Media;
using TaldeTra.Core.Model;
using TaldeTra.Render;

namespace TaldeTra.App;

/// <summary>
/// One row of the surface list, as the UI sees it.
/// </summary>
public sealed record SurfaceRow(int Number, Surface Surface)
{
    public string Name => Surface.Name;

    /// <summary>The media shown on the surface, or the test pattern fallback.</summary>
    public string MediaText => Surface.MediaPath is { } p ? Path.GetFileName(p) : "Testmønster";

    public string EyeGlyph => Surface.Visible ? "\uE7B3" : "\uED1A";
    public double EyeOpacity => Surface.Visible ? 1 : 0.45;
    public string EyeToolTip => Surface.Visible ? "Skjul på outputtet" : "Vis på outputtet";

    /// <summary>
    /// A new brush is built on every read, and its colour follows the row number rather than the
    /// surface itself.
    /// </summary>
    public Brush Color
    {
        get
        {
            // Scaling truncates, so a component of 0.5 becomes 127.
            var c = SurfaceColors.For(Number);
            return new SolidColorBrush(System.Windows.Media.Color.FromRgb(
                (byte)(c.X * 255), (byte)(c.Y * 255), (byte)(c.Z * 255)));
        }
    }
}
