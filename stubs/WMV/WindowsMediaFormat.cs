// Stand-in for the managed interop of the Windows Media Format SDK (wmvcore), which is not here:
// the types, interface members and helpers that WmvFrameGrabber calls. The interfaces are real COM
// interfaces; NativeMethods.CreateSyncReader hands out the reader of SyncReader.cs.
using System.Runtime.InteropServices;

namespace ZenriVel.OS.Windows.Video.WMV;

public enum WMT_RIGHTS : uint
{
    WMT_RIGHT_PLAYBACK = 0x00000001,
}

/// <summary>
/// The SDK's enum also has WMT_TYPE_GUID (6), which this stub leaves out, so a GUID attribute would
/// reach WM_Attr only as raw bytes.
/// </summary>
public enum WMT_ATTR_DATATYPE
{
    WMT_TYPE_DWORD = 0,
    WMT_TYPE_STRING = 1,
    WMT_TYPE_BINARY = 2,
    WMT_TYPE_BOOL = 3,
    WMT_TYPE_QWORD = 4,
    WMT_TYPE_WORD = 5,
}

[Flags]
public enum SampleFlag : uint
{
    /// <summary>
    /// The SDK's sample flags also include discontinuity (0x2) and data loss (0x4); this stub
    /// defines only the clean point flag.
    /// </summary>
    CleanPoint = 0x1,
}

public static class MediaTypes
{
    public static readonly Guid WMMEDIATYPE_Video = new("73646976-0000-0010-8000-00AA00389B71");
    public static readonly Guid WMMEDIASUBTYPE_RGB24 = new("E436EB7D-524F-11CE-9F53-0020AF0BA770");
    public static readonly Guid WMFORMAT_VideoInfo = new("05589F80-C356-11CE-BF01-00AA0055595A");
}

[StructLayout(LayoutKind.Sequential)]
public struct WM_MEDIA_TYPE
{
    public Guid majortype;
    public Guid subtype;
    [MarshalAs(UnmanagedType.Bool)]
    public bool bFixedSizeSamples;
    [MarshalAs(UnmanagedType.Bool)]
    public bool bTemporalCompression;
    public uint lSampleSize;
    public Guid formattype;
    public IntPtr pUnk;
    public uint cbFormat;
    public IntPtr pbFormat;
}

[StructLayout(LayoutKind.Sequential)]
public struct RECT
{
    public int left, top, right, bottom;
}

[StructLayout(LayoutKind.Sequential)]
public struct BitmapInfoHeader
{
    public int Size;
    public int Width;
    public int Height;
    public short Planes;
    public short BitCount;
    public int Compression;
    public int ImageSize;
    public int XPelsPerMeter;
    public int YPelsPerMeter;
    public int ClrUsed;
    public int ClrImportant;
}

[StructLayout(LayoutKind.Sequential)]
public class VideoInfoHeader
{
    public RECT SrcRect;
    public RECT TargetRect;
    public int BitRate;
    public int BitErrorRate;
    public long AvgTimePerFrame;
    public BitmapInfoHeader BmiHeader;
}

[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("9397F121-7705-4DC9-B049-98B698188414")]
public interface IWMSyncReader
{
    void Open([MarshalAs(UnmanagedType.LPWStr)] string pwszFilename);

    void SetRange(ulong cnsStartTime, long cnsDuration);

    void GetNextSample(ushort wStreamNum, out INSSBuffer ppSample, out ulong pcnsSampleTime, out ulong pcnsDuration,
        out SampleFlag pdwFlags, out uint pdwOutputNum, out ushort pwStreamNum);

    void SetReadStreamSamples(ushort wStreamNum, [MarshalAs(UnmanagedType.Bool)] bool fCompressed);

    void GetOutputCount(out uint pcOutputs);

    void GetOutputProps(uint dwOutputNum, out IWMOutputMediaProps ppOutput);

    void GetStreamNumberForOutput(uint dwOutputNum, out ushort pwStreamNum);

    void SetOutputSetting(uint dwOutputNum, [MarshalAs(UnmanagedType.LPWStr)] string pszName, WMT_ATTR_DATATYPE Type,
        [In, MarshalAs(UnmanagedType.LPArray)] byte[] pValue, ushort cbLength);
}

[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("96406BD7-2B2B-11D3-B36B-00C04F6108FF")]
public interface IWMOutputMediaProps
{
    void GetType(out Guid pguidType);

    void GetMediaType(IntPtr pType, ref uint pcbType);
}

[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("96406BDA-2B2B-11D3-B36B-00C04F6108FF")]
public interface IWMHeaderInfo
{
    void GetAttributeByName(ref ushort pwStreamNum, [MarshalAs(UnmanagedType.LPWStr)] string pszName, out WMT_ATTR_DATATYPE pType,
        [Out, MarshalAs(UnmanagedType.LPArray)] byte[]? pValue, ref ushort pcbLength);
}

[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("E1CD3524-03D7-11D2-9EED-006097D2D7CF")]
public interface INSSBuffer
{
    void GetBufferAndLength(out IntPtr ppdwBuffer, out uint pdwLength);
}

/// <summary>
/// A header attribute and its value, converted from the bytes of its data type.
/// </summary>
public readonly struct WM_Attr
{
    public WM_Attr(WMT_ATTR_DATATYPE dataType, byte[] value)
    {
        Value = dataType switch
        {
            WMT_ATTR_DATATYPE.WMT_TYPE_DWORD => BitConverter.ToUInt32(value, 0),
            WMT_ATTR_DATATYPE.WMT_TYPE_QWORD => BitConverter.ToUInt64(value, 0),
            WMT_ATTR_DATATYPE.WMT_TYPE_WORD => BitConverter.ToUInt16(value, 0),
            WMT_ATTR_DATATYPE.WMT_TYPE_BOOL => BitConverter.ToInt32(value, 0) != 0,
            WMT_ATTR_DATATYPE.WMT_TYPE_STRING => System.Text.Encoding.Unicode.GetString(value).TrimEnd('\0'),
            _ => value,
        };
    }

    public object Value { get; }
}

/// <summary>
/// Reads the header attributes of a file through IWMHeaderInfo.
/// </summary>
public class WMHeaderInfo
{
    private readonly IWMHeaderInfo headerInfo;

    public WMHeaderInfo(IWMHeaderInfo headerInfo) => this.headerInfo = headerInfo;

    /// <summary>
    /// The file-level attribute of that name; a COMException when the file has none.
    /// </summary>
    public WM_Attr GetAttribute(string name)
    {
        ushort stream = 0, length = 0;
        headerInfo.GetAttributeByName(ref stream, name, out _, null, ref length);
        byte[] value = new byte[length];
        headerInfo.GetAttributeByName(ref stream, name, out WMT_ATTR_DATATYPE type, value, ref length);
        return new WM_Attr(type, value);
    }
}

public static class NativeMethods
{
    public static IWMSyncReader CreateSyncReader(WMT_RIGHTS rights) => (IWMSyncReader)new SyncReader().Wrap();

    public static unsafe void CopyMemory(IntPtr destination, IntPtr source, uint length) =>
        Buffer.MemoryCopy((void*)source, (void*)destination, length, length);
}
