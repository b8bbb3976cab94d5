using System.Collections;
using Microsoft.Win32;

namespace ZenriVel.OS.Windows;

/// <summary>
/// What a RegistryMonitor reports (the REG_NOTIFY_CHANGE_* flags).
/// </summary>
[Flags]
public enum RegChangeNotifyFilter
{
    /// <summary>A value of the key is added, deleted or changed.</summary>
    Value = 4,
}

/// <summary>
/// Watches one registry key from Start() to Dispose() and raises RegChanged when what
/// RegChangeNotifyFilter names changes, whoever wrote it. The registry here gives no change
/// notification, so a background thread compares the key's contents at short intervals.
/// </summary>
public sealed class RegistryMonitor : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

    private readonly RegistryHive hive;
    private readonly string subKey;
    private readonly ManualResetEventSlim stopping = new();
    private Thread? thread;
    private RegistryKey? baseKey;
    private RegistryKey? key;

    public RegistryMonitor(RegistryHive hive, string subKey)
    {
        this.hive = hive;
        this.subKey = subKey;
    }

    public RegChangeNotifyFilter RegChangeNotifyFilter { get; set; } = RegChangeNotifyFilter.Value;

    /// <summary>
    /// Raised on the monitor's own thread.
    /// </summary>
    public event EventHandler? RegChanged;

    public void Start()
    {
        if (thread != null)
            return;

        thread = new Thread(Watch) { IsBackground = true, Name = "RegistryMonitor " + subKey };
        thread.Start();
    }

    public void Dispose()
    {
        stopping.Set();
        thread?.Join();
        key?.Dispose();
        baseKey?.Dispose();
    }

    private void Watch()
    {
        string? last = ReadWatched();
        while (!stopping.Wait(PollInterval))
        {
            string? now = ReadWatched();
            if (now != last)
            {
                last = now;
                RegChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// What the filter names, as text; null when the key does not exist. The key stays open between
    /// reads, so that the values are read where every writer in this process writes them.
    /// </summary>
    private string? ReadWatched()
    {
        try
        {
            baseKey ??= RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            key ??= baseKey.OpenSubKey(subKey);
            if (key == null || (RegChangeNotifyFilter & RegChangeNotifyFilter.Value) == 0)
                return null;

            return string.Join("\n", key.GetValueNames().OrderBy(name => name, StringComparer.Ordinal).Select(name =>
                name + "=" + (key.GetValue(name) is IEnumerable items and not string ? string.Join(",", items.Cast<object>()) : key.GetValue(name))));
        }
        catch (IOException)
        {
            // The key was deleted; it is opened again once it exists.
            key?.Dispose();
            key = null;
            return null;
        }
    }
}
