// Stand-in for Environment.ProcessPath, which .NET Framework lacks: the path of the program that
// runs, which under Mono is the entry assembly's .exe.
using System.Reflection;

namespace ZenriVel.OS.Windows;

internal static class EnvironmentProcessPath
{
    extension(Environment)
    {
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}
