using System.Diagnostics;

namespace ZenriVel.OS.Windows.Tests;

/// <summary>
/// Test movies made with ffmpeg: frame N has red N*10, green 7 per column and blue 10 per row.
/// </summary>
internal static class Movies
{
    public const string Gradient = "color=c=black:size={0}:rate=10,format=rgb24,geq=r='N*10':g='X*7':b='Y*10'";

    public static string Make(string folder, string name, string source, string codecArguments)
    {
        string path = Path.Combine(folder, name);
        using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-loglevel error -y -f lavfi -i \"{source}\" {codecArguments} \"{path}\"") { UseShellExecute = false })!;
        ffmpeg.WaitForExit();
        Assert.Equal(0, ffmpeg.ExitCode);
        return path;
    }
}
