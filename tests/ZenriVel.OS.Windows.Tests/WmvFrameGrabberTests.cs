/*
 * Tests the WMV frame grabber on lossy wmv2 movies made by MovieTests. Frames must be found when
 * reading forward, seeking back and jumping ahead. A second request that falls in the same frame
 * returns the same bitmap, and a file may be open in only one grabber at a time. Pixel checks
 * allow a margin because the codec changes colour values.
 */
using System.Runtime.InteropServices;
using SkiaSharp;
using ZenriVel.OS.Windows.Video.WMV;

namespace ZenriVel.OS.Windows.Tests;

public sealed class WmvFrameGrabberTests : MovieTests
{
    /// <summary>
    /// The frame's red tells its number (10 a frame); blue grows downwards, green to the right.
    /// wmv2 is lossy: red stays within 8 of its value, closer than the next frame's.
    /// </summary>
    private static void AssertFrame(int frame, SKBitmap? bitmap)
    {
        Assert.NotNull(bitmap);
        // Two sample points: at (10, 5) green is near 70 and blue near 50; at (30, 20) green is
        // near 210 and blue near 200.
        foreach (var (x, y) in new[] { (10, 5), (30, 20) })
        {
            SKColor pixel = bitmap.GetPixel(x, y);
            Assert.InRange(pixel.Red, frame * 10 - 8, frame * 10 + 8);
            Assert.InRange(pixel.Green, x * 7 - 12, x * 7 + 12);
            Assert.InRange(pixel.Blue, y * 10 - 12, y * 10 + 12);
        }
    }

    [Fact]
    public void FramesAreReadForwardSoughtAndCached()
    {
        string path = MakeMovie("movie.wmv", "66x48", "-t 2 -c:v wmv2");
        using var grabber = new WmvFrameGrabber(path);

        grabber.Open(TimeSpan.FromSeconds(1), CancellationToken.None);

        Assert.Equal((66, 48), (grabber.Width, grabber.Height));
        // Encoding can shift the reported length, so the two-second duration is checked within 100
        // ms either way.
        Assert.InRange(grabber.Duration, 1900, 2100);
        SKBitmap? frame4 = grabber.GetFrameAt(450);
        AssertFrame(4, frame4);
        // 480 ms is still frame 4, so the same cached bitmap object comes back.
        Assert.Same(frame4, grabber.GetFrameAt(480));
        // 750 ms reads forward, 200 ms goes back before the last frame read, and 1500 ms jumps
        // well ahead.
        AssertFrame(7, grabber.GetFrameAt(750));
        AssertFrame(2, grabber.GetFrameAt(200));
        AssertFrame(15, grabber.GetFrameAt(1500));
        // 2500 ms is past the two-second end.
        Assert.Null(grabber.GetFrameAt(2500));
    }

    [Fact]
    public void FileIsOpenInOneGrabberAtATimeAndUnreadableFilesFail()
    {
        string path = MakeMovie("movie.wmv", "66x48", "-t 1 -c:v wmv2");
        string text = PathOf("text.wmv");
        File.WriteAllText(text, "not a movie");
        using var first = new WmvFrameGrabber(path);
        using var second = new WmvFrameGrabber(path);

        first.Open(TimeSpan.FromSeconds(1), CancellationToken.None);
        Assert.Throws<TimeoutException>(() => second.Open(TimeSpan.FromMilliseconds(100), CancellationToken.None));
        // A disposed grabber still times out while the first one holds the file, and it can open
        // once the first is closed.
        second.Dispose();
        Assert.Throws<TimeoutException>(() => second.Open(TimeSpan.FromMilliseconds(100), CancellationToken.None));
        first.Close();
        second.Open(TimeSpan.FromSeconds(1), CancellationToken.None);
        AssertFrame(0, second.GetFrameAt(0));

        // A text file fails with a COMException, not with a timeout.
        Assert.Throws<COMException>(() => new WmvFrameGrabber(text).Open(TimeSpan.FromSeconds(1), CancellationToken.None));
    }
}
