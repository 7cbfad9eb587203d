using System.Drawing;

namespace ZalreLor
{
    /// <summary>The colours that the menu renderers read, in the map console's dark palette.</summary>
    public sealed class AppTheme
    {
        public Color SurfacePanel { get; } = Color.FromArgb(12, 18, 26);
        public Color SurfaceCard { get; } = Color.FromArgb(16, 24, 34);
        public Color AccentCyan { get; } = Color.FromArgb(0, 229, 255);
        public Color BorderColor { get; } = Color.FromArgb(55, 85, 115);
        public Color TextColor { get; } = Color.FromArgb(220, 230, 240);
    }

    public static class AppThemeManager
    {
        public static AppTheme Current { get; } = new AppTheme();
    }
}
