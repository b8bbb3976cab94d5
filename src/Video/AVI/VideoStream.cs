using SkiaSharp;

namespace ZenriVel.OS.Windows.Video.AVI;

/// <summary>
/// The video stream of an AVI file, and its frames as bitmaps.
/// </summary>
public sealed class VideoStream
{
    private const uint BI_RGB = 0;

    private readonly FileStream file;
    private readonly int biHeight;
    private readonly int bitCount;
    private readonly uint compression;
    private readonly List<(long Offset, int Size)> frames;

    internal VideoStream(FileStream file, int width, int biHeight, int bitCount, uint compression, double frameRate, List<(long Offset, int Size)> frames)
    {
        this.file = file;
        this.biHeight = biHeight;
        this.bitCount = bitCount;
        this.compression = compression;
        this.frames = frames;
        Width = width;
        Height = Math.Abs(biHeight);
        FrameRate = frameRate;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>
    /// Frames per second.
    /// </summary>
    public double FrameRate { get; }

    public int CountFrames => frames.Count;

    /// <summary>
    /// Makes ready to read frames; throws when the frames are compressed, as a missing codec does.
    /// </summary>
    public void FrameReaderOpen()
    {
        if (compression != BI_RGB || bitCount is not (24 or 32))
            throw new NotSupportedException($"No decoder for {bitCount}-bit frames of compression 0x{compression:X8}");
    }

    /// <summary>
    /// The frame at position, upright.
    /// </summary>
    public unsafe SKBitmap GetBitmap(int position)
    {
        var (offset, size) = frames[position];
        byte[] data = new byte[size];
        lock (file)
        {
            file.Position = offset;
            int read = 0;
            while (read < size && file.Read(data, read, size - read) is int n and > 0)
                read += n;
        }

        // Rows are as long as the chunk really holds them (DIB rows are padded to 4 bytes); a
        // positive biHeight stores the bottom row first.
        int bytesPerPixel = bitCount / 8;
        int rowSize = Height > 0 ? size / Height : 0;
        int columns = Math.Min(Width, rowSize / bytesPerPixel);
        var bitmap = new SKBitmap(new SKImageInfo(Width, Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        byte* pixels = (byte*)bitmap.GetPixels();
        for (int y = 0; y < Height; y++)
        {
            int source = (biHeight < 0 ? y : Height - 1 - y) * rowSize;
            byte* target = pixels + y * bitmap.RowBytes;
            for (int x = 0; x < columns; x++, source += bytesPerPixel, target += 4)
            {
                target[0] = data[source];
                target[1] = data[source + 1];
                target[2] = data[source + 2];
                target[3] = 255;
            }
        }
        return bitmap;
    }
}
