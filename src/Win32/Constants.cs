namespace ZenriVel.OS.Windows.Win32;

/// <summary>
/// Win32 constants from the Windows SDK headers.
/// </summary>
public static class Constants
{
    public const int MAX_PATH = 260;
}

/// <summary>
/// DISPLAY_DEVICE StateFlags (wingdi.h).
/// </summary>
public static class Constants_StateFlags
{
    public const uint DISPLAY_DEVICE_PRIMARY_DEVICE = 0x00000004;
}
