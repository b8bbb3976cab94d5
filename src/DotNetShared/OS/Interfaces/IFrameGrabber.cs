using SkiaSharp;

namespace ZenriVel.DotNetShared.OS.Interfaces;

/// <summary>
/// Reads the frames of one movie file.
/// </summary>
public interface IFrameGrabber : IDisposable
{
    string Filename { get; }

    int Width { get; }

    int Height { get; }

    /// <summary>
    /// Length of the movie in milliseconds.
    /// </summary>
    long Duration { get; }

    void Open(TimeSpan timeout, CancellationToken token);

    void Close();

    SKBitmap? GetFrameAt(long millisecond);
}
