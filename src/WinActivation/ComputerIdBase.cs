using ZenriVel.DotNetShared;

namespace ZenriVel.OS.Windows.WinActivation
{
    /// <summary>
    /// Base class for all devices that can produce a ComputerId.
    /// </summary>
    public class ComputerIdBase
    {
        #region Bit Lengths of ID Items

        /// <summary>
        /// These widths fix both the hex string length and the packed layout, so changing one
        /// invalidates every stored or compressed id. They add up to 58 bits, plus 10 availability
        /// bits, for the 9 bytes Compress expects.
        /// </summary>
        private const int HashBitLenBIOS = 6;
        private const int HashBitLenCD = 7;
        private const int HashBitLenCPU = 3;
        private const int HashBitLenGraphics = 5;
        private const int HashBitLenHardDrive = 10;
        private const int HashBitLenIDE = 4;
        private const int HashBitLenMacAddr = 10;
        private const int HashBitLenOS = 3;
        private const int HashBitLenSCSI = 5;
        private const int HashBitLenSound = 5;
        #endregion // Bit Lengths of ID Items

        #region Match Weight of the ID Items
        /// <summary>
        /// A weight of 0 means the item is stored and encoded but never affects MatchesId. The
        /// nonzero weights add up to 7 points.
        /// </summary>
        private const double MatchWeightBIOS = 0.0;
        private const double MatchWeightCD = 0.0;
        private const double MatchWeightCPU = 2.0;
        private const double MatchWeightGraphics = 1.0;
        private const double MatchWeightHardDrive = 1.0;
        private const double MatchWeightIDE = 0.0;
        private const double MatchWeightMacAddr = 2.0;
        private const double MatchWeightOS = 1.0;
        private const double MatchWeightSCSI = 0.0;
        private const double MatchWeightSound = 0.0;
        #endregion // Match Weight of the ID Items

        #region c'tor
        /// <summary>
        /// Constructor.
        /// </summary>
        internal ComputerIdBase()
        {
            BIOS = new ComputerIdItem(HashBitLenBIOS, MatchWeightBIOS, false);
            CD = new ComputerIdItem(HashBitLenCD, MatchWeightCD, false);
            CPU = new ComputerIdItem(HashBitLenCPU, MatchWeightCPU, false);
            Graphics = new ComputerIdItem(HashBitLenGraphics, MatchWeightGraphics, false);
            HardDrive = new ComputerIdItem(HashBitLenHardDrive, MatchWeightHardDrive, false);
            IDE = new ComputerIdItem(HashBitLenIDE, MatchWeightIDE, false);
            // Only MacAddr treats a missing value as a match. Because CalculateMatch requires the
            // flag on both sides, this works only when both ids come from this same layout.
            MacAddr = new ComputerIdItem(HashBitLenMacAddr, MatchWeightMacAddr, true);
            OS = new ComputerIdItem(HashBitLenOS, MatchWeightOS, false);
            SCSI = new ComputerIdItem(HashBitLenSCSI, MatchWeightSCSI, false);
            Sound = new ComputerIdItem(HashBitLenSound, MatchWeightSound, false);
        }
        #endregion // c'tor

        /// <summary>
        /// The item holding the BIOS serial...
        /// </summary>
        public ComputerIdItem BIOS { get; }

        /// <summary>
        /// The item holding the CDROM PNPDeviceID...
        /// </summary>
        public ComputerIdItem CD { get; }

        /// <summary>
        /// The item holding the CPU model...
        /// </summary>
        public ComputerIdItem CPU { get; }

        /// <summary>
        /// The item holding the Graphics Adapter PNPDeviceID...
        /// </summary>
        public ComputerIdItem Graphics { get; }

        /// <summary>
        /// The item holding the HDD serial...
        /// </summary>
        public ComputerIdItem HardDrive { get; }

        /// <summary>
        /// The item holding the IDE Controller PNPDeviceID...
        /// </summary>
        public ComputerIdItem IDE { get; }

        /// <summary>
        /// The item holding the Mac address...
        /// </summary>
        public ComputerIdItem MacAddr { get; }

        /// <summary>
        /// The item holding the OS name...
        /// </summary>
        public ComputerIdItem OS { get; }

        /// <summary>
        /// The item holding the SCSI Controller PNPDeviceID...
        /// </summary>
        public ComputerIdItem SCSI { get; }

        /// <summary>
        /// The item holding the Sound Card PNPDeviceID...
        /// </summary>
        public ComputerIdItem Sound { get; }

    }
}
