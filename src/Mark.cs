/*
 * Describes one annotation on a screenshot: its tool, two corner points or a freehand point list,
 * colour, stroke width and text. Bounds is the box between A and B, and VisualBounds widens it to
 * everything the stroke may paint. HitTest uses VisualBounds as a quick reject before an exact
 * per-tool test, and Draw paints the mark with the same font and sizes the measurements assume.
 * Mosaic marks take their colours from the source bitmap or a pre-pixelated copy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace JiaXinTie;

public sealed class Mark
{
    public DrawTool Tool;
    public Point A, B;
    public List<Point> Points = new List<Point>();
    public Color Color = Color.FromArgb(244, 89, 122);
    public float Width = 3f;
    public string Text;
    /// <summary>
    /// Normalize orders the corners, so dragging from (50,40) to (10,20) gives left 10, top 20,
    /// width 40, height 20.
    /// </summary>
    public Rectangle Bounds => Normalize(A, B);
    public static Rectangle Normalize(Point a, Point b) =>
        Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
    public Rectangle VisualBounds
    {
        get
        {
            var r = Bounds;
            if (Tool == DrawTool.Pen || Tool == DrawTool.Highlighter)
            {
                // When freehand points exist, the box around them replaces the A-B box.
                if (Points.Count > 0) r = Rectangle.FromLTRB(Points.Min(p => p.X), Points.Min(p => p.Y), Points.Max(p => p.X), Points.Max(p => p.Y));
            }
            if (Tool == DrawTool.Text)
            {
                // Measured with the same font Draw uses, so the box starts at A and matches the
                // painted string.
                using (var f = new Font("Microsoft YaHei UI", 18, FontStyle.Bold, GraphicsUnit.Pixel))
                    r = new Rectangle(A, TextRenderer.MeasureText(Text ?? "", f));
            }
            // The margin covers half the stroke and the round caps; arrows get 24 more for the
            // arrowhead, so a width-3 arrow grows 27 pixels on every side.
            r.Inflate((int)Math.Ceiling(Width) + (Tool == DrawTool.Arrow ? 24 : 5), (int)Math.Ceiling(Width) + (Tool == DrawTool.Arrow ? 24 : 5));
            return r;
        }
    }
    /// <summary>
    /// Shortest distance from p to segment a-b: t is p's projection onto the segment clamped to
    /// 0..1, and a zero-length segment gives the distance to a.
    /// </summary>
    static double Distance(Point p, Point a, Point b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double t = dx == 0 && dy == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / (dx * dx + dy * dy)));
        dx = p.X - a.X - t * dx; dy = p.Y - a.Y - t * dy;
        return Math.Sqrt(dx * dx + dy * dy);
    }
    public bool HitTest(Point point, float radius)
    {
        if (!Rectangle.Inflate(VisualBounds, (int)Math.Ceiling(radius), (int)Math.Ceiling(radius)).Contains(point)) return false;
        // A hit counts within radius of the stroke's edge, hence half the width is added.
        float tol = radius + Width / 2f;
        var r = Bounds;
        // Mosaic and text count anywhere inside their area; the other shapes count only near their
        // outline.
        if (Tool == DrawTool.Mosaic) return Rectangle.Inflate(r, (int)radius, (int)radius).Contains(point);
        if (Tool == DrawTool.Text) return VisualBounds.Contains(point);
        if (Tool == DrawTool.Line || Tool == DrawTool.Arrow) return Distance(point, A, B) <= tol;
        if (Tool == DrawTool.Pen || Tool == DrawTool.Highlighter)
        {
            if (Points.Count == 1) return Distance(point, Points[0], Points[0]) <= tol;
            for (int i = 1; i < Points.Count; i++) if (Distance(point, Points[i - 1], Points[i]) <= tol) return true;
            return false;
        }
        if (Tool == DrawTool.Ellipse && r.Width > 0 && r.Height > 0)
        {
            double x = (point.X - r.Left - r.Width / 2.0) / (r.Width / 2.0), y = (point.Y - r.Top - r.Height / 2.0) / (r.Height / 2.0);
            // The point is scaled into a unit circle, and its gap from radius 1 is turned back
            // into pixels with the smaller half-axis; for a 100 by 50 box at the origin, (100,25)
            // gives x 1, y 0 and distance 0, while the centre gives 25.
            return Math.Abs(Math.Sqrt(x * x + y * y) - 1) * Math.Min(r.Width, r.Height) / 2.0 <= tol;
        }
        // Rectangles, zero-size ellipses and any other tool are tested against the four edges of
        // Bounds.
        return Distance(point, new Point(r.Left, r.Top), new Point(r.Right, r.Top)) <= tol ||
            Distance(point, new Point(r.Right, r.Top), new Point(r.Right, r.Bottom)) <= tol ||
            Distance(point, new Point(r.Right, r.Bottom), new Point(r.Left, r.Bottom)) <= tol ||
            Distance(point, new Point(r.Left, r.Bottom), new Point(r.Left, r.Top)) <= tol;
    }
    public void Draw(Graphics g, Bitmap source, Bitmap pixelated = null)
    {
        using (var pen = new Pen(Color, Width) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        switch (Tool)
        {
            case DrawTool.Rectangle: if (Bounds.Width > 0 && Bounds.Height > 0) g.DrawRectangle(pen, Bounds); break;
            case DrawTool.Ellipse: if (Bounds.Width > 0 && Bounds.Height > 0) g.DrawEllipse(pen, Bounds); break;
            case DrawTool.Line: g.DrawLine(pen, A, B); break;
            case DrawTool.Arrow:
                // The arrow cap scales with the pen width and is disposed once the line is drawn.
                using (var cap = new AdjustableArrowCap(5, 6, true)) { pen.CustomEndCap = cap; g.DrawLine(pen, A, B); }
                break;
            case DrawTool.Highlighter:
            case DrawTool.Pen:
                if (Tool == DrawTool.Highlighter)
                {
                    // Alpha 90 of 255 lets the screenshot show through, and square ends replace
                    // the round caps.
                    pen.Color = Color.FromArgb(90, Color); pen.StartCap = pen.EndCap = LineCap.Square;
                }
                // With fewer than two points nothing can be joined, so a one-pixel dot is drawn at
                // A.
                if (Points.Count > 1) g.DrawLines(pen, Points.ToArray()); else g.DrawEllipse(pen, A.X, A.Y, 1, 1);
                break;
            case DrawTool.Text:
                using (var font = new Font("Microsoft YaHei UI", 18, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var brush = new SolidBrush(Color)) g.DrawString(Text ?? "", font, brush, A);
                break;
            case DrawTool.Mosaic:
                // Clipping to the source size keeps every GetPixel call inside the bitmap.
                var crop = Rectangle.Intersect(new Rectangle(Point.Empty, source.Size), Bounds);
                // A pre-pixelated image is copied across rectangle for rectangle; otherwise the
                // area is filled in 12-pixel blocks.
                if (pixelated != null) g.DrawImage(pixelated, crop, crop, GraphicsUnit.Pixel);
                else
                    for (int y = crop.Top; y < crop.Bottom; y += 12)
                        for (int x = crop.Left; x < crop.Right; x += 12)
                        {
                            // Edge blocks shrink and each takes its centre pixel's colour: a
                            // 30-pixel-wide area gets widths 12, 12 and 6, the last sampled 27
                            // pixels from the left edge.
                            int width = Math.Min(12, crop.Right - x), height = Math.Min(12, crop.Bottom - y);
                            using (var brush = new SolidBrush(source.GetPixel(x + width / 2, y + height / 2)))
                                g.FillRectangle(brush, x, y, width, height);
                        }
                break;
        }
    }
}

/// <summary>
/// Move is the selection tool; Eraser removes marks and never becomes a mark itself.
/// </summary>
public enum DrawTool { Move, Rectangle, Ellipse, Line, Arrow, Pen, Highlighter, Mosaic, Text, Eraser }
