using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using ZenriVel.DotNetShared;
using ZenriVel.OS.Windows.Win32;

using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.Foundation;
using System.Management;
using System.Net.NetworkInformation;

namespace ZenriVel.OS.Windows.WinActivation
{
    /// <summary>
    /// Represents a computer's "identity", which is assembled from the
    /// computer's hardware IDs and other details.
    /// Once created, a ComputerId is conveniently represented as a string, so
    /// see <see cref="ToString"/>.
    /// There is also a compact binary representation of a ComputerId using the
    /// internal method <see cref="Compress"/> and the contructor overload that
    /// takes compressed binary data.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = false, Feature = "preset(maximum)")]
    public sealed class ComputerId : ComputerIdBase
    {
        /// <summary>
        /// Multiple for the matched weight items when performing a computer ID
        /// match. Multiplying by this allows half of the weighted points to
        /// match and still produce a match.
        /// </summary>
        private const double MatchItemWeightMultiple = 2.0;

        /// <summary>
        /// List of strings collected during data collection, for debugging
        /// </summary>
        private readonly List<string> dataCollectionLog = new();

        /// <summary>
        /// Performs a hardware data collection and constructs the ComputerId
        /// based on that.
        /// </summary>
        public ComputerId()
        {
            // The call order here does not decide the encoded layout, but each Determine method
            // clears its own item first, so any one of them can be rerun on its own.
            DetermineBIOSSerialNum();
            DetermineCDPnpId();
            DetermineCPUModel();
            DetermineGraphicsAdapterPnpId();
            DetermineHardDriveSerialNum();
            DetermineIDEControllerPnpId();
            DetermineMacAddress();
            DetermineOS();
            DetermineSCSIControllerPnpId();
            DetermineSoundCardPnpId();
        }

        /// <summary>
        /// Initializes a ComputerId from a string id previously created by
        /// invoking ToString() on a ComputerId.
        /// </summary>
        public ComputerId(string id)
        {
            // Section order is BIOS, CD, CPU, Graphics, HardDrive, IDE, MacAddr, OS, SCSI, Sound.
            // It must stay the same as in ToString, or items would be decoded into the wrong
            // slots.
            string[] sections = id.Split('/');
            // Exactly ten sections are required. Each item's FromString then checks its own length
            // and bit length, and throws ArgumentException when they are wrong.
            if (sections.Length != 10)
            {
                throw new ArgumentException("Wrong number of sections", nameof(id));
            }

            BIOS.FromString(sections[0]);
            CD.FromString(sections[1]);
            CPU.FromString(sections[2]);
            Graphics.FromString(sections[3]);
            HardDrive.FromString(sections[4]);
            IDE.FromString(sections[5]);
            MacAddr.FromString(sections[6]);
            OS.FromString(sections[7]);
            SCSI.FromString(sections[8]);
            Sound.FromString(sections[9]);
        }

        /// <summary>
        /// Initializes a ComputerId from raw binary data produced by calling the
        /// Compress method.
        /// </summary>
        /// <param name="compressedId"></param>
        public ComputerId(byte[] compressedId)
        {
            // Bit offset into the packed data. Each FromRawBits advances it by 1 + BitLength,
            // whether or not the item is available, so the item order must match Compress.
            int offset = 0;
            BIOS.FromRawBits(compressedId, ref offset);
            CD.FromRawBits(compressedId, ref offset);
            CPU.FromRawBits(compressedId, ref offset);
            Graphics.FromRawBits(compressedId, ref offset);
            HardDrive.FromRawBits(compressedId, ref offset);
            IDE.FromRawBits(compressedId, ref offset);
            MacAddr.FromRawBits(compressedId, ref offset);
            OS.FromRawBits(compressedId, ref offset);
            SCSI.FromRawBits(compressedId, ref offset);
            Sound.FromRawBits(compressedId, ref offset);
        }

