using Xunit;

namespace LumaCast.Tests;

public class CompositorTests
{
    [Fact]
    public void StarterSceneDrawsOnlyItsVisibleTextOverTheBackground()
    {
        Checks.Folder();
        var scene = new StudioSettings().Scenes[0];
        scene.Layers[1].Visible = false;
        using var compositor = new Compositor();

        using var frame = compositor.Render(scene, 1280, 720);
        var pixels = Compositor.Pixels(frame);

        // Pixels in the rectangle that are not the background #101D29, read as B, G, R, A.
        int Drawn(int left, int top, int right, int bottom)
        {
            var count = 0;
            for (var y = top; y < bottom; y++)
                for (var x = left; x < right; x++)
                    if (!pixels.AsSpan((y * 1280 + x) * 4, 4).SequenceEqual(new byte[] { 0x29, 0x1D, 0x10, 0xFF })) count++;
            return count;
        }
        Assert.Equal((1280, 720, 1280 * 720 * 4), (frame.Width, frame.Height, pixels.Length));
        // Everything drawn lies in the first layer's box, so the hidden second layer drew nothing.
        Assert.True(Drawn(140, 250, 1140, 370) > 1000);
        Assert.Equal(Drawn(140, 250, 1140, 370), Drawn(0, 0, 1280, 720));
        Assert.Null(compositor.Warning);
    }
}
