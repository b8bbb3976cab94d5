// Stand-in for the synchronous reader of the Windows Media Format SDK runtime (wmvcore), which is
// not here: it decodes the file with Debian's ffprobe and ffmpeg, and gives its first video stream
// as one output of uncompressed 24-bit frames, rows bottom-up and padded to 4 bytes as a DIB has
// them. Its objects are COM objects (ComObject.cs).
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace ZenriVel.OS.Windows.Video.WMV;

internal sealed class SyncReader : ComObject
{
    private const int NS_E_NO_MORE_SAMPLES = unchecked((int)0xC00D0BCF);
    private const int E_FAIL = unchecked((int)0x80004005);
    private const int E_INSUFFICIENT_BUFFER = unchecked((int)0x8007007A);
    private const ushort VideoStreamNumber = 1;
    private const double TicksPerSecond = 1e7;

    private delegate int PointerMethod(IntPtr self, IntPtr value);
    private delegate int SetRangeMethod(IntPtr self, ulong start, long duration);
    private delegate int GetNextSampleMethod(IntPtr self, ushort stream, out IntPtr sample, out ulong time, out ulong duration,
        out SampleFlag flags, out uint output, out ushort sampleStream);
    private delegate int StreamFlagMethod(IntPtr self, ushort stream, int flag);
    private delegate int OutUIntMethod(IntPtr self, out uint value);
    private delegate int OutputPointerMethod(IntPtr self, uint output, out IntPtr value);
    private delegate int OutputStreamMethod(IntPtr self, uint output, out ushort stream);
    private delegate int SetOutputSettingMethod(IntPtr self, uint output, IntPtr name, WMT_ATTR_DATATYPE type, IntPtr value, ushort length);
    private delegate int GetAttributeByNameMethod(IntPtr self, ref ushort stream, IntPtr name, out WMT_ATTR_DATATYPE type, IntPtr value, ref ushort length);

    private static readonly IntPtr readerVtable = MakeVtable(new PointerMethod(Open), new SetRangeMethod(SetRange),
        new GetNextSampleMethod(GetNextSample), new StreamFlagMethod(SetReadStreamSamples), new OutUIntMethod(GetOutputCount),
        new OutputPointerMethod(GetOutputProps), new OutputStreamMethod(GetStreamNumberForOutput), new SetOutputSettingMethod(SetOutputSetting));

    private static readonly IntPtr headerInfoVtable = MakeVtable(new GetAttributeByNameMethod(GetAttributeByName));

    private string file = string.Empty;
    private bool hasVideo;
    private int width;
    private int height;
    private double frameRate;
    private ulong duration;
    private bool sampleDurations;
    private Process? decoder;
    private long nextFrame;
    private long endFrame;

    public SyncReader()
        : base((typeof(IWMSyncReader).GUID, readerVtable), (typeof(IWMHeaderInfo).GUID, headerInfoVtable))
    {
    }

    protected override void Free() => StopDecoder();

    private static int Open(IntPtr self, IntPtr filename)
    {
        SyncReader reader = Owner<SyncReader>(self);
        reader.file = Marshal.PtrToStringUni(filename)!;
        string? probe = Run("ffprobe", $"-v error -select_streams v:0 -show_entries stream=width,height,avg_frame_rate:format=duration -of default=noprint_wrappers=1 \"{reader.file}\"");
        if (probe == null)
            return E_FAIL;

        var fields = new Dictionary<string, string>();
        foreach (string[] field in probe.Split('\n').Select(line => line.Trim().Split('=')).Where(field => field.Length == 2))
            fields[field[0]] = field[1];
        double Number(string name) => fields.TryGetValue(name, out string? text) ? ParseNumber(text) : 0;

        reader.width = (int)Number("width");
        reader.height = (int)Number("height");
        string[] rate = (fields.TryGetValue("avg_frame_rate", out string? rateText) ? rateText : "0/0").Split('/');
        double rateDenominator = rate.Length == 2 ? ParseNumber(rate[1]) : 1;
        reader.frameRate = rateDenominator > 0 ? ParseNumber(rate[0]) / rateDenominator : 0;
        reader.duration = (ulong)(Number("duration") * TicksPerSecond);
        reader.hasVideo = reader.width > 0 && reader.height > 0 && reader.frameRate > 0;
        return S_OK;
    }

    /// <summary>
    /// Reading starts again at the frame that holds start, and ends after duration (0: at the end).
    /// </summary>
    private static int SetRange(IntPtr self, ulong start, long duration)
    {
        SyncReader reader = Owner<SyncReader>(self);
        if (!reader.hasVideo)
            return E_FAIL;
        reader.StartDecoder((long)(start / TicksPerSecond * reader.frameRate),
            duration == 0 ? long.MaxValue : (long)Math.Ceiling((start + (ulong)duration) / TicksPerSecond * reader.frameRate));
        return S_OK;
    }

