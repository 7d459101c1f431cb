using System.Diagnostics;

namespace ZalmeTro.Network.Protocol;

/// <summary>
/// Client/server clock alignment learnt from the TimeSync exchange.
/// The offset is server time minus client time, in milliseconds.
/// </summary>
public static class TimeSync
{
    private static readonly long BaseUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private static readonly long BaseTimestamp = Stopwatch.GetTimestamp();

    private static long _serverTimeOffsetMs;

    /// <summary>
    /// Current client time in Unix milliseconds.
    /// </summary>
    public static long GetCurrentUnixMs()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Current client time in Unix milliseconds with sub-millisecond resolution (monotonic, Stopwatch based).
    /// </summary>
    public static double GetHighPrecisionUnixMs()
    {
        return BaseUnixMs + Stopwatch.GetElapsedTime(BaseTimestamp).TotalMilliseconds;
    }

    /// <summary>
    /// Converts a client Unix time (ms) to the server clock (ms).
    /// </summary>
    public static long ClientToServerTime(long clientUnixMs)
    {
        return clientUnixMs + Interlocked.Read(ref _serverTimeOffsetMs);
    }

    /// <summary>
    /// Milliseconds elapsed between two Unix microsecond timestamps (negative when end is before start).
    /// </summary>
    public static double CalculateLatencyMsFromUs(long startUnixUs, long endUnixUs)
    {
        return (endUnixUs - startUnixUs) / 1000.0;
    }

    /// <summary>
    /// Sets the offset from a server time sample taken when the reply arrived (no round trip known).
    /// </summary>
    public static void SetServerTimeOffset(long serverTimeMs, long clientReceiveTimeMs)
    {
        Interlocked.Exchange(ref _serverTimeOffsetMs, serverTimeMs - clientReceiveTimeMs);
    }

    /// <summary>
    /// Sets the offset from a request/response exchange, taking the server sample at the
    /// midpoint of the round trip. Returns the round trip time in milliseconds.
    /// </summary>
    public static long SetServerTimeOffsetFromExchange(long serverTimeMs, long clientSendTimeMs, long clientReceiveTimeMs)
    {
        long roundTripTimeMs = clientReceiveTimeMs - clientSendTimeMs;
        long clientMidpointMs = clientSendTimeMs + roundTripTimeMs / 2;
        Interlocked.Exchange(ref _serverTimeOffsetMs, serverTimeMs - clientMidpointMs);
        return roundTripTimeMs;
    }

    public static long GetServerTimeOffsetMs()
    {
        return Interlocked.Read(ref _serverTimeOffsetMs);
    }

    public static void Reset()
    {
        Interlocked.Exchange(ref _serverTimeOffsetMs, 0);
    }
}
