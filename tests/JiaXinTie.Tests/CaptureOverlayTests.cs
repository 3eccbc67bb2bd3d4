/*
 * Drives a capture overlay over a 200 by 150 gradient desktop through the protected mouse and key
 * handlers, then checks what the finish callback receives. Each test first drags out a selection.
 * It may then switch tool through SetTool and draw. Results are read either from the finished list
 * or from RenderSelection. Because each gradient pixel encodes its own position, a result pixel
 * shows which desktop spot it came from, and the Red test picks out drawn marks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace JiaXinTie.Tests;

public class CaptureOverlayTests
{
    /// <summary>
    /// Every finish the overlay reports, in order. The callback stores a new copy of each bitmap,
    /// so the assertions read an image the test holds itself.
    /// </summary>
    readonly List<(Bitmap Image, CaptureAction Action)> finished = new List<(Bitmap, CaptureAction)>();

    CaptureOverlay Open(bool autoCopy = false)
    {
        // The bounds rectangle matches the bitmap at origin zero, so overlay points and desktop
        // pixels coincide. autoCopy stays off unless a test asks for it.
        var overlay = new CaptureOverlay(TestSupport.Gradient(200, 150), new Rectangle(0, 0, 200, 150), autoCopy, new Settings(),
            (image, action) => finished.Add((new Bitmap(image), action)));
        overlay.Show();
        return overlay;
    }

    static void Tool(CaptureOverlay overlay, DrawTool tool) => TestSupport.Call(overlay, "SetTool", tool);

    /// <summary>
    /// The gradient's blue is always 128, and B must stay under 120, so no untouched desktop pixel
    /// counts as red; only marks do.
    /// </summary>
    static bool Red(Color c) => c.R > 200 && c.G < 120 && c.B < 120;

    [Fact]
    public void ARectangleDrawnOnASelectionIsSavedWithIt()
    {
        using var overlay = Open();
        // Selects (20,10) to (120,90), which is the 100 by 80 size checked below.
        TestSupport.Drag(overlay, new Point(20, 10), new Point(120, 90));
        Tool(overlay, DrawTool.Rectangle);
        // In selection coordinates the rectangle runs from (20,20) to (60,60), so (20,40) lies on
        // its left edge and (40,40) inside it.
        TestSupport.Drag(overlay, new Point(40, 30), new Point(80, 70));
        // S finishes with the Save action, and the key reports itself as handled.
        Assert.True(TestSupport.Key(overlay, Keys.S));
        var (image, action) = Assert.Single(finished);
        Assert.Equal(CaptureAction.Save, action);
        Assert.Equal(new Size(100, 80), image.Size);
        Assert.True(Red(image.GetPixel(20, 40)));
        Assert.False(Red(image.GetPixel(40, 40)));
        // Selection pixel (5,5) is desktop pixel (25,15), untouched by the mark.
        Assert.Equal(Color.FromArgb(25, 15, 128), image.GetPixel(5, 5));
        Assert.True(overlay.IsDisposed);
    }

    [Fact]
    public void UndoAndRedoChangeWhatIsFinished()
    {
        using var overlay = Open();
        TestSupport.Drag(overlay, new Point(20, 10), new Point(120, 90));
        Tool(overlay, DrawTool.Line);
        // A horizontal line at overlay y 50, which is y 40 in the selection; the checks sample
        // (50,40) on it.
        TestSupport.Drag(overlay, new Point(30, 50), new Point(110, 50));
        TestSupport.Key(overlay, Keys.Control | Keys.Z);
        using (var undone = overlay.RenderSelection()) Assert.False(Red(undone.GetPixel(50, 40)));
        TestSupport.Key(overlay, Keys.Control | Keys.Y);
        using (var redone = overlay.RenderSelection()) Assert.True(Red(redone.GetPixel(50, 40)));
        // A new mark after an undo clears what could be redone.
        TestSupport.Key(overlay, Keys.Control | Keys.Z);
        // This new line sits at selection y 10. After it, Ctrl+Y has nothing left to restore, so
        // the undone line at y 40 stays gone.
        TestSupport.Drag(overlay, new Point(30, 20), new Point(110, 20));
        TestSupport.Key(overlay, Keys.Control | Keys.Y);
        using var result = overlay.RenderSelection();
        Assert.True(Red(result.GetPixel(50, 10)));
        Assert.False(Red(result.GetPixel(50, 40)));
    }

    [Fact]
    public void TheEraserTakesTheTopmostMarkAwayAndUndoBringsItBack()
    {
        using var overlay = Open();
        TestSupport.Drag(overlay, new Point(20, 10), new Point(120, 90));
        Tool(overlay, DrawTool.Ellipse);
        // The ellipse fills selection (10,10) to (70,50), so its leftmost outline point is
        // (10,30), which is overlay (30,40).
        TestSupport.Drag(overlay, new Point(30, 20), new Point(90, 60));
        Tool(overlay, DrawTool.Eraser);
        // This click lands at selection (30,40), inside the ellipse but away from its outline, so
        // nothing is erased.
        TestSupport.Drag(overlay, new Point(50, 50), new Point(50, 50));
        using (var missed = overlay.RenderSelection()) Assert.True(Red(missed.GetPixel(10, 30)));
        // A click on the outline point removes the mark, and Ctrl+Z then brings it back.
        TestSupport.Drag(overlay, new Point(30, 40), new Point(30, 40));
        using (var erased = overlay.RenderSelection()) Assert.False(Red(erased.GetPixel(10, 30)));
        TestSupport.Key(overlay, Keys.Control | Keys.Z);
        using (var back = overlay.RenderSelection()) Assert.True(Red(back.GetPixel(10, 30)));
    }

    [Fact]
    public void ASelectionUnderTwoPixelsFinishesNothing()
    {
        using var overlay = Open();
        // The selection is only one pixel wide, so F1, the default copy key, reports nothing and
        // leaves the overlay open.
        TestSupport.Drag(overlay, new Point(20, 10), new Point(21, 60));
        TestSupport.Key(overlay, Keys.F1);
        Assert.Empty(finished);
        Assert.False(overlay.IsDisposed);
    }

    [Fact]
    public void ASelectionMovesAndResizesByItsHandles()
    {
        using var overlay = Open();
        // Selects (20,10) to (60,40). The next drag starts inside it and moves it by (20,10), to
        // (40,20)-(80,50).
        TestSupport.Drag(overlay, new Point(20, 10), new Point(60, 40));
        TestSupport.Drag(overlay, new Point(30, 20), new Point(50, 30));
        // Handle 4 is the bottom-right corner, now at (80, 50).
        TestSupport.Drag(overlay, new Point(81, 51), new Point(100, 70));
        // A double-click's second press comes before the double-click event, its release after.
        TestSupport.Mouse(overlay, "OnMouseDown", 50, 50, MouseButtons.Left, 2);
        // A double-click inside the selection finishes it with the Copy action.
        TestSupport.Mouse(overlay, "OnMouseDoubleClick", 50, 50, MouseButtons.Left, 2);
        TestSupport.Mouse(overlay, "OnMouseUp", 50, 50, MouseButtons.Left, 2);
        var (image, action) = Assert.Single(finished);
        Assert.Equal(CaptureAction.Copy, action);
        // The final rectangle is (40,20) to (100,70): 60 by 50, with its top-left pixel taken from
        // desktop (40,20).
        Assert.Equal(new Size(60, 50), image.Size);
        Assert.Equal(Color.FromArgb(40, 20, 128), image.GetPixel(0, 0));
    }

    [Fact]
    public void ARightClickLeavesADrawingToolThenCancels()
    {
        using var overlay = Open();
        TestSupport.Drag(overlay, new Point(20, 10), new Point(60, 40));
        Tool(overlay, DrawTool.Pen);
        // The first right click only drops the pen tool. The second, with no tool active, cancels
        // and disposes the overlay without any finish.
        TestSupport.Mouse(overlay, "OnMouseClick", 30, 20, MouseButtons.Right);
        Assert.False(overlay.IsDisposed);
        TestSupport.Mouse(overlay, "OnMouseClick", 30, 20, MouseButtons.Right);
        Assert.True(overlay.IsDisposed);
        Assert.Empty(finished);
    }

    [Fact]
    public void AutoCopyFinishesOnMouseUp()
    {
        using var overlay = Open(autoCopy: true);
        TestSupport.Drag(overlay, new Point(20, 10), new Point(60, 40));
        // With autoCopy on, releasing the selection drag is enough to finish once, with Copy.
        Assert.Equal(CaptureAction.Copy, Assert.Single(finished).Action);
    }
}
