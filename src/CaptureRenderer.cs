/*
 * Paints the capture overlay from one frozen desktop bitmap: the whole screen dimmed, the selected
 * rectangle at full brightness with finished marks on it, and the mark being drawn on top. Export
 * returns the same selection as a standalone bitmap. The cropped source, its pixelated copy and
 * the annotated composition are cached and rebuilt lazily when the selection changes or the mark
 * count changes. The desktop bitmap is only referenced, and Dispose frees only the bitmaps this
 * class creates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
namespace JiaXinTie;
public sealed class CaptureRenderer:IDisposable
{
    private readonly Bitmap desktop;
    private Bitmap dimmed, source, composition, mosaic;
    private Rectangle cachedSelection=Rectangle.Empty;
    /// <summary>
    /// A count of -1 never equals a real list's Count, so the next Finished call always rebuilds
    /// the composition.
    /// </summary>
    private int cachedCount=-1;
    public CaptureRenderer(Bitmap desktop)
    {
        this.desktop=desktop;
        dimmed=new Bitmap(desktop.Width,desktop.Height,PixelFormat.Format32bppPArgb);
        using(var g=Graphics.FromImage(dimmed))
        {
            g.DrawImageUnscaled(desktop,0,0);
            using(Brush mask=new SolidBrush(Color.FromArgb(100,0,0,0))) g.FillRectangle(mask,0,0,desktop.Width,desktop.Height);
        }
    }
    static void Release(ref Bitmap bitmap)
    {
        if(bitmap!=null){bitmap.Dispose();bitmap=null;}
    }
    void Select(Rectangle selection)
    {
        // A changed selection invalidates all three caches, because they were all cut or derived
        // from the old rectangle.
        if(selection==cachedSelection)return;
        cachedSelection=selection;
        Release(ref source);
        Release(ref mosaic);
        InvalidateAnnotations();
    }
    public void InvalidateAnnotations()
    {
        Release(ref composition);
        cachedCount=-1;
    }
    Bitmap Source()
    {
        if(source is null)source=desktop.Clone(cachedSelection,PixelFormat.Format32bppPArgb);
        return source;
    }
    Bitmap Mosaic()
    {
        if(mosaic is null)
        {
            Bitmap src=Source();
            // This is ceiling division into 12px cells. A 100px-wide selection, for example, gives
            // 9 cells, which scale back to 108px and are clipped to 100 by the target bitmap's
            // size. Setting PixelOffsetMode.Half with nearest-neighbour sampling keeps the cell
            // edges from shifting by half a pixel.
            int w=(src.Width+11)/12,h=(src.Height+11)/12;
            using(var small=new Bitmap(w,h,PixelFormat.Format32bppPArgb))
            {
                using(Graphics g=Graphics.FromImage(small)){g.InterpolationMode=InterpolationMode.NearestNeighbor;g.PixelOffsetMode=PixelOffsetMode.Half;g.DrawImage(src,new Rectangle(0,0,w,h),new Rectangle(0,0,src.Width,src.Height),GraphicsUnit.Pixel);}
                mosaic=new Bitmap(src.Width,src.Height,PixelFormat.Format32bppPArgb);
                using(Graphics g=Graphics.FromImage(mosaic)){g.InterpolationMode=InterpolationMode.NearestNeighbor;g.PixelOffsetMode=PixelOffsetMode.Half;g.DrawImage(small,new Rectangle(0,0,w*12,h*12),new Rectangle(0,0,w,h),GraphicsUnit.Pixel);}
            }
        }
        return mosaic;
    }
    Bitmap Finished(IList<Mark> marks)
    {
        // The cache is keyed only on the mark count. An edit that keeps the count unchanged must
        // call InvalidateAnnotations, or the old composition is reused.
        if(composition is null||cachedCount!=marks.Count)
        {
            Release(ref composition);
            composition=new Bitmap(Source());
            using(var ink=Graphics.FromImage(composition))
            {
                ink.SmoothingMode=SmoothingMode.AntiAlias;
                // The marks draw onto a copy of the crop in selection coordinates. The source
                // field passed here was filled by the Source() call above.
                foreach(Mark mark in marks)mark.Draw(ink,source,mark.Tool==DrawTool.Mosaic?Mosaic():null);
            }
            cachedCount=marks.Count;
        }
        return composition;
    }
    public void Paint(Graphics g,Rectangle clip,Rectangle selection,IList<Mark> marks,Mark current)
    {
        // The clip is clamped to the desktop bounds so that every DrawImage below reads real
        // pixels.
        clip.Intersect(new Rectangle(Point.Empty,desktop.Size));
        if(clip.IsEmpty)return;
        Select(selection);
        g.DrawImage(dimmed,clip,clip,GraphicsUnit.Pixel);
        Rectangle inside=Rectangle.Intersect(clip,selection);
        if(inside.Width<1||inside.Height<1)return;
        // local is the same area shifted into the composition's coordinates, which start at the
        // selection's top-left corner.
        Rectangle local=inside;local.Offset(-selection.X,-selection.Y);
        if(marks.Count>0)
        {
            g.DrawImage(Finished(marks),inside,local,GraphicsUnit.Pixel);
        }
        else g.DrawImage(desktop,inside,inside,GraphicsUnit.Pixel);
        // Text marks are skipped while they are in progress.
        if(current!=null&&current.Tool!=DrawTool.Text)
        {
            GraphicsState state=g.Save();
            g.SetClip(inside,CombineMode.Intersect);
            g.TranslateTransform(selection.X,selection.Y);
            g.SmoothingMode=SmoothingMode.AntiAlias;
            current.Draw(g,current.Tool==DrawTool.Mosaic?Source():desktop,current.Tool==DrawTool.Mosaic?Mosaic():null);
            g.Restore(state);
        }
    }
    public Bitmap Export(Rectangle selection,IList<Mark> marks)
    {
        Select(selection);
        // With no marks, the selection is copied straight from the desktop in non-premultiplied
        // ARGB.
        if(marks.Count==0) return desktop.Clone(selection,PixelFormat.Format32bppArgb);
        // A copy is returned so that the caller's bitmap survives later cache releases.
        return new Bitmap(Finished(marks));
    }
    public void Dispose()
    {
        Release(ref dimmed);
        Release(ref source);
        Release(ref composition);
        Release(ref mosaic);
    }
}
