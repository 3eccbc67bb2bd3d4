/*
 * Holds the user's save folder and the integer Keys value of every shortcut, and reads and writes
 * them as JSON in settings.json under ProfileDirectory. Load returns a fresh default Settings when
 * the file or its folder is missing. Save writes a temporary file first and then swaps it in, so a
 * failed write leaves the old file in place. ProfileDirectory is static and must be assigned
 * before Load or Save builds ConfigFile.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;

namespace JiaXinTie;

[DataContract]
public sealed class Settings
{
    [DataMember] public string SaveDirectory;
    [DataMember] public int CacheLimit = ShotStore.Limit;
    [DataMember] public int CaptureKey = (int)System.Windows.Forms.Keys.F1;
    [DataMember] public int CopyKey = (int)System.Windows.Forms.Keys.F1;
    [DataMember] public int SaveKey = (int)System.Windows.Forms.Keys.S;
    [DataMember] public int PinKey = (int)System.Windows.Forms.Keys.F3;
    [DataMember] public int TogglePinsKey = (int)(System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.F3);
    [DataMember] public int AutoCopyKey = (int)(System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.F1);
    [DataMember] public int CancelKey = (int)System.Windows.Forms.Keys.Escape;
    [DataMember] public int UndoKey = (int)(System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Z);
    [DataMember] public int RedoKey = (int)(System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Y);
    [DataMember] public int ResetZoomKey = (int)System.Windows.Forms.Keys.D0;
    public static string ProfileDirectory;
    public static string ConfigFile => Path.Combine(ProfileDirectory, "settings.json");

    /// <summary>
    /// The JSON serializer skips constructors and field initializers, so this runs before reading
    /// and gives every shortcut missing from the file its default value; SaveDirectory and
    /// CacheLimit are not set here.
    /// </summary>
    [OnDeserializing]
    void Defaults(StreamingContext context)
    {
        CaptureKey = CopyKey = (int)System.Windows.Forms.Keys.F1;
        SaveKey = (int)System.Windows.Forms.Keys.S;
        PinKey = (int)System.Windows.Forms.Keys.F3;
        TogglePinsKey = (int)(System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.F3);
        AutoCopyKey = (int)(System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.F1);
        CancelKey = (int)System.Windows.Forms.Keys.Escape;
        UndoKey = (int)(System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Z);
        RedoKey = (int)(System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Y);
        ResetZoomKey = (int)System.Windows.Forms.Keys.D0;
    }

    public static Settings Load()
    {
        // Only a missing file or folder falls back to defaults; unreadable JSON or access errors
        // reach the caller.
        try
        {
            using var stream = File.OpenRead(ConfigFile);
            var settings = (Settings)new DataContractJsonSerializer(typeof(Settings)).ReadObject(stream);
            // The stored cache size is always replaced by ShotStore.Limit.
            settings.CacheLimit = ShotStore.Limit;
            return settings;
        }
        catch (FileNotFoundException) { return new Settings(); }
        catch (DirectoryNotFoundException) { return new Settings(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(ProfileDirectory);
        var temporary = ConfigFile + ".tmp";
        using (var stream = File.Create(temporary))
            new DataContractJsonSerializer(typeof(Settings)).WriteObject(stream, this);
        // File.Replace needs an existing target, so the first save moves the temporary file in
        // instead; passing null keeps no backup copy.
        if (File.Exists(ConfigFile)) File.Replace(temporary, ConfigFile, null);
        else File.Move(temporary, ConfigFile);
    }
}
