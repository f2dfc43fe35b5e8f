/*
 * Shows the key image that the plug-in would show for the selected action, rendered the same way
 * as the `appearance` answer; null clears it. Only the newest request is drawn.
 */
using Altatec.Control;

namespace Altatec.StreamDeck;

/// <summary>
/// Shows the key image for the selected action by running ControlContext.AppearanceAsync on the
/// thread pool, decoding the returned PNG and painting it centred with its title or error text
/// below. Each ShowAsync call takes a new version number, so a slower, older request that finishes
/// late is dropped rather than drawn over the newer one. The previous image is disposed whenever it
/// is replaced and when the control is disposed.
/// </summary>
internal sealed class ButtonPreview : System.Windows.Forms.Control {
    Image? image;
    string title = "";
    int version;

    internal ButtonPreview() {
        Dock = DockStyle.Right;
        Width = 190;
        DoubleBuffered = true;
    }

    internal async Task ShowAsync(ProgramAction? action) {
        int current = ++version;
        Response? response = null;
        if (action is not null) {
            try { response = await Task.Run(() => ControlContext.AppearanceAsync(action, new Request("preview", action.Id), CancellationToken.None)); }
            catch (Exception ex) when (ex is IOException or ArgumentException or InvalidDataException or System.Text.Json.JsonException) {
                response = new(false, "preview", ex.Message);
            }
        }
        // A newer call has bumped version meanwhile, or the control is gone; either way this
        // result is discarded.
        if (current != version || IsDisposed) return;
        image?.Dispose();
        // The slice skips the 22-character "data:image/png;base64," prefix before decoding.
        image = response?.Image is { } data ? new Bitmap(new MemoryStream(Convert.FromBase64String(data[22..]))) : null;
        title = response is null ? "" : response.Success ? response.Title ?? "" : response.Message;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        // The 144-pixel image is centred horizontally: at the default width of 190 it starts at x
        // = 23.
        if (image is not null) e.Graphics.DrawImage(image, (Width - 144) / 2, 16, 144, 144);
        TextRenderer.DrawText(e.Graphics, title, Font, new Rectangle(4, 168, Width - 8, 48), ForeColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
    }

    protected override void Dispose(bool disposing) {
        if (disposing) image?.Dispose();
        base.Dispose(disposing);
    }
}
