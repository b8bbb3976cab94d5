namespace ZenriVel.DotNetShared;

/// <summary>
/// Constants fixed when the program is built.
/// </summary>
public static class AssemblyConstants
{
    /// <summary>
    /// First day of the Beta period.
    /// </summary>
    public static readonly DateTime BetaStartDate = new(2026, 1, 1);

    /// <summary>
    /// Last moment of the Beta period.
    /// </summary>
    public static readonly DateTime BetaEndDate = new(2026, 6, 30, 23, 59, 59);
}
