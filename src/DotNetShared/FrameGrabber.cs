using System.Collections.Concurrent;

namespace ZenriVel.DotNetShared;

/// <summary>
/// Shared state of the frame grabbers.
/// </summary>
public sealed class FrameGrabber
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> movieFileLocks = new(StringComparer.OrdinalIgnoreCase);

    public static FrameGrabber Instance { get; } = new();

    private FrameGrabber()
    {
    }

    /// <summary>
    /// The one lock of a movie file, whatever path names it, so that the file is open in one
    /// grabber at a time.
    /// </summary>
    public SemaphoreSlim GetMovieFileLockObject(string file) =>
        movieFileLocks.GetOrAdd(Path.GetFullPath(file), _ => new SemaphoreSlim(1, 1));
}
