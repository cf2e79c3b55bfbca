namespace ArcheAgeLive;

static class CaptureCadence
{
    /// <summary>
    /// A likely hit cuts the 50 ms interval to 25 ms. The delay never drops below 1 ms, so 25 - 30
    /// gives 1.
    /// </summary>
    internal static int Delay(int interval, int elapsed, bool candidate)
        => Math.Max(1, (interval == 50 && candidate ? 25 : interval) - elapsed);
}
