/*
 * Checks the pure geometry helpers: widening and clipping a capture zone to the desktop, snapping
 * the panel to the game window, and LatestValue handing out only the newest item.
 */
using System.Drawing;
using Xunit;

namespace ArcheAgeLive.Tests;

public class GeometryTests
{
    static readonly Rectangle Desktop = new(0, 0, 1920, 1080);

    [Fact]
    public void ZoneIsWidenedAndClippedToTheDesktop()
    {
        // Widening adds 90 px on each side and 70 above and below: 200 by 100 at 100,100 becomes
        // 380 by 240 at 10,30.
        Assert.Equal(new Rectangle(10, 30, 380, 240), ZoneGeometry.Resolve(new(100, 100, 200, 100), Desktop, true));
        Assert.Equal(new Rectangle(100, 100, 200, 100), ZoneGeometry.Resolve(new(100, 100, 200, 100), Desktop, false));
        // Widened from 20,20 the zone would start at -70,-50, so it is cut to 0,0, ending at 310
        // and 190.
        Assert.Equal(new Rectangle(0, 0, 310, 190), ZoneGeometry.Resolve(new(20, 20, 200, 100), Desktop, true));
        // A zone 39 wide, or one entirely off the desktop, resolves to Empty.
        Assert.Equal(Rectangle.Empty, ZoneGeometry.Resolve(new(100, 100, 39, 100), Desktop, true));
        Assert.Equal(Rectangle.Empty, ZoneGeometry.Resolve(new(3000, 100, 200, 100), Desktop, true));
    }

    [Fact]
    public void PanelSnapsToNearEdgesAndFollowsTheGame()
    {
        Rectangle game = new(100, 100, 1000, 800), moved = new(300, 200, 1200, 900);
        // The panel is 5 px from the left edge and 10 px above the bottom (890 against 900), so
        // both within 20: it snaps to 100,860.
        var (near, location) = WindowAnchorPlacement.Snap(new RectangleF(105, 850, 200, 40), game, 20);
        Assert.Equal(("left", "bottom", new PointF(100, 860)), (near.Horizontal, near.Vertical, location));
        // Resolving against the moved game keeps it at the left edge, 300, and 40 above the
        // bottom, 1100.
        Assert.Equal(new PointF(300, 1060), near.Resolve(moved, 200, 40));
        var (far, stays) = WindowAnchorPlacement.Snap(new RectangleF(400, 400, 200, 40), game, 20);
        Assert.False(far.Attached);
        Assert.Equal(new PointF(400, 400), stays);
        // Unattached, the panel keeps its offset from the game's corner: 300,300 plus 300,200
        // gives 600,500.
        Assert.Equal(new PointF(600, 500), far.Resolve(moved, 200, 40));
    }

    [Fact]
    public void LatestValueGivesTheNewestOnce()
    {
        var latest = new LatestValue<string>();
        latest.Publish("a");
        latest.Publish("b");
        Assert.Equal("b", latest.Take());
        Assert.Null(latest.Take());
    }
}
