namespace ZenriVel.DotNetShared.OS.Interfaces;

/// <summary>
/// A timer whose Elapsed event runs at a fine resolution.
/// </summary>
public interface IHighResTimer
{
    event EventHandler Elapsed;

    bool AutoReset { get; set; }

    bool Enabled { get; }

    int Interval { get; set; }

    void Start();

    void Stop();
}
