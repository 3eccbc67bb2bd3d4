/*
 * Checks CaptureRenderer.Export, which crops a selection rectangle out of a desktop bitmap and
 * draws marks onto the crop in selection coordinates.
 */
using System.Drawing;
using Xunit;

namespace JiaXinTie.Tests;

public class CaptureRendererTests
{
    [Fact]
    public void ExportWithoutMarksCopiesTheDesktopsOwnPixels()
    {
        using var desktop = TestSupport.Gradient(80, 60);
        using var renderer = new CaptureRenderer(desktop);
        // The rectangle (10,20,30,15) maps desktop (10,20) to result (0,0), and desktop (39,34),
        // its last pixel, to (29,14).
        using var result = renderer.Export(new Rectangle(10, 20, 30, 15), new Mark[0]);
        Assert.Equal(new Size(30, 15), result.Size);
        Assert.Equal(desktop.GetPixel(10, 20).ToArgb(), result.GetPixel(0, 0).ToArgb());
        Assert.Equal(desktop.GetPixel(39, 34).ToArgb(), result.GetPixel(29, 14).ToArgb());
    }

    [Fact]
    public void AMosaicMarkWipesOutTheDetailInsideEachTwelvePixelBlock()
    {
        // A one-pixel checkerboard: every neighbour differs by the full 255 until a mosaic covers it.
        using var desktop = new Bitmap(80, 60);
        for (int y = 0; y < 60; y++) for (int x = 0; x < 80; x++) desktop.SetPixel(x, y, (x + y) % 2 == 0 ? Color.Black : Color.White);
        using var renderer = new CaptureRenderer(desktop);
        // The mark spans selection (0,0) to (48,24), four by two of the twelve-pixel blocks,
        // starting at desktop (4,4).
        var mosaic = new Mark { Tool = DrawTool.Mosaic, A = new Point(0, 0), B = new Point(48, 24) };
        using var result = renderer.Export(new Rectangle(4, 4, 60, 40), new[] { mosaic });
        int Contrast(int x, int y) => System.Math.Abs(result.GetPixel(x, y).R - result.GetPixel(x + 1, y).R);
        // Contrast compares a pixel with its right neighbour. Columns where x%12 is 11 are
        // skipped, because that neighbour lies in the next block and may differ.
        for (int y = 0; y < 24; y++)
            for (int x = 0; x < 48; x++)
                if (x % 12 != 11) Assert.NotEqual(255, Contrast(x, y));
        // Outside the mark the selection keeps its own pixels.
        Assert.Equal(255, Contrast(55, 35));
    }
}
