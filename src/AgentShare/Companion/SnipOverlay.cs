/*
 * A borderless topmost overlay over the whole virtual screen showing what was on it. The user
 * drags a rectangle; on release that region is returned as PNG bytes. Esc, or a release without a
 * region, gives null.
 */
using System.Drawing.Imaging;

namespace AgentShare.Companion;

internal static class SnipOverlay
{
    public static byte[]? CaptureRegion()
    {
        var bounds = SystemInformation.VirtualScreen;
        using var shot = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);

        Point start = default;
        Rectangle region = Rectangle.Empty;
        var dragging = false;
        using var form = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Bounds = bounds,
            TopMost = true,
            ShowInTaskbar = false,
            KeyPreview = true,
            Cursor = Cursors.Cross,
            BackgroundImage = shot,
        };
        form.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { region = Rectangle.Empty; form.Close(); } };
        form.MouseDown += (_, e) => { dragging = true; start = e.Location; region = Rectangle.Empty; };
        form.MouseMove += (_, e) =>
        {
            if (!dragging) return;
            region = Rectangle.FromLTRB(Math.Min(start.X, e.X), Math.Min(start.Y, e.Y), Math.Max(start.X, e.X), Math.Max(start.Y, e.Y));
            form.Invalidate();
        };
        form.MouseUp += (_, e) =>
        {
            if (!dragging) return;
            dragging = false;
            region = Rectangle.Intersect(new Rectangle(Point.Empty, bounds.Size),
                Rectangle.FromLTRB(Math.Min(start.X, e.X), Math.Min(start.Y, e.Y), Math.Max(start.X, e.X), Math.Max(start.Y, e.Y)));
            form.Close();
        };
        form.Paint += (_, e) =>
        {
            if (region.Width > 0 && region.Height > 0)
                using (var pen = new Pen(Color.Red, 2)) e.Graphics.DrawRectangle(pen, region);
        };
        form.ShowDialog();

        if (region.Width <= 0 || region.Height <= 0) return null;
        using var cut = shot.Clone(region, PixelFormat.Format32bppArgb);
        using var ms = new MemoryStream();
        cut.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }
}