    /// <summary>
    /// Only frames of the one video output come back here; the SDK reader, given stream 0, also
    /// hands out audio and other streams' samples in time order, which this stub never does.
    /// </summary>
    private static int GetNextSample(IntPtr self, ushort stream, out IntPtr sample, out ulong time, out ulong duration,
        out SampleFlag flags, out uint output, out ushort sampleStream)
    {
        SyncReader reader = Owner<SyncReader>(self);
        (sample, time, duration, flags, output, sampleStream) = (IntPtr.Zero, 0, 0, 0, 0, 0);
        if (!reader.hasVideo || (stream != 0 && stream != VideoStreamNumber))
            return E_INVALIDARG;
        if (reader.decoder == null)
            reader.StartDecoder(0, long.MaxValue);

        byte[] frame = new byte[reader.width * reader.height * 3];
        Stream decoded = reader.decoder!.StandardOutput.BaseStream;
        int read = 0;
        while (reader.nextFrame < reader.endFrame && read < frame.Length && decoded.Read(frame, read, frame.Length - read) is int n and > 0)
            read += n;
        if (read < frame.Length)
            return NS_E_NO_MORE_SAMPLES;

        sample = new SampleBuffer(frame, reader.width, reader.height).Pointer;
        time = (ulong)Math.Round(reader.nextFrame++ * TicksPerSecond / reader.frameRate);
        duration = reader.sampleDurations ? (ulong)Math.Round(TicksPerSecond / reader.frameRate) : 0;
        flags = SampleFlag.CleanPoint;
        sampleStream = VideoStreamNumber;
        return S_OK;
    }

    /// <summary>
    /// Asking for compressed samples gives E_NOTIMPL in this stub, while the SDK reader then
    /// delivers the stream's samples undecoded.
    /// </summary>
    private static int SetReadStreamSamples(IntPtr self, ushort stream, int compressed) =>
        stream != VideoStreamNumber ? E_INVALIDARG : compressed != 0 ? E_NOTIMPL : S_OK;

    /// <summary>
    /// At most one output is counted here, the video; the SDK reader counts one output for each
    /// stream it can deliver, audio included.
    /// </summary>
    private static int GetOutputCount(IntPtr self, out uint count)
    {
        count = Owner<SyncReader>(self).hasVideo ? 1u : 0u;
        return S_OK;
    }

    private static int GetOutputProps(IntPtr self, uint output, out IntPtr props)
    {
        SyncReader reader = Owner<SyncReader>(self);
        props = output == 0 && reader.hasVideo ? new OutputMediaProps(reader.width, reader.height, reader.frameRate).Pointer : IntPtr.Zero;
        return props == IntPtr.Zero ? E_INVALIDARG : S_OK;
    }

    private static int GetStreamNumberForOutput(IntPtr self, uint output, out ushort stream)
    {
        stream = output == 0 ? VideoStreamNumber : (ushort)0;
        return output == 0 ? S_OK : E_INVALIDARG;
    }

    /// <summary>
    /// Only the output's VideoSampleDurations setting is taken; any other name or type gives
    /// E_NOTIMPL here, while the SDK reader accepts its other output settings too.
    /// </summary>
    private static int SetOutputSetting(IntPtr self, uint output, IntPtr name, WMT_ATTR_DATATYPE type, IntPtr value, ushort length)
    {
        if (output != 0 || Marshal.PtrToStringUni(name) != "VideoSampleDurations" || type != WMT_ATTR_DATATYPE.WMT_TYPE_BOOL || length < 4)
            return E_NOTIMPL;
        Owner<SyncReader>(self).sampleDurations = Marshal.ReadInt32(value) != 0;
        return S_OK;
    }

    /// <summary>
    /// The file's Duration (100-ns units, QWORD); a null value asks for the length.
    /// </summary>
    private static int GetAttributeByName(IntPtr self, ref ushort stream, IntPtr name, out WMT_ATTR_DATATYPE type, IntPtr value, ref ushort length)
    {
        type = WMT_ATTR_DATATYPE.WMT_TYPE_QWORD;
        if (stream != 0 || Marshal.PtrToStringUni(name) != "Duration")
            return E_INVALIDARG;
        if (value != IntPtr.Zero && length < sizeof(ulong))
            return E_INSUFFICIENT_BUFFER;
        length = sizeof(ulong);
        if (value != IntPtr.Zero)
            Marshal.WriteInt64(value, (long)Owner<SyncReader>(self).duration);
        return S_OK;
    }

