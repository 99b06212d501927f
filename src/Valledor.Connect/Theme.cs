namespace Valledor.Connect;

/// <summary>The program's colours and its factory for labels, buttons and links.</summary>
internal static class Theme
{
    internal static readonly Color Ink = Color.FromArgb(0x1F, 0x24, 0x2B);
    internal static readonly Color Muted = Color.FromArgb(0x5E, 0x66, 0x70);
    internal static readonly Color Warning = Color.FromArgb(0x9A, 0x5B, 0x00);
    internal static readonly Color Error = Color.FromArgb(0xB3, 0x26, 0x1E);
    internal static readonly Color Green = Color.FromArgb(0x1E, 0x7A, 0x3C);
    internal static readonly Color Rule = Color.FromArgb(0xDC, 0xE0, 0xE5);
    internal static readonly Color Surface = Color.FromArgb(0xF3, 0xF5, 0xF7);

    internal static Label Label(string text, float size = 10, bool bold = false) => new()
    {
        Text = text,
        AutoSize = true,
        Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
        ForeColor = Ink,
        Margin = new Padding(0, 0, 0, 6)
    };

    /// <summary>A primary button is filled with the ink colour; the others are outlined.</summary>
    internal static Button Button(string text, bool primary = false)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            MinimumSize = new Size(120, 36),
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Ink : Color.White,
            ForeColor = primary ? Color.White : Ink,
            Margin = new Padding(0, 0, 10, 0),
            Padding = new Padding(10, 2, 10, 2),
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderColor = primary ? Ink : Rule;
        return button;
    }

    internal static LinkLabel Link(string text, LinkLabelLinkClickedEventHandler clicked)
    {
        var link = new LinkLabel
        {
            Text = text,
            AutoSize = true,
            LinkColor = Ink,
            ActiveLinkColor = Green,
            VisitedLinkColor = Ink,
            Margin = Padding.Empty
        };
        link.LinkClicked += clicked;
        return link;
    }
}
