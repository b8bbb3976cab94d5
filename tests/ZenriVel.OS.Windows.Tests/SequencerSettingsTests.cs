/*
 * Tests the recent-sequences list kept under the RecentFiles registry key. Paths to missing files
 * are dropped, the given order is kept, and a second SequencerSettings instance learns of each
 * change. Shrinking the list removes the old values. Each test starts and ends with the key
 * deleted, and uses its own temporary folder of real files because only existing files are kept.
 */
using System.Collections.Concurrent;
using Microsoft.Win32;
using ZenriVel.DotNetShared.OS.Interfaces;

namespace ZenriVel.OS.Windows.Tests;

public sealed class SequencerSettingsTests : IDisposable
{
    private static readonly string RecentFilesKey = LORRegistry.SEKeyName("RecentFiles");
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "recent-" + Guid.NewGuid().ToString("N"))).FullName;

    public SequencerSettingsTests() => Registry.CurrentUser.DeleteSubKeyTree(RecentFilesKey, false);

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(RecentFilesKey, false);
        Directory.Delete(folder, true);
    }

    private string[] MakeFiles(params string[] names) =>
        names.Select(name => { string path = Path.Combine(folder, name); File.WriteAllText(path, name); return path; }).ToArray();

    [Fact]
    public void RecentListKeepsExistingFilesInOrderAndTellsBothInstances()
    {
        // Eleven names, out of alphabetical order, show that the list is neither cut to ten nor
        // sorted.
        string[] files = MakeFiles("c.seq", "a.seq", "b.seq", "d.seq", "e.seq", "f.seq", "g.seq", "h.seq", "i.seq", "j.seq", "k.seq");
        string missing = Path.Combine(folder, "missing.seq");
        using var settings = new SequencerSettings();
        using var other = new SequencerSettings();
        var ownEvents = new List<List<string>>();
        // The other instance may be told later, so the test waits on a blocking collection with a
        // timeout.
        var otherEvents = new BlockingCollection<List<string>>();
        settings.RecentSequencesChanged += (_, e) => { lock (ownEvents) ownEvents.Add(e.RecentSequences.ToList()); };
        other.RecentSequencesChanged += (_, e) => otherEvents.Add(e.RecentSequences.ToList());

        // The missing path is third in the input and absent from what comes back.
        settings.SetRecentSequences([.. files.Take(2), missing, .. files.Skip(2)]);

        Assert.Equal(files, settings.GetRecentSequences());
        // The first event already carries the filtered list.
        lock (ownEvents)
            Assert.Equal(files, ownEvents[0]);
        Assert.True(otherEvents.TryTake(out List<string>? seen, 5000));
        Assert.Equal(files, seen);

        // Shrinking to one file must leave only File00 under the key, and the other instance must
        // read the same list.
        settings.SetRecentSequences([files[1]]);

        using RegistryKey key = Registry.CurrentUser.OpenSubKey(RecentFilesKey)!;
        Assert.Equal(["File00"], key.GetValueNames());
        Assert.Equal([files[1]], other.GetRecentSequences());
    }

    [Fact]
    public void OtherValuesUnderTheKeyAreIgnored()
    {
        // Of the four values only File00 is read back: File1, Other0 and the empty File01 are
        // skipped.
        string[] files = MakeFiles("a.seq", "b.seq");
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RecentFilesKey))
        {
            key.SetValue("File00", files[0]);
            key.SetValue("File1", files[1]);
            key.SetValue("Other0", files[1]);
            key.SetValue("File01", string.Empty);
        }
        using var settings = new SequencerSettings();

        Assert.Equal([files[0]], settings.GetRecentSequences());
    }
}
