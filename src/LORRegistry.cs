using Microsoft.Win32;

namespace ZenriVel.OS.Windows;

/// <summary>
/// Names and reads the program's keys under HKEY_CURRENT_USER.
/// </summary>
public static class LORRegistry
{
    private const string CompanyKeyName = @"Software\ZenriVel";

    /// <summary>
    /// A sub-key of the sequence editor's settings.
    /// </summary>
    public static string SEKeyName(string subKey) => $@"{CompanyKeyName}\SequenceEditor\{subKey}";

    /// <summary>
    /// A sub-key of the settings that every part of the program shares.
    /// </summary>
    public static string SharedSubKeyName(string subKey) => $@"{CompanyKeyName}\Shared\{subKey}";

    /// <summary>
    /// The string value, or null when the key or the value does not exist.
    /// </summary>
    public static string? GetStringValue(string keyName, string valueName)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(keyName);
        return key?.GetValue(valueName) as string;
    }

    public static void SetStringValue(string keyName, string valueName, string value)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName);
        key.SetValue(valueName, value, RegistryValueKind.String);
    }

    public static void SetIntegerValue(string keyName, string valueName, int value)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName);
        key.SetValue(valueName, value, RegistryValueKind.DWord);
    }
}
