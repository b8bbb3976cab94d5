namespace ZenriVel.DotNetShared.OS.Interfaces;

/// <summary>
/// The per-user settings of the sequencer: the list of recently used sequence files.
/// </summary>
public interface ISequencerSettings
{
    event EventHandler<RecentSequencesChangedEventArgs>? RecentSequencesChanged;

    IEnumerable<string> GetRecentSequences();

    void SetRecentSequences(ICollection<string> recentSequences);
}

public class RecentSequencesChangedEventArgs : EventArgs
{
    public RecentSequencesChangedEventArgs(IEnumerable<string> recentSequences)
    {
        RecentSequences = recentSequences;
    }

    public IEnumerable<string> RecentSequences { get; }
}
