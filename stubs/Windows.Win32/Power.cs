// Stand-in for the Windows power status call (kernel32 GetSystemPowerStatus): reads the Linux
// power supplies under /sys/class/power_supply, or the folder that the environment variable
// ZENRIVEL_POWER_SUPPLY_DIR names.
using Windows.Win32.Power;

namespace Windows.Win32.Power
{
    /// <summary>
    /// Windows' SYSTEM_POWER_STATUS also carries SystemStatusFlag, BatteryLifePercent,
    /// BatteryLifeTime and BatteryFullLifeTime, which this stub leaves out.
    /// </summary>
    public struct SYSTEM_POWER_STATUS
    {
        /// <summary>0 offline, 1 online, 255 unknown.</summary>
        public byte ACLineStatus;

        /// <summary>1 high, 2 low, 4 critical, 8 charging, 128 no battery, 255 unknown.</summary>
        public byte BatteryFlag;
    }
}

namespace Windows.Win32
{
    public static partial class PInvoke
    {
        public const string PowerSupplyDirVariable = "ZENRIVEL_POWER_SUPPLY_DIR";

        public static Foundation.BOOL GetSystemPowerStatus(out SYSTEM_POWER_STATUS lpSystemPowerStatus)
        {
            lpSystemPowerStatus = new SYSTEM_POWER_STATUS { ACLineStatus = 255, BatteryFlag = 128 };
            string folder = Environment.GetEnvironmentVariable(PowerSupplyDirVariable) ?? "/sys/class/power_supply";
            if (!Directory.Exists(folder))
                return false;

            foreach (string supply in Directory.GetDirectories(folder).OrderBy(s => s, StringComparer.Ordinal))
            {
                switch (ReadSupplyFile(supply, "type"))
                {
                    case "Mains":
                        lpSystemPowerStatus.ACLineStatus = ReadSupplyFile(supply, "online") switch
                        {
                            "0" => 0,
                            "1" => 1,
                            _ => 255,
                        };
                        break;

                    case "Battery" when lpSystemPowerStatus.BatteryFlag == 128:
                        if (!int.TryParse(ReadSupplyFile(supply, "capacity"), out int percent))
                        {
                            lpSystemPowerStatus.BatteryFlag = 255;
                            break;
                        }
                        // Windows' bounds: high above 66%, low below 33%, critical below 5%.
                        byte flag = percent > 66 ? (byte)1 : percent < 5 ? (byte)4 : percent < 33 ? (byte)2 : (byte)0;
                        if (ReadSupplyFile(supply, "status") == "Charging")
                            flag |= 8;
                        lpSystemPowerStatus.BatteryFlag = flag;
                        break;
                }
            }
            return true;
        }

        private static string? ReadSupplyFile(string supply, string name)
        {
            string path = Path.Combine(supply, name);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
    }
}
