/*
 * Reads frames from a Windows Media file through a COM IWMSyncReader, with positions in
 * 100-nanosecond units. Open waits on the file's lock object and picks the first output that is
 * video with a VideoInfo format. It records width, height, the byte size of one 24-bit frame and
 * the duration, and asks for decoded samples with durations. GetFrameAt reuses the cached bitmap
 * while the time falls inside the last sample, decodes forward when a few frames ahead, and seeks
 * otherwise. GetNextFrame copies the raw pixels into a GDI+ bitmap, flips it and converts it to
 * SKBitmap. Close, also called by Dispose, releases the reader and the lock.
 */
using Microsoft.Extensions.Logging;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.OS.Interfaces;
using SkiaSharp;

namespace ZenriVel.OS.Windows.Video.WMV;

[SupportedOSPlatform("windows")]
public sealed class WmvFrameGrabber : IFrameGrabber
{
    readonly SemaphoreSlim fileLock;
    IWMSyncReader? syncReader;
    ushort videoStreamNum;
    uint expectedBytes;
    /// <summary>
    /// Start and length of the last sample read, set by GetNextFrame and used by GetFrameAt to
    /// decide between reuse, stepping forward or seeking.
    /// </summary>
    ulong pcnsSampleTime;
    ulong pcnsDuration;
    /// <summary>
    /// Owned by the grabber: disposed on a later GetFrameAt call or in Close, so callers must not
    /// dispose what they receive.
    /// </summary>
    SKBitmap? lastBitmap;
 
    private readonly ILogger logger = Global.LogFactory.CreateLogger<WmvFrameGrabber>();

    public WmvFrameGrabber(string filename)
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
        logger.LogDebug("Thread {0} waiting to open {1}", Environment.CurrentManagedThreadId, Filename);
        if (!fileLock.Wait(timeout, token))
        {
            throw new TimeoutException("Movie file is already open: " + Filename);
        }
         
        logger.LogDebug("Thread {0} opening {1}", Environment.CurrentManagedThreadId, Filename);
        syncReader = NativeMethods.CreateSyncReader(WMT_RIGHTS.WMT_RIGHT_PLAYBACK);
        syncReader.Open(Filename);

