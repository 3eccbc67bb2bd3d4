/*
 * Shared helpers: a fresh profile and save folder per test, calls into the forms' protected and
 * private members as the running program would make them, and a message pump for timers.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JiaXinTie.Tests;

static class TestSupport
{
    const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>A new empty folder under the system's temporary folder.</summary>
    public static string Folder()
    {
        var path = Path.Combine(Path.GetTempPath(), "jxt-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Points the profile at a new folder and returns settings whose save folder is new too.</summary>
    public static Settings Profile()
    {
        Settings.ProfileDirectory = Folder();
        return new Settings { SaveDirectory = Folder() };
    }

    public static object Call(object target, string name, params object[] args) =>
        target.GetType().GetMethod(name, Members).Invoke(target, args);

    public static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, Members).GetValue(target);

    public static void Mouse(Form form, string handler, int x, int y, MouseButtons button = MouseButtons.Left, int clicks = 1) =>
        Call(form, handler, new MouseEventArgs(button, clicks, x, y, 0));

    public static void Drag(Form form, Point from, Point to)
    {
        Mouse(form, "OnMouseDown", from.X, from.Y);
        Mouse(form, "OnMouseMove", (from.X + to.X) / 2, (from.Y + to.Y) / 2);
        Mouse(form, "OnMouseUp", to.X, to.Y);
    }

    public static bool Key(Form form, Keys key)
    {
        var message = new Message();
        return (bool)Call(form, "ProcessCmdKey", message, key);
    }

    /// <summary>Runs the message loop until done holds, for at most ten seconds.</summary>
    public static void Pump(Func<bool> done)
    {
        var until = DateTime.Now.AddSeconds(10);
        while (!done() && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(done());
    }

    /// <summary>A bitmap whose every pixel tells its own position: red is x, green is y.</summary>
    public static Bitmap Gradient(int width, int height)
    {
        var bitmap = new Bitmap(width, height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++) bitmap.SetPixel(x, y, Color.FromArgb(x % 256, y % 256, 128));
        return bitmap;
    }
}
