/*
 * Checks Mark.HitTest, which decides whether a point touches a mark within a tolerance (2 in every
 * test), and Mark.VisualBounds. Outline shapes hit only near their edges, while mosaic and text
 * hit anywhere inside.
 */
using System.Collections.Generic;
using System.Drawing;
using Xunit;

namespace JiaXinTie.Tests;

public class MarkTests
{
    [Fact]
    public void LinesAndArrowsHitByDistanceToTheSegment()
    {
        foreach (var tool in new[] { DrawTool.Line, DrawTool.Arrow })
        {
            // Along a width-3 segment from (0,0) to (100,0), a point 3 away hits, even past the
            // end point, and a point 6 away misses.
            var mark = new Mark { Tool = tool, A = new Point(0, 0), B = new Point(100, 0), Width = 3 };
            Assert.True(mark.HitTest(new Point(50, 3), 2));
            Assert.True(mark.HitTest(new Point(103, 0), 2));
            Assert.False(mark.HitTest(new Point(50, 6), 2));
        }
    }

    [Fact]
    public void EllipsesHitOnTheOutlineAndNotAtTheCentre()
    {
        // (100,25) and (50,0) are the right and top extremes of the ellipse fitted in
        // (0,0)-(100,50).
        var mark = new Mark { Tool = DrawTool.Ellipse, A = new Point(0, 0), B = new Point(100, 50) };
        Assert.True(mark.HitTest(new Point(100, 25), 2));
        Assert.True(mark.HitTest(new Point(50, 0), 2));
        Assert.False(mark.HitTest(new Point(50, 25), 2));
    }

    [Fact]
    public void RectanglesHitOnTheEdgeAndNotInside()
    {
        // The corners are given bottom-right first and still form the rectangle (10,10)-(60,40).
        // (35,41) is one pixel below its bottom edge.
        var mark = new Mark { Tool = DrawTool.Rectangle, A = new Point(60, 40), B = new Point(10, 10) };
        Assert.True(mark.HitTest(new Point(10, 25), 2));
        Assert.True(mark.HitTest(new Point(35, 41), 2));
        Assert.False(mark.HitTest(new Point(35, 25), 2));
    }

    [Fact]
    public void PenStrokesHitAlongEachSegment()
    {
        var mark = new Mark { Tool = DrawTool.Pen, Points = new List<Point> { new Point(0, 0), new Point(20, 0), new Point(20, 20) } };
        Assert.True(mark.HitTest(new Point(20, 10), 2));
        // (5,15) is 15 pixels from both segments.
        Assert.False(mark.HitTest(new Point(5, 15), 2));
        // A stroke of a single point still hits a point one pixel away diagonally.
        var dot = new Mark { Tool = DrawTool.Highlighter, Points = new List<Point> { new Point(30, 30) } };
        Assert.True(dot.HitTest(new Point(31, 31), 2));
    }

    [Fact]
    public void MosaicAndTextHitAnywhereInside()
    {
        var mosaic = new Mark { Tool = DrawTool.Mosaic, A = new Point(10, 10), B = new Point(60, 40) };
        Assert.True(mosaic.HitTest(new Point(35, 25), 2));
        Assert.False(mosaic.HitTest(new Point(65, 25), 2));
        var text = new Mark { Tool = DrawTool.Text, A = new Point(10, 10), Text = "夹心贴夹心贴" };
        // The text mark has only a start point, yet (30,18), to the right of and below it, hits.
        Assert.True(text.HitTest(new Point(30, 18), 2));
    }

    [Fact]
    public void AnArrowsVisualBoundsLeaveRoomForTheHead()
    {
        var arrow = new Mark { Tool = DrawTool.Arrow, A = new Point(50, 40), B = new Point(10, 20), Width = 3 };
        // With width 3, the arrow's bounds grow 27 pixels past its normalised ends on every side;
        // the line's grow only 8.
        Assert.Equal(Rectangle.FromLTRB(10 - 27, 20 - 27, 50 + 27, 40 + 27), arrow.VisualBounds);
        var line = new Mark { Tool = DrawTool.Line, A = new Point(50, 40), B = new Point(10, 20), Width = 3 };
        Assert.Equal(Rectangle.FromLTRB(10 - 8, 20 - 8, 50 + 8, 40 + 8), line.VisualBounds);
    }
}
