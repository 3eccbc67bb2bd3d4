/*
 * Wraps the Win32 calls the app needs: global hotkey registration, process DPI awareness, a screen
 * capture spanning all monitors, and putting an image on the clipboard. Capture copies pixels
 * straight from the screen device context into a new bitmap, releases each handle in nested
 * finally blocks, and disposes the bitmap if any step fails.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace JiaXinTie;

public static class Native
{
    [DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hwnd, int id);
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr context);
    [DllImport("user32.dll", SetLastError = true)] static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("gdi32.dll", SetLastError = true)] static extern bool BitBlt(IntPtr target, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, uint operation);
    public static void EnableDpi()
    {
        // -4 is the per-monitor v2 awareness context; on systems without that function, or when it
        // fails, the older system-wide DPI awareness call is used instead.
        try { if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return; } catch (EntryPointNotFoundException) { }
        SetProcessDPIAware();
    }
    public static Bitmap CaptureDesktop(out Rectangle bounds)
    {
        // The virtual screen covers every monitor, and its Left and Top can be negative when a
        // monitor sits left of or above the primary one, so the copy reads from those offsets into
        // the bitmap's origin.
        bounds = SystemInformation.VirtualScreen;
        var image = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppRgb);
        try
        {
            using (var graphics = Graphics.FromImage(image))
            {
                var desktop = GetDC(IntPtr.Zero);
                if (desktop == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
                try
                {
                    var target = graphics.GetHdc();
                    try
                    {
                        // SRCCOPY copies pixels unchanged, and CAPTUREBLT also includes layered
                        // windows in the capture.
                        if (!BitBlt(target, 0, 0, bounds.Width, bounds.Height, desktop, bounds.Left, bounds.Top, 0x00CC0020U | 0x40000000U))
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    finally { graphics.ReleaseHdc(target); }
                }
                finally { ReleaseDC(IntPtr.Zero, desktop); }
            }
            return image;
        }
        catch { image.Dispose(); throw; }
    }
    public static void CopyImage(Bitmap image)
    {
        using var png = new MemoryStream();
        image.Save(png, ImageFormat.Png);
        png.Position = 0;
        var data = new DataObject();
        // The image is offered both as a bitmap, which readers may convert, and as a PNG stream
        // for programs that read that format.
        data.SetData(DataFormats.Bitmap, true, image);
        data.SetData("PNG", false, png);
        // The data stays on the clipboard after the app exits, and setting it is retried up to 8
        // times, 70 ms apart, while another process holds the clipboard.
        Clipboard.SetDataObject(data, true, 8, 70);
    }
}
