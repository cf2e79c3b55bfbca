using System.Linq;

internal sealed class HitTracker
{
    private sealed class Track
    {
        public double First, Last;
        public System.Drawing.Rectangle Box, FirstBox;
        public string Color = "";
        public List<Digits.Reading> Votes = [];
        public List<double> Times = [];

        public Track(double at, Digits.Reading reading)
        {
            First = at;
            Last = at;
            Box = reading.Box;
            FirstBox = reading.Box;
            Color = reading.Color;
        }
    }

    private readonly List<Track> tracks = [];
    public record Hit(double At, int Value, bool Critical, int Samples, float Confidence);
    public List<Hit> Hits { get; } = [];
    public int Uncertain => Rejections.Count;
    public int IgnoredSmall { get; private set; }
    public record Vote(int Value, int Samples, int HighConfidence, float AverageConfidence);
    public record Rejection(double At, double Span, string Reason, Vote[] Votes);
    public List<Rejection> Rejections { get; } = [];

    // UI confirmation is visual, unlike the history consensus. The extra grey box a moment
    // before a floating number appears can make session persistence/overlap classification
    // differ briefly; require a stable visual group and let it gain history evidence later.
    public IEnumerable<Hit> VisibleHits() => Hits.Concat(tracks.Where(VisibleConfirmation)
        .Select(t => new Hit(t.First, t.Votes[0].Value, t.Color=="gold", t.Votes.Count, t.Votes.Average(v=>v.Confidence))));

    /// <summary>
    /// Latest Last among sessions within 1300 that hold two high-confidence votes for one value or
    /// a floating consensus; null when there are none.
    /// </summary>
    public double? PendingActivity => tracks.Where(t =>
        t.Last - t.First <= 1300 &&
        (t.Votes.Where(v => v.Confidence >= 0.8f)
            .GroupBy(v => v.Value).Any(g => g.Count()>=2) || FloatingConsensus(t))).Max(t => (double?)t.Last);
    public void Reset() { tracks.Clear(); Hits.Clear(); Rejections.Clear(); IgnoredSmall=0; }
    // A still frame's health probe must not inspect an animation and erase the partly
    // assembled damage session when that animation later completes. Completed/live history
    // remains intact; only the idle Uncertain diagnostics are cleared.
    public void ResetIdleHistory()
    {
        if (Hits.Count != 0) throw new InvalidOperationException("Cannot clear active combat history");
        Rejections.Clear(); IgnoredSmall=0;
        // Sessions longer than 1300 can only be rejected as persistent, so they are dropped;
        // shorter ones may still complete.
        tracks.RemoveAll(t => t.Last - t.First > 1300);
    }