        /// <summary>
        /// Check if this ID could be a match to another ID generated on this
        /// same computer. This is a one-way test: A matches B if the test
        /// succeeds, but B matching A is not guaranteed.
        /// </summary>
        /// <param name="otherId">The other ID to compare against</param>
        /// <returns>True if the IDs match</returns>
        public bool MatchesId(string otherId)
        {
            // A null or empty id throws, but a malformed non-empty id is caught below and gives
            // false.
            if (string.IsNullOrEmpty(otherId))
            {
                throw new ArgumentNullException(nameof(otherId));
            }

            bool match;
            try
            {
                // Parsing or item comparison can throw (bad sections, bit-length mismatch). The
                // catch below turns every such failure into "no match".
                var otherOne = new ComputerId(otherId);

                double matchPts = 0;
                double possiblePts = 0;

                BIOS.CalculateMatch(otherOne.BIOS, ref matchPts, ref possiblePts);
                CD.CalculateMatch(otherOne.CD, ref matchPts, ref possiblePts);
                CPU.CalculateMatch(otherOne.CPU, ref matchPts, ref possiblePts);
                Graphics.CalculateMatch(otherOne.Graphics, ref matchPts, ref possiblePts);
                HardDrive.CalculateMatch(otherOne.HardDrive, ref matchPts, ref possiblePts);
                IDE.CalculateMatch(otherOne.IDE, ref matchPts, ref possiblePts);
                MacAddr.CalculateMatch(otherOne.MacAddr, ref matchPts, ref possiblePts);
                OS.CalculateMatch(otherOne.OS, ref matchPts, ref possiblePts);
                SCSI.CalculateMatch(otherOne.SCSI, ref matchPts, ref possiblePts);
                Sound.CalculateMatch(otherOne.Sound, ref matchPts, ref possiblePts);

                // Only the CPU, Graphics, HardDrive, MacAddr and OS items carry weight, for a
                // maximum of 7 possible points. Below 1 point there is too little evidence, so the
                // result is never a match.
                if (possiblePts >= 1.0)
                {
                    // At least half the possible points must match. For example, 3.5 of 7 matches
                    // and 3 of 7 does not. Doubling matchPts avoids a division.
                    match = (MatchItemWeightMultiple * matchPts) >= possiblePts;
                }
                else
                {
                    match = false;
                }
            }
            catch (Exception)
            {
                match = false;
            }

            return match;
        }

        /// <summary>
        /// Converts this ComputerId to a string in a format appropriate for
        /// persisting or sending to a server. The resulting string can be
        /// passed back into the constructor to result in a new ComputerId
        /// object that contains equivalent data.
        /// </summary>
        public override string ToString()
        {
            // Items are joined with '/', which hex text never contains, so the string constructor
            // can split on it. The order must match that constructor.
            var sb = new StringBuilder();
            sb.Append(BIOS);
            sb.Append('/');
            sb.Append(CD);
            sb.Append('/');
            sb.Append(CPU);
            sb.Append('/');
            sb.Append(Graphics);
            sb.Append('/');
            sb.Append(HardDrive);
            sb.Append('/');
            sb.Append(IDE);
            sb.Append('/');
            sb.Append(MacAddr);
            sb.Append('/');
            sb.Append(OS);
            sb.Append('/');
            sb.Append(SCSI);
            sb.Append('/');
            sb.Append(Sound);

            return sb.ToString();
        }

        /// <summary>
        /// Compresses this ComputerId to a (nominally) small array of bits.
        /// This binary format can later by decoded by calling the
        /// constructor overload that takes the binary data as an argument.
        /// When decoded, the resulting ComputerId should be equivalent to
        /// the one that was used to generate the compressed data.
        /// </summary>
        /// <returns></returns>
        internal byte[]? Compress()
        {
            // Each item takes 1 availability bit plus its hash bits, 68 bits in all. Bits are
            // written most significant first and in the same order the byte[] constructor reads
            // them.
            var bits = new List<byte>();
            try
            {
                int offset = 0;
                BIOS.ToRawBits(bits, ref offset);
                CD.ToRawBits(bits, ref offset);
                CPU.ToRawBits(bits, ref offset);
                Graphics.ToRawBits(bits, ref offset);
                HardDrive.ToRawBits(bits, ref offset);
                IDE.ToRawBits(bits, ref offset);
                MacAddr.ToRawBits(bits, ref offset);
                OS.ToRawBits(bits, ref offset);
                SCSI.ToRawBits(bits, ref offset);
                Sound.ToRawBits(bits, ref offset);
            }
            catch (Exception)
            {
                // Any failure gives an empty list, so the length check below returns null.
                bits.Clear();
            }

            // 68 bits need 9 bytes. The last item's ToRawBits grows the list to (62 + 1 + 5) / 8 +
            // 1 = 9. Any other count means the layout is not the expected one.
            if (bits.Count != 9)
            {
                return null;
            }

            return bits.ToArray();
        }

        /// <summary>
        /// Removes the device instance portion of the PNPDeviceID for an object
        /// as reported by WMI.
        /// As per the MSDN documentation for PNPDeviceID:
        ///     A device identifier consists of a model designator and a serial
        ///     number (or other unique instance identifier) for a specific
        ///     instance of that model.
        /// In other words, this method strips the serial number of the
        /// device portion of a string of the form
        ///     MODEL\DEVICE_INSTANCE_ID
        /// or
        ///     IDENTIFIER1\IDENTIFIER2\DEVICE_INSTANCE_ID
        /// </summary>
        /// <param name="pnpId"></param>
        /// <returns></returns>
        private static string? StripDeviceInstanceId(string? pnpId)
        {
            if (pnpId is null)
            {
                return null;
            }
            // Only the part after the last backslash is removed, and only when there are at least
            // two backslashes. For example, "A\B\C" becomes "A\B", while "A\B" and a string with
            // no backslash are returned unchanged.
            int first = pnpId.IndexOf('\\');
            int last = pnpId.LastIndexOf('\\');
            if (first >= 0 && last >= 0 && first != last)
            {
                return pnpId[..last];
            }
            return pnpId;
        }

