/*
 * Produces a 144-pixel square PNG data URI for a key by drawing the given PNG data URI, or a
 * fallback key image, on a navy background. It then layers an orange counter badge, a running dot,
 * an appointment strip and a warning triangle, each only when its argument asks for it. With
 * captionSpace the picture shrinks and the strip and triangle move up to free the bottom. Returns
 * null only when there is no input image and no fallback file.
 */
namespace Altatec.StreamDeck;

internal static class CounterBadge
{
    internal static string? Render(string? image, long? count, DateTime? nextAppointment = null, bool currentAppointment = false, bool stale = false, bool? running = null, bool showCount = true, bool captionSpace = false)
    {
        byte[] bytes;
        if (image?.StartsWith("data:image/png;base64,", StringComparison.Ordinal) == true)
        {
            // Index 22 is the length of the prefix checked above, so only the base64 payload is
            // decoded.
            bytes = Convert.FromBase64String(image[22..]);
        }
        else
        {
            // The fallback image is looked up one folder above the app's base directory.
            var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppContext.BaseDirectory, "..", "images", "key@2x.png"));
            if (!System.IO.File.Exists(path)) return null;
            bytes = System.IO.File.ReadAllBytes(path);
        }
        using var source = new System.IO.MemoryStream(bytes);
        using var original = System.Drawing.Image.FromStream(source);
        using var bitmap = new System.Drawing.Bitmap(144, 144);
        using var graphics = System.Drawing.Graphics.FromImage(bitmap);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.Clear(System.Drawing.ColorTranslator.FromHtml("#012D5A"));
        // With captionSpace the image is drawn at 102 by 102, centred across the width (21 + 102 +
        // 21 = 144); an exact 144 by 144 image is copied unscaled, anything else is stretched to
        // fill.
        if (captionSpace)
            graphics.DrawImage(original, 21, 0, 102, 102);
        else if (original.Width == 144 && original.Height == 144)
            graphics.DrawImageUnscaled(original, 0, 0);
        else
            graphics.DrawImage(original, 0, 0, 144, 144);
        using var orange = new System.Drawing.SolidBrush(System.Drawing.ColorTranslator.FromHtml("#F4A621"));
        using var navy = new System.Drawing.SolidBrush(System.Drawing.ColorTranslator.FromHtml("#012D5A"));
        using var font = new System.Drawing.Font("Segoe UI", 20, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
        using var format = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
        var text = CounterLabel.Format(count);
        // Labels over three characters get a wider badge, kept 2 pixels from the top and right
        // edges; e.g. width 48 starts at x 94 and ends at 142.
        var width = text.Length > 3 ? 62 : 48;
        var badge = new System.Drawing.Rectangle(144 - width - 2, 2, width, 30);
        // A null count also passes the != 0 test, so only zero or showCount false hides the badge.
        if (showCount && count != 0)
        {
            graphics.FillRectangle(orange, badge);
            graphics.DrawString(text, font, navy, badge, format);
        }
        if (running == true)
        {
            using var runningFill = new System.Drawing.SolidBrush(System.Drawing.ColorTranslator.FromHtml("#012D5A"));
            graphics.FillEllipse(runningFill, 1, 1, 24, 24);
            using var pen = new System.Drawing.Pen(System.Drawing.Color.White, 2);
            graphics.FillEllipse(orange, 6, 6, 14, 14);
            graphics.DrawEllipse(pen, 6, 6, 14, 14);
        }
        // A current appointment wins over the next time, which is formatted as culture-independent
        // 24-hour HH:mm.
        var appointment = currentAppointment ? "jetzt" : nextAppointment?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        if (appointment is not null)
        {
            using var strip = new System.Drawing.SolidBrush(System.Drawing.ColorTranslator.FromHtml("#012D5A"));
            using var white = new System.Drawing.SolidBrush(System.Drawing.Color.White);
            using var smallFont = new System.Drawing.Font("Segoe UI", 18, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            // The strip spans x 26 to 142, right of the warning triangle, at y 104, or 76 with
            // caption space.
            graphics.FillRectangle(strip, 26, captionSpace ? 76 : 104, 116, 22);
            graphics.DrawString(appointment, smallFont, white, new System.Drawing.RectangleF(27, captionSpace ? 76 : 104, 114, 22), format);
        }
        if (stale)
        {
            var triangle = new[] { new System.Drawing.Point(4, captionSpace ? 97 : 123), new System.Drawing.Point(15, captionSpace ? 76 : 102), new System.Drawing.Point(26, captionSpace ? 97 : 123) };
            graphics.FillPolygon(orange, triangle);
            using var warning = new System.Drawing.Font("Segoe UI", 16, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            graphics.DrawString("!", warning, navy, new System.Drawing.RectangleF(5, captionSpace ? 78 : 104, 20, 21), format);
        }
        using var output = new System.IO.MemoryStream();
        bitmap.Save(output, System.Drawing.Imaging.ImageFormat.Png);
        return "data:image/png;base64," + Convert.ToBase64String(output.ToArray());
    }
}
