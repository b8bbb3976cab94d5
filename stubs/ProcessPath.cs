// Stand-in for Environment.ProcessPath, which .NET Framework lacks: the path of the program that
// runs. Under Mono that is the program's .exe, which Mono gives as the first command-line argument
// in every AppDomain (the entry assembly is not known in a test runner's AppDomain).
namespace ZenriVel.OS.Windows;

internal static class EnvironmentProcessPath
{
    extension(Environment)
    {
        public static string? ProcessPath => Path.GetFullPath(Environment.GetCommandLineArgs()[0]);
    }
}
