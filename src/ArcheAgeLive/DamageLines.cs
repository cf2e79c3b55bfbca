/*
 * Splits a detected rectangle group into separate text lines when it looks like stacked rows.
 * Member boxes are clustered by vertical center, and the split is kept only if every line passes
 * size checks. Otherwise the group is yielded unchanged.
 */
using System.Drawing;
internal static class DamageLines
{
    internal static IEnumerable<(Rectangle Bounds, Rectangle[] Members)> Split(Rectangle group, Rectangle[] members, bool separate)
    {
        if (separate && members.Length >= 4)
        {
            // This is the upper median height: with four members it takes sorted index 2. For a
            // median of 20, the group must be taller than 27 to be split.
            var median = members.Select(p => p.Height).Order().ElementAt(members.Length / 2);
            if (group.Height > median * 1.35)
            {
                var lines = new List<List<Rectangle>>();
                foreach (var part in members.OrderBy(p => p.Top + p.Height / 2.0))
                {
                    // A member joins the first line whose average center lies within 0.35 of the
                    // median, which is 7 when the median is 20.
                    var line = lines.FirstOrDefault(l =>
                        Math.Abs(l.Average(p => p.Top + p.Height / 2.0) - (part.Top + part.Height / 2.0)) <=
                        median * 0.35);
                    if (line is null) lines.Add([part]);
                    else line.Add(part);
                }

                var bounds = lines.Select(l => l.Aggregate(Rectangle.Union)).ToArray();
                // With a median of 20, each line's union box must be at most 25 tall and at least
                // 23 wide, or the split is abandoned.
                if (lines.Count >= 2 &&
                    lines.All(l => l.Count >= 2) &&
                    bounds.All(b => b.Height <= median * 1.25 && b.Width >= median * 1.15))
                {
                    for (var i = 0; i < lines.Count; i++) yield return (bounds[i], lines[i].ToArray());
                    yield break;
                }
            }
        }

        yield return (group, members);
    }
}
