/*
 * Runs the tray host as the program would and drives it through its context menu and window
 * messages. It reads the private tray, overlay and pins fields to follow what the host opens. The
 * overlay opens through the message loop, so the helpers pump until the overlay field is set.
 * Captures end with S, F3 or F1, and the tests check the pins created and the files written under
 * the save folder and its cache subfolder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace JiaXinTie.Tests;

public class TrayHostTests
{
    /// <summary>Starts the tray as Program.Main does: shown, then hidden by its own startup timer.</summary>
    static TrayHost Start(Settings settings, bool demo = false)
    {
        var host = new TrayHost(settings, demo);
        host.Show();
        // The host hides itself through a timer, so the loop must run until the host is no longer
        // visible.
        TestSupport.Pump(() => !host.Visible);
        return host;
    }

    static ToolStripItem Menu(TrayHost host, string text) =>
        TestSupport.Field<NotifyIcon>(host, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text);

    static CaptureOverlay Overlay(TrayHost host)
    {
        // The overlay field is set after the click returns, so wait for it before reading it.
        TestSupport.Pump(() => TestSupport.Field<CaptureOverlay>(host, "overlay") != null);
        return TestSupport.Field<CaptureOverlay>(host, "overlay");
    }

    static List<PinWindow> Pins(TrayHost host) => TestSupport.Field<List<PinWindow>>(host, "pins");

    static void Capture(TrayHost host, CaptureAction action, Rectangle area)
    {
        Menu(host, "截图").PerformClick();
        var overlay = Overlay(host);
        TestSupport.Drag(overlay, area.Location, new Point(area.Right, area.Bottom));
        // These keys finish the capture with Save, Pin and Copy respectively.
        TestSupport.Key(overlay, action == CaptureAction.Save ? Keys.S : action == CaptureAction.Pin ? Keys.F3 : Keys.F1);
    }

    [Fact]
    public void ADemoCaptureOpensAtOnceAndSaveWritesBothFiles()
    {
        var settings = TestSupport.Profile();
        using var host = Start(settings, demo: true);
        var overlay = Overlay(host);
        // In demo mode the overlay opens without a menu click and covers the primary screen.
        Assert.Equal(Screen.PrimaryScreen.Bounds, overlay.Bounds);
        TestSupport.Drag(overlay, new Point(100, 120), new Point(400, 300));
        TestSupport.Key(overlay, Keys.S);
        string saved = Path.GetFileName(Directory.GetFiles(settings.SaveDirectory, "夹心贴-*.png").Single());
        string cached = Path.GetFileName(Directory.GetFiles(Path.Combine(settings.SaveDirectory, "缓存")).Single());
        // Save writes a permanent file and a cache file whose names share the part after their
        // prefixes.
        Assert.Equal("jxt-cache-" + saved.Substring("夹心贴-".Length), cached);
        using var image = ShotStore.LoadUnlocked(Path.Combine(settings.SaveDirectory, saved));
        // The drag from (100,120) to (400,300) gives a 300 by 180 image.
        Assert.Equal(new Size(300, 180), image.Size);
        // The demo board is white where the selection starts.
        Assert.Equal(Color.White.ToArgb(), image.GetPixel(0, 0).ToArgb());
    }

    [Fact]
    public void TheAutoCopyHotkeyCopiesOnMouseUpAndRecordsOnlyTheCache()
    {
        var settings = TestSupport.Profile();
        using var host = Start(settings);
        // 0x0312 is the Windows WM_HOTKEY message. It is handed straight to WndProc with hotkey id
        // 4 instead of a real key press.
        var message = Message.Create(host.Handle, 0x0312, new IntPtr(4), IntPtr.Zero);
        TestSupport.Call(host, "WndProc", message);
        var overlay = Overlay(host);
        // This overlay covers the whole virtual screen, not only the primary one.
        Assert.Equal(SystemInformation.VirtualScreen, overlay.Bounds);
        TestSupport.Drag(overlay, new Point(10, 10), new Point(50, 40));
        Assert.True(overlay.IsDisposed);
        // GetFiles lists files only, so the cache subfolder does not count, and nothing permanent
        // was written.
        Assert.Empty(Directory.GetFiles(settings.SaveDirectory));
        Assert.Single(Directory.GetFiles(Path.Combine(settings.SaveDirectory, "缓存")));
    }

    [Fact]
    public void PastePinsTheLastCaptureElseTheNewestCachedFileElseNothing()
    {
        var settings = TestSupport.Profile();
        // With the clipboard cleared and no capture or cache yet, the first paste pins nothing.
        Clipboard.Clear();
        using var host = Start(settings);
        Menu(host, "贴图").PerformClick();
        Assert.Empty(Pins(host));
        // A cached 30 by 20 shot becomes the next paste's pin.
        using (var cached = new Bitmap(30, 20)) new ShotStore(settings.SaveDirectory).Record(cached, false);
        Menu(host, "贴图").PerformClick();
        Assert.Equal(new Size(30, 20), Assert.Single(Pins(host)).ClientSize);
        Capture(host, CaptureAction.Save, new Rectangle(10, 10, 40, 50));
        Menu(host, "贴图").PerformClick();
        // After a capture, the next paste pins that 40 by 50 capture as the second pin.
        Assert.Equal(new Size(40, 50), Pins(host)[1].ClientSize);
    }

    [Fact]
    public void HideAndShowTogglesEveryPinAndANewPinShowsThemAgain()
    {
        var settings = TestSupport.Profile();
        using var host = Start(settings);
        Capture(host, CaptureAction.Pin, new Rectangle(10, 10, 40, 50));
        Capture(host, CaptureAction.Pin, new Rectangle(20, 20, 40, 50));
        Assert.Equal(2, Pins(host).Count);
        Menu(host, "隐藏 / 显示贴图").PerformClick();
        Assert.All(Pins(host), pin => Assert.False(pin.Visible));
        Menu(host, "隐藏 / 显示贴图").PerformClick();
        Assert.All(Pins(host), pin => Assert.True(pin.Visible));
        // Hide the pins, then pin a new capture. The next toggle hides all three, so the new pin
        // had shown the others again.
        Menu(host, "隐藏 / 显示贴图").PerformClick();
        Capture(host, CaptureAction.Pin, new Rectangle(30, 30, 40, 50));
        Menu(host, "隐藏 / 显示贴图").PerformClick();
        Assert.All(Pins(host), pin => Assert.False(pin.Visible));
    }

    [Fact]
    public void RecentListsTheCacheNewestFirstAndAClickPinsOne()
    {
        var settings = TestSupport.Profile();
        using var host = Start(settings);
        var recent = (ToolStripMenuItem)Menu(host, "最近截图");
        // RefreshRecent is called directly; with an empty cache the submenu holds one disabled
        // entry.
        TestSupport.Call(host, "RefreshRecent");
        Assert.False(Assert.Single(recent.DropDownItems.Cast<ToolStripItem>()).Enabled);
        Capture(host, CaptureAction.Copy, new Rectangle(10, 10, 40, 50));
        Capture(host, CaptureAction.Copy, new Rectangle(10, 10, 60, 30));
        TestSupport.Call(host, "RefreshRecent");
        Assert.Equal(2, recent.DropDownItems.Count);
        // The list is newest first, so item 1 is the earlier 40 by 50 shot.
        recent.DropDownItems[1].PerformClick();
        Assert.Equal(new Size(40, 50), Assert.Single(Pins(host)).ClientSize);
    }

    [Fact]
    public void ExitClosesThePinsAndTheOverlayAndRemovesTheIcon()
    {
        var settings = TestSupport.Profile();
        var host = Start(settings);
        Capture(host, CaptureAction.Pin, new Rectangle(10, 10, 40, 50));
        var pin = Assert.Single(Pins(host));
        Menu(host, "截图").PerformClick();
        var overlay = Overlay(host);
        var tray = TestSupport.Field<NotifyIcon>(host, "tray");
        // Exit disposes the open pin and the overlay and hides the tray icon.
        Menu(host, "退出").PerformClick();
        Assert.True(pin.IsDisposed);
        Assert.True(overlay.IsDisposed);
        Assert.False(tray.Visible);
    }
}
