using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace LumaCast;

/// <summary>
/// Draws a scene into a frame: background, the scene's capture, then its layers, placed on the
/// 1280 x 720 canvas and scaled to the frame.
/// </summary>
public sealed class Compositor : IDisposable
{
    private const float CanvasWidth = 1280, CanvasHeight = 720;
    private readonly Dictionary<nint, WindowCapture> captures = [];
    // A failed load is kept as null too, so a missing file is not read again every frame.
    private readonly Dictionary<string, Bitmap?> images = [];
    private readonly Dictionary<float, Font> fonts = [];
    private List<(nint Handle, int X, string Process, string Class, string Title)>? windows;
    private long listedAt;

    public static bool CaptureCursor { get; set; } = true;
    public string? Warning { get; private set; }

    public Bitmap Render(Scene scene, int width, int height)
    {
        Warning = null;
        var frame = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(frame);
        // Grid fitting without ClearType, whose colour fringes suit an LCD and not a video.
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        graphics.Clear(ColorTranslator.FromHtml(scene.Background));
        if (scene.Capture != "None") DrawCapture(graphics, scene.Capture, new RectangleF(0, 0, width, height), !scene.CaptureFill, 1);
        float scaleX = width / CanvasWidth, scaleY = height / CanvasHeight;
        foreach (var layer in scene.Layers)
        {
            if (!layer.Visible) continue;
            var box = new RectangleF(layer.X * scaleX, layer.Y * scaleY, layer.Width * scaleX, layer.Height * scaleY);
            switch (layer.Kind)
            {
                case "Text":
                    var size = layer.FontSize * scaleY;
                    if (!fonts.TryGetValue(size, out var font))
                        fonts[size] = font = TextFont(size);
                    using (var brush = new SolidBrush(Color.FromArgb(Alpha(layer.Opacity), ColorTranslator.FromHtml(layer.Color))))
                        graphics.DrawString(layer.Text, font, brush, box);
                    break;
                case "Image":
                    if (!images.TryGetValue(layer.Path, out var image))
                    {
                        // The copy lets go of the file, which GDI+ keeps locked for as long as a
                        // bitmap made from it lives.
                        try
                        {
                            using var file = new Bitmap(layer.Path);
                            image = new Bitmap(file);
                        }
                        catch (Exception) { image = null; }
                        images[layer.Path] = image;
                    }
                    if (image == null) Warning = $"The image {layer.Path} could not be loaded.";
                    else DrawPicture(graphics, image, box, layer.Opacity);
                    break;
                case "Color":
                    Fill(graphics, ColorTranslator.FromHtml(layer.Color), box, layer.Opacity);
                    break;
                case "Capture":
                    if (layer.Path != "None") DrawCapture(graphics, layer.Path, box, true, layer.Opacity);
                    break;
            }
        }
        return frame;
    }

    /// <summary>The font a Text layer is drawn in, at a size in pixels.</summary>
    public static Font TextFont(float size) => new("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Pixel);

    public static byte[] Pixels(Bitmap frame)
    {
        int width = frame.Width, height = frame.Height, row = width * 4;
        var pixels = new byte[row * height];
        var data = frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (var y = 0; y < height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * row, row);
        }
        finally { frame.UnlockBits(data); }
        return pixels;
    }

    private void DrawCapture(Graphics graphics, string target, RectangleF area, bool fit, float opacity)
    {
        Bitmap? picture = null;
        nint handle = 0;
        try
        {
            handle = Find(target);
            if (handle == 0) Warning = $"The capture target {target} was not found.";
            // A minimized window has no picture, and its last one would show a stale frame.
            else if (IsIconic(handle)) Warning = "The captured window is minimized.";
            else
            {
                if (!captures.TryGetValue(handle, out var capture)) captures[handle] = capture = new WindowCapture(handle);
                // The capture owns this bitmap and reuses it on the next Read.
                picture = capture.Read();
                if (picture == null) Warning = "The captured window has no picture yet.";
            }
        }
        catch (Exception e)
        {
            Warning = "Window capture failed: " + e.Message;
            // A broken capture is dropped so the next frame starts a fresh one.
            if (captures.Remove(handle, out var broken)) broken.Dispose();
        }
        // Without a picture the area is painted dark, so nothing behind it (or the desktop)
        // passes for the capture.
        if (picture == null)
        {
            Fill(graphics, Color.Black, area, opacity);
            return;
        }
        if (fit)
        {
            var scale = Math.Min(area.Width / picture.Width, area.Height / picture.Height);
            var size = new SizeF(picture.Width * scale, picture.Height * scale);
            area = new RectangleF(area.X + (area.Width - size.Width) / 2, area.Y + (area.Height - size.Height) / 2, size.Width, size.Height);
        }
        DrawPicture(graphics, picture, area, opacity);
    }

    private nint Find(string target)
    {
        if (!Desktop.IsWindowTarget(target)) return 0;
        // Listing windows reads every window's process, too slow for each frame, so the list is
        // refreshed once a second.
        if (windows == null || Environment.TickCount64 - listedAt > 1000)
        {
            windows = Desktop.Windows();
            listedAt = Environment.TickCount64;
            foreach (var closed in captures.Keys.Where(h => !windows.Any(w => w.Handle == h)).ToList())
            {
                captures[closed].Dispose();
                captures.Remove(closed);
            }
        }
        return Desktop.Match(target, windows);
    }

    private static int Alpha(float opacity) => (int)Math.Round(opacity * 255);

    private static void Fill(Graphics graphics, Color color, RectangleF area, float opacity)
    {
        using var brush = new SolidBrush(Color.FromArgb(Alpha(opacity), color));
        graphics.FillRectangle(brush, area);
    }

    private static void DrawPicture(Graphics graphics, Image picture, RectangleF area, float opacity)
    {
        if (opacity >= 1)
        {
            graphics.DrawImage(picture, area);
            return;
        }
        using var attributes = new ImageAttributes();
        attributes.SetColorMatrix(new ColorMatrix { Matrix33 = opacity });
        graphics.DrawImage(picture, Rectangle.Round(area), 0, 0, picture.Width, picture.Height, GraphicsUnit.Pixel, attributes);
    }

    public void Dispose()
    {
        foreach (var capture in captures.Values) capture.Dispose();
        captures.Clear();
        foreach (var image in images.Values) image?.Dispose();
        images.Clear();
        foreach (var font in fonts.Values) font.Dispose();
        fonts.Clear();
    }

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);
}
