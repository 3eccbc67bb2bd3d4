/*
 * Writes screenshots as PNG files under a chosen root folder: permanent copies in the root and a
 * rolling cache in its 缓存 subfolder, trimmed to the newest Limit files after each cache write.
 * Every file name carries a local-time stamp plus 12 hex digits of a new GUID, and every write
 * goes to a .part file that is then moved into place. Only cache files whose names match Owned are
 * listed or deleted, so other files in that folder are never trimmed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace JiaXinTie;

public sealed class ShotStore
{
    public const int Limit = 3;
    /// <summary>
    /// Matches exactly the names Stamp produces: 8 date digits, 9 digits of hours, minutes, seconds
    /// and milliseconds, and 12 lowercase hex digits.
    /// </summary>
    static readonly Regex Owned = new("^jxt-cache-\\d{8}-\\d{9}-[a-f0-9]{12}\\.png$", RegexOptions.CultureInvariant);
    public string Root { get; private set; }
    public string Cache => Path.Combine(Root, "缓存");
    public ShotStore(string root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root))
            throw new ArgumentException("请选择完整的截图保存路径。");
        Root = Path.GetFullPath(root);
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Cache);
    }
    /// <summary>
    /// Throws if the folder cannot be created or a uniquely named probe file cannot be written
    /// there; the probe is deleted afterwards.
    /// </summary>
    public static void ValidateWritable(string root)
    {
        var store = new ShotStore(root);
        var probe = Path.Combine(store.Root, ".jiaxintie-write-" + Guid.NewGuid().ToString("N"));
        using (var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.WriteByte(1);
        File.Delete(probe);
    }
    static string Stamp() => DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);
    public string AddCache(Bitmap bitmap)
    {
        var path = Path.Combine(Cache, "jxt-cache-" + Stamp() + ".png");
        SaveAtomic(bitmap, path);
        Trim();
        return path;
    }
    public string SavePermanent(Bitmap bitmap)
    {
        var path = Path.Combine(Root, "夹心贴-" + Stamp() + ".png");
        SaveAtomic(bitmap, path);
        return path;
    }
    /// <summary>
    /// Encodes once and writes the same bytes to both places under one shared stamp, so the
    /// permanent and cached copies differ only in prefix.
    /// </summary>
    public void Record(Bitmap bitmap, bool permanent)
    {
        using (var ms = new MemoryStream())
        {
            bitmap.Save(ms, ImageFormat.Png);
            var png = ms.ToArray();
            var stamp = Stamp();
            if (permanent) SaveAtomic(png, Path.Combine(Root, "夹心贴-" + stamp + ".png"));
            SaveAtomic(png, Path.Combine(Cache, "jxt-cache-" + stamp + ".png"));
        }
        Trim();
    }
    static void SaveAtomic(byte[] png, string path)
    {
        var temporary = path + ".part";
        // File.Move fails if the target exists, and the finally block then removes the leftover
        // .part so no partial file stays behind.
        try { File.WriteAllBytes(temporary, png); File.Move(temporary, path); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    static void SaveAtomic(Bitmap bitmap, string path)
    {
        var temporary = path + ".part";
        try { bitmap.Save(temporary, ImageFormat.Png); File.Move(temporary, path); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Newest last write time first; equal times fall back to descending name order, which follows
    /// the stamp.
    /// </summary>
    public List<string> Recent() => Directory.GetFiles(Cache, "jxt-cache-*.png")
        .Where(p => Owned.IsMatch(Path.GetFileName(p)))
        .OrderByDescending(p => File.GetLastWriteTimeUtc(p)).ThenByDescending(p => p, StringComparer.Ordinal).ToList();
    public void Trim()
    {
        foreach (var path in Recent().Skip(Limit)) File.Delete(path);
    }
    public static Bitmap LoadUnlocked(string path)
    {
        // The pixels are copied into a new Bitmap so the file is released when temp is disposed
        // and can be trimmed while the image is still in use.
        using var temp = Image.FromFile(path);
        return new Bitmap(temp);
    }
}
