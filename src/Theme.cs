/*
 * Supplies the app's shared look: fixed palette colours, the window icon and logo from embedded
 * resources, flat buttons, and small tool and size glyphs drawn in code. Every Icon, Image and
 * Bitmap returned is newly created on each call, so the caller owns it and must dispose it. Form
 * applies the shared font, colours, icon and DPI scaling to a window; controls created afterwards
 * inherit the font and colours unless they set their own.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace JiaXinTie;
public static class Theme
{
    public static readonly Color Ink = Color.FromArgb(46, 49, 54);
    public static readonly Color Accent = Color.FromArgb(0, 120, 215);
    public static readonly Color Paper = Color.White;
    /// <summary>
    /// Loads a fresh icon from the embedded "app.ico" resource on every call. If the resource is
    /// missing the stream is null, and the Icon constructor throws; the "!" only silences the
    /// compiler's null warning.
    /// </summary>
    public static Icon Icon()
    {
        using (var stream = typeof(Theme).Assembly.GetManifestResourceStream("app.ico"))
        {
            return new Icon(stream!);
        }
    }
    /// <summary>
    /// GDI+ needs the stream behind Image.FromStream to stay open for the image's lifetime. Copying
    /// into a new Bitmap lets both the stream and the temporary image be disposed before returning.
    /// </summary>
    public static Image Logo()
    {
        using (var stream = typeof(Theme).Assembly.GetManifestResourceStream("logo.png"))
        {
            using (var image = Image.FromStream(stream!))
            {
                return new Bitmap(image);
            }
        }
    }
    /// <summary>
    /// A primary button has an accent fill with white text, and a secondary one has a white fill
    /// with ink text. Hover and pressed states use progressively darker shades of the same fill.
    /// Callers set Bounds afterwards, which overrides the fixed height of 38.
    /// </summary>
    public static Button Button(string title, bool primary)
    {
        var button = new Button
        {
            Text = title,
            FlatStyle = FlatStyle.Flat,
            Height = 38,
            BackColor = primary ? Accent : Color.White,
            ForeColor = primary ? Color.White : Ink,
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(221, 224, 229);
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(0, 103, 190) : Color.FromArgb(242, 244, 247);
        button.FlatAppearance.MouseDownBackColor = primary ? Color.FromArgb(0, 88, 168) : Color.FromArgb(230, 233, 238);
        return button;
    }
    /// <summary>
    /// Draws a 24x24 glyph chosen by exact string match on kind, using an antialiased 1.8px
    /// round-capped pen. The 32bpp ARGB format keeps the unpainted background transparent. Any kind
    /// not listed falls through to the final else and draws an X.
    /// </summary>
    public static Bitmap ToolIcon(string kind, Color color)
    {
        var bitmap = new Bitmap(24, 24, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bitmap))
        using (var pen = new Pen(color, 1.8F))
        using (Brush brush = new SolidBrush(color))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            pen.StartCap = pen.EndCap = LineCap.Round;
            if (kind == "矩形") g.DrawRectangle(pen, 4, 5, 16, 14);
            else if (kind == "圆形") g.DrawEllipse(pen, 4, 4, 16, 16);
            else if (kind == "箭头")
            {
                g.DrawLine(pen, 5, 19, 19, 5);
                g.DrawLines(pen, new Point[]{new Point(10,5),new Point(19,5),new Point(19,14)});
            }
            else if (kind == "直线") g.DrawLines(pen, new Point[]{new Point(4,18),new Point(11,7),new Point(20,13)});
            else if (kind == "荧光笔")
            {
                g.DrawPolygon(pen, new Point[]{new Point(6,14),new Point(14,4),new Point(20,9),new Point(12,18)});
                g.DrawLine(pen, 5, 20, 13, 20); g.DrawLine(pen, 5, 15, 9, 19);
            }
            else if (kind == "橡皮擦")
            {
                g.DrawPolygon(pen, new Point[]{new Point(4,14),new Point(13,4),new Point(21,11),new Point(13,20),new Point(10,20)});
                g.DrawLine(pen, 9, 9, 17, 16);
            }
            else if (kind == "完成") { pen.Width = 2.2F; g.DrawLines(pen, new Point[]{new Point(4,12),new Point(10,18),new Point(21,6)}); }
            else if (kind == "调色板")
            {
                g.DrawEllipse(pen, 4, 4, 16, 16);
                using (Brush b=new SolidBrush(Color.IndianRed)) g.FillEllipse(b, 7, 7, 4, 4);
                using (Brush b=new SolidBrush(Color.SteelBlue)) g.FillEllipse(b, 13, 7, 4, 4);
                using (Brush b=new SolidBrush(Color.ForestGreen)) g.FillEllipse(b, 9, 13, 4, 4);
            }
            else if (kind == "画笔")
            {
                g.DrawLines(pen,new[]{new Point(5,16),new Point(15,4),new Point(20,8),new Point(9,20),new Point(4,21),new Point(5,16)});
                g.DrawLine(pen, 13, 7, 17, 11);
            }
            else if (kind == "文字") { g.DrawLine(pen, 5, 5, 19, 5); g.DrawLine(pen, 12, 5, 12, 20); g.DrawLine(pen, 8, 20, 16, 20); }
            else if (kind == "马赛克")
            {
                // x and y step through 4, 9, 14 and 19, so x/5 and y/5 run 0 to 3 and form a 4x4
                // checkerboard. For example, (4,4) has an even sum of 0 and gets a filled 4x4
                // square, while (9,4) has a sum of 1 and gets an outlined square. A width of 3 is
                // used for the outline because DrawRectangle covers one pixel beyond its width, so
                // the outline spans the same 4 pixels as the fill.
                for (int y=4;y<20;y+=5) for (int x=4;x<20;x+=5)
                    if (((x/5)+(y/5))%2==0) g.FillRectangle(brush,x,y,4,4); else g.DrawRectangle(pen,x,y,3,3);
            }
            else if (kind == "移动")
            {
                g.DrawLine(pen, 3, 12, 21, 12);
                g.DrawLine(pen, 12, 3, 12, 21);
                g.DrawLines(pen, new[]{new Point(8, 7), new Point(12, 3), new Point(16, 7)});
                g.DrawLines(pen, new[]{new Point(7, 8), new Point(3, 12), new Point(7, 16)});
                g.DrawLines(pen, new[]{new Point(17, 8), new Point(21, 12), new Point(17, 16)});
                g.DrawLines(pen, new[]{new Point(8, 17), new Point(12, 21), new Point(16, 17)});
            }
            else if (kind == "颜色") { g.FillEllipse(brush, 4, 4, 16, 16); using(var white=new Pen(Color.White,2)) g.DrawArc(white,7,7,10,10,190,80); }
            else if (kind == "撤销" || kind == "重做")
            {
                // The redo glyph is the undo path mirrored horizontally. Translating by 24 and
                // then scaling x by -1 maps each x to 24-x, so the same arc and hook point the
                // other way.
                if (kind == "重做")
                {
                    g.TranslateTransform(24, 0);
                    g.ScaleTransform(-1, 1);
                }
                g.DrawArc(pen,5,7,15,13,200,250); g.DrawLines(pen,new[]{new Point(4,4),new Point(4,11),new Point(11,11)});
            }
            else if (kind == "保存")
            {
                g.DrawRectangle(pen,4,3,16,18);
                g.DrawRectangle(pen,8,3,8,6); g.DrawRectangle(pen,8,14,8,7);
            }
            else if (kind == "贴图")
            {
                g.DrawLines(pen,new[]{new Point(7,3),new Point(17,3),new Point(16,11),new Point(20,15),new Point(4,15),new Point(8,11),new Point(7,3)});
                g.DrawLine(pen,12,15,12,22);
            }
            else if (kind == "复制")
            {
                g.DrawRectangle(pen,8,7,12,14);g.DrawLines(pen,new[]{new Point(5,17),new Point(3,17),new Point(3,3),new Point(15,3),new Point(15,4)});
            }
            else { g.DrawLine(pen,6,6,18,18); g.DrawLine(pen,6,18,18,6); }
        }
        return bitmap;
    }

    /// <summary>
    /// Centres a filled circle of the given diameter in a 20x20 bitmap. For example, diameter 8
    /// gives an offset of (20-8)/2 = 6 on both axes. A diameter over 20 is clipped by the bitmap's
    /// edges.
    /// </summary>
    public static Bitmap DotIcon(int diameter, Color color)
    {
        var bitmap = new Bitmap(20, 20);
        using (var g = Graphics.FromImage(bitmap))
        using (Brush brush = new SolidBrush(color))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillEllipse(brush, (20 - diameter) / 2F, (20 - diameter) / 2F, diameter, diameter);
        }
        return bitmap;
    }
    /// <summary>
    /// DPI autoscaling is set here, so call this before adding controls, as SettingsWindow does.
    /// </summary>
    public static void Form(Form form)
    {
        form.Font = new Font("Microsoft YaHei UI", 9F);
        form.BackColor = Paper; form.ForeColor = Ink; form.Icon = Icon();
        form.AutoScaleMode = AutoScaleMode.Dpi;
    }
}
