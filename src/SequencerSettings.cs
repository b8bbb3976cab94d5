using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.OS.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ZenriVel.OS.Windows;

/// <summary>
/// Mirrors the per-user recent sequence list kept in the registry and raises RecentSequencesChanged
/// when that list changes, whether this object or something else wrote it.
/// </summary>
public sealed class SequencerSettings : ISequencerSettings, IDisposable
{
    /// <summary>
    /// Read by the registry change handler so that this object's own writes don't raise a second
    /// notification.
    /// </summary>
    private volatile bool isUpdating; // Flag to indicate if we are updating the registry
    /// <summary>
    /// The list last raised in RecentSequencesChanged. The monitor may report this object's own
    /// write after the flag is cleared, so the handler raises only a list that differs from it.
    /// </summary>
    private volatile IEnumerable<string>? lastRaised;
    private string RecentFilesKey { get; } = LORRegistry.SEKeyName("RecentFiles");
    private ILogger Logger { get; }
    private RegistryMonitor RegistrySequencesMonitor { get; }

    private const int MaxRegistryEntries = 50;
    private const string RegistryKeyPrefix = "File";
    private readonly string conversionMask;
    private readonly int registryKeyLen;

    public SequencerSettings()
    {
        this.Logger = Global.LogFactory.CreateLogger<SequencerSettings>();
        // count it up once
        int len = (int)Math.Log10(MaxRegistryEntries) + 1;
        // With 50 entries, len = (int)log10(50) + 1 = 2, so the mask is "00" and value names are
        // six characters, "File00" to "File49".
        this.conversionMask = new('0', len);
        this.registryKeyLen = RegistryKeyPrefix.Length + len;

        // Only value changes under the recent files key are reported. The key is watched from
        // construction until Dispose.
        this.RegistrySequencesMonitor = new(RegistryHive.CurrentUser, this.RecentFilesKey) { RegChangeNotifyFilter = RegChangeNotifyFilter.Value };
        this.RegistrySequencesMonitor.RegChanged += this.RegistrySequencesMonitor_RegChanged;
        this.RegistrySequencesMonitor.Start();
    }

    public event EventHandler<RecentSequencesChangedEventArgs>? RecentSequencesChanged;

    public IEnumerable<string> GetRecentSequences()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(this.RecentFilesKey);
            if (key == null)
                return Enumerable.Empty<string>();

            List<string> recentSequences = [];
            // Value names are read in slot order: the registry does not promise any order.
            foreach (string current in key.GetValueNames().OrderBy(name => name, StringComparer.Ordinal))
            {
                // Only value names of exactly the prefix-plus-digits length are read, so other
                // values stored under the key are ignored.
                if (current.Length == this.registryKeyLen && current.StartsWith(RegistryKeyPrefix))
                {
                    string val = (string)key.GetValue(current)!;
                    // Paths whose files no longer exist are skipped, so the returned list can be
                    // shorter than what is stored.
                    if (!(string.IsNullOrEmpty(val)) && File.Exists(val))
                    {
                        try
                        {
                            recentSequences.Add(val);
                        }
                        catch { }
                    }
                }
            }
            return recentSequences;
        }
        catch (Exception e)
        {
            this.Logger?.LogError(e, "Failed to get recently used sequences from registry");
            return Enumerable.Empty<string>();
        }
    }

    public void SetRecentSequences(ICollection<string> recentSequences)
    {
        try
        {
            // Sets the flag in the current object
            this.isUpdating = true;

            using RegistryKey key = Registry.CurrentUser.CreateSubKey(this.RecentFilesKey);
            int index;
            // we should never exceed the items but just in case we limit it
            int count = Math.Min(recentSequences.Count, MaxRegistryEntries);
            for (index = 0; index < count; index++)
            {
                // build our file entry
                string fileEntry = RegistryKeyPrefix + index.ToString(this.conversionMask);
                // Items are written in collection order, so the first item becomes File00.
                key.SetValue(fileEntry, recentSequences.ElementAt(index));
            }

            // clear out the rest if there were items left over
            for (; index <= MaxRegistryEntries; index++)
            {
                // build our file entry
                string fileEntry = RegistryKeyPrefix + index.ToString(this.conversionMask);
                // Clears every slot from the last written index through MaxRegistryEntries
                // inclusive. Passing false means slots that don't exist are skipped rather than
                // throwing.
                key.DeleteValue(fileEntry, false);
            }

            // Fire the event
            this.RecentSequencesChanged?.Invoke(this, new(this.lastRaised = this.GetRecentSequences()));
        }
        catch (Exception ex)
        {
            this.Logger?.LogError(ex, "Failed to set recently used sequences to the registry");
        }
        finally
        {
            // Unset the flag
            this.isUpdating = false;
        }

    }

    private void RegistrySequencesMonitor_RegChanged(object? sender, EventArgs e)
    {
        // If we are updating the registry ourselves, we don't want to fire the event
        if (this.isUpdating)
            return;
        IEnumerable<string> recentSequences = this.GetRecentSequences();
        if (this.lastRaised != null && recentSequences.SequenceEqual(this.lastRaised))
            return;
        this.RecentSequencesChanged?.Invoke(this, new(this.lastRaised = recentSequences));
    }

    public void Dispose()
    {
        this.RegistrySequencesMonitor.Dispose();
    }
}