        #region Data Collection

        private void DetermineBIOSSerialNum()
        {
            // Clearing first leaves the item unavailable if the query finds nothing or throws.
            BIOS.Clear();

            try
            {
                // A null serial becomes an empty string. Store(string) then hashes zero bytes and
                // throws ArgumentException, which the catch turns into an unavailable item.
                string? serial = GetWMIItemString("Win32_BIOS", "SerialNumber");

                // Blank means unavailable
                BIOS.Store(serial ?? string.Empty);
            }
            catch (Exception)
            {
                BIOS.Clear();
            }
        }

        private void DetermineCDPnpId()
        {
            GetPnpIdFromWMI("Win32_CDROMDrive", CD);
        }

        private void DetermineCPUModel()
        {
            CPU.Clear();

            try
            {
                using RegistryKey? pKey = Registry.LocalMachine.OpenSubKey(
                            @"Hardware\Description\System\CentralProcessor\0");
                // Only processor 0 is read. A missing key leaves the item unavailable.
                if (pKey is not null)
                {
                    string model = pKey.GetValue("Identifier") as string ?? string.Empty;
                    string vendorId = pKey.GetValue("VendorIdentifier") as string ?? string.Empty;

                    // The item is stored if either value exists. The backslash keeps vendor and
                    // model apart in the hashed text.
                    if (!string.IsNullOrEmpty(model) || !string.IsNullOrEmpty(vendorId))
                    {
                        string s = vendorId + "\\" + model;
                        dataCollectionLog.Add("CPU = " + s);
                        CPU.Store(s);
                    }
                }
            }
            catch (Exception)
            {
                CPU.Clear();
            }
        }

        private void DetermineGraphicsAdapterPnpId()
        {
            Graphics.Clear();

            var d = new DISPLAY_DEVICEW();
            // cb must hold the structure size before each EnumDisplayDevices call, so it is set
            // again at the end of the loop.
            d.cb = (uint)Marshal.SizeOf(d);

            uint deviceNum = 0;
            try
            {
                // The loop ends when EnumDisplayDevices returns false. Only the adapter flagged as
                // primary is stored. If there is none, or its ID is empty, the item stays
                // unavailable.
                while (PInvoke.EnumDisplayDevices(null, deviceNum, ref d, 0))
                {
                    var logDetails =
                        $"Graphics adapter: index={deviceNum}, name={d.DeviceName}, dev-string={d.DeviceString}, flags={d.StateFlags}, id={d.DeviceID}, key={d.DeviceKey}";
                    dataCollectionLog.Add(logDetails);

                    if ((d.StateFlags & Constants_StateFlags.DISPLAY_DEVICE_PRIMARY_DEVICE) != 0)
                    {
                        string deviceId = d.DeviceID.ToString();
                        if (string.IsNullOrEmpty(deviceId))
                        {
                            break; // not found
                        }

                        Graphics.Store(deviceId);
                        break;
                    }

                    d.cb = (uint)Marshal.SizeOf(d);
                    deviceNum++;
                }
            }
            catch (Exception)
            {
                Graphics.Clear();
            }
        }

        private unsafe void DetermineHardDriveSerialNum()
        {
            HardDrive.Clear();

            try
            {
                // The serial comes from the volume that holds the system directory, such as the
                // root of C:.
                string rootDir = Path.GetPathRoot(Environment.SystemDirectory)!;
                char* volumeNameBuffer = stackalloc char[Constants.MAX_PATH + 1];
                char* fileSystemNameBuffer = stackalloc char[Constants.MAX_PATH + 1];
                uint serialNum, maxComponentLen, fileSystemFlags;
                bool result = PInvoke.GetVolumeInformation(rootDir,
                                                           new PWSTR(volumeNameBuffer),
                                                           Constants.MAX_PATH + 1,
                                                           &serialNum,
                                                           &maxComponentLen,
                                                           &fileSystemFlags,
                                                           new PWSTR(fileSystemNameBuffer),
                                                           Constants.MAX_PATH + 1);

                if (result)
                {
                    dataCollectionLog.Add($"HD serial # for {rootDir} = {serialNum}");
                    // The 4 bytes of the 32-bit serial are hashed, not its decimal text, so the
                    // hash depends on the byte order BitConverter uses.
                    HardDrive.Store(BitConverter.GetBytes(serialNum));
                }
            }
            catch (Exception)
            {
                HardDrive.Clear();
            }
        }

