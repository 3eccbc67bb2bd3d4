/*
 * Runs a hidden form that owns the tray icon and the global hotkeys, and routes menu clicks and
 * hotkey messages to capture, pin, toggle and settings actions. Only one capture overlay exists at
 * a time. The hotkeys are unregistered while the overlay or the settings dialog is open and
 * registered again when it closes. Finished captures come back through CompleteCapture, which
 * records them, keeps a private copy for pasting and may open a pin. A small toolbar panel class
 * draws a one-pixel border.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JiaXinTie {
 /// <summary>
 /// The form is kept invisible: zero opacity, minimized, and hidden once startup finishes. Its
 /// window handle is what the hotkeys are registered against, and WM_HOTKEY messages arrive in
 /// WndProc.
 /// </summary>
 public sealed class TrayHost : Form {
  readonly Settings settings;
  ShotStore store;
  NotifyIcon tray;
  CaptureOverlay overlay;
  /// <summary>
  /// This bitmap belongs to this class. CompleteCapture replaces and disposes it, and Paste uses it
  /// when the clipboard holds no image.
  /// </summary>
  Bitmap lastImage;
  System.Collections.Generic.List<PinWindow> pins=new System.Collections.Generic.List<PinWindow>();
  /// <summary>
  /// closing is set at teardown so that later overlay closes do not register the hotkeys again.
  /// </summary>
  bool pinsHidden,demo,closing;
  string hotkeyStatus;
  ToolStripMenuItem recent;
  /// <summary>
  /// This flag stops a second delayed capture from being scheduled while one started from the menu
  /// is still pending.
  /// </summary>
  bool captureScheduled;
  const int WM_HOTKEY=0x0312;
  public TrayHost(Settings settings,bool demo,bool immediateCapture=false){
   this.settings=settings;this.demo=demo;store=new ShotStore(settings.SaveDirectory);store.Trim();
   ShowInTaskbar=false;FormBorderStyle=FormBorderStyle.FixedToolWindow;WindowState=FormWindowState.Minimized;Opacity=0;Text="夹心贴 · 托盘";
   ContextMenuStrip menu=new ContextMenuStrip{Font=new Font("Microsoft YaHei UI",9.5f),ShowImageMargin=false};
   Add(menu,"截图",Shortcuts.Label(settings.CaptureKey),()=>BeginCapture(false,true));
   Add(menu,"贴图",Shortcuts.Label(settings.PinKey),Paste);
   Add(menu,"隐藏 / 显示贴图",Shortcuts.Label(settings.TogglePinsKey),TogglePins);
   menu.Items.Add(new ToolStripSeparator());
   recent=new ToolStripMenuItem("最近截图");menu.Items.Add(recent);
   Add(menu,"打开保存文件夹","",()=>System.Diagnostics.Process.Start("explorer.exe",Quote(store.Root)));
   menu.Items.Add(new ToolStripSeparator());
   Add(menu,"设置…","",ShowSettings);
   Add(menu,"退出","",Close);
   // The labels are refreshed on every opening because the settings dialog may change the keys.
   // Indexes 0 to 2 depend on the order in which the items are added above.
   menu.Opening+=delegate{RefreshRecent();((ToolStripMenuItem)menu.Items[0]).ShortcutKeyDisplayString=Shortcuts.Label(settings.CaptureKey);((ToolStripMenuItem)menu.Items[1]).ShortcutKeyDisplayString=Shortcuts.Label(settings.PinKey);((ToolStripMenuItem)menu.Items[2]).ShortcutKeyDisplayString=Shortcuts.Label(settings.TogglePinsKey);};
   tray=new NotifyIcon{Icon=Theme.Icon(),Text="夹心贴",ContextMenuStrip=menu,Visible=true};tray.DoubleClick+=delegate{BeginCapture(false,false);};
   // Hiding, registering the keys and any first capture wait until the first timer tick, which
   // only happens once the message loop is running. Demo mode never registers hotkeys.
   var startup=new Timer{Interval=180};startup.Tick+=delegate{startup.Stop();startup.Dispose();Hide();if(!demo)RegisterKeys();if(demo||immediateCapture)BeginCapture(false,false);};startup.Start();
   // Ids 1 to 4 match RegisterKeys. The pins are closed from a copied array because each close
   // removes that pin from the list through its FormClosed handler.
   FormClosed+=delegate{closing=true;for(int i=1;i<=4;i++)Native.UnregisterHotKey(Handle,i);if(overlay!=null)overlay.Close();foreach(PinWindow p in pins.ToArray())p.Close();if(lastImage!=null)lastImage.Dispose();tray.Visible=false;tray.Icon.Dispose();tray.Dispose();menu.Dispose();};
  }
  static string Quote(string s){return "\""+s+"\"";}
  static void Add(ContextMenuStrip menu,string text,string key,Action action){var item=new ToolStripMenuItem(text){ShortcutKeyDisplayString=key};item.Click+=delegate{action();};menu.Items.Add(item);}
  /// <summary>
  /// Every id is unregistered first, so registering again after a settings change starts clean. The
  /// label of each key that fails to register is collected into hotkeyStatus, which is shown in a
  /// balloon tip and passed to the settings dialog.
  /// </summary>
  void RegisterKeys(){
   if(closing)return;
   PauseKeys();
   var failed=new System.Collections.Generic.List<string>();
   if(!Shortcuts.Register(Handle,1,settings.CaptureKey))failed.Add(Shortcuts.Label(settings.CaptureKey));
   if(!Shortcuts.Register(Handle,2,settings.PinKey))failed.Add(Shortcuts.Label(settings.PinKey));
   if(!Shortcuts.Register(Handle,3,settings.TogglePinsKey))failed.Add(Shortcuts.Label(settings.TogglePinsKey));
   if(!Shortcuts.Register(Handle,4,settings.AutoCopyKey))failed.Add(Shortcuts.Label(settings.AutoCopyKey));
   hotkeyStatus=failed.Count==0?null:"快捷键被其他软件占用："+string.Join("、",failed)+"。请退出使用相同快捷键的软件，然后重启夹心贴。也可以双击托盘图标开始截图。";
   if(hotkeyStatus!=null)Notify("快捷键未全部启用",hotkeyStatus);
  }
  void PauseKeys(){for(int i=1;i<=4;i++)Native.UnregisterHotKey(Handle,i);}
  protected override void WndProc(ref Message m){
   if(m.Msg==WM_HOTKEY){
    int id=m.WParam.ToInt32();
    // The message id is mapped back to its key. Any id other than 1 to 3 is treated as the
    // auto-copy key.
    int key=id==3?settings.TogglePinsKey:id==2?settings.PinKey:id==1?settings.CaptureKey:settings.AutoCopyKey;
    // A focused pin window gets the first chance to handle the key, so it can consume the press
    // before the global action runs.
    if(ActiveForm is PinWindow active && active.TryShortcut(key)) return;
    // Capture and paste are ignored while an overlay is open, but toggling pins always works.
    if(id==1||id==4){if(overlay==null)BeginCapture(id==4,false);} else if(id==2){if(overlay==null)Paste();} else if(id==3)TogglePins();
   }
   base.WndProc(ref m);
  }
  void Notify(string title,string message){tray.BalloonTipTitle=title;tray.BalloonTipText=message;tray.ShowBalloonTip(2200);}
  /// <summary>
  /// Menu clicks pass waitForMenu, which delays the capture by 140 ms so the tray menu has time to
  /// close first.
  /// </summary>
  void BeginCapture(bool autoCopy,bool waitForMenu=false){
   if(captureScheduled)return;
   if(!waitForMenu){CaptureNow(autoCopy);return;}
   captureScheduled=true;
   var timer=new Timer{Interval=140};
   timer.Tick+=delegate{timer.Stop();timer.Dispose();captureScheduled=false;CaptureNow(autoCopy);};
   timer.Start();
  }
  void CaptureNow(bool autoCopy){
   // A second capture request brings the existing overlay to the front instead of opening another.
   if(overlay!=null){overlay.Activate();return;}
   try{
    Rectangle bounds;Bitmap image;
    if(demo){bounds=Screen.PrimaryScreen.Bounds;image=DemoImage(bounds.Size);}else image=Native.CaptureDesktop(out bounds);
    PauseKeys();
    overlay=new CaptureOverlay(image,bounds,autoCopy,settings,CompleteCapture);
    // The hotkeys are restored only when the overlay closes, and never during shutdown or in demo
    // mode.
    overlay.FormClosed+=delegate{overlay=null;if(!demo&&!closing)RegisterKeys();};overlay.Show();overlay.Activate();
   }catch(Exception ex){if(overlay==null&&!demo)RegisterKeys();Program.ShowError(ex);}
  }
  public static Bitmap DemoImage(Size size){
   var b=new Bitmap(size.Width,size.Height);using(var g=Graphics.FromImage(b)){g.Clear(Color.FromArgb(245,239,232));using(var board=new SolidBrush(Color.White))g.FillRectangle(board,100,120,Math.Min(840,size.Width-160),500);using(var f=new Font("Microsoft YaHei UI",30,FontStyle.Bold))using(var t=new SolidBrush(Theme.Ink))g.DrawString("留住这一刻的灵感",f,t,145,180);using(var f=new Font("Microsoft YaHei UI",16))using(var t=new SolidBrush(Color.FromArgb(123,106,115)))g.DrawString("夹心贴 · 截图与贴图\n\n框选区域后：F1 复制   S 保存   F3 贴图",f,t,150,280);using(var logo=Theme.Logo())g.DrawImage(logo,650,365,180,180);using(var ribbon=new SolidBrush(Theme.Accent))g.FillRectangle(ribbon,150,430,360,8);}
   return b;
  }
  /// <summary>
  /// Every capture is recorded, but only the Save action passes true. lastImage is a separate copy,
  /// so it does not depend on the lifetime of the image passed in.
  /// </summary>
  void CompleteCapture(Bitmap image,CaptureAction action){
   if(action==CaptureAction.Copy)Native.CopyImage(image);
   store.Record(image,action==CaptureAction.Save);
   if(lastImage!=null)lastImage.Dispose();
   lastImage=new Bitmap(image);
   if(action==CaptureAction.Pin)CreatePin(image);
  }
  /// <summary>
  /// The submenu is rebuilt on each opening, and the old thumbnails are disposed first. A click
  /// reloads the file from disk. If listing fails, the error message appears as a disabled item.
  /// </summary>
  void RefreshRecent(){
   foreach(ToolStripItem old in recent.DropDownItems)if(old.Image!=null)old.Image.Dispose();
   recent.DropDownItems.Clear();
   try{foreach(string file in store.Recent()){using(var thumb=ShotStore.LoadUnlocked(file)){var item=new ToolStripMenuItem(System.IO.File.GetLastWriteTime(file).ToString("MM-dd HH:mm:ss")+"  ·  点击贴图");item.Image=new Bitmap(thumb,new Size(36,24));item.Click+=delegate{try{using(var image=ShotStore.LoadUnlocked(file))CreatePin(image);}catch(Exception ex){Program.ShowError(ex);}};recent.DropDownItems.Add(item);}}
    if(recent.DropDownItems.Count==0)recent.DropDownItems.Add(new ToolStripMenuItem("还没有截图"){Enabled=false});
   }catch(Exception ex){recent.DropDownItems.Add(new ToolStripMenuItem(ex.Message){Enabled=false});}
  }
  /// <summary>
  /// The order is the clipboard image, then the last capture, then the newest stored file, and if
  /// none exist, a balloon tip explains what to do.
  /// </summary>
  void Paste(){
   try{if(Clipboard.ContainsImage()){using(var image=Clipboard.GetImage())using(var copy=new Bitmap(image))CreatePin(copy);}else if(lastImage!=null)CreatePin(lastImage);else{string file=System.Linq.Enumerable.FirstOrDefault(store.Recent());if(file!=null){using(var image=ShotStore.LoadUnlocked(file))CreatePin(image);}else Notify("还没有可贴的图片","先截图并复制，或复制一张图片，再按 "+Shortcuts.Label(settings.PinKey)+"。");}}catch(Exception ex){Program.ShowError(ex);}
  }
  /// <summary>
  /// Adding a pin sets pinsHidden to false, so the next toggle hides every pin.
  /// </summary>
  void CreatePin(Bitmap image){var pin=new PinWindow(image,settings);pin.FormClosed+=delegate{pins.Remove(pin);};pins.Add(pin);pinsHidden=false;pin.Show();}
  void TogglePins(){pinsHidden=!pinsHidden;foreach(PinWindow pin in pins){if(pinsHidden)pin.Hide();else pin.Show();}}
  /// <summary>
  /// Whatever the dialog result, the hotkeys are registered again afterwards. Pressing OK rebuilds
  /// the store, since the save directory may have changed.
  /// </summary>
  void ShowSettings(){
   PauseKeys();
   using(var form=new SettingsWindow(settings,false,hotkeyStatus))if(form.ShowDialog()==DialogResult.OK){store=new ShotStore(settings.SaveDirectory);store.Trim();}
   if(!demo)RegisterKeys();
  }
 }
 /// <summary>
 /// ResizeRedraw repaints the whole panel on resize, which keeps the border drawn at Width-1 and
 /// Height-1 along the current edges.
 /// </summary>
 sealed class CaptureToolbar:FlowLayoutPanel{
  public CaptureToolbar(){DoubleBuffered=true;BackColor=Color.White;SetStyle(ControlStyles.ResizeRedraw,true);}
  protected override void OnPaint(PaintEventArgs e){
   base.OnPaint(e);
   using(var pen=new Pen(Color.FromArgb(136,174,220)))e.Graphics.DrawRectangle(pen,0,0,Width-1,Height-1);
  }
 }
}
