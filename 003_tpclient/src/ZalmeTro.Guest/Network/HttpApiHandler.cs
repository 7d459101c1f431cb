/*
 * Serves the local web bridge's HTTP endpoints: health, connect, disconnect, status, server list
 * and PC list. Each turns JSON request bodies into calls on the injected product runtime, gateway
 * and scene facades, then returns a serialized JSON string; most handlers turn exceptions into
 * INTERNAL_ERROR replies. Connect first resets the previous session, then either connects through
 * the lobby scene or asks the gateway for connect info, picks an IP, records a transition cursor
 * keyed by session token and starts the screen scene. DisconnectAsync posts a callback that takes
 * the next state version from that token's cursor and sends it in both the payload meta and the
 * headers. Cursors live in one static dictionary behind one lock, shared by all instances, so a
 * connect must register a cursor before later callbacks can carry session metadata.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using System.Net.Http;
using System.Text;

using System.Threading.Tasks;
using ZalmeTro.Guest.Config;
using ZalmeTro.Guest.Logging;

namespace ZalmeTro.Guest.Network;

public class HttpApiHandler : IWebBridgeRequestHandler
{
    /// <summary>
    /// Sent as the client header on every callback request built by CreateCallbackRequest.
    /// </summary>
    private const string CallbackClientId = "guest3";
    private readonly IWebBridgeProductRuntime _productRuntime;
    private readonly IWebBridgeGatewayFacade _gateway;
    private readonly IWebBridgeSceneFacade _scene;
    /// <summary>
    /// Set once in the constructor; HandleHealthAsync reports uptime in whole seconds measured from
    /// it.
    /// </summary>
    private readonly DateTime _startTime;
    /// <summary>
    /// Default lease window. It is used when the gateway gives no parseable expiry, and each
    /// snapshot reservation moves the cursor's expiry this many seconds past now.
    /// </summary>
    private const int TransitionLeaseDurationSeconds = 90;
    /// <summary>
    /// One static client shared by all instances, so callback requests reuse a single connection
    /// pool; per-request headers go on each HttpRequestMessage, not on the client.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient();
    /// <summary>
    /// Guards TransitionByToken; every read and write of that dictionary happens inside this lock
    /// because handlers may run concurrently.
    /// </summary>
    private static readonly object TransitionLock = new();
    /// <summary>
    /// Maps a trimmed session token to its transition cursor. The ordinal comparer makes tokens
    /// that differ only in case separate entries.
    /// </summary>
    private static readonly Dictionary<string, HttpApiTransitionCursor> TransitionByToken = new(StringComparer.Ordinal);

    /// <summary>
    /// Carries the structured gateway decision through the TaskCompletionSource fault, so
    /// HandleConnectAsync can tell it apart from a plain error string after unwrapping with
    /// GetBaseException.
    /// </summary>
    private sealed class GatewayDecisionException : Exception
    {
        /// <summary>
        /// The base message falls back from Message to Error to a fixed text, so the exception
        /// message is never null.
        /// </summary>
        public GatewayDecisionException(WebBridgeGatewayDecisionError detail)
            : base(detail.Message ?? detail.Error ?? "Gateway decision error")
        {
            Detail = detail;
        }

        public WebBridgeGatewayDecisionError Detail { get; }
    }

    public HttpApiHandler(
        IWebBridgeProductRuntime productRuntime,
        IWebBridgeGatewayFacade gateway,
        IWebBridgeSceneFacade scene)
    {
        _productRuntime = productRuntime;
        _gateway = gateway;
        _scene = scene;
        _startTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Maps a structured gateway decision to an error reply. Lease expiry is checked first across
    /// three fields, so any mention of LEASE_EXPIRED gives the fixed lease-expired reply whatever
    /// the block reason says.
    /// </summary>
    private static WebBridgeErrorResponse BuildGatewayDecisionErrorResponse(WebBridgeGatewayDecisionError detail)
    {
        if (IsLeaseExpiredError(detail.CanonicalBlockReason) ||
            IsLeaseExpiredError(detail.Error) ||
            IsLeaseExpiredError(detail.Message))
        {
            return BuildLeaseExpiredErrorResponse();
        }

        // The block reason wins over Error for the code; for example, reason null and Error " ABC
        // " give code "ABC" after Trim. A whitespace-only value trims to empty and falls back
        // below.
        var errorCode = (detail.CanonicalBlockReason ?? detail.Error ?? "GATEWAY_ERROR").Trim();
        if (string.IsNullOrWhiteSpace(errorCode))
        {
            errorCode = "GATEWAY_ERROR";
        }

        // The message prefers Message, then Error, so when only Error is set it becomes both the
        // code and the message.
        var message = (detail.Message ?? detail.Error ?? "Gateway error").Trim();
        if (string.IsNullOrWhiteSpace(message))
        {
            message = "Gateway error";
        }

        return new WebBridgeErrorResponse(errorCode, message);
    }

    /// <summary>
    /// Case-insensitive substring test, so "lease_expired: x" and "ERR_LEASE_EXPIRED" both match.
    /// Null or blank returns false before IndexOf runs.
    /// </summary>
    private static bool IsLeaseExpiredError(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value.IndexOf("LEASE_EXPIRED", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Fixed code with a user-facing Korean message asking the user to refresh the page and, if it
    /// happens again, to turn on automatic Windows date and time sync.
    /// </summary>
    private static WebBridgeErrorResponse BuildLeaseExpiredErrorResponse()
    {
        return new WebBridgeErrorResponse(
            "LEASE_EXPIRED",
            "접속 요청이 만료되었습니다. 페이지를 새로고침한 뒤 다시 시도해 주세요. 반복되면 Windows 날짜/시간 자동 설정을 켜고 시간 동기화를 먼저 확인해 주세요.");
    }

    /// <summary>
    /// Always reports status ok. Uptime is truncated to whole seconds since construction (90.9 s
    /// elapsed reports 90), and the timestamp is UTC printed without an offset.
    /// </summary>
    public Task<string> HandleHealthAsync()
    {
        var response = new WebBridgeHealthResponse
        {
            Status = "ok",
            Version = "1.0.0",
            Uptime = (int)(DateTime.UtcNow - _startTime).TotalSeconds,
            Timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
        };

        return Task.FromResult(WebBridgeJson.Serialize(response));
    }

    /// <summary>
    /// Validates the body, drops the previous session's cursor and remote state, confirms no update
    /// is pending, then branches on the current scene. A screen with a live transport is refused, a
    /// stale screen is sent home first, a lobby connects directly, and anything else goes through
    /// the gateway. Early exits return serialized error objects; exceptions reach the outer catch
    /// as INTERNAL_ERROR carrying the exception message.
    /// </summary>
    public async Task<string> HandleConnectAsync(string requestBody)
    {
        try
        {
            Console.WriteLine("[HttpApi] Connect request received");

            if (string.IsNullOrWhiteSpace(requestBody))
            {
                return WebBridgeJson.Serialize(new WebBridgeErrorResponse("INVALID_REQUEST", "Request body is empty"));
            }

            // A body that is not valid JSON throws here and is reported by the outer catch. A JSON
            // literal null leaves data null, and the null-conditional reads below then report
            // uniqueId as missing.
            var data = JsonConvert.DeserializeObject<JObject>(requestBody);
            var uniqueIdStr = data?["uniqueId"]?.ToString();
            var token = data?["token"]?.ToString();
            // loginId falls back to userId when loginId is absent.
            var loginId = data?["loginId"]?.ToString() ?? data?["userId"]?.ToString();
            var franchiseId = data?["franchiseId"]?.ToString();
            // Only this exact franchise id turns on inside-IP selection and passes inside IPs to
            // the screen scene as fallbacks. Any other or missing id keeps the gateway's public
            // IP.
            bool allowInsideIp = string.Equals(franchiseId, "12345", StringComparison.OrdinalIgnoreCase);

            if (string.IsNullOrEmpty(uniqueIdStr))
            {
                return WebBridgeJson.Serialize(new WebBridgeErrorResponse("INVALID_REQUEST", "uniqueId is required"));
            }

            // uniqueId must parse as a long; text such as "12a", or a number beyond long range,
            // returns INVALID_UNIQUE_ID.
            if (!long.TryParse(uniqueIdStr, out long uniqueId))
            {
                return WebBridgeJson.Serialize(new WebBridgeErrorResponse("INVALID_UNIQUE_ID", "Invalid uniqueId format"));
            }

            Console.WriteLine($"[HttpApi] Connecting to UniqueId: {uniqueId}");

            // The previous token's cursor is dropped before the reset, so a later disconnect
            // callback for the old token finds no state version or lease to reuse.
            var lastSessionToken = _productRuntime.LastActiveSessionToken;
            if (!string.IsNullOrWhiteSpace(lastSessionToken))
            {
                ClearTransitionCursor(lastSessionToken);
            }

            // Clears the active session token but keeps the login id, and tags the reset with a
            // reason that includes the unique id.
            _productRuntime.ResetRemoteSessionState(
                clearActiveSessionToken: true,
                preserveLoginIdForWebSession: true,
                reason: $"http_connect:{uniqueId}");

            // A false result ends the request with UPDATE_STARTED and a Korean message saying the
            // client is closing to apply an update.
            if (!await _productRuntime.EnsureUpdateReadyBeforeConnectAsync($"http_connect:{uniqueId}").ConfigureAwait(false))
            {
                return WebBridgeJson.Serialize(new WebBridgeErrorResponse("UPDATE_STARTED", "업데이트를 적용하기 위해 Guest3를 종료합니다."));
            }

            if (!string.IsNullOrWhiteSpace(loginId))
            {
                Console.WriteLine("[HttpApi] loginId provided: " + loginId);
            }

            var currentScene = _scene.GetState();
            // A screen scene that is disconnecting, or that is connected with a live transport,
            // blocks a new connect. Only a screen whose transport has dropped is torn down by
            // switching home.
            if (currentScene.Kind == WebBridgeSceneKind.Screen)
            {
                if (currentScene.ScreenDisconnecting ||
                    (currentScene.ScreenConnected && currentScene.ScreenTransportConnected))
                {
                    Console.WriteLine("[HttpApi] Already connected to another server");
                    return WebBridgeJson.Serialize(new WebBridgeErrorResponse("ALREADY_CONNECTED", "Operation failed"));
                }

                Console.WriteLine("[HttpApi] ScreenScene transport is inactive; allowing new connect");
                try
                {
                    await _scene.SwitchToHomeAsync().ConfigureAwait(false);
                    // Short pause after switching home; errors from the switch are swallowed so
                    // recovery goes on. currentScene still holds the screen snapshot, so the lobby
                    // branch below is skipped and the gateway path runs.
                    await Task.Delay(150).ConfigureAwait(false);
                }
                catch
                {
                    // Ensure stale ScreenScene is torn down before recovery connect.
                }
            }

            if (currentScene.Kind == WebBridgeSceneKind.Lobby)
            {
                Console.WriteLine($"[HttpApi] Requesting LobbyScene to connect...");
                // The lobby path resolves the server on its own. A failed result is reported as
                // SERVER_NOT_FOUND, with no gateway fallback.
                var lobbyResult = await _scene.ConnectFromLobbyAsync(uniqueId).ConfigureAwait(false);

                if (lobbyResult.Success)
                {
                    Log.Info($"[HttpApi] Connection initiated successfully");
                    return WebBridgeJson.Serialize(new WebBridgeConnectResponse
                    {
                        Success = true,
                        Message = "Connection started",
                        UniqueId = uniqueIdStr,
                        ServerName = lobbyResult.ServerName,
                        PcNumber = lobbyResult.PcNumber
                    });
                }
                else
                {
                    Log.Warning("[HttpApi] Server not found");
                    return WebBridgeJson.Serialize(new WebBridgeErrorResponse("SERVER_NOT_FOUND", "Operation failed"));
                }
            }

            Console.WriteLine($"[HttpApi] Not in LobbyScene ({currentScene.Name ?? "null"}), trying Gateway connection...");

            // The gateway path needs a live connection, so one reconnect is tried. A false result,
            // or a gateway still disconnected after it, counts as failure.
            if (!_gateway.IsConnected)
            {
                Console.WriteLine("[HttpApi] Gateway not connected, attempting reconnection...");
                try
                {
                    var connected = await _gateway.EnsureConnectedAsync().ConfigureAwait(false);
                    if (!connected || !_gateway.IsConnected)
                    {
                        Console.WriteLine("[HttpApi] Gateway reconnection failed");
                        return WebBridgeJson.Serialize(new WebBridgeErrorResponse("GATEWAY_NOT_CONNECTED", "Gateway error"));
                    }
                    Log.Info("[HttpApi] Gateway reconnected successfully");
                }
                catch (Exception reconnectEx)
                {
                    Console.WriteLine($"[HttpApi] Gateway reconnection error: {reconnectEx.Message}");
                    return WebBridgeJson.Serialize(new WebBridgeErrorResponse("GATEWAY_ERROR", "Gateway error"));
                }
            }

            // Clears leftover per-connect gateway state before the new request is issued.
            _gateway.ResetTransientConnectState("http_connect");

            Console.WriteLine($"[HttpApi] Requesting Gateway for PC info: {uniqueId}");
            Console.WriteLine($"[HttpApi] Session token: {(string.IsNullOrEmpty(token) ? "None" : "provided")}");

            // RunContinuationsAsynchronously keeps the gateway's callback thread from running the
            // rest of this method inline when it completes the task.
            var tcs = new TaskCompletionSource<WebBridgeGatewayConnectInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The detail callback sets this and the error callback reads it, so the detail must
            // arrive before the error string for the structured path to be taken.
            WebBridgeGatewayDecisionError? gatewayDecisionError = null;

            // Success completes the task, error faults it (wrapping the detail if already
            // captured), and detail only stores it. The Try* calls ignore any second completion.
            // The subscription is disposed when the method returns.
            using var subscription = _gateway.RequestConnectWithAuth(
                uniqueId,
                token ?? "",
                (WebBridgeGatewayConnectInfo info) => tcs.TrySetResult(info),
                (string error) => tcs.TrySetException(gatewayDecisionError != null
                    ? new GatewayDecisionException(gatewayDecisionError)
                    : new Exception(error)),
                (WebBridgeGatewayDecisionError detail) => gatewayDecisionError = detail);

            // Caps the wait at 5 seconds. On timeout the method returns at once and a later
            // gateway reply only completes an unobserved task.
            var timeoutTask = Task.Delay(5000);
            var completedTask = await Task.WhenAny(tcs.Task, timeoutTask).ConfigureAwait(false);

            if (completedTask != tcs.Task)
            {
                Console.WriteLine("[HttpApi] Gateway timeout");
                return WebBridgeJson.Serialize(new WebBridgeErrorResponse("TIMEOUT", "Gateway error"));
            }

            if (tcs.Task.IsFaulted)
            {
                // GetBaseException unwraps the AggregateException to the exception given to
                // TrySetException.
                var faultException = tcs.Task.Exception?.GetBaseException();
                var error = faultException?.Message ?? "Unknown error";
                Console.WriteLine($"[HttpApi] Gateway error: {error}");

                if (faultException is GatewayDecisionException decisionException)
                {
                    var detail = decisionException.Detail;
                    Console.WriteLine($"[HttpApi] Structured decision error: code={detail.CanonicalBlockReason ?? detail.Error ?? "-"}, source={detail.FinalDecisionSource ?? "-"}, retriable={(detail.Retriable ? "1" : "0")}");

                    // NO_TIME_BALANCE is the only structured error not returned directly. Its
                    // message replaces the error text, and the string checks below then decide the
                    // reply from that text.
                    if (string.Equals(detail.Error, "NO_TIME_BALANCE", StringComparison.OrdinalIgnoreCase))
                    {
                        error = detail.Message ?? error;
                    }
                    else
                    {
                        return WebBridgeJson.Serialize(BuildGatewayDecisionErrorResponse(detail));
                    }
                }

                // A substring match shows the warning and opens the charge page before replying.
                if (error.Contains("NO_TIME_BALANCE"))
                {
                    Log.Warning("[HttpApi] No time balance, redirecting to charge page");
                    _productRuntime.ShowNoTimeBalanceWarningAndOpenChargePage();
                    return WebBridgeJson.Serialize(new WebBridgeErrorResponse("NO_TIME_BALANCE", "Operation failed"));
                }

                // Lease expiry found in a plain error string maps to the same fixed reply as the
                // structured path.
                if (IsLeaseExpiredError(error))
                {
                    Log.Warning("[HttpApi] Lease expired while handling connect request");
                    return WebBridgeJson.Serialize(BuildLeaseExpiredErrorResponse());
                }

                // Any other failure returns GATEWAY_ERROR with the raw error text as the message.
                return WebBridgeJson.Serialize(new WebBridgeErrorResponse("GATEWAY_ERROR", error));
            }

            // The task finished without a fault on this path, so Result returns at once without
            // blocking.
            var connectInfo = tcs.Task.Result;
            // The gateway-resolved token wins over the one from the web request. The cursor is
            // registered under that token so later disconnect callbacks using it find the cursor.
            var connectToken = !string.IsNullOrWhiteSpace(connectInfo.Token) ? connectInfo.Token : token;
            RegisterTransitionCursor(connectToken, connectInfo.SessionId, connectInfo.LeaseId, connectInfo.LeaseExpiresAt);
            Console.WriteLine($"[HttpApi] ConnectInfo.AllowedMinutes = {connectInfo.AllowedMinutes}");
            Console.WriteLine($"[HttpApi] ConnectInfo.DeviceEpoch = {connectInfo.DeviceEpoch?.ToString() ?? "-"}, FinalDecisionSource={connectInfo.FinalDecisionSource ?? "-"}, CanonicalBlockReason={connectInfo.CanonicalBlockReason ?? "-"}");

            // Defaults to the public IP; only the inside-IP branch below replaces it.
            var selectedIp = connectInfo.Ip;

            if (!allowInsideIp)
            {
                Console.WriteLine($"[HttpApi] FranchiseId={franchiseId ?? "(none)"}: inside IP disabled, using PublicIp: {selectedIp}:{connectInfo.Port}");
            }
            else if (!string.IsNullOrEmpty(connectInfo.Ip) && connectInfo.Ip.StartsWith("192.168.0."))
            {
                Console.WriteLine("[HttpApi] PublicIp is private (192.168.0.x): " + connectInfo.Ip + ", checking InsideIp");
                if (!string.IsNullOrEmpty(connectInfo.InsideIp))
                {
                    if (connectInfo.InsideIp.Contains(','))
                    {
                        // Entries are trimmed before the prefix test, so spaces after commas do
                        // not hide a match; the first matching entry wins.
                        var ips = connectInfo.InsideIp.Split(',');
                        Console.WriteLine("[HttpApi] Multiple InsideIPs found: " + connectInfo.InsideIp);
                        bool found192168 = false;
                        foreach (var ipEntry in ips)
                        {
                            var ip = ipEntry.Trim();
                            if (ip.StartsWith("192.168.0."))
                            {
                                selectedIp = ip;
                                Console.WriteLine($"[HttpApi] Found 192.168.0.x in InsideIp: {selectedIp}:{connectInfo.Port}");
                                found192168 = true;
                                break;
                            }
                        }
                        if (!found192168)
                        {
                            // With no match, the first entry is used after trimming.
                            selectedIp = ips[0].Trim();
                            Console.WriteLine($"[HttpApi] No 192.168.0.x in InsideIp, using first: {selectedIp}:{connectInfo.Port}");
                        }
                    }
                    else
                    {
                        selectedIp = connectInfo.InsideIp;
                        Console.WriteLine($"[HttpApi] Using single InsideIp: {selectedIp}:{connectInfo.Port}");
                    }
                }
                else
                {
                    Console.WriteLine($"[HttpApi] No InsideIp available, using PublicIp: {selectedIp}:{connectInfo.Port}");
                }
            }
            else
            {
                Console.WriteLine($"[HttpApi] PublicIp is public, using it: {selectedIp}:{connectInfo.Port}");
            }

            Console.WriteLine($"[HttpApi] Got PC info from Gateway - PublicIp={connectInfo.Ip}, InsideIp={connectInfo.InsideIp}, Port={connectInfo.Port}");
            // Tells the runtime about the pending connection (login id, server name or "Unknown",
            // PC number and allowed minutes) before the screen scene starts.
            _productRuntime.NotifyRemoteConnecting(
                loginId,
                connectInfo.Name ?? "Unknown",
                connectInfo.LoginNum,
                connectInfo.AllowedMinutes);

            Console.WriteLine($"[HttpApi] Switching to ScreenScene with IP: {selectedIp}:{connectInfo.Port}, PC #{connectInfo.LoginNum}");
            Console.WriteLine("[HttpApi] Session token source: " + (string.IsNullOrEmpty(connectInfo.Token) ? "web_request" : "gateway_resolved"));

            // Passes the chosen IP, the full connect info and the effective token to the screen
            // scene; inside IPs are offered as fallbacks only when inside-IP use is enabled. The
            // reply that follows reports that the connection has started.
            _scene.StartScreen(new WebBridgeScreenStartRequest
            {
                SelectedIp = selectedIp,
                ConnectInfo = connectInfo,
                EffectiveSessionToken = connectToken,
                LoginId = loginId,
                FallbackIpsCsv = allowInsideIp ? connectInfo.InsideIp : null,
                ProductVersion = _productRuntime.ProductVersion
            });

            // Reports the gateway's target unique id plus both the public and inside IPs next to
            // the one selected.
            var response = new WebBridgeConnectResponse
            {
                Success = true,
                Message = "Connection started",
                UniqueId = connectInfo.TargetUniqueId.ToString(),
                ServerName = connectInfo.Name ?? "Unknown",
                Ip = selectedIp,
                PublicIp = connectInfo.Ip,
                InsideIp = connectInfo.InsideIp,
                Port = connectInfo.Port
            };

            return WebBridgeJson.Serialize(response);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[HttpApi] Connect error: {ex.Message}");
            return WebBridgeJson.Serialize(new WebBridgeErrorResponse("INTERNAL_ERROR", ex.Message));
        }
    }

    /// <summary>
    /// The bool from DisconnectCurrentScreen decides the reply: true reports Disconnected, false
    /// gives NOT_CONNECTED, and exceptions become INTERNAL_ERROR.
    /// </summary>
    public Task<string> HandleDisconnectAsync()
    {
        try
        {
            if (_scene.DisconnectCurrentScreen())
            {
                Console.WriteLine("[HttpApi] Disconnecting from server...");
                return Task.FromResult(WebBridgeJson.Serialize(new WebBridgeMessageResponse(true, "Disconnected")));
            }

            return Task.FromResult(WebBridgeJson.Serialize(new WebBridgeErrorResponse("NOT_CONNECTED", "Operation failed")));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[HttpApi] Disconnect error: {ex.Message}");
            return Task.FromResult(WebBridgeJson.Serialize(new WebBridgeErrorResponse("INTERNAL_ERROR", ex.Message)));
        }
    }

    private static bool IsPrivateIp(string ipAddress)
    {
        if (string.IsNullOrEmpty(ipAddress))
            return false;

        try
        {
            var parts = ipAddress.Split('.');
            if (parts.Length != 4)
                return false;

            if (!byte.TryParse(parts[0], out byte first))
                return false;
            if (!byte.TryParse(parts[1], out byte second))
                return false;

            if (first == 10)
                return true;
            if (first == 172 && second >= 16 && second <= 31)
                return true;
            if (first == 192 && second == 168)
                return true;

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Posts a disconnect callback for the session token; an empty token counts as success and
    /// sends nothing. It returns true only for a 2xx response whose JSON has success true. Other
    /// statuses, other bodies and any exception, including bad JSON, log a warning and return
    /// false.
    /// </summary>
    public async Task<bool> DisconnectAsync(
        string sessionToken,
        string disconnectReason = "user",
        string? eventId = null,
        string? idempotencyKey = null,
        int attempt = 1)
    {
        try
        {
            if (string.IsNullOrEmpty(sessionToken))
            {
                Console.WriteLine("[Disconnect] No session token, skipping API call");
                return true;
            }

            var apiUrl = AppConstants.DisconnectUrl;

            // A caller-supplied event id is reused as given. The attempt id is built from the
            // event id, so calls with the same event id send the same attempt id.
            var resolvedEventId = eventId ?? CreateCallbackEventId("disconnect_tcp");
            var attemptId = "attempt-disconnect-" + resolvedEventId;
            var payload = new Dictionary<string, object>
            {
                ["sessionToken"] = sessionToken,
                ["disconnect_reason"] = disconnectReason
            };
            // Reserves the next state version from this token's cursor, if there is one, and adds
            // a meta object to the payload. The same out values feed the headers below, so body
            // and headers agree.
            payload = BuildTransitionPayload(
                sessionToken,
                payload,
                resolvedEventId,
                attemptId,
                out var transitionSessionId,
                out var transitionStateVersion,
                out var transitionLeaseId,
                out var transitionLeaseExpiresAtUtc,
                out var hasTransitionMeta);
            // Attempt 1 means retry count 0; an attempt of 0 or less also gives 0.
            var retryCount = Math.Max(0, attempt - 1);
            LogCallbackContext("Disconnect", resolvedEventId, attemptId, retryCount, "request");

            using var requestMessage = CreateCallbackRequest(
                apiUrl,
                payload,
                "disconnect_tcp",
                resolvedEventId,
                idempotencyKey,
                attempt,
                attemptId,
                retryCount);
            ApplyTransitionHeaders(
                requestMessage,
                hasTransitionMeta,
                transitionSessionId,
                transitionStateVersion,
                transitionLeaseId,
                transitionLeaseExpiresAtUtc);
            // No cancellation token is passed, so HttpClient's default timeout limits the wait.
            var response = await _httpClient.SendAsync(requestMessage).ConfigureAwait(false);
            var responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                // Parsed only for 2xx responses; malformed JSON throws here and the catch reports
                // it as a failure.
                dynamic result = JsonConvert.DeserializeObject<dynamic>(responseText)!;
                if (result.success == true)
                {
                    Log.Info($"[Disconnect] Session disconnected successfully (reason: {disconnectReason})");
                    return true;
                }
            }

            Log.Warning($"[Disconnect] Failed: {responseText}");
            return false;
        }
        catch (Exception ex)
        {
            Log.Warning($"[Disconnect] Error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Shape is the event type, a UTC timestamp to the millisecond and a 32-hex-digit GUID, joined
    /// by hyphens, so ids are unique per call.
    /// </summary>
    private static string CreateCallbackEventId(string eventType)
    {
        return $"{eventType}-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}";
    }

    /// <summary>
    /// Same shape with an "attempt-" prefix; CreateCallbackRequest uses it only when no attempt id
    /// is supplied.
    /// </summary>
    private static string CreateCallbackAttemptId(string eventType)
    {
        return $"attempt-{eventType}-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}";
    }

    /// <summary>
    /// Negative retry counts are logged as 0, matching the header value sent.
    /// </summary>
    private static void LogCallbackContext(string callbackName, string eventId, string attemptId, int retryCount, string phase)
    {
        Console.WriteLine($"[{callbackName}] {phase} event_id={eventId}, attempt_id={attemptId}, retry_count={Math.Max(0, retryCount)}");
    }

    /// <summary>
    /// Builds a JSON POST with tracking headers; TryAddWithoutValidation skips header format
    /// checks. Attempt is raised to at least 1 and retry count to at least 0, so attempt 0 is sent
    /// as 1. The idempotency header is added only for a non-blank key, and Sent-At uses the UTC
    /// round-trip "o" format.
    /// </summary>
    private static HttpRequestMessage CreateCallbackRequest(
        string apiUrl,
        object payload,
        string eventType,
        string? eventId = null,
        string? idempotencyKey = null,
        int attempt = 1,
        string? attemptId = null,
        int retryCount = 0)
    {
        var resolvedEventId = eventId ?? CreateCallbackEventId(eventType);
        var resolvedAttemptId = attemptId ?? CreateCallbackAttemptId(eventType);
        var request = new HttpRequestMessage(HttpMethod.Post, apiUrl)
        {
            Content = new StringContent(
                JsonConvert.SerializeObject(payload),
                Encoding.UTF8,
                "application/json"
            )
        };
        request.Headers.TryAddWithoutValidation("X-ZalmeTro-Client", CallbackClientId);
        request.Headers.TryAddWithoutValidation("X-ZalmeTro-Event-Type", eventType);
        request.Headers.TryAddWithoutValidation("X-ZalmeTro-Event-Id", resolvedEventId);
        request.Headers.TryAddWithoutValidation("X-ZalmeTro-Attempt-Id", resolvedAttemptId);
        request.Headers.TryAddWithoutValidation("X-ZalmeTro-Retry-Count", Math.Max(0, retryCount).ToString());
        request.Headers.TryAddWithoutValidation("X-ZalmeTro-Sent-At", DateTime.UtcNow.ToString("o"));
        request.Headers.TryAddWithoutValidation("X-ZalmeTro-Attempt", Math.Max(1, attempt).ToString());
        if (!string.IsNullOrWhiteSpace(idempotencyKey))
        {
            request.Headers.TryAddWithoutValidation("X-ZalmeTro-Idempotency-Key", idempotencyKey);
        }

        return request;
    }

    /// <summary>
    /// Treats 408, 409, 425, 429 and every 5xx status as transient; for example, 503 returns true
    /// and 404 returns false.
    /// </summary>
    private static bool IsTransientHttpStatus(HttpStatusCode statusCode)
    {
        var code = (int)statusCode;
        return code == 408 || code == 409 || code == 425 || code == 429 || code >= 500;
    }

    /// <summary>
    /// Exact, case-sensitive match against four error codes; null or blank is never transient.
    /// </summary>
    private static bool IsTransientDeductErrorCode(string? errorCode)
    {
        if (string.IsNullOrWhiteSpace(errorCode))
        {
            return false;
        }

        return errorCode == "TEMPORARY_UNAVAILABLE" ||
               errorCode == "DB_TEMPORARY_ERROR" ||
               errorCode == "INTERNAL_ERROR" ||
               errorCode == "TIMEOUT";
    }

    /// <summary>
    /// Stores a new cursor for the token, replacing any earlier one, with versions restarting at 1.
    /// Nothing is stored for a blank token or a session id of 0 or less. A missing lease id gets a
    /// generated "lease-" id, and the expiry comes from the server string when it parses, otherwise
    /// now plus 90 seconds.
    /// </summary>
    private static void RegisterTransitionCursor(string? sessionToken, int sessionId, string? leaseId = null, string? leaseExpiresAt = null)
    {
        string token = sessionToken?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(token) || sessionId <= 0)
        {
            return;
        }

        string safeLeaseId = leaseId?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(safeLeaseId))
        {
            safeLeaseId = $"lease-{Guid.NewGuid():N}";
        }

        // A parsed server expiry that carries an offset is converted to UTC, so the stored
        // deadline is an absolute instant.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(TransitionLeaseDurationSeconds);
        if (!string.IsNullOrWhiteSpace(leaseExpiresAt) &&
            DateTimeOffset.TryParse(leaseExpiresAt, out var serverDeadline))
        {
            deadline = serverDeadline.ToUniversalTime();
        }

        lock (TransitionLock)
        {
            TransitionByToken[token] = new HttpApiTransitionCursor
            {
                SessionId = sessionId.ToString(),
                NextStateVersion = 1,
                LeaseId = safeLeaseId,
                LeaseExpiresAtUtc = deadline
            };
        }
    }

    /// <summary>
    /// Removes a token's cursor under the lock; blank tokens are ignored and an unknown token
    /// changes nothing.
    /// </summary>
    public static void ClearTransitionCursor(string? sessionToken)
    {
        string token = sessionToken?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        lock (TransitionLock)
        {
            TransitionByToken.Remove(token);
        }
    }

    /// <summary>
    /// Takes the next state version and renews the lease window in one locked step. On false, the
    /// outputs keep their defaults: empty ids, version 0 and an expiry of now plus 90 seconds. For
    /// example, a cursor at NextStateVersion 1 returns 1 and stores 2, and the next call returns 2.
    /// </summary>
    private static bool TryReserveTransitionSnapshot(
        string? sessionToken,
        out string sessionId,
        out long stateVersion,
        out string leaseId,
        out DateTimeOffset leaseExpiresAtUtc)
    {
        sessionId = string.Empty;
        stateVersion = 0;
        leaseId = string.Empty;
        leaseExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(TransitionLeaseDurationSeconds);

        string token = sessionToken?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        lock (TransitionLock)
        {
            if (!TransitionByToken.TryGetValue(token, out var cursor) || string.IsNullOrWhiteSpace(cursor.SessionId))
            {
                return false;
            }

            // Math.Max keeps the version sent at 1 or more even if the stored counter is below 1.
            stateVersion = Math.Max(1, cursor.NextStateVersion);
            cursor.NextStateVersion = stateVersion + 1;
            sessionId = cursor.SessionId;
            leaseId = cursor.LeaseId;
            // Each reservation overwrites the stored expiry, including a server-supplied one, with
            // now plus the default window.
            cursor.LeaseExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(TransitionLeaseDurationSeconds);
            leaseExpiresAtUtc = cursor.LeaseExpiresAtUtc;
            return true;
        }
    }

    /// <summary>
    /// Changes and returns the same dictionary it is given. Without a cursor, session_id,
    /// state_version and lease_id are null, while lease_expires_at still carries the default of now
    /// plus 90 seconds.
    /// </summary>
    private static Dictionary<string, object> BuildTransitionPayload(
        string sessionToken,
        Dictionary<string, object> basePayload,
        string eventId,
        string attemptId,
        out string? transitionSessionId,
        out long transitionStateVersion,
        out string? transitionLeaseId,
        out DateTimeOffset transitionLeaseExpiresAtUtc,
        out bool hasTransitionMeta)
    {
        hasTransitionMeta = TryReserveTransitionSnapshot(
            sessionToken,
            out transitionSessionId,
            out transitionStateVersion,
            out transitionLeaseId,
            out transitionLeaseExpiresAtUtc);

        basePayload["meta"] = new Dictionary<string, object?>
        {
            ["session_id"] = hasTransitionMeta ? transitionSessionId : null,
            ["state_version"] = hasTransitionMeta ? (object)transitionStateVersion : null,
            ["lease_id"] = string.IsNullOrWhiteSpace(transitionLeaseId) ? null : transitionLeaseId,
            ["lease_expires_at"] = transitionLeaseExpiresAtUtc.ToString("o"),
            ["event_id"] = eventId,
            ["attempt_id"] = attemptId
        };

        return basePayload;
    }

    /// <summary>
    /// Session id and state version headers are sent only when a cursor was found, the lease id
    /// only when non-blank, and the expiry header always, mirroring the payload meta.
    /// </summary>
    private static void ApplyTransitionHeaders(
        HttpRequestMessage requestMessage,
        bool hasTransitionMeta,
        string? transitionSessionId,
        long transitionStateVersion,
        string? transitionLeaseId,
        DateTimeOffset transitionLeaseExpiresAtUtc)
    {
        if (hasTransitionMeta)
        {
            requestMessage.Headers.TryAddWithoutValidation("X-ZalmeTro-Session-Id", transitionSessionId);
            requestMessage.Headers.TryAddWithoutValidation("X-ZalmeTro-State-Version", transitionStateVersion.ToString());
        }

        if (!string.IsNullOrWhiteSpace(transitionLeaseId))
        {
            requestMessage.Headers.TryAddWithoutValidation("X-ZalmeTro-Lease-Id", transitionLeaseId);
        }

        requestMessage.Headers.TryAddWithoutValidation("X-ZalmeTro-Lease-Expires-At", transitionLeaseExpiresAtUtc.ToString("o"));
    }

    /// <summary>
    /// A connected snapshot gives the full status. A null snapshot gives Connected false, with
    /// ClientRunning still true.
    /// </summary>
    public Task<string> HandleStatusAsync()
    {
        try
        {
            var snapshot = _scene.GetConnectedStatusSnapshot();
            if (snapshot != null)
            {
                return Task.FromResult(WebBridgeJson.Serialize(BuildConnectedStatusResponse(snapshot)));
            }

            return Task.FromResult(WebBridgeJson.Serialize(new WebBridgeStatusResponse
            {
                Success = true,
                ClientRunning = true,
                Connected = false,
                ConnectionInfo = null,
                SessionInfo = null
            }));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[HttpApi] Status error: {ex.Message}");
            return Task.FromResult(WebBridgeJson.Serialize(new WebBridgeErrorResponse("INTERNAL_ERROR", ex.Message)));
        }
    }

    /// <summary>
    /// Maps lobby snapshots to server summaries; an empty list returns a default servers response
    /// object.
    /// </summary>
    public Task<string> HandleServersAsync()
    {
        try
        {
            var snapshots = _scene.GetLobbyServerSnapshots();

            if (snapshots.Count > 0)
            {
                var servers = snapshots.Select(s => new WebBridgeServerSummary
                {
                    UniqueId = s.UniqueId,
                    Name = s.Name,
                    PcNumber = s.PcNumber,
                    Region = s.Region,
                    GpuName = s.GpuName,
                    Online = s.Online,
                    PingMs = s.PingMs
                }).ToList();

                return Task.FromResult(WebBridgeJson.Serialize(new WebBridgeServersResponse { Servers = servers }));
            }

            return Task.FromResult(WebBridgeJson.Serialize(new WebBridgeServersResponse()));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[HttpApi] Servers error: {ex.Message}");
            return Task.FromResult(WebBridgeJson.Serialize(new WebBridgeErrorResponse("INTERNAL_ERROR", ex.Message)));
        }
    }

    /// <summary>
    /// Requires a franchiseId key and asks the gateway for that franchise's PCs with a 5000 wait
    /// argument. Unlike connect, no reconnect is tried when the gateway is down. A TimeoutException
    /// gives TIMEOUT and other exceptions give INTERNAL_ERROR.
    /// </summary>
    public async Task<string> HandleGetPcListAsync(string jsonData)
    {
        try
        {
            Console.WriteLine("[HttpApi] GetPcList request received");

            var body = JsonConvert.DeserializeObject<Dictionary<string, object?>>(jsonData);
            if (body == null || !body.ContainsKey("franchiseId"))
            {
                return WebBridgeJson.Serialize(new WebBridgeErrorResponse("INVALID_REQUEST", "Missing franchiseId"));
            }

            var franchiseId = body["franchiseId"]!.ToString() ?? string.Empty;
            Console.WriteLine($"[HttpApi] Requesting PC list for franchiseId: {franchiseId}");

            if (!_gateway.IsConnected)
            {
                Console.WriteLine("[HttpApi] Gateway not connected");
                return WebBridgeJson.Serialize(new WebBridgeErrorResponse("GATEWAY_NOT_CONNECTED", "Gateway error"));
            }

            var pcs = await _gateway.RequestPcsByFranchiseAsync(franchiseId, 5000).ConfigureAwait(false);

            Console.WriteLine($"[HttpApi] Got {pcs.Count} PCs from Gateway");

            // Online is set to true for every entry; IsInUse comes from the gateway record.
            var pcList = pcs.Select(pc => new WebBridgePcSummary
            {
                UniqueId = pc.UniqueId.ToString(),
                PcNumber = pc.LoginNum,
                PublicIp = pc.PublicIp,
                Port = pc.Port,
                IsInUse = pc.IsInUse,
                Online = true
            }).ToList();

            return WebBridgeJson.Serialize(new WebBridgePcListResponse
            {
                Success = true,
                Pcs = pcList
            });
        }
        catch (TimeoutException)
        {
            Console.WriteLine("[HttpApi] Gateway timeout");
            return WebBridgeJson.Serialize(new WebBridgeErrorResponse("TIMEOUT", "Gateway error"));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[HttpApi] GetPcList error: {ex.Message}");
            return WebBridgeJson.Serialize(new WebBridgeErrorResponse("INTERNAL_ERROR", ex.Message));
        }
    }

    /// <summary>
    /// Copies snapshot fields into the nested connection and session objects, including the session
    /// token, for a connected status reply.
    /// </summary>
    private static WebBridgeStatusResponse BuildConnectedStatusResponse(WebBridgeConnectedStatusSnapshot snapshot)
    {
        var sessionInfo = new WebBridgeSessionInfo
        {
            StartTime = snapshot.StartTime,
            RemainingMinutes = snapshot.RemainingMinutes,
            SessionToken = snapshot.SessionToken
        };

        return new WebBridgeStatusResponse
        {
            Success = true,
            ClientRunning = true,
            Connected = true,
            ConnectionInfo = new WebBridgeConnectionInfo
            {
                PcName = snapshot.PcName,
                UniqueId = snapshot.UniqueId,
                Ip = snapshot.Ip,
                Port = snapshot.Port,
                ConnectedAt = snapshot.ConnectedAt
            },
            SessionInfo = sessionInfo
        };
    }
}
