/*
 * Floats one pinned image on top of other windows: borderless, out of the taskbar, centred on the
 * screen at the image's original size. The left button drags it, the wheel zooms it, and the
 * window follows the zoomed size. Its keys come from Settings and all go through TryShortcut, both
 * from its own key handling and from TrayHost when a global hotkey arrives while it is focused.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JiaXinTie {
 /// <summary>
 /// The window keeps its own copy of the image and disposes it when it closes, because every
 /// caller disposes or replaces its bitmap right after the pin is created.
 /// </summary>
 public sealed class PinWindow : Form {
  readonly Settings settings;
  readonly Bitmap image;
  float zoom=1;
  /// <summary>
  /// Client point under the pointer when the left button went down; moves keep it under the pointer.
  /// </summary>
  Point grab;
  /// <summary>
  /// Each wheel notch scales by this factor, and zooming out stops before the shorter side drops
  /// under MinimumSide pixels.
  /// </summary>
  const float Step=1.1f;
  const int MinimumSide=24;
  public PinWindow(Bitmap image,Settings settings){
   this.image=new Bitmap(image);this.settings=settings;
   Theme.Form(this);AutoScaleMode=AutoScaleMode.None;
   FormBorderStyle=FormBorderStyle.None;TopMost=true;ShowInTaskbar=false;StartPosition=FormStartPosition.CenterScreen;
   DoubleBuffered=true;Text="夹心贴 · 贴图";ClientSize=image.Size;Cursor=Cursors.SizeAll;
   FormClosed+=delegate{this.image.Dispose();};
  }
  void Zoom(float value){zoom=value;ClientSize=new Size((int)Math.Round(image.Width*zoom),(int)Math.Round(image.Height*zoom));Invalidate();}
  /// <summary>
  /// Does the action of a key that is one of the pin's four keys and returns true; any other key
  /// returns false so that the caller can handle it. An error in copy or save is shown and the
  /// key still counts as handled.
  /// </summary>
  public bool TryShortcut(int key){
   try{
    if(key==settings.CancelKey)Close();
    else if(key==settings.CopyKey)Native.CopyImage(image);
    else if(key==settings.SaveKey)new ShotStore(settings.SaveDirectory).SavePermanent(image);
    else if(key==settings.ResetZoomKey)Zoom(1);
    else return false;
   }catch(Exception ex){Program.ShowError(ex);}
   return true;
  }
  protected override bool ProcessCmdKey(ref Message msg,Keys keyData){return TryShortcut((int)keyData)||base.ProcessCmdKey(ref msg,keyData);}
  protected override void OnPaint(PaintEventArgs e){e.Graphics.DrawImage(image,ClientRectangle);}
  protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);if(e.Button==MouseButtons.Left)grab=e.Location;}
  protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);if(e.Button==MouseButtons.Left)Location=new Point(Left+e.X-grab.X,Top+e.Y-grab.Y);}
  protected override void OnMouseWheel(MouseEventArgs e){
   base.OnMouseWheel(e);
   float next=e.Delta>0?zoom*Step:zoom/Step;
   if(next>zoom||Math.Min(image.Width,image.Height)*next>=MinimumSide)Zoom(next);
  }
 }
}