    private void StartDecoder(long firstFrame, long endFrame)
    {
        StopDecoder();
        // Seeking to half a frame before the first one keeps it and drops the one before.
        string seek = firstFrame > 0 ? $"-ss {((firstFrame - 0.5) / frameRate).ToString(CultureInfo.InvariantCulture)} " : string.Empty;
        decoder = Process.Start(new ProcessStartInfo("ffmpeg", $"-nostdin -v error {seek}-i \"{file}\" -map 0:v:0 -f rawvideo -pix_fmt bgr24 -")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        });
        nextFrame = firstFrame;
        this.endFrame = endFrame;
    }

    private void StopDecoder()
    {
        if (decoder == null)
            return;
        if (!decoder.HasExited)
            decoder.Kill();
        decoder.Dispose();
        decoder = null;
    }

    private static double ParseNumber(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? number : 0;

    private static string? Run(string program, string arguments)
    {
        try
        {
            using Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode == 0 ? output : null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The description of the video output: RGB24 frames in a VIDEOINFOHEADER.
    /// </summary>
    private sealed class OutputMediaProps : ComObject
    {
        private delegate int OutGuidMethod(IntPtr self, out Guid value);
        private delegate int GetMediaTypeMethod(IntPtr self, IntPtr type, ref uint size);

        private static readonly IntPtr vtable = MakeVtable(new OutGuidMethod(GetType), new GetMediaTypeMethod(GetMediaType));

        private readonly VideoInfoHeader videoInfo;

        public OutputMediaProps(int width, int height, double frameRate)
            : base((typeof(IWMOutputMediaProps).GUID, vtable))
        {
            videoInfo = new VideoInfoHeader
            {
                AvgTimePerFrame = (long)(TicksPerSecond / frameRate),
                BmiHeader = new BitmapInfoHeader
                {
                    Size = Marshal.SizeOf<BitmapInfoHeader>(),
                    Width = width,
                    Height = height,
                    Planes = 1,
                    BitCount = 24,
                    ImageSize = SampleBuffer.Stride(width) * height,
                },
            };
        }

        private static int GetType(IntPtr self, out Guid type)
        {
            type = MediaTypes.WMMEDIATYPE_Video;
            return S_OK;
        }

        /// <summary>
        /// Writes the WM_MEDIA_TYPE with its format block behind it; a null type asks for the size.
        /// </summary>
        private static int GetMediaType(IntPtr self, IntPtr type, ref uint size)
        {
            int mediaTypeSize = Marshal.SizeOf<WM_MEDIA_TYPE>();
            int formatSize = Marshal.SizeOf<VideoInfoHeader>();
            uint needed = (uint)(mediaTypeSize + formatSize);
            if (type == IntPtr.Zero || size < needed)
            {
                bool asked = type == IntPtr.Zero;
                size = needed;
                return asked ? S_OK : E_INSUFFICIENT_BUFFER;
            }

            VideoInfoHeader videoInfo = Owner<OutputMediaProps>(self).videoInfo;
            Marshal.StructureToPtr(new WM_MEDIA_TYPE
            {
                majortype = MediaTypes.WMMEDIATYPE_Video,
                subtype = MediaTypes.WMMEDIASUBTYPE_RGB24,
                bFixedSizeSamples = true,
                lSampleSize = (uint)videoInfo.BmiHeader.ImageSize,
                formattype = MediaTypes.WMFORMAT_VideoInfo,
                cbFormat = (uint)formatSize,
                pbFormat = type + mediaTypeSize,
            }, type, false);
            Marshal.StructureToPtr(videoInfo, type + mediaTypeSize, false);
            size = needed;
            return S_OK;
        }
    }

    /// <summary>
    /// One decoded frame as a DIB: rows bottom-up, each padded to 4 bytes.
    /// </summary>
    private sealed class SampleBuffer : ComObject
    {
        private delegate int GetBufferAndLengthMethod(IntPtr self, out IntPtr buffer, out uint length);

        private static readonly IntPtr vtable = MakeVtable(new GetBufferAndLengthMethod(GetBufferAndLength));

        private readonly IntPtr buffer;
        private readonly int length;

        /// <summary>
        /// Takes the frame's top-down rows of width * 3 bytes.
        /// </summary>
        public SampleBuffer(byte[] frame, int width, int height)
            : base((typeof(INSSBuffer).GUID, vtable))
        {
            int stride = Stride(width);
            length = stride * height;
            buffer = Marshal.AllocHGlobal(length);
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(frame, y * width * 3, buffer + (height - 1 - y) * stride, width * 3);
                for (int pad = width * 3; pad < stride; pad++)
                    Marshal.WriteByte(buffer + (height - 1 - y) * stride + pad, 0);
            }
        }

        public static int Stride(int width) => (width * 3 + 3) & ~3;

        protected override void Free() => Marshal.FreeHGlobal(buffer);

        private static int GetBufferAndLength(IntPtr self, out IntPtr buffer, out uint length)
        {
            SampleBuffer sample = Owner<SampleBuffer>(self);
            (buffer, length) = (sample.buffer, (uint)sample.length);
            return S_OK;
        }
    }
}
