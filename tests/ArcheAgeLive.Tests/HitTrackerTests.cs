/*
 * Exercises HitTracker with hand-built readings: which tracks become hits, which are rejected and
 * why, which are shown while still in flight, and when idle history may be cleared.
 */
using System.Drawing;
using Xunit;

namespace ArcheAgeLive.Tests;

public class HitTrackerTests
{
    /// <summary>
    /// A white reading 20 px tall whose value, vertical position, width, confidence and horizontal
    /// position can be varied.
    /// </summary>
    static Digits.Reading R(int value, int top = 100, int width = 60, float confidence = .95f, int left = 100)
        => new(value, confidence, "white", new Rectangle(left, top, width, 20));

    /// <summary>
    /// Feeds one reading per frame, flushes, and requires no hits and exactly one rejection.
    /// </summary>
    static HitTracker.Rejection Rejected(params (double At, Digits.Reading Reading)[] frames)
    {
        var tracker = new HitTracker();
        foreach (var (at, reading) in frames) tracker.Observe(at, [reading]);
        tracker.Flush();
        Assert.Empty(tracker.Hits);
        return Assert.Single(tracker.Rejections);
    }

    [Fact]
    public void UncertainReadingsAreRejectedWithTheirReason()
    {
        // The same 500 unchanged over 15 frames is persistent, alternating 500 and 600 is
        // ambiguous, and a single frame is too few readings.
        Assert.Equal("persistent_or_overlapping", Rejected(Enumerable.Range(0, 15).Select(i => (i * 100.0, R(500))).ToArray()).Reason);
        Assert.Equal("ambiguous_value", Rejected((0, R(500)), (50, R(600)), (100, R(500)), (150, R(600))).Reason);
        Assert.Equal("insufficient_repeated_readings", Rejected((0, R(700))).Reason);
    }

    [Fact]
    public void FloatingNumberIsVisibleBeforeItCompletes()
    {
        var tracker = new HitTracker();
        // The 90 rises 4 px and narrows each frame while the 400 stays still; only the rising one
        // is visible, and neither is a completed hit before Flush.
        tracker.Observe(0, [R(90, top: 100, width: 60), R(400, left: 300)]);
        tracker.Observe(50, [R(90, top: 96, width: 54), R(400, left: 300)]);
        tracker.Observe(100, [R(90, top: 92, width: 46), R(400, left: 300)]);
        Assert.Empty(tracker.Hits);
        Assert.Equal(90, Assert.Single(tracker.VisibleHits()).Value);
    }

    [Fact]
    public void SmallReadingsAndNewTracksWhenNotAllowedAreIgnored()
    {
        var tracker = new HitTracker();
        // The 7 is counted as ignored small; with allowNew false, the 500 at 900 starts no track
        // and the later 800 readings produce neither a hit nor a rejection.
        tracker.Observe(0, [R(7), R(500, left: 300)]);
        tracker.Observe(50, [R(500, left: 300), R(500, left: 900)], allowNew: false);
        tracker.Observe(100, [R(800, left: 300)], allowNew: false);
        tracker.Observe(150, [R(800, left: 300)], allowNew: false);
        tracker.Flush();
        Assert.Equal(1, tracker.IgnoredSmall);
        var hit = Assert.Single(tracker.Hits);
        Assert.Equal((500, 2), (hit.Value, hit.Samples));
        Assert.Empty(tracker.Rejections);
    }

    [Fact]
    public void IdleHistoryIsClearedOnlyWithoutHits()
    {
        var tracker = new HitTracker();
        // A lone 700 leaves a rejection, which ResetIdleHistory clears while there are no hits;
        // once a hit exists the call throws.
        tracker.Observe(0, [R(700)]);
        tracker.Flush();
        tracker.ResetIdleHistory();
        Assert.Empty(tracker.Rejections);
        tracker.Observe(1000, [R(500)]);
        tracker.Observe(1050, [R(500)]);
        tracker.Flush();
        Assert.Single(tracker.Hits);
        Assert.Throws<InvalidOperationException>(tracker.ResetIdleHistory);
    }
}
