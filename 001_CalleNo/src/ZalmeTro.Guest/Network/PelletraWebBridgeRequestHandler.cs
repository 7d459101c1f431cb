/*
 * Wraps another request handler and, only while a connect request runs, records the PC identity
 * read from that request's JSON. Code running inside that connect call can then read it through
 * the static getters. All other requests are forwarded unchanged. The getters return null outside
 * a connect call or when the unique ID asked for differs from the recorded one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalmeTro.Guest.Network;

internal sealed class PelletraWebBridgeRequestHandler : IWebBridgeRequestHandler
{
    /// <summary>
    /// AsyncLocal keeps each connect call's PC visible only to its own async flow, so concurrent
    /// connects do not see each other's values.
    /// </summary>
    private static readonly AsyncLocal<PcConnectionInfo?> CurrentPc = new();
    private readonly IWebBridgeRequestHandler _inner;

    public PelletraWebBridgeRequestHandler(IWebBridgeRequestHandler inner)
    {
        _inner = inner;
    }

    public static string? GetPcName(long uniqueId)
    {
        var current = CurrentPc.Value;
        return current?.UniqueId == uniqueId ? current.Name : null;
    }

    public static long? GetScheduleDisconnectEpoch(long uniqueId)
    {
        var current = CurrentPc.Value;
        return current?.UniqueId == uniqueId ? current.ScheduleDisconnectEpoch : null;
    }

    public async Task<string> HandleConnectAsync(string jsonData)
    {
        // The previous value is restored in the finally block, so nested or failed calls leave no
        // stale PC behind.
        var previous = CurrentPc.Value;
        CurrentPc.Value = ReadPc(jsonData);
        try
        {
            return await _inner.HandleConnectAsync(jsonData).ConfigureAwait(false);
        }
        finally
        {
            CurrentPc.Value = previous;
        }
    }

    public Task<string> HandleHealthAsync() => _inner.HandleHealthAsync();
    public Task<string> HandleStatusAsync() => _inner.HandleStatusAsync();
    public Task<string> HandleDisconnectAsync() => _inner.HandleDisconnectAsync();
    public Task<string> HandleGetPcListAsync(string jsonData) => _inner.HandleGetPcListAsync(jsonData);

    private static PcConnectionInfo? ReadPc(string jsonData)
    {
        try
        {
            var body = JObject.Parse(jsonData);
            // The name is used only when pcName is a JSON string, and it passes through the shared
            // name sanitizer.
            var name = body["pcName"]?.Type == JTokenType.String
                ? ZalmeTro.Guest.Scenes.PcNameResolver.SanitizeName(body["pcName"]!.Value<string>())
                : null;
            // The ID is taken from "uniqueId", or from "pcUniqueId" when that is absent. A
            // missing, non-numeric or non-positive ID discards the whole record, including the
            // name.
            if (!long.TryParse((body["uniqueId"] ?? body["pcUniqueId"])?.ToString(), out var uniqueId) ||
                uniqueId <= 0)
            {
                return null;
            }

            // The schedule end must be the disconnect time plus 300 seconds;
            // otherwise no schedule is used.
            long? scheduleDisconnectEpoch = null;
            // For example, a disconnect epoch of 1700000000 is kept only when scheduleEndsEpoch is
            // 1700000300.
            if (long.TryParse(body["scheduleEndsEpoch"]?.ToString(), out var scheduleEndsEpoch) &&
                long.TryParse(body["scheduleDisconnectEpoch"]?.ToString(), out var disconnectEpoch) &&
                disconnectEpoch > 0 &&
                disconnectEpoch < 253402300500L &&
                scheduleEndsEpoch == disconnectEpoch + 300)
            {
                scheduleDisconnectEpoch = disconnectEpoch;
            }

            return new PcConnectionInfo(uniqueId, name, scheduleDisconnectEpoch);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed record PcConnectionInfo(
        long UniqueId,
        string? Name,
        long? ScheduleDisconnectEpoch);
}
