namespace IxbeNex;

/// <summary>The app's dark colours. Buttons draw white text on Accent and on Panel2, so both stay dark.</summary>
internal static class Theme
{
    public static readonly Color Bg = Color.FromArgb(0x16, 0x18, 0x1D);
    public static readonly Color Panel = Color.FromArgb(0x1E, 0x21, 0x28);
    public static readonly Color Panel2 = Color.FromArgb(0x2A, 0x2E, 0x37);
    public static readonly Color Text = Color.FromArgb(0xE8, 0xEA, 0xED);
    public static readonly Color Text2 = Color.FromArgb(0xB8, 0xBC, 0xC4);
    public static readonly Color Muted = Color.FromArgb(0x8A, 0x8F, 0x98);
    public static readonly Color Accent = Color.FromArgb(0x2F, 0x6F, 0xEB);
    // Lighter than Accent: it is drawn as text (links, the session code) on the dark panels.
    public static readonly Color Accent2 = Color.FromArgb(0x58, 0xA6, 0xFF);
    public static readonly Color Border = Color.FromArgb(0x3A, 0x3F, 0x4A);
    public static readonly Color Red = Color.FromArgb(0xF0, 0x60, 0x5A);
    public static readonly Color Green = Color.FromArgb(0x3F, 0xB9, 0x50);
}