    public void Observe(double now, IEnumerable<Digits.Reading> readings, bool allowNew=true)
    {
        Expire(now);
        var assigned = new HashSet<Track>();
        var primary = new Dictionary<int, Track>();
        var all = readings.ToArray();
        var frame = all.Where(r => r.Value >= 10 && (allowNew || tracks.Any(t => t.Color == r.Color && t.Votes.Any(v => v.Value == r.Value)))).ToArray();
        // Beyond 30 a track matches only if it already has two high-confidence votes for this
        // value, or has not settled on any value with three. Nothing beyond 65 matches.
        foreach (var e in frame.SelectMany((r,i) => tracks.Where(t => t.Color==r.Color && (now-t.Last <= 400 || Updates(t,r,now))).Select(t => new {Index=i, Track=t,
            Distance=Math.Sqrt(Math.Pow(t.Box.Left+t.Box.Width/2.0-r.Box.Left-r.Box.Width/2.0,2)+Math.Pow(t.Box.Top+t.Box.Height/2.0-r.Box.Top-r.Box.Height/2.0,2))}))
            .Where(e => e.Distance <= 65 && (e.Distance <= 30 || e.Track.Votes.Count(v => v.Value==frame[e.Index].Value && v.Confidence>=0.8f)>=2 || !e.Track.Votes.Where(v=>v.Confidence>=0.8f).GroupBy(v=>v.Value).Any(g=>g.Count()>=3)))
            .OrderBy(e => e.Distance + (e.Track.Votes.Count(v => v.Value==frame[e.Index].Value && v.Confidence>=0.8f)>=1 ? 0 : 25)))
        {
            // Pairs arrive in ascending penalized distance, so this is a greedy match. Each
            // reading takes the nearest free track and no track takes two readings in one frame. A
            // track without a high-confidence vote for the value counts as 25 farther.
            if (!primary.ContainsKey(e.Index) && assigned.Add(e.Track)) primary[e.Index] = e.Track;
        }
        // Readings below 10 never form sessions, even when allowNew is false; they are only
        // counted.
        IgnoredSmall += all.Count(r => r.Value < 10);
        for (int i=0;i<frame.Length;i++)
        {
            var r=frame[i]; primary.TryGetValue(i, out var active);
            if (active is null) {
                // Without allowNew, unmatched readings are dropped and no session is split.
                if (!allowNew) continue;
                active = new Track(now, r); tracks.Add(active);
            }
            active.Last=now;active.Box=r.Box;active.Votes.Add(r);active.Times.Add(now);assigned.Add(active);
            var samples=active.Votes.Count;
            // A persistent session and a later duplicate of its value are different evidence.
            // Once a new value is stable, the earlier votes are completed as their own session.
            if (allowNew && samples>=6)
            {
                // Example: votes 5,5,5,8,8,8 give skip=3. The three 8s must span at least 100, and
                // the three high-confidence 5s are completed as their own session starting at the
                // old First.
                var skip=samples-3;
                var stable=active.Votes.Skip(skip).ToArray();
                var earlier=active.Votes.Take(skip).ToArray();
                if(stable.All(v=>v.Value==r.Value && v.Confidence>=0.8f) &&
                    active.Times[^1]-active.Times[skip]>=100 &&
                    earlier.Where(v=>v.Value!=r.Value && v.Confidence>=0.8f)
                        .GroupBy(v=>v.Value).Any(g=>g.Count()>=3)) {
                    // Box and FirstBox both come from earlier[0], so the shrink test in
                    // FloatingConsensus fails for this split-off session. It becomes a Hit only
                    // with two high-confidence winner votes.
                    var previous=new Track(active.First,earlier[0]){Last=active.Times[skip-1],
                        Votes=earlier.ToList(),Times=active.Times.Take(skip).ToList()};
                    // FirstBox is kept, so the remaining session is still measured against the box
                    // it first appeared with.
                    Complete(previous); active.First=active.Times[skip]; active.Votes=stable.ToList();
                    active.Times=active.Times.Skip(skip).ToList();
                }
            }
        }
    }
    /// <summary>
    /// Lets a reading join after a gap longer than 400 only when it has shrunk below 85% width and
    /// risen compared with an earlier high-confidence vote of the same value.
    /// </summary>
    private static bool Updates(Track t, Digits.Reading r, double now)
        => now-t.Last <= 700 && now-t.First <= 1300 && r.Confidence >= 0.8f &&
            t.Votes.Any(v => v.Value==r.Value && v.Confidence>=0.8f &&
                r.Box.Width < v.Box.Width*0.85 && r.Box.Top < v.Box.Top);
    /// <summary>
    /// Infinity exceeds every settle delay, so every session completes.
    /// </summary>
    public void Flush() => Expire(double.PositiveInfinity);
    private void Expire(double now)
    {
        // Snapshot first because Complete runs while tracks is being edited.
        foreach(var t in tracks.Where(t => now-t.Last > SettleDelay(t)).ToArray()) { tracks.Remove(t); Complete(t); }
    }
    private static int SettleDelay(Track track)
    {
        var stable=track.Votes.Where(v=>v.Confidence >= 0.8f).ToArray();
        // A session that has shrunk, risen and agreed on one value settles after 220 rather than
        // 700.
        return track.Box.Width<=track.FirstBox.Width*0.8 && track.Box.Top<track.FirstBox.Top-3 &&
            stable.Length>=3 && stable.Select(v=>v.Value).Distinct().Count()==1
                ? 220 : 700;
    }
    private static bool FloatingConsensus(Track t)
        // A lifted/shadowed culling burst displays the new damage before its completed value.
        // When all full-resolution frames already agree and the session is no longer growing,
        // do not wait for the old grey tail/value cycle. The same consensus completes even if
        // the game continues to float the value after the brief gold culling animation ends.
        => t.Votes.Count>=3 && t.Last-t.First>=100 && t.Last-t.First<=1300 &&
            t.Votes[0].Value>=100 && t.Votes.All(v=>v.Value==t.Votes[0].Value) &&
            t.Votes.Any(v=>v.Confidence>=0.8f) &&
            t.Votes.Average(v=>v.Confidence)>=0.65f &&
            t.Box.Width<=t.FirstBox.Width*0.8 && t.Box.Top<=t.FirstBox.Top-4;
    private static bool OrdinaryConsensus(Track t)
        => t.Votes.Count>=3 && t.Last-t.First>=100 && t.Last-t.First<=1300 &&
            t.Votes.All(v=>v.Value==t.Votes[0].Value && v.Confidence>=0.8f) &&
            t.Box.Width<=t.FirstBox.Width*0.8 && t.Box.Top<=t.FirstBox.Top-4;
    private static bool VisibleConfirmation(Track t) => FloatingConsensus(t) || OrdinaryConsensus(t);
    private void Complete(Track track)
    {
        var groups = track.Votes.GroupBy(r => r.Value).OrderByDescending(g=>g.Count()).ThenByDescending(g=>g.Sum(r=>r.Confidence)).ToArray();
        var winner=groups[0]; var winning=winner.Count(r=>r.Confidence>=0.8f);
        // Equal counts are a tie even though the confidence sums ordered the groups, and a tie is
        // always rejected.
        var tie = groups.Length>1 && groups[1].Count()==winner.Count();
        // A floating value can be completed before adjacent grey UI has a stable second vote.
        // Only use that relaxed path when every frame agrees and the settled die has already
        // detached/shrunk, preserving split protection for ordinary numbers above or around HP.
        if (track.Last - track.First > 1300 || (winning<2 && !FloatingConsensus(track)) || tie)
        {
            Rejections.Add(new Rejection(track.First, track.Last-track.First,
                track.Last - track.First > 1300 ? "persistent_or_overlapping" :
                    tie ? "ambiguous_value" : "insufficient_repeated_readings",
                groups.Select(v=>new Vote(v.Key,v.Count(),v.Count(r=>r.Confidence>=0.8f),
                    v.Average(r=>r.Confidence))).ToArray()));
        } else Hits.Add(new Hit(track.First, winner.Key, track.Color=="gold", winner.Count(), winner.Average(r=>r.Confidence)));
    }
}
