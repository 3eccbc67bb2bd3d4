/*
 * Turns stored shortcut integers into Keys values to label them, checks that a set of settings is
 * usable and free of clashes, and registers global hotkeys with Windows through
 * Native.RegisterHotKey. Validate throws ArgumentException with a user-facing message on the first
 * problem it finds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace JiaXinTie;

public static class Shortcuts
{
    /// <summary>
    /// Modifiers come first in Ctrl, Alt, Shift order, then the key name, so Control|Shift|D3 gives
    /// "Ctrl+Shift+3".
    /// </summary>
    public static string Label(int key)
    {
        var value = (Keys)key;
        var parts = new List<string>();
        if ((value & Keys.Control) != 0) parts.Add("Ctrl");
        if ((value & Keys.Alt) != 0) parts.Add("Alt");
        if ((value & Keys.Shift) != 0) parts.Add("Shift");
        var code = value & Keys.KeyCode;
        var name = code == Keys.Escape ? "Esc" : code == Keys.Return ? "Enter" : code.ToString();
        if (code >= Keys.D0 && code <= Keys.D9) name = ((int)code - (int)Keys.D0).ToString();
        parts.Add(name);
        return string.Join("+", parts);
    }
    /// <summary>
    /// Rejects an empty key and keys that are only a modifier, a Windows key, Tab, or the IME
    /// process or packet key.
    /// </summary>
    public static bool Usable(Keys value)
    {
        var code = value & Keys.KeyCode;
        return code != Keys.None && code != Keys.ControlKey && code != Keys.ShiftKey &&
            code != Keys.Menu && code != Keys.LWin && code != Keys.RWin &&
            code != Keys.Tab && code != Keys.ProcessKey && code != Keys.Packet;
    }
    public static void Validate(Settings s)
    {
        // PinKey sits in both lists, so it must be unique among the global keys and also among the
        // editor keys.
        int[] globals = { s.CaptureKey, s.PinKey, s.TogglePinsKey, s.AutoCopyKey };
        int[] editor = { s.CopyKey, s.SaveKey, s.PinKey, s.CancelKey, s.UndoKey, s.RedoKey };
        var all = globals.Concat(editor).Concat(new[] { s.ResetZoomKey });
        if (all.Any(k => !Usable((Keys)k))) throw new ArgumentException("请为每个操作选择有效的快捷键。");
        if (globals.Distinct().Count() != globals.Length) throw new ArgumentException("全局快捷键之间不能重复。");
        if (editor.Distinct().Count() != editor.Length) throw new ArgumentException("截图编辑快捷键之间不能重复。");
        // ResetZoomKey is compared only with these three keys, so it may equal the undo or redo
        // key.
        if (new[] { s.SaveKey, s.CopyKey, s.CancelKey }.Contains(s.ResetZoomKey))
            throw new ArgumentException("原始大小快捷键与贴图的复制、保存或关闭键重复。");
    }
    public static bool Register(IntPtr handle, int id, int key)
    {
        var value = (Keys)key;
        // 0x4000 is MOD_NOREPEAT, so holding the combination fires once; Control, Alt and Shift
        // map to MOD_CONTROL, MOD_ALT and MOD_SHIFT, and the low 16 bits are the virtual key code.
        // Returns false when Windows refuses, for example when another program already holds the
        // combination.
        uint modifiers = 0x4000;
        if ((value & Keys.Control) != 0) modifiers |= 0x0002;
        if ((value & Keys.Alt) != 0) modifiers |= 0x0001;
        if ((value & Keys.Shift) != 0) modifiers |= 0x0004;
        return Native.RegisterHotKey(handle, id, modifiers, (uint)value & 0xffff);
    }
}
