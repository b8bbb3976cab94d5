/*
 * Asks Windows for the current power status and turns it into one line of comma-separated text
 * covering the AC line, the battery level and whether it is charging.
 */
using ZenriVel.DotNetShared.OS.Interfaces;
using System.Text;
using Windows.Win32;


namespace ZenriVel.OS.Windows
{
    public class PowerState : IPowerState
    {
        public string GetState() => GetStateInner();


        private static string GetStateInner()
        {
            var builder = new StringBuilder();

            // If the call fails, the result is only the fixed error text, with no AC or battery
            // part.
            if (PInvoke.GetSystemPowerStatus(out var status))
            {
                // Only 0 and 1 have names; any other value, such as 255, gives "unknown".
                var acPower = status.ACLineStatus switch
                {
                    0 => "offline",
                    1 => "online",
                    _ => "unknown",
                };

                builder.Append("AC status=");
                builder.Append(acPower);

                if (status.BatteryFlag == 255)
                {
                    builder.Append(", Battery status unknown");
                }
                else
                {
                    // A flag of 128 or more adds no battery text, so the result holds only the AC
                    // part.
                    if (status.BatteryFlag < 128)
                    {
                        // Only the first matching level bit is reported. For example, flag 9 (1|8)
                        // gives ", Battery high, Charging".
                        if ((status.BatteryFlag & 1) == 1)
                        {
                            builder.Append(", Battery high");
                        }
                        else if ((status.BatteryFlag & 2) == 2)
                        {
                            builder.Append(", Battery low");
                        }
                        else if ((status.BatteryFlag & 4) == 4)
                        {
                            builder.Append(", Battery critical");
                        }

                        // The charging bit is checked separately, so it can follow any level text
                        // or none.
                        if ((status.BatteryFlag & 8) == 8)
                        {
                            builder.Append(", Charging");
                        }
                    }
                }
            }
            else
            {
                builder.Append("Unable to retrieve power status");
            }

            return builder.ToString();
        }
    }

}
