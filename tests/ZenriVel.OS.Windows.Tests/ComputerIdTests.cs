/*
 * Tests the computer id and its items. An id read from this machine must survive a round trip
 * through its text and compressed forms, match itself, and stop matching once its MAC address and
 * OS both differ. The theory pins down the points one item adds for every combination of present
 * and missing values. The last test covers an item's text form and the inputs it refuses.
 */
using ZenriVel.OS.Windows.WinActivation;

namespace ZenriVel.OS.Windows.Tests;

public class ComputerIdTests
{
    [Fact]
    public void IdOfThisMachineRebuildsAndMatchesOnlyItself()
    {
        var id = new ComputerId();
        string text = id.ToString();

        Assert.True(id.MacAddr.Available);
        Assert.True(id.OS.Available);
        // Rebuilding from the text, or from the compressed form, must give back the same text.
        Assert.Equal(text, new ComputerId(text).ToString());
        Assert.Equal(text, new ComputerId(id.Compress()!).ToString());
        Assert.True(id.MatchesId(text));

        // Other hardware: another MAC address and another OS.
        var other = new ComputerId(text);
        // Store replaces the values read from this machine, which makes the copy look like other
        // hardware.
        other.MacAddr.Store([1, 2, 3, 4, 5, 6]);
        other.OS.Store("other OS");
        Assert.False(id.MatchesId(other.ToString()));
        // Half of the points still match when only the MAC address differs.
        other.OS.FromString(id.OS.ToString());
        Assert.True(id.MatchesId(other.ToString()));

        Assert.False(id.MatchesId("not an id"));
        // 0A01 starts the text of the item with id 10 (0x0A); changing it to 0B01 must make the
        // text fail to match.
        Assert.False(id.MatchesId(text.Replace("0A01", "0B01")));
        // An empty id is refused with an exception instead of being counted as a mismatch.
        Assert.Throws<ArgumentNullException>(() => id.MatchesId(""));
    }

    /// <summary>
    /// Both present: the weight of 2 is possible, and it is earned only when the values are equal.
    /// One side missing: 2 is possible, earned only when missing counts as a match. Both missing: 1
    /// of 1, or 2 of 2 when missing counts as a match.
    /// </summary>
    [Theory]
    // available here, value here, available there, value there, missing is a match, match points, possible points
    [InlineData(true, "A", true, "A", false, 2.0, 2.0)]
    [InlineData(true, "A", true, "B", false, 0.0, 2.0)]
    [InlineData(true, "A", false, null, false, 0.0, 2.0)]
    [InlineData(true, "A", false, null, true, 2.0, 2.0)]
    [InlineData(false, null, true, "B", false, 0.0, 2.0)]
    [InlineData(false, null, false, null, false, 1.0, 1.0)]
    [InlineData(false, null, false, null, true, 2.0, 2.0)]
    public void CalculateMatchScoresEachCase(bool hereAvailable, string? here, bool thereAvailable, string? there, bool missingIsMatch, double match, double possible)
    {
        // Both items have id 10 and weight 2.0; the third argument decides whether a value missing
        // on one side scores as a match.
        var item = new ComputerIdItem(10, 2.0, missingIsMatch);
        var other = new ComputerIdItem(10, 2.0, missingIsMatch);
        if (hereAvailable)
            item.Store(here!);
        if (thereAvailable)
            other.Store(there!);
        double matchPoints = 0, possiblePoints = 0;

        item.CalculateMatch(other, ref matchPoints, ref possiblePoints);

        Assert.Equal((match, possible), (matchPoints, possiblePoints));
    }

    [Fact]
    public void MismatchedItemsAndBadTextAreRejected()
    {
        var item = new ComputerIdItem(10, 2.0, false);
        double matchPoints = 0, possiblePoints = 0;

        // Items with different ids cannot be compared.
        Assert.Throws<InvalidOperationException>(() => item.CalculateMatch(new ComputerIdItem(9, 2.0, false), ref matchPoints, ref possiblePoints));
        // The texts with the short 0A0100, the id 0B or the second byte 02 give ArgumentException;
        // non-hex value digits give FormatException.
        Assert.Throws<ArgumentException>(() => item.FromString("0A0100"));
        Assert.Throws<ArgumentException>(() => item.FromString("0B010000"));
        Assert.Throws<ArgumentException>(() => item.FromString("0A020000"));
        Assert.Throws<FormatException>(() => item.FromString("0A01ZZZZ"));
        // Empty values are refused and leave the item unavailable.
        Assert.Throws<ArgumentException>(() => item.Store([]));
        Assert.Throws<ArgumentException>(() => item.Store(""));
        Assert.False(item.Available);

        // After the 0A01 header the rest is the value, so 03FF gives the bytes 0x03 and 0xFF.
        item.FromString("0A0103FF");
        Assert.True(item.Available);
        Assert.Equal(new byte[] { 0x03, 0xFF }, item.Value);
    }
}
