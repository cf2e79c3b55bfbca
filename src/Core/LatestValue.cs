namespace ArcheAgeLive;

/// <summary>Keeps only the newest published value.</summary>
sealed class LatestValue<T> where T : class
{
    #nullable enable
    T? value;
    internal void Publish(T? next) => Interlocked.Exchange(ref value, next);
    /// <summary>
    /// Clears the slot, so each published value is taken at most once.
    /// </summary>
    internal T? Take() => Interlocked.Exchange(ref value, null);
}
