// Stand-in for the Windows hardware queries of the hardware id (user32 EnumDisplayDevicesW,
// kernel32 GetVolumeInformationW): display adapters from /sys/class/drm, and the volume serial
// of a file system from statvfs.
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using ZenriVel.OS.Windows.Win32;

namespace Windows.Win32.Graphics.Gdi
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DISPLAY_DEVICEW
    {
        public uint cb;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceString;

        public uint StateFlags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceID;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceKey;
    }
}

namespace Windows.Win32
{
    public static partial class PInvoke
    {
        private const string DrmFolder = "/sys/class/drm";

        /// <summary>
        /// Fills lpDisplayDevice with display adapter iDevNum; false past the last one. The first
        /// adapter is the primary one.
        /// </summary>
        public static BOOL EnumDisplayDevices(string? lpDevice, uint iDevNum, ref DISPLAY_DEVICEW lpDisplayDevice, uint dwFlags)
        {
            // Adapters are the cardN entries; cardN-CONNECTOR entries are their outputs.
            string[] cards = Directory.Exists(DrmFolder)
                ? Directory.GetDirectories(DrmFolder, "card*").Where(c => !Path.GetFileName(c).Contains('-')).OrderBy(c => c, StringComparer.Ordinal).ToArray()
                : [];
            if (lpDevice != null || iDevNum >= cards.Length)
                return false;

            string card = cards[iDevNum];
            string? vendor = ReadHexId(card, "vendor");
            string? device = ReadHexId(card, "device");
            lpDisplayDevice.DeviceName = $@"\\.\DISPLAY{iDevNum + 1}";
            lpDisplayDevice.DeviceString = Path.GetFileName(card);
            lpDisplayDevice.StateFlags = iDevNum == 0 ? Constants_StateFlags.DISPLAY_DEVICE_PRIMARY_DEVICE : 0;
            lpDisplayDevice.DeviceID = vendor != null && device != null ? $@"PCI\VEN_{vendor}&DEV_{device}" : string.Empty;
            lpDisplayDevice.DeviceKey = card;
            return true;
        }

        private static string? ReadHexId(string card, string name)
        {
            string path = Path.Combine(card, "device", name);
            return File.Exists(path) ? File.ReadAllText(path).Trim().Replace("0x", string.Empty).ToUpperInvariant() : null;
        }

        [StructLayout(LayoutKind.Sequential)]
        private unsafe struct StatVfs
        {
            public ulong f_bsize, f_frsize, f_blocks, f_bfree, f_bavail, f_files, f_ffree, f_favail, f_fsid, f_flag, f_namemax;
            public fixed int f_spare[6];
        }

        [DllImport("libc", EntryPoint = "statvfs", SetLastError = true)]
        private static extern int statvfs(string path, out StatVfs buf);

        /// <summary>
        /// The serial number, name length limit and flags of the file system at lpRootPathName, and
        /// its type name; the volume label is empty.
        /// </summary>
        public static unsafe BOOL GetVolumeInformation(string lpRootPathName, PWSTR lpVolumeNameBuffer, uint nVolumeNameSize,
            uint* lpVolumeSerialNumber, uint* lpMaximumComponentLength, uint* lpFileSystemFlags, PWSTR lpFileSystemNameBuffer, uint nFileSystemNameSize)
        {
            if (statvfs(lpRootPathName, out StatVfs vfs) != 0)
                return false;

            // The last mount on the path is the one in force; /proc/mounts names it without a trailing '/'.
            string mountPoint = lpRootPathName.Length > 1 ? lpRootPathName.TrimEnd('/') : lpRootPathName;
            string? fileSystem = File.ReadAllLines("/proc/mounts").Select(line => line.Split(' '))
                .LastOrDefault(fields => fields.Length > 2 && fields[1] == mountPoint)?[2];
            *lpVolumeSerialNumber = (uint)vfs.f_fsid;
            *lpMaximumComponentLength = (uint)vfs.f_namemax;
            *lpFileSystemFlags = (uint)vfs.f_flag;
            CopyToBuffer(string.Empty, lpVolumeNameBuffer, nVolumeNameSize);
            CopyToBuffer(fileSystem ?? string.Empty, lpFileSystemNameBuffer, nFileSystemNameSize);
            return true;
        }

        private static unsafe void CopyToBuffer(string text, PWSTR buffer, uint size)
        {
            int length = Math.Min(text.Length, (int)size - 1);
            for (int i = 0; i < length; i++)
                buffer.Value[i] = text[i];
            buffer.Value[length] = '\0';
        }
    }
}
