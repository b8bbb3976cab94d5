/*
 * Tests the power status text. On the real machine the text starts with the AC status. With
 * PowerSupplyDirVariable pointing at a folder of supply subfolders, each holding type and value
 * files, the text is built from the mains and battery files found there. Each theory case also
 * deletes the folder to check the fallback text, and the finally block clears the variable so
 * later tests read the real machine.
 */
using Windows.Win32;

namespace ZenriVel.OS.Windows.Tests;

public class PowerStateTests
{
    [Fact]
    public void ThisMachineReportsItsAcStatus()
    {
        // Clearing the variable makes PowerState read this machine's own supply.
        Environment.SetEnvironmentVariable(PInvoke.PowerSupplyDirVariable, null);

        Assert.StartsWith("AC status=", new PowerState().GetState());
    }

    [Theory]
    [InlineData("1", null, null, "AC status=online")]
    [InlineData("0", "80", "Discharging", "AC status=offline, Battery high")]
    [InlineData(null, "20", "Discharging", "AC status=unknown, Battery low")]
    [InlineData("1", "3", "Charging", "AC status=online, Battery critical, Charging")]
    [InlineData("1", "50", "Charging", "AC status=online, Charging")]
    [InlineData("x", "", "Unknown", "AC status=unknown, Battery status unknown")]
    public void SupplyFilesGiveTheirText(string? mainsOnline, string? batteryCapacity, string? batteryStatus, string expected)
    {
        string folder = Path.Combine(Path.GetTempPath(), "power-" + Guid.NewGuid().ToString("N"));
        if (mainsOnline != null)
            WriteSupply(folder, "AC", ("type", "Mains"), ("online", mainsOnline));
        if (batteryStatus != null)
            WriteSupply(folder, "BAT0", ("type", "Battery"), ("capacity", batteryCapacity!), ("status", batteryStatus));
        Directory.CreateDirectory(folder);
        try
        {
            Environment.SetEnvironmentVariable(PInvoke.PowerSupplyDirVariable, folder);
            Assert.Equal(expected, new PowerState().GetState());

            // Once the folder is gone, the state falls back to the fixed message.
            Directory.Delete(folder, true);
            Assert.Equal("Unable to retrieve power status", new PowerState().GetState());
        }
        finally
        {
            Environment.SetEnvironmentVariable(PInvoke.PowerSupplyDirVariable, null);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
    }

    private static void WriteSupply(string folder, string name, params (string File, string Text)[] files)
    {
        string supply = Directory.CreateDirectory(Path.Combine(folder, name)).FullName;
        foreach (var (file, text) in files)
            File.WriteAllText(Path.Combine(supply, file), text + "\n");
    }
}