        VideoInfoHeader? videoInfo = null;
        // uint.MaxValue marks that no video output was found.
        uint outputNumber = uint.MaxValue;
        bool found = false;
        syncReader.GetOutputCount(out var count);
        for(uint i = 0; i < count && !found; i++)
        {
            syncReader.GetOutputProps(i, out var props);
            props.GetType(out var type);
            if(type == MediaTypes.WMMEDIATYPE_Video)
            {
                outputNumber = i;
                syncReader.GetStreamNumberForOutput(i, out videoStreamNum);
                IntPtr pType = IntPtr.Zero;
                try
                {
                    uint size = 0;
                    // First call with a null buffer only fills in the size needed; the second call
                    // writes the media type into the block allocated for it.
                    props.GetMediaType(IntPtr.Zero, ref size); 
                    pType = Marshal.AllocCoTaskMem((int)size);
                    props.GetMediaType(pType, ref size); 
                    var mediaType =
                        (WM_MEDIA_TYPE)Marshal.PtrToStructure(pType, typeof(WM_MEDIA_TYPE))!;
                    if (mediaType.formattype == MediaTypes.WMFORMAT_VideoInfo)
                    {
                        videoInfo = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.pbFormat, typeof(VideoInfoHeader))!;
                        Width = videoInfo.BmiHeader.Width;
                        Height = videoInfo.BmiHeader.Height;
                        // Ignoring biBitCount, width * 3 measured in bytes, rounded up to the next 32-bit boundary
                        int stride = (Width * 3 + 3) & ~0x3;
                        expectedBytes = (uint)(stride * Height); // Should just be width * 3 * height as long as width is multiple of 4.
                        WMHeaderInfo headerInfo = new WMHeaderInfo((IWMHeaderInfo)syncReader);
                        var attr = headerInfo.GetAttribute("Duration");
                        // The attribute is in 100 ns ticks, so 120,000,000 becomes 12000 ms.
                        Duration = Convert.ToInt64(attr.Value) / TimeSpan.TicksPerMillisecond;
                        found = true;
                    }
                }
                finally
                {
                    if (pType != IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(pType);
                    }
                }
            }
        }
        if(outputNumber == uint.MaxValue || videoInfo == null || videoInfo.BmiHeader.Width <= 0 || videoInfo.BmiHeader.Height <= 0)
        {
            throw new Exception("No video stream found in file");
        }
        // A 4-byte integer 1 serves as the BOOL value, turning on durations for video samples so
        // pcnsDuration is filled in.
        byte[] bVal = BitConverter.GetBytes(1);
        syncReader.SetOutputSetting(outputNumber, "VideoSampleDurations", WMT_ATTR_DATATYPE.WMT_TYPE_BOOL, bVal, (ushort)bVal.Length);
        // False requests decoded samples, so each buffer holds raw pixels for the copy in
        // GetNextFrame.
        syncReader.SetReadStreamSamples(videoStreamNum, false);
    }

    public void Close()
    {
        try
        {
            logger.LogDebug("Thread {0} closing {1}", Environment.CurrentManagedThreadId, Filename);
            lastBitmap?.Dispose();
            lastBitmap = null;

            if (syncReader != null)
            {
                Marshal.FinalReleaseComObject(syncReader);
                syncReader = null;
                // Runs only when a reader exists, so a grabber whose Open timed out, or a second
                // Close, does not release another grabber's lock.
                fileLock.Release();
            }
        }
        catch(Exception e)
        {
            logger.LogError(e, "Error closing frame grabber");
        }
    }

    public SKBitmap? GetFrameAt(long msec)
    {
        // Converts to 100 ns units, e.g. 1500 ms becomes 15,000,000.
        ulong nsTime = (ulong)(msec * TimeSpan.TicksPerMillisecond);
        ulong lastSampleEnds = pcnsSampleTime + pcnsDuration;
        if (lastBitmap != null)
        {
            if (nsTime >= pcnsSampleTime && nsTime < lastSampleEnds)
            {
                return lastBitmap;
            }

            lastBitmap.Dispose();
            lastBitmap = null;
        }
        // Counts whole samples to skip after the last one. A time behind it, or an unknown
        // duration (as before the first read), forces 6 and so a seek. Example: last sample 0 to
        // 400,000 and a request for 200 ms gives (2,000,000 - 400,000) / 400,000 = 4.
        long frameCount = (nsTime < lastSampleEnds || pcnsDuration == 0) ? 6 : (long)((nsTime - lastSampleEnds) / pcnsDuration);

        if(frameCount > 5)
        {
            if (syncReader != null)
            {
                // A duration of 0 reads from nsTime to the end of the file.
                syncReader.SetRange(nsTime, 0);
                lastBitmap = GetNextFrame();
                return lastBitmap;
            }
            else
            {
                return null;
            }
        }
        // Decodes frameCount + 1 samples, disposing each one but the last.
        for(; frameCount >= 0; frameCount--)
        {
            lastBitmap?.Dispose();
            lastBitmap = GetNextFrame(); // All the intermediate bitmaps will be disposed.
        }
        return lastBitmap;
    }

    public SKBitmap? GetNextFrame()
    {
        if(syncReader == null)
        {
            return null;
        }
        SKBitmap? skBitmap = null;
        INSSBuffer? sample = null;
        try
        {
            // The out parameters overwrite the sample time and duration fields that the next
            // GetFrameAt call compares against.
            syncReader.GetNextSample(videoStreamNum, out sample, out pcnsSampleTime, out pcnsDuration, out var flags,
                out var _, out var _);

            // Only clean-point samples become bitmaps; any other sample returns null.
            if ((flags & SampleFlag.CleanPoint) == SampleFlag.CleanPoint)
            {
                sample.GetBufferAndLength(out var buffer, out var length);
 
                using var bitmap = new Bitmap(Width, Height, PixelFormat.Format24bppRgb);
                var bmpData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, bitmap.PixelFormat);
                // Caps the copy at one frame's size so a larger buffer cannot overrun the locked
                // bitmap.
                uint toCopy = Math.Min(length, expectedBytes);
                NativeMethods.CopyMemory(bmpData.Scan0, buffer, toCopy);
                bitmap.UnlockBits(bmpData);
                // A positive height in the bitmap header means rows arrive bottom-up, so they are
                // flipped to top-down.
                bitmap.RotateFlip(RotateFlipType.RotateNoneFlipY);
                skBitmap = bitmap.ToSKBitmap();
            }
        }
        catch (COMException)
        {
          // A COM error while reading the sample gives null rather than an exception.
          skBitmap = null;
        }
        finally
        {
            // The sample is released whether or not it was converted; its pixels have already been
            // copied by then.
            if(sample != null)
                Marshal.FinalReleaseComObject(sample);
        }
        return skBitmap;
    }
}
