using System.Text;

namespace ZenriVel.OS.Windows.Video.AVI;

public enum OpenFileMode
{
    Read,
}

/// <summary>
/// Reads an AVI (RIFF) file: the headers of its first video stream and where that stream's frames
/// lie in the movi lists.
/// </summary>
public sealed class AviManager
{
    private readonly FileStream file;
    private readonly BinaryReader reader;
    private readonly VideoStream? videoStream;

    // Read from the hdrl list for the first video stream.
    private int videoStreamIndex = -1;
    private int width;
    private int biHeight;
    private int bitCount;
    private uint compression;
    private double frameRate;
    private readonly List<(long Offset, int Size)> frames = [];

    public AviManager(string fileName, OpenFileMode mode)
    {
        file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        reader = new BinaryReader(file, Encoding.ASCII);
        try
        {
            // An AVI is a RIFF 'AVI ' form; files past 1 GB go on in RIFF 'AVIX' forms.
            string expectedForm = "AVI ";
            while (file.Length - file.Position >= 12)
            {
                string id = ReadFourCC();
                long end = file.Position + 4 + reader.ReadUInt32();
                string form = ReadFourCC();
                if (id != "RIFF" || form != expectedForm)
                    throw new InvalidDataException("Not an AVI file: " + fileName);
                ReadChunks(Math.Min(end, file.Length), null);
                file.Position = end + (end & 1);
                expectedForm = "AVIX";
            }
            if (videoStreamIndex >= 0)
                videoStream = new VideoStream(file, width, biHeight, bitCount, compression, frameRate, frames);
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    public VideoStream GetVideoStream() => videoStream ?? throw new InvalidDataException("The AVI file has no video stream");

    public void Close() => file.Dispose();

    private string ReadFourCC() => new(reader.ReadChars(4));

    /// <summary>
    /// Reads the chunks up to end; list is the type of the LIST they are in.
    /// </summary>
    private void ReadChunks(long end, string? list)
    {
        int streamIndex = -1;
        while (end - file.Position >= 8)
        {
            string id = ReadFourCC();
            uint size = reader.ReadUInt32();
            long next = file.Position + size + (size & 1);
            if (id == "LIST")
            {
                string type = ReadFourCC();
                if (type == "strl")
                    streamIndex++;
                ReadChunks(Math.Min(file.Position + size - 4, end), type == "strl" ? "strl" + streamIndex : type);
            }
            else if (list != null && list.StartsWith("strl"))
            {
                ReadStreamChunk(id, int.Parse(list[4..]));
            }
            else if (list is "movi" or "rec " && videoStreamIndex >= 0
                && id[2..] is "db" or "dc" && int.TryParse(id[..2], out int stream) && stream == videoStreamIndex)
            {
                frames.Add((file.Position, (int)size));
            }
            file.Position = next;
        }
    }

    /// <summary>
    /// Reads a chunk of the strl list of stream; the first video stream's headers are kept.
    /// </summary>
    private void ReadStreamChunk(string id, int stream)
    {
        if (id == "strh" && videoStreamIndex < 0)
        {
            // AVISTREAMHEADER: fccType, fccHandler, dwFlags, wPriority, wLanguage,
            // dwInitialFrames, dwScale, dwRate...
            if (ReadFourCC() != "vids")
                return;
            videoStreamIndex = stream;
            reader.ReadBytes(16);
            uint scale = reader.ReadUInt32();
            uint rate = reader.ReadUInt32();
            frameRate = scale == 0 ? 0 : (double)rate / scale;
        }
        else if (id == "strf" && stream == videoStreamIndex)
        {
            // BITMAPINFOHEADER: biSize, biWidth, biHeight, biPlanes, biBitCount, biCompression...
            reader.ReadUInt32();
            width = reader.ReadInt32();
            biHeight = reader.ReadInt32();
            reader.ReadUInt16();
            bitCount = reader.ReadUInt16();
            compression = reader.ReadUInt32();
        }
    }
}
