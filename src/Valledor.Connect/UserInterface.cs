using System.Drawing.Drawing2D;

namespace Valledor.Connect;

/// <summary>
/// Caches each embedded image by exact name for the lifetime of this object; disposing it disposes
/// every cached image, so callers must not dispose images returned by Get.
/// </summary>
internal sealed class EmbeddedBrandImages : IDisposable
{
    private readonly Dictionary<string, Image> images = new(StringComparer.Ordinal);

    internal Image Get(string name)
    {
        if (images.TryGetValue(name, out var image)) return image;
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Valledor.Connect.assets." + name)
            ?? throw new InvalidDataException("В сборке отсутствует изображение: " + name);
        using var source = Image.FromStream(stream);
        // The image is copied into a new Bitmap so it no longer depends on the stream, which is
        // closed when this method returns.
        image = new Bitmap(source);
        images.Add(name, image);
        return image;
    }

    public void Dispose()
    {
        foreach (var image in images.Values) image.Dispose();
        images.Clear();
    }
}

internal sealed class BrandLinkButton : Button
{
    private readonly Image logo;

    internal BrandLinkButton(Image logo)
    {
        this.logo = logo;
        Size = new Size(40, 40);
        MinimumSize = Size;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        FlatAppearance.MouseOverBackColor = Color.White;
        FlatAppearance.MouseDownBackColor = Theme.Rule;
        BackColor = Theme.Surface;
        ForeColor = Theme.Ink;
        Cursor = Cursors.Hand;
        TabStop = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The logo is drawn in a 24-pixel square at 96 DPI scaled to the current DPI, e.g. 36
        // pixels at 144 DPI, keeping its aspect ratio and centred in the button.
#if NETFRAMEWORK
        // Mono has no Control.DeviceDpi at run time; the DPI of the paint surface stands in for it.
        var side = 24f * e.Graphics.DpiX / 96f;
#else
        var side = 24f * DeviceDpi / 96f;
#endif
        var scale = Math.Min(side / logo.Width, side / logo.Height);
        var width = logo.Width * scale;
        var height = logo.Height * scale;
        var rectangle = new RectangleF((ClientSize.Width - width) / 2, (ClientSize.Height - height) / 2, width, height);
        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        e.Graphics.DrawImage(logo, rectangle);
        // Because the button is drawn by hand, the focus rectangle is drawn here, inset by 3
        // pixels, whenever keyboard focus cues are shown.
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -3, -3), ForeColor, BackColor);
    }
}
