/*
 * Tests the multimedia timer's periodic and one-shot modes, and its refusal to start with a zero
 * interval. Ticks are counted with Interlocked and read with Volatile so the test sees increments
 * made by the handler.
 */
namespace ZenriVel.OS.Windows.Tests;

public class MultimediaTimerTests
{
    [Fact]
    public void PeriodicTimerTicksUntilStopped()
    {
        using var timer = new MultimediaTimer(20);
        int ticks = 0;
        timer.Elapsed += (_, _) => Interlocked.Increment(ref ticks);

        timer.Start();
        Assert.True(timer.Enabled);
        // Up to five seconds are allowed for three ticks, so a slow machine does not fail the
        // test.
        Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref ticks) >= 3, 5000));
        timer.Stop();

        Assert.False(timer.Enabled);
        int atStop = Volatile.Read(ref ticks);
        Thread.Sleep(200);
        // A tick already on its way when Stop ran may still arrive; no more after it.
        Assert.InRange(Volatile.Read(ref ticks), atStop, atStop + 1);
    }

    [Fact]
    public void OneShotTimerTicksOnce()
    {
        using var timer = new MultimediaTimer(20) { AutoReset = false };
        int ticks = 0;
        timer.Elapsed += (_, _) => Interlocked.Increment(ref ticks);

        timer.Start();
        Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref ticks) == 1, 5000));
        // The pause gives a timer that repeats by mistake time to tick again before the count is
        // checked.
        Thread.Sleep(200);

        Assert.Equal(1, ticks);
    }

    [Fact]
    public void StartThrowsWhenNoTimerCanBeSet()
    {
        // A zero interval makes Start throw and leaves the timer disabled.
        using var timer = new MultimediaTimer(0);

        Assert.Throws<Exception>(timer.Start);
        Assert.False(timer.Enabled);
    }
}
