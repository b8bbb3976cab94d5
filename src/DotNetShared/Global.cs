using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ZenriVel.DotNetShared;

/// <summary>
/// Program-wide settings of the shared layer.
/// </summary>
public static class Global
{
    /// <summary>
    /// The factory every class logs through; the program sets its own, and nothing is logged until it does.
    /// </summary>
    public static ILoggerFactory LogFactory { get; set; } = NullLoggerFactory.Instance;

    /// <summary>
    /// True when this build is a Beta iteration.
    /// </summary>
    public static bool IsBeta { get; set; }
}
