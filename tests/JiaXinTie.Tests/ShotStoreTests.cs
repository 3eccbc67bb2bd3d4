/*
 * Checks ShotStore. It writes each shot to a cache folder and, when asked, a permanent copy in its
 * root. It also lists and trims cached shots, checks that a folder can be written, and loads
 * images without holding their files.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace JiaXinTie.Tests;

public class ShotStoreTests
{
    [Fact]
    public void RecordWritesTheCacheCopyAndThePermanentOneOnlyWhenAsked()
    {
        var store = new ShotStore(TestSupport.Folder());
        using var image = new Bitmap(8, 6);
        // A record without the permanent flag leaves the root with no files; the copy goes under
        // store.Cache.
        store.Record(image, false);
        Assert.Empty(Directory.GetFiles(store.Root));
        store.Record(image, true);
        string saved = Path.GetFileName(Directory.GetFiles(store.Root).Single());
        Assert.StartsWith("夹心贴-", saved);
        // Both names share the part after their prefixes, and the cache file is the newest entry.
        Assert.Equal("jxt-cache-" + saved.Substring("夹心贴-".Length), Path.GetFileName(store.Recent()[0]));
        Assert.Equal(2, store.Recent().Count);
    }

    [Fact]
    public void TrimKeepsTheNewestThreeAndLeavesOtherFiles()
    {
        var store = new ShotStore(TestSupport.Folder());
        // A cache-prefixed name without the timestamped form is neither listed nor trimmed.
        string foreign = Path.Combine(store.Cache, "jxt-cache-mine.png");
        File.WriteAllText(foreign, "");
        var written = Enumerable.Range(0, 5).Select(i =>
        {
            string path = Path.Combine(store.Cache, $"jxt-cache-20260101-12000000{i}-00000000000{i}.png");
            File.WriteAllText(path, "");
            File.SetLastWriteTimeUtc(path, new DateTime(2026, 1, 1, 12, 0, i, DateTimeKind.Utc));
            return path;
        }).ToList();
        store.Trim();
        // Of five files written one second apart, the three newest remain, listed newest first.
        Assert.Equal(new[] { written[4], written[3], written[2] }, store.Recent());
        Assert.True(File.Exists(foreign));
    }

    [Fact]
    public void ValidateWritableRefusesARelativePathAndLeavesNoProbe()
    {
        Assert.Throws<ArgumentException>(() => ShotStore.ValidateWritable("shots"));
        string folder = Path.Combine(TestSupport.Folder(), "new");
        // A new absolute folder is accepted and created, and no probe file is left in it.
        ShotStore.ValidateWritable(folder);
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void LoadUnlockedLeavesTheFileFreeToDelete()
    {
        var store = new ShotStore(TestSupport.Folder());
        using (var image = new Bitmap(5, 4)) store.Record(image, false);
        string file = store.Recent()[0];
        using var loaded = ShotStore.LoadUnlocked(file);
        File.Delete(file);
        Assert.Equal(new Size(5, 4), loaded.Size);
    }
}
