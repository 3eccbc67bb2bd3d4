/*
 * Checks how Settings is kept in settings.json under ProfileDirectory. The tests cover the
 * configure command line, a save and load round trip, defaults for absent fields or a missing
 * file, and the dialog that edits the folder and the ten keys.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace JiaXinTie.Tests;

public class SettingsTests
{
    [Fact]
    public void ConfigureStoresAWritableFolderAndExitsZero()
    {
        string profile = TestSupport.Folder(), folder = TestSupport.Folder();
        // --profile picks the profile folder and --configure stores the save folder; Main returns
        // 0 on success.
        Assert.Equal(0, Program.Main(new[] { "--configure", folder, "--profile", profile }));
        Assert.Equal(Path.Combine(profile, "settings.json"), Settings.ConfigFile);
        Assert.Equal(folder, Settings.Load().SaveDirectory);
    }

    [Fact]
    public void SaveThenLoadGivesTheSameValues()
    {
        var settings = TestSupport.Profile();
        settings.PinKey = (int)(Keys.Control | Keys.P);
        // Saving twice checks that the second save replaces the first file.
        settings.Save();
        settings.SaveKey = (int)Keys.W;
        settings.Save();
        var loaded = Settings.Load();
        Assert.Equal(settings.SaveDirectory, loaded.SaveDirectory);
        Assert.Equal((int)(Keys.Control | Keys.P), loaded.PinKey);
        Assert.Equal((int)Keys.W, loaded.SaveKey);
        // No .tmp file is left beside settings.json after a save.
        Assert.False(File.Exists(Settings.ConfigFile + ".tmp"));
    }

    [Fact]
    public void MissingKeysLoadWithDefaultsAndCacheLimitIsAlwaysTheStoreLimit()
    {
        TestSupport.Profile();
        // The JSON escapes its slash and sets only three fields; 65 is the code of Keys.A.
        File.WriteAllText(Settings.ConfigFile, "{\"SaveDirectory\":\"\\/shots\",\"CacheLimit\":9,\"CaptureKey\":65}");
        var loaded = Settings.Load();
        Assert.Equal("/shots", loaded.SaveDirectory);
        Assert.Equal((int)Keys.A, loaded.CaptureKey);
        Assert.Equal((int)Keys.F1, loaded.CopyKey);
        Assert.Equal((int)Keys.D0, loaded.ResetZoomKey);
        Assert.Equal((int)(Keys.Shift | Keys.F3), loaded.TogglePinsKey);
        // The 9 from the file is ignored.
        Assert.Equal(ShotStore.Limit, loaded.CacheLimit);
    }

    [Fact]
    public void NoFileGivesDefaults()
    {
        // A profile folder that does not exist yields defaults, with no save folder set.
        Settings.ProfileDirectory = Path.Combine(TestSupport.Folder(), "missing");
        var loaded = Settings.Load();
        Assert.Null(loaded.SaveDirectory);
        Assert.Equal((int)Keys.Escape, loaded.CancelKey);
    }

    [Fact]
    public void SettingsDialogResetsAndSavesTheFolderAndKeys()
    {
        var settings = TestSupport.Profile();
        string folder = TestSupport.Folder();
        using var window = new SettingsWindow(settings, false, null);
        window.Show();
        var boxes = new System.Collections.Generic.List<HotkeyBox>();
        foreach (Control control in window.Controls)
        {
            // HotkeyBox is tested first, so only the other text boxes receive the folder.
            if (control is HotkeyBox box) boxes.Add(box);
            else if (control is TextBox text) text.Text = folder;
        }
        Assert.Equal(10, boxes.Count);
        // The last box is ResetZoomKey: Ctrl alone is refused, Tab passes through, 9 is taken.
        TestSupport.Call(boxes[9], "ProcessCmdKey", new Message(), Keys.Control | Keys.ControlKey);
        TestSupport.Call(boxes[9], "ProcessCmdKey", new Message(), Keys.Tab);
        Assert.Equal("0", boxes[9].Text);
        Button Find(string text) { foreach (Control c in window.Controls) if (c.Text == text) return (Button)c; return null; }
        // D9 is accepted and shown as 9.
        TestSupport.Call(boxes[9], "ProcessCmdKey", new Message(), Keys.D9);
        Assert.Equal("9", boxes[9].Text);
        // The defaults button puts 0 back in the box.
        Find("恢复默认按键").PerformClick();
        Assert.Equal("0", boxes[9].Text);
        TestSupport.Call(boxes[9], "ProcessCmdKey", new Message(), Keys.D9);
        // Saving sets DialogResult to OK and writes the key both to the settings object and to the
        // file.
        Find("保存").PerformClick();
        Assert.Equal(DialogResult.OK, window.DialogResult);
        Assert.Equal(folder, settings.SaveDirectory);
        Assert.Equal((int)Keys.D9, settings.ResetZoomKey);
        Assert.Equal((int)Keys.D9, Settings.Load().ResetZoomKey);
    }
}
