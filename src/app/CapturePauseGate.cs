namespace ArcheAgeLive;

sealed class CapturePauseGate
{
    long menuObserved = long.MinValue;
    internal void ObserveMenu(bool open, long now) => Interlocked.Exchange(ref menuObserved, open ? now : long.MinValue);
    internal bool MenuOpen(long now)
    {
        long observed = Interlocked.Read(ref menuObserved);
        // An open-menu observation expires after 2.5 s, and also if now is earlier than it.
        return observed != long.MinValue && now >= observed && now - observed <= 2500;
    }
}
