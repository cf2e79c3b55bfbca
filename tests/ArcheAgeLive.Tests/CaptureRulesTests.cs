/*
 * Checks three capture timing rules: when the automatic fight clock ends a fight, how the capture
 * delay shortens, and how long a seen character menu keeps capture paused.
 */
using Xunit;

namespace ArcheAgeLive.Tests;

public class CaptureRulesTests
{
    [Fact]
    public void FightFinishesAfterIdleSecondsWithoutImpacts()
    {
        var clock = new AutomaticFightClock();
        Assert.False(clock.ShouldFinish(100_000, 30));
        // Impacts at 1000 and 3000 ms: the newest plus 30 s gives the 33,000 ms boundary, and
        // seconds count from the earliest, so 4 at 5000 and 2 up to the last impact.
        clock.Record([3000, 1000]);
        Assert.False(clock.ShouldFinish(32_999, 30));
        Assert.True(clock.ShouldFinish(33_000, 30));
        // Pending activity at 10,000 keeps the fight open even at the boundary.
        Assert.False(clock.ShouldFinish(33_000, 30, pendingActivity: 10_000));
        Assert.Equal(4, clock.Seconds(5000));
        Assert.Equal(2, clock.CompleteSeconds);
    }

    [Fact]
    public void CadenceQuickensOnlyAtFiftyWithACandidate()
    {
        // With 10 elapsed, an interval of 50 waits 15 only when a candidate is pending, otherwise
        // 40; at 100 the candidate changes nothing, and the delay does not drop below 1.
        Assert.Equal(15, CaptureCadence.Delay(50, 10, true));
        Assert.Equal(40, CaptureCadence.Delay(50, 10, false));
        Assert.Equal(90, CaptureCadence.Delay(100, 10, true));
        Assert.Equal(1, CaptureCadence.Delay(50, 80, true));
    }

    [Fact]
    public void CharacterMenuStaysOpenForTwoAndAHalfSeconds()
    {
        var gate = new CapturePauseGate();
        Assert.False(gate.MenuOpen(0));
        gate.ObserveMenu(true, 1000);
        // Seen at 1000, the menu counts as open through 3500 inclusive and closed from 3501.
        Assert.True(gate.MenuOpen(3500));
        Assert.False(gate.MenuOpen(3501));
        gate.ObserveMenu(false, 2000);
        Assert.False(gate.MenuOpen(2000));
    }
}
