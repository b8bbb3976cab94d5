using System.Diagnostics;

namespace ZenriVel.OS.Windows.Tests;

/// <summary>
/// A folder of test movies made with ffmpeg: frame N has red N*10, green 7 per column and blue 10
/// per row.
/// </summary>
public abstract class MovieTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "movies-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    protected string PathOf(string name) => Path.Combine(folder, name);

    protected string MakeMovie(string name, string size, string codecArguments)
    {
        string path = PathOf(name);
        string source = $"color=c=black:size={size}:rate=10,format=rgb24,geq=r='N*10':g='X*7':b='Y*10'";
        using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-loglevel error -y -f lavfi -i \"{source}\" {codecArguments} \"{path}\"") { UseShellExecute = false })!;
        ffmpeg.WaitForExit();
        Assert.Equal(0, ffmpeg.ExitCode);
        return path;
    }
}
