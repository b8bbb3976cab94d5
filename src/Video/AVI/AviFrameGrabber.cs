/*
 * Opens an AVI file through AviManager and returns the video frame nearest a millisecond position
 * as an SKBitmap. Open waits on the lock object that FrameGrabber.Instance supplies for this file
 * name, then reads the stream's size, frame count and rate. GetFrameAt needs a prior successful
 * Open and returns null otherwise. Close, which Dispose also calls, closes the manager and gives
 * the lock back.
 */
using Microsoft.Extensions.Logging;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.OS.Interfaces;
using SkiaSharp;

namespace ZenriVel.OS.Windows.Video.AVI;

public sealed class AviFrameGrabber : IFrameGrabber
{
    readonly SemaphoreSlim fileLock;
    AviManager? aviManager;
    VideoStream? videoStream;
    public AviFrameGrabber(string filename)
    {
        Filename = filename;
        fileLock = FrameGrabber.Instance.GetMovieFileLockObject(filename);
    }

    public string Filename { get; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public long Duration { get; private set; }
    public void Dispose()
    {
        Close();
    }

    public void Open(TimeSpan timeout, CancellationToken token)
    {
        if (!fileLock.Wait(timeout, token))
        {
            throw new TimeoutException("Movie file is already open: " + Filename);
        }

        try
        {
            aviManager = new AviManager(Filename, OpenFileMode.Read);
        }
        catch
        {
            // Close releases the lock only when a manager exists.
            fileLock.Release();
            throw;
        }
        videoStream = aviManager.GetVideoStream();
 
        Width = videoStream.Width;
        Height = videoStream.Height;
        if (videoStream.FrameRate > 0)
        {
            // Milliseconds from frame count and rate, e.g. 300 frames at 25 fps gives 300 / 25 *
            // 1000 = 12000; a zero rate leaves Duration as it was.
            Duration = (long)(videoStream.CountFrames / videoStream.FrameRate * 1000);
        }

        videoStream.FrameReaderOpen();
    }

    public void Close()
    {
        try
        {
            if (aviManager != null)
            {
                aviManager.Close();
                aviManager = null;
                videoStream = null;
                fileLock.Release();
            }
        }
        catch (Exception e)
        {
            // Errors while closing are logged and swallowed, so Dispose never throws from here.
            Global.LogFactory.CreateLogger<AviFrameGrabber>().LogError(e, "Closing: {filename}", Filename);
        }
    }
    public SKBitmap? GetFrameAt(long millisecond)
    {
        if (videoStream == null)
        {
            return null;
        }
        // Truncates toward zero, e.g. 25 fps at 1500 ms gives index 37; negative times or times
        // past the end fall outside the check and return null.
        var frameIndex = (int)(videoStream.FrameRate * millisecond / 1000);
        if (frameIndex >= 0 && frameIndex < videoStream.CountFrames)
        {
            return videoStream.GetBitmap(frameIndex);
        }

        return null;
    }
}
