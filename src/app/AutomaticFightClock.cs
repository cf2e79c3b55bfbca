namespace ArcheAgeLive;

sealed class AutomaticFightClock
{
    internal double? First { get; private set; }
    internal double Last { get; private set; }

    internal void Record(IEnumerable<double> impacts)
    {
        foreach (var impact in impacts)
        {
            // First stays null until an impact arrives, and Last starts at 0. Impacts are
            // milliseconds on the capture clock.
            First = Math.Min(First ?? impact, impact);
            Last = Math.Max(Last, impact);
        }
    }

    internal double Seconds(double now) => First is not { } first
        ? 0 : Math.Max(0, (now - first) / 1000);

    internal double CompleteSeconds => First is not { } first
        ? 0 : Math.Max(0, (Last - first) / 1000);

    /// <summary>
    /// A pending activity later than Last postpones finishing. now is in milliseconds and
    /// idleSeconds in seconds.
    /// </summary>
    internal bool ShouldFinish(double now, int idleSeconds, double? pendingActivity = null)
        => First is not null &&
            now - Math.Max(Last, pendingActivity ?? Last) >= idleSeconds * 1000;
}
