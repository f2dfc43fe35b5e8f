/*
 * The program's icon, drawn in code in the key colours (navy with an orange "a"), for the tray and
 * the windows.
 */
namespace Altatec.StreamDeck;

internal static class AppBranding {
    internal static Icon CreateIcon() {
        using var bitmap = new Bitmap(32, 32);
        using (var graphics = Graphics.FromImage(bitmap)) {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.Clear(ColorTranslator.FromHtml("#012D5A"));
            using var orange = new SolidBrush(ColorTranslator.FromHtml("#F4A621"));
            using var font = new Font("Segoe UI", 22, FontStyle.Bold, GraphicsUnit.Pixel);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            graphics.DrawString("a", font, orange, new RectangleF(0, 0, 32, 32), format);
        }
        return Icon.FromHandle(bitmap.GetHicon());
    }

    internal static void Apply(Form form) {
        form.Icon = CreateIcon();
        form.FormClosed += (_, _) => form.Icon.Dispose();
    }
}
