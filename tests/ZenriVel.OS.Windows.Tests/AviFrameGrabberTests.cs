/*
 * Tests the AVI frame grabber on short raw-video movies from MovieTests. Frames must come back
 * upright at the right times whether rows are stored top-down or bottom-up, a file may be open in
 * only one grabber at a time, and compressed or non-AVI files are refused. Each movie is 33 by 24
 * pixels, one second long at ten frames a second, so the frame at a time is its millisecond value
 * divided by 100.
 */
using SkiaSharp;
using ZenriVel.OS.Windows.Video.AVI;

namespace ZenriVel.OS.Windows.Tests;

public sealed class AviFrameGrabberTests : MovieTests
{
    private string MakeAvi(string name, string codecArguments) => MakeMovie(name, "33x24", "-t 1 " + codecArguments);

    [Theory]
    [InlineData("bgr24", false)]
    [InlineData("bgr24", true)]
    [InlineData("bgra", false)]
    public void FramesAreReadUprightAtTheirTimes(string pixelFormat, bool bottomUp)
    {
        string path = MakeAvi("movie.avi", "-c:v rawvideo -pix_fmt " + pixelFormat);
        if (bottomUp)
        {
            // ffmpeg writes top-down frames (negative biHeight); the same rows read bottom-up
            // come out upside down.
            byte[] bytes = File.ReadAllBytes(path);
            // biHeight sits 16 bytes after the strf id: 4 bytes of id, 4 of chunk size, then
            // biSize and biWidth of the BITMAPINFOHEADER.
            int biHeight = IndexOf(bytes, "strf") + 16;
            // Overwriting it with a positive 24 marks the frames bottom-up and leaves the pixel
            // data untouched.
            BitConverter.GetBytes(24).CopyTo(bytes, biHeight);
            File.WriteAllBytes(path, bytes);
        }
        using var grabber = new AviFrameGrabber(path);

        grabber.Open(TimeSpan.FromSeconds(1), CancellationToken.None);

        Assert.Equal((33, 24, 1000L), (grabber.Width, grabber.Height, grabber.Duration));
        // 450 ms falls in frame 4 (400 to 499 ms), and 999 ms falls in frame 9, the last one.
        foreach (var (ms, frame) in new[] { (0L, 0), (450L, 4), (999L, 9) })
        {
            using SKBitmap bitmap = grabber.GetFrameAt(ms)!;
            // With the header flipped, the stored rows are read in reverse, so row y shows source
            // row 23 - y and its blue is (23 - y) * 10.
            int Row(int y) => bottomUp ? 23 - y : y;
            // Green is 7 per column: 35 at column 5 and 224 at column 32.
            Assert.Equal(new SKColor((byte)(frame * 10), 35, (byte)(Row(3) * 10)), bitmap.GetPixel(5, 3));
            Assert.Equal(new SKColor((byte)(frame * 10), 224, (byte)(Row(23) * 10)), bitmap.GetPixel(32, 23));
        }
        // A time before zero, or at the duration, has no frame.
        Assert.Null(grabber.GetFrameAt(-100));
        Assert.Null(grabber.GetFrameAt(1000));
    }

    [Fact]
    public void FileIsOpenInOneGrabberAtATime()
    {
        using var first = new AviFrameGrabber(PathOf("movie.avi"));
        // A failed open on a path that does not exist yet leaves the grabber able to open once the
        // file is made.
        Assert.Throws<FileNotFoundException>(() => first.Open(TimeSpan.FromSeconds(1), CancellationToken.None));
        string path = MakeAvi("movie.avi", "-c:v rawvideo -pix_fmt bgr24");
        using var second = new AviFrameGrabber(path);

        first.Open(TimeSpan.FromSeconds(1), CancellationToken.None);
        // While the first grabber holds the file, the second one waits out its timeout and throws.
        Assert.Throws<TimeoutException>(() => second.Open(TimeSpan.FromMilliseconds(100), CancellationToken.None));
        first.Close();

        second.Open(TimeSpan.FromSeconds(1), CancellationToken.None);
        Assert.NotNull(second.GetFrameAt(0));
    }

    [Fact]
    public void CompressedOrNonAviFilesAreRefused()
    {
        string compressed = MakeAvi("compressed.avi", "-c:v mjpeg");
        string text = PathOf("text.avi");
        File.WriteAllText(text, "RIFF but not a movie");

        var manager = new AviManager(compressed, OpenFileMode.Read);
        // Opening the mjpeg file works; only opening a frame reader on its video stream is
        // refused.
        Assert.Throws<NotSupportedException>(manager.GetVideoStream().FrameReaderOpen);
        manager.Close();
        Assert.Throws<InvalidDataException>(() => new AviManager(text, OpenFileMode.Read));
    }

    /// <summary>
    /// Returns the first offset where the four ASCII characters appear; First throws if there is
    /// none.
    /// </summary>
    private static int IndexOf(byte[] bytes, string fourCC) =>
        Enumerable.Range(0, bytes.Length - 4).First(i => fourCC.Select((c, j) => bytes[i + j] == c).All(b => b));
}
