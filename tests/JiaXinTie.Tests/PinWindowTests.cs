/*
 * Checks the pin window's zoom and keys. One wheel notch scales by 1.1 and the window follows.
 * Zooming out refuses a step that would take the shorter side under the minimum.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace JiaXinTie.Tests;

public class PinWindowTests
{
    [Fact]
    public void ThePinsFourKeysZoomBackCopySaveAndCloseAndOtherKeysPassOn()
    {
        var settings = TestSupport.Profile();
        using var image = TestSupport.Gradient(100, 40);
        var pin = new PinWindow(image, settings);
        image.Dispose();
        pin.Show();
        TestSupport.Call(pin, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 5, 5, 120));
        // One notch up turns 100 by 40 into 110 by 44.
        Assert.Equal(new Size(110, 44), pin.ClientSize);
        Assert.True(pin.TryShortcut(settings.ResetZoomKey));
        Assert.Equal(new Size(100, 40), pin.ClientSize);
        Assert.True(pin.TryShortcut(settings.CopyKey));
        // PinKey and UndoKey are not pin keys, so false lets the caller handle them.
        Assert.False(pin.TryShortcut(settings.PinKey));
        Assert.False(pin.TryShortcut(settings.UndoKey));
        // Keys pressed in the pin itself take the same path.
        Assert.True(TestSupport.Key(pin, (Keys)settings.SaveKey));
        using (var saved = ShotStore.LoadUnlocked(Directory.GetFiles(settings.SaveDirectory, "夹心贴-*.png")[0]))
            Assert.Equal(Color.FromArgb(99, 39, 128), saved.GetPixel(99, 39));
        Assert.True(pin.TryShortcut(settings.CancelKey));
        Assert.True(pin.IsDisposed);
    }

    [Fact]
    public void ZoomingOutStopsAboveTheMinimumSize()
    {
        using var image = new Bitmap(40, 30);
        using var pin = new PinWindow(image, new Settings());
        pin.Show();
        for (int i = 0; i < 5; i++) TestSupport.Call(pin, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 5, 5, -120));
        // Zooms of 1/1.1 and then 1/1.21 leave the side of 30 at 27.3 and then 24.8. A third notch
        // would give 22.5, under 24, so it and all later notches are refused, and 40 by 30 rounds
        // to 33 by 25.
        Assert.Equal(new Size(33, 25), pin.ClientSize);
    }
}
