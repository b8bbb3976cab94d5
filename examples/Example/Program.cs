using System.Drawing;
using System.Windows.Forms;
using SkiaSharp;
using ZenriVel.OS.Windows;

namespace Example;

/// <summary>
/// Does the program's part for each job of the library: one subcommand a job.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "timer" when args.Length == 3:
                Timer(int.Parse(args[1]), args[2]);
                return 0;
            case "power":
                Console.WriteLine(new ZenriVel.OS.Windows.PowerState().GetState());
                return 0;
            case "window":
                Window();
                return 0;
            case "bitmap" when args.Length == 3:
                ConvertBitmap(args[1], args[2]);
                return 0;
            case "recent":
                Recent(args.Skip(1).ToList());
                return 0;
            default:
                Console.Error.WriteLine("""
                    usage: Example timer INTERVAL_MS COUNT|once
                           Example power
                           Example window
                           Example bitmap IN OUT
                           Example recent [FILE...]
                    """);
                return 2;
        }
    }

    /// <summary>
    /// Waits for COUNT ticks of a periodic timer, or for the one tick of a one-shot timer.
    /// </summary>
    private static void Timer(int interval, string count)
    {
        bool once = count == "once";
        int wanted = once ? 1 : int.Parse(count);
        int ticks = 0;
        var start = DateTime.Now;
        using var done = new ManualResetEventSlim();
        using var timer = new MultimediaTimer(interval) { AutoReset = !once };
        timer.Elapsed += (_, _) =>
        {
            int tick = Interlocked.Increment(ref ticks);
            Console.WriteLine($"tick {tick} at {(DateTime.Now - start).TotalMilliseconds:F0} ms");
            if (tick == wanted)
                done.Set();
        };
        timer.Start();
        done.Wait();
        if (once)
            Thread.Sleep(5 * interval);
        else
            timer.Stop();
        Console.WriteLine($"{ticks} tick(s)");
    }

    /// <summary>
    /// Opens a main window and a dialog that it owns, then activates the program as a second
    /// instance would ask it to.
    /// </summary>
    private static void Window()
    {
        using var main = new Form { Text = "Main window" };
        using var dialog = new Form { Text = "Dialog", Owner = main };
        main.Show();
        dialog.Show();
        main.Focus();
        Application.DoEvents();
        Console.WriteLine($"before: focus on {FocusedWindow(main, dialog)}");
        Console.WriteLine($"WM_SHOWMAINAPPWINDOW = 0x{SingleInstanceHelper.WM_SHOWMAINAPPWINDOW:X4}");
        SingleInstanceHelper.Activate(main.Handle);
        Application.DoEvents();
        Application.DoEvents();
        Console.WriteLine($"after Activate: focus on {FocusedWindow(main, dialog)}");
    }

    /// <summary>
    /// Writes the recent sequence list when files are given, prints it, and prints every list
    /// that this instance and a second one were told of.
    /// </summary>
    private static void Recent(List<string> files)
    {
        using var settings = new SequencerSettings();
        using var second = new SequencerSettings();
        using var secondTold = new ManualResetEventSlim();
        settings.RecentSequencesChanged += (_, e) => PrintList("changed", e.RecentSequences);
        second.RecentSequencesChanged += (_, e) =>
        {
            PrintList("second instance told", e.RecentSequences);
            secondTold.Set();
        };

        if (files.Count > 0)
            settings.SetRecentSequences(files);
        PrintList("recent sequences", settings.GetRecentSequences());

        if (files.Count > 0 && !secondTold.Wait(TimeSpan.FromSeconds(2)))
            Console.WriteLine("second instance told nothing (the list did not change)");
    }

    private static void PrintList(string title, IEnumerable<string> files)
    {
        lock (Console.Out)
        {
            Console.WriteLine($"{title}:");
            foreach (string file in files)
                Console.WriteLine("  " + file);
        }
    }

    private static string FocusedWindow(params Form[] forms) => forms.FirstOrDefault(f => f.ContainsFocus)?.Text ?? "no window";

    /// <summary>
    /// Reads an image with GDI+, converts it to Skia and back, and saves it as PNG.
    /// </summary>
    private static void ConvertBitmap(string input, string output)
    {
        using var original = new Bitmap(input);
        Console.WriteLine($"GDI+ in:  {original.Width}x{original.Height}, pixel (0,0) = {original.GetPixel(0, 0)}");
        using SKBitmap skia = original.ToSKBitmap();
        Console.WriteLine($"Skia:     {skia.Width}x{skia.Height}, pixel (0,0) = {skia.GetPixel(0, 0)}");
        using Bitmap back = skia.ToBitmap();
        Console.WriteLine($"GDI+ out: {back.Width}x{back.Height}, pixel (0,0) = {back.GetPixel(0, 0)}");
        back.Save(output, System.Drawing.Imaging.ImageFormat.Png);
        Console.WriteLine($"saved {output}");
    }
}
