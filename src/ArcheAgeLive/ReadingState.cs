/*
 * Immutable reading snapshot whose totals are computed from its hits.
 */
using System.Collections.Generic;
using System.Linq;

namespace ArcheAgeLive;

record ReadingState(double Seconds, List<DamageHit> Hits, int Rejected, int Frames, string Status, int FrameMs = 0, string? Character = null) {
    public long Total => Hits.Sum(h => h.Value);
    /// <summary>
    /// At is in milliseconds: with Seconds 10, first hit at 4000 and Total 2000, Dps is 2000 / 6 ≈
    /// 333; the divisor is at least 1.
    /// </summary>
    public double Dps => Hits.Count == 0 ? 0 : Total / Math.Max(1.0, Seconds - Hits.Min(h => h.At) / 1000.0);
}
