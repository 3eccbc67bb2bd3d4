/*
 * Checks the Shortcuts helpers, which label a key combination, decide whether a key can serve as a
 * shortcut, and validate a whole Settings for bad or clashing keys.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace JiaXinTie.Tests;

public class ShortcutsTests
{
    [Fact]
    public void LabelPutsModifiersFirstAndNamesDigitsEscAndEnter()
    {
        // Ctrl comes before Shift or Alt whatever order the flags are combined in, and D3 shows as
        // 3.
        Assert.Equal("Ctrl+Shift+3", Shortcuts.Label((int)(Keys.Shift | Keys.Control | Keys.D3)));
        Assert.Equal("Ctrl+Alt+F1", Shortcuts.Label((int)(Keys.Alt | Keys.Control | Keys.F1)));
        Assert.Equal("Esc", Shortcuts.Label((int)Keys.Escape));
        Assert.Equal("Enter", Shortcuts.Label((int)Keys.Return));
    }

    [Fact]
    public void UsableRefusesModifierOnlyKeysAndTab()
    {
        Assert.True(Shortcuts.Usable(Keys.Control | Keys.F1));
        Assert.False(Shortcuts.Usable(Keys.Control | Keys.ControlKey));
        Assert.False(Shortcuts.Usable(Keys.Shift | Keys.ShiftKey));
        Assert.False(Shortcuts.Usable(Keys.Tab));
        Assert.False(Shortcuts.Usable(Keys.None));
    }

    [Fact]
    public void ValidatePassesTheDefaultsAndReachesEachMessage()
    {
        Shortcuts.Validate(new Settings());
        // Each call changes one key of a default Settings and returns the message Validate throws
        // for it.
        string Message(Action<Settings> change)
        {
            var s = new Settings(); change(s);
            return Assert.Throws<ArgumentException>(() => Shortcuts.Validate(s)).Message;
        }
        // The four cases cover a refused key, a clash between global keys, a clash between editing
        // keys, and the reset key matching a pin key.
        Assert.Equal("请为每个操作选择有效的快捷键。", Message(s => s.UndoKey = (int)Keys.Tab));
        Assert.Equal("全局快捷键之间不能重复。", Message(s => s.TogglePinsKey = s.CaptureKey));
        Assert.Equal("截图编辑快捷键之间不能重复。", Message(s => s.RedoKey = s.SaveKey));
        Assert.Equal("原始大小快捷键与贴图的复制、保存或关闭键重复。", Message(s => s.ResetZoomKey = s.CancelKey));
        // The reset key is not compared with undo or redo.
        var shared = new Settings(); shared.ResetZoomKey = shared.UndoKey;
        Shortcuts.Validate(shared);
    }
}
