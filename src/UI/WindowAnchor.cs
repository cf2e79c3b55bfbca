using System.Drawing;

namespace ArcheAgeLive;

/// <summary>A panel placement relative to the ArcheAge window.</summary>
record WindowAnchorPlacement(string Horizontal, string Vertical, double OffsetX, double OffsetY)
{
    #nullable enable
    /// <summary>
    /// An empty side string means that axis keeps its stored offset instead of following an edge.
    /// </summary>
    internal bool Attached => Horizontal.Length > 0 || Vertical.Length > 0;

    /// <summary>
    /// Each axis snaps to the nearer game edge within threshold, with ties going to left or top.
    /// Offsets are always relative to the game's top-left; for example, panel X 105, game Left 100
    /// and threshold 10 give "left" and offset 0.
    /// </summary>
    internal static (WindowAnchorPlacement Placement, PointF Location) Snap(RectangleF panel,
        Rectangle game, float threshold)
    {
        string x = "", y = "";
        float bestX = panel.X, bestY = panel.Y;
        float left = Math.Abs(panel.Left - game.Left), right = Math.Abs(panel.Right - game.Right);
        float top = Math.Abs(panel.Top - game.Top), bottom = Math.Abs(panel.Bottom - game.Bottom);
        if (Math.Min(left, right) <= threshold)
        {
            x = left <= right ? "left" : "right";
            bestX = x == "left" ? game.Left : game.Right - panel.Width;
        }
        if (Math.Min(top, bottom) <= threshold)
        {
            y = top <= bottom ? "top" : "bottom";
            bestY = y == "top" ? game.Top : game.Bottom - panel.Height;
        }
        return (new(x, y, bestX - game.Left, bestY - game.Top), new(bestX, bestY));
    }

    internal PointF Resolve(Rectangle game, float width, float height)
        => new(Horizontal == "left" ? game.Left : Horizontal == "right" ? game.Right - width : game.Left + (float)OffsetX,
            Vertical == "top" ? game.Top : Vertical == "bottom" ? game.Bottom - height : game.Top + (float)OffsetY);
}