        private void DetermineIDEControllerPnpId()
        {
            GetPnpIdFromWMI("Win32_IDEController", IDE);
        }

        private void DetermineMacAddress()
        {
            MacAddr.Clear();

            try
            {
                var adapters = NetworkInterface.GetAllNetworkInterfaces();
                byte[]? usable = null;
                // Consider all valid Ethernet interfaces, and use the lowest
                // MAC address found.
                foreach (var adapter in adapters ?? Array.Empty<NetworkInterface>())
                {
                    if (adapter.NetworkInterfaceType != NetworkInterfaceType.Ethernet)
                    {
                        continue;
                    }

                    // Adapters reporting an empty address are skipped, so they can never be
                    // chosen.
                    byte[] pma = adapter.GetPhysicalAddress().GetAddressBytes();
                    if (pma.Length == 0)
                    {
                        continue;
                    }

                    bool useNew = false;
                    dataCollectionLog.Add("MAC: " + TextUtils.ByteArrayToHexString(pma, "-", 0, 99999));
                    // A shorter address wins. Addresses of equal length are compared byte by byte,
                    // and the first differing byte decides. Equal addresses keep the earlier one.
                    // The result does not depend on enumeration order.
                    if (usable is null || pma.Length < usable.Length)
                    {
                        useNew = true;
                    }
                    else if (pma.Length == usable.Length)
                    {
                        for (int i = 0; i < pma.Length; ++i)
                        {
                            if (pma[i] < usable[i])
                            {
                                useNew = true;
                                break;
                            }
                            else if (pma[i] > usable[i])
                            {
                                break;
                            }
                        }
                    }

                    if (useNew)
                    {
                        usable = pma;
                    }
                }

                // With no usable Ethernet adapter the item stays unavailable. Because MacAddr has
                // MissingIsMatch set, that can still earn its points in CalculateMatch.
                if (usable is not null)
                {
                    dataCollectionLog.Add("Best MAC: " + TextUtils.ByteArrayToHexString(usable, "-", 0, 99999));
                    MacAddr.Store(usable);
                }
            }
            catch (Exception)
            {
                MacAddr.Clear();
            }
        }

        private void DetermineOS()
        {
            OS.Clear();

            try
            {
                OperatingSystem os = Environment.OSVersion;

                // Only the platform number and the major and minor version are used, for example
                // "2.10.0". Build or patch changes therefore do not alter the item.
                var p = (int)os.Platform;
                var version = $"{p}.{os.Version.Major}.{os.Version.Minor}";

                dataCollectionLog.Add($"OS = {version}");
                OS.Store(version);
            }
            catch (Exception)
            {
                OS.Clear();
            }
        }

        private void DetermineSCSIControllerPnpId()
        {
            GetPnpIdFromWMI("Win32_SCSIController", SCSI);
        }

        private void DetermineSoundCardPnpId()
        {
            GetPnpIdFromWMI("Win32_SoundDevice", Sound);
        }

        private void GetPnpIdFromWMI(string itemName, ComputerIdItem item)
        {
            item.Clear();

            try
            {
                string? pnpId = GetWMIItemString(itemName, "PNPDeviceID");
                // Nothing is stored when no object has a string value, so the item stays
                // unavailable. An empty PNPDeviceID makes Store throw, and the catch clears the
                // item.
                if (!(pnpId is null))
                {
                    pnpId = StripDeviceInstanceId(pnpId);
                    dataCollectionLog.Add("Stripped PNP id for " + itemName + " = " + pnpId);
                    item.Store(pnpId ?? string.Empty);
                }
            }
            catch (Exception)
            {
                item.Clear();
            }
        }

        private string? GetWMIItemString(string itemName, string fieldName)
        {
            // The class and field names go straight into the WQL text, so they must be plain
            // identifiers.
            string query = "select " + fieldName + " from " + itemName;
            dataCollectionLog.Add("WMI query: " + query);

            string? first = null;
            var wmiObjectSearcher = new ManagementObjectSearcher(query);
            foreach (ManagementObject queryObj in wmiObjectSearcher.Get().OfType<ManagementObject>())
            {
                // When several objects are returned, the ordinally lowest
                // value is used.
                if (queryObj[fieldName] is string value)
                {
                    dataCollectionLog.Add("     " + value);
                    // Taking the ordinal minimum gives a stable choice however WMI orders the
                    // objects. The result is null when no object has a string value.
                    if (first is null || string.Compare(value, first, StringComparison.Ordinal) < 0)
                    {
                        first = value;
                    }
                }
            }

            return first;
        }
        #endregion // Data Collection
    }
}
