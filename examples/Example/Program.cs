/*
 * Reads the first command-line argument as a subcommand and runs one demonstration of the library
 * for it: a multimedia timer, the power state, window activation, a GDI+/Skia bitmap round trip,
 * recent sequences, licence activation, the computer id, or frame grabbing from AVI and WMV files.
 * Main checks only how many arguments there are. Each helper then builds its own library objects,
 * prints what they report and disposes them, and no state passes between subcommands.
 */
using System.Drawing;
using System.Windows.Forms;
using SkiaSharp;
using ZenriVel.OS.Windows;
using ZenriVel.DotNetShared.OS.Interfaces;
using ZenriVel.OS.Windows.Video.AVI;
using ZenriVel.OS.Windows.Video.WMV;
using ZenriVel.OS.Windows.WinActivation;

namespace Example;

/// <summary>
/// Does the program's part for each job of the library: one subcommand a job.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // FirstOrDefault gives null when there are no arguments, and no case matches null, so an
        // empty command line prints the usage.
        switch (args.FirstOrDefault())
        {
            // The when guards check only the argument count, and a wrong count falls through to
            // the usage; text that is not a number makes int.Parse or long.Parse throw out of
            // Main.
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
            case "license" when args.Length is 3 or 4:
                // ElementAtOrDefault gives null for the three-argument form, which License takes
                // as having no token.
                License(args[1], args[2], args.ElementAtOrDefault(3));
                return 0;
            case "computerid" when args.Length <= 2:
                ComputerIdentity(args.ElementAtOrDefault(1));
                return 0;
            case "frames" when args.Length >= 2:
                // Every argument after FILE is a time in milliseconds; with none, Frames only
                // opens the movie and prints its size and length.
                Frames(args[1], args.Skip(2).Select(long.Parse));
                return 0;
            default:
                Console.Error.WriteLine("""
                    usage: Example timer INTERVAL_MS COUNT|once
                           Example power
                           Example window
                           Example bitmap IN OUT
                           Example recent [FILE...]
                           Example license NAME KEY [TOKEN-OR-OFFLINE-KEY]
                           Example computerid [OTHER-ID]
                           Example frames FILE MS...
                    """);
                // Exit code 2 marks a usage error; every handled subcommand returns 0.
                return 2;
        }
    }

    /// <summary>
    /// Waits for COUNT ticks of a periodic timer, or for the one tick of a one-shot timer.
    /// </summary>
    private static void Timer(int interval, string count)
    {
        // "once" makes a one-shot timer (AutoReset false) that is waited on for a single tick; any
        // other COUNT is parsed as the number of ticks to wait for.
        bool once = count == "once";
        int wanted = once ? 1 : int.Parse(count);
        int ticks = 0;
        var start = DateTime.Now;
        using var done = new ManualResetEventSlim();
        using var timer = new MultimediaTimer(interval) { AutoReset = !once };
        timer.Elapsed += (_, _) =>
        {
            // Interlocked keeps each tick number distinct even if two handlers overlap; done is
            // signalled when the count reaches wanted, e.g. COUNT 3 releases the wait on the third
            // tick.
            int tick = Interlocked.Increment(ref ticks);
            Console.WriteLine($"tick {tick} at {(DateTime.Now - start).TotalMilliseconds:F0} ms");
            if (tick == wanted)
                done.Set();
        };
        timer.Start();
        done.Wait();
        // After the one-shot tick, sleeping five intervals (500 ms for INTERVAL_MS 100) lets any
        // further tick be counted, so the final count shows whether the timer fired again.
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
        // DoEvents handles the pending show and focus messages so that ContainsFocus reports the
        // state before Activate.
        main.Focus();
        Application.DoEvents();
        Console.WriteLine($"before: focus on {FocusedWindow(main, dialog)}");
        Console.WriteLine($"WM_SHOWMAINAPPWINDOW = 0x{SingleInstanceHelper.WM_SHOWMAINAPPWINDOW:X4}");
        SingleInstanceHelper.Activate(main.Handle);
        // Messages are pumped twice so that those Activate leads to, and any they cause in turn,
        // are handled before focus is read again.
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
        // Two instances stand for two running programs: only settings writes, and second shows
        // whether another instance hears of the change.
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

        // Only a write can tell second anything, so the wait happens only when files are given and
        // gives up after two seconds.
        if (files.Count > 0 && !secondTold.Wait(TimeSpan.FromSeconds(2)))
            Console.WriteLine("second instance told nothing (the list did not change)");
    }

    private static void PrintList(string title, IEnumerable<string> files)
    {
        // Locking Console.Out keeps a list's title and lines together when a change event prints
        // while another list is being printed.
        lock (Console.Out)
        {
            Console.WriteLine($"{title}:");
            foreach (string file in files)
                Console.WriteLine("  " + file);
        }
    }

    /// <summary>
    /// Prints the licence state and the registration key for NAME and KEY, then tries the token
    /// or offline key when one is given.
    /// </summary>
    private static void License(string name, string key, string? tokenOrOfflineKey)
    {
        var activation = new Activation();
        Console.WriteLine($"computer id:      {activation.ComputerID}");
        Console.WriteLine($"feature level:    {activation.FeatureLevelName}");
        Console.WriteLine($"activated:        {activation.IsActivated}");
        Console.WriteLine($"max tracks:       {activation.MaxTracks}");
        Console.WriteLine($"registration key: {activation.OfflineRegistrationKey(name, key)}");
        if (tokenOrOfflineKey == null)
            return;

        // A token or key of 96 characters or more goes to ActivateLOR, a shorter one to
        // ActivateLOROffline; the state is then printed again with ActivationIssue.
        if (tokenOrOfflineKey.Length >= 96)
            activation.ActivateLOR(tokenOrOfflineKey, name, key);
        else
            activation.ActivateLOROffline(tokenOrOfflineKey, name, key);
        Console.WriteLine($"activated:        {activation.IsActivated}");
        Console.WriteLine($"activation issue: {activation.ActivationIssue}");
    }

    private static void ComputerIdentity(string? otherId)
    {
        var id = new ComputerId();
        Console.WriteLine($"this computer: {id}");
        // The match is printed only when a second id is given.
        if (otherId != null)
            Console.WriteLine($"{otherId} matches: {id.MatchesId(otherId)}");
    }

    /// <summary>
    /// Opens a movie with the grabber for its extension and saves the frame at each MS as
    /// FILE-MS.png.
    /// </summary>
    private static void Frames(string file, IEnumerable<long> milliseconds)
    {
        using IFrameGrabber grabber = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".avi" => new AviFrameGrabber(file),
            ".wmv" => new WmvFrameGrabber(file),
            _ => throw new NotSupportedException("No frame grabber for " + file),
        };
        // Open gets a five-second timeout and cannot be cancelled from here.
        grabber.Open(TimeSpan.FromSeconds(5), CancellationToken.None);
        Console.WriteLine($"{grabber.Width}x{grabber.Height}, {grabber.Duration} ms");
        foreach (long ms in milliseconds)
        {
            SKBitmap? frame = grabber.GetFrameAt(ms);
            if (frame == null)
            {
                Console.WriteLine($"{ms} ms: no frame");
                continue;
            }
            // The PNG goes next to the movie with the time appended, e.g. clip.avi at 1500 ms
            // becomes clip.avi-1500.png.
            string output = $"{file}-{ms}.png";
            using (Bitmap bitmap = frame.ToBitmap())
                bitmap.Save(output, System.Drawing.Imaging.ImageFormat.Png);
            Console.WriteLine($"{ms} ms: saved {output}");
        }
    }

    /// <summary>
    /// Names the first form that holds the focus, itself or in a child control, or "no window" when
    /// none does.
    /// </summary>
    private static string FocusedWindow(params Form[] forms) => forms.FirstOrDefault(f => f.ContainsFocus)?.Text ?? "no window";

    /// <summary>
    /// Reads an image with GDI+, converts it to Skia and back, and saves it as PNG.
    /// </summary>
    private static void ConvertBitmap(string input, string output)
    {
        using var original = new Bitmap(input);
        // Pixel (0,0) and the size are printed at each stage so that the round trip through Skia
        // can be compared by eye.
        Console.WriteLine($"GDI+ in:  {original.Width}x{original.Height}, pixel (0,0) = {original.GetPixel(0, 0)}");
        using SKBitmap skia = original.ToSKBitmap();
        Console.WriteLine($"Skia:     {skia.Width}x{skia.Height}, pixel (0,0) = {skia.GetPixel(0, 0)}");
        using Bitmap back = skia.ToBitmap();
        Console.WriteLine($"GDI+ out: {back.Width}x{back.Height}, pixel (0,0) = {back.GetPixel(0, 0)}");
        back.Save(output, System.Drawing.Imaging.ImageFormat.Png);
        Console.WriteLine($"saved {output}");
    }
}
