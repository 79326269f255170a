/*
 * Unique, increasing long ids: the milliseconds since the Unix epoch shifted left by 12 bits, and
 * one more than the last id whenever the clock has not moved past it.
 */
namespace DalviZa.Platform.Utils;

public static class IdWorker
{
    private static long _lastId;

    public static long NextId()
    {
        while (true)
        {
            var last = Interlocked.Read(ref _lastId);
            var next = Math.Max(last + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() << 12);
            if (Interlocked.CompareExchange(ref _lastId, next, last) == last)
            {
                return next;
            }
        }
    }
}
