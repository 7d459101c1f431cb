/*
 * Keeps one runtime configuration per audience in memory, backed by a JSON cache file. PrimeAsync
 * stores the normalized audience and website URL in shared static fields, loads the cached file,
 * tries one HTTP fetch and then starts a periodic refresh loop. A successful fetch replaces the
 * in-memory envelope under a lock and rewrites the cache file. A failed fetch is logged to the
 * console and leaves the previous envelope in place. The getters read the current envelope under
 * the same lock and return null for missing or blank values, so they return null until a cache
 * load or a fetch has set an envelope.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace ZalmeTro.Shared.RuntimeConfig
{
    public static class RuntimeConfigBootstrap
    {
        /// <summary>
        /// Case-insensitive matching applies to both the fetched payload and the cache file;
        /// indentation only affects the cache file written by SaveCurrent.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
        };

        /// <summary>
        /// One client is shared by every fetch. A timeout surfaces as an exception, which
        /// TryRefreshAsync catches and reports as false.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10),
        };

        /// <summary>
        /// Guards _current and the one-time start of the refresh loop; _audience and _websiteUrl
        /// are written without it.
        /// </summary>
        private static readonly object Sync = new object();

        private static string _audience = string.Empty;
        private static string _websiteUrl = string.Empty;
        /// <summary>
        /// The envelope the getters read. It is null until LoadCached or SaveCurrent sets it, and
        /// it is replaced as a whole reference rather than edited.
        /// </summary>
        private static RuntimeConfigEnvelope _current;
        /// <summary>
        /// A non-null _refreshTask marks the loop as already started.
        /// </summary>
        private static CancellationTokenSource _refreshCts;
        private static Task _refreshTask;

        /// <summary>
        /// Steps run in order: the cache is loaded first so the getters have values even if the
        /// fetch fails, then the fetch is awaited so the caller sees fresh values when the server
        /// answers, then the loop starts. The token only covers the first fetch. A second call
        /// changes the audience and URL but starts no second loop; the running loop picks up the
        /// new values, because TryRefreshAsync reads the fields on each tick.
        /// </summary>
        public static async Task PrimeAsync(
            string audience,
            string websiteUrl,
            TimeSpan? refreshInterval = null,
            CancellationToken cancellationToken = default)
        {
            _audience = NormalizeAudience(audience);
            _websiteUrl = NormalizeWebsiteUrl(websiteUrl);

            LoadCached(_audience);

            // The result is ignored; on failure any cached envelope stays current.
            await TryRefreshAsync(cancellationToken).ConfigureAwait(false);

            StartBackgroundRefresh(refreshInterval ?? TimeSpan.FromMinutes(5));
        }

        public static string GetGatewayHost()
        {
            lock (Sync) return TrimToNull(_current?.Gateway?.Host);
        }

        public static string GetGatewayFallbackHost()
        {
            lock (Sync) return TrimToNull(_current?.Gateway?.FallbackHost);
        }

        public static int? GetGatewayPort()
        {
            lock (Sync)
            {
                // A missing, zero or negative port gives null; for example 0 gives null and 8443
                // gives 8443.
                return _current?.Gateway?.Port is > 0 ? _current.Gateway.Port : null;
            }
        }

        public static string GetOpsWriteUrl()
        {
            lock (Sync) return TrimToNull(_current?.OpsWrite?.Url);
        }

        public static string GetOpsWriteToken()
        {
            lock (Sync) return TrimToNull(_current?.OpsWrite?.Token);
        }

        public static string GetCrashReportUrl()
        {
            lock (Sync) return TrimToNull(_current?.Http?.CrashReportUrl);
        }

        public static string GetDisconnectUrl()
        {
            lock (Sync) return TrimToNull(_current?.Http?.DisconnectUrl);
        }

        public static string GetChargePageUrl()
        {
            lock (Sync) return TrimToNull(_current?.Http?.ChargePageUrl);
        }

        public static string GetHostUpdateUrl()
        {
            lock (Sync) return TrimToNull(_current?.Update?.HostVersionUrl);
        }

        public static string GetClientUpdateUrl()
        {
            lock (Sync) return TrimToNull(_current?.Update?.ClientVersionUrl);
        }

        public static string GetProtocolScheme()
        {
            lock (Sync) return TrimToNull(_current?.Product?.ProtocolScheme);
        }

        public static string GetProtocolDisplayName()
        {
            lock (Sync) return TrimToNull(_current?.Product?.ProtocolDisplayName);
        }

        public static string GetLaunchUri()
        {
            lock (Sync) return TrimToNull(_current?.Product?.LaunchUri);
        }

        public static string GetConnectUriTemplate()
        {
            lock (Sync) return TrimToNull(_current?.Product?.ConnectUriTemplate);
        }

        public static string[] GetBrowserAutoLaunchOrigins()
        {
            // For example [" A ", "a", "", null, "B"] gives ["A", "B"]; an array with nothing left
            // gives null.
            lock (Sync) return NormalizeStringArray(_current?.Product?.BrowserAutoLaunchOrigins);
        }

        /// <summary>
        /// Returns true only when the HTTP status is a success and the payload parses with success
        /// set to true. Any other outcome, including exceptions and cancellation, is logged and
        /// returns false. For example, audience " Host " with website "X" requests
        /// "X/api/runtime-config/host".
        /// </summary>
        public static async Task<bool> TryRefreshAsync(CancellationToken cancellationToken = default)
        {
            var audience = NormalizeAudience(_audience);
            var websiteUrl = NormalizeWebsiteUrl(_websiteUrl);

            // Before PrimeAsync has run both fields are empty, so the call returns false without
            // touching the network.
            if (string.IsNullOrWhiteSpace(audience) || string.IsNullOrWhiteSpace(websiteUrl))
            {
                return false;
            }

            var url = websiteUrl + "api/runtime-config/" + audience;

            try
            {
                using var response = await HttpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine("[RuntimeConfig] Fetch failed: " + (int)response.StatusCode + " " + response.ReasonPhrase);
                    return false;
                }

                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                var envelope = await JsonSerializer.DeserializeAsync<RuntimeConfigEnvelope>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);

                // A payload with success false is rejected, so a bad server answer cannot replace
                // a working envelope.
                if (envelope == null || !envelope.Success)
                {
                    Console.WriteLine("[RuntimeConfig] Fetch returned empty or unsuccessful payload");
                    return false;
                }

                // The new envelope is stored before the log line, so the getters already see it
                // when the message appears.
                SaveCurrent(audience, envelope);
                Console.WriteLine("[RuntimeConfig] Refreshed for audience=" + audience + ", version=" + (envelope.ConfigVersion ?? "unknown"));

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[RuntimeConfig] Fetch exception: " + ex.Message);
                return false;
            }
        }

        private static void StartBackgroundRefresh(TimeSpan interval)
        {
            lock (Sync)
            {
                // A repeated call returns here, so at most one loop runs.
                if (_refreshTask != null) return;

                _refreshCts = new CancellationTokenSource();
                _refreshTask = Task.Run(() => BackgroundRefreshLoopAsync(interval, _refreshCts.Token));
            }
        }

        private static async Task BackgroundRefreshLoopAsync(TimeSpan interval, CancellationToken cancellationToken)
        {
            // The delay comes first, so the loop does not repeat the fetch PrimeAsync has just
            // made. A failed refresh simply waits for the next interval.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
                    await TryRefreshAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Only cancellation from Task.Delay reaches this point, because
                    // TryRefreshAsync catches its own exceptions.
                    break;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[RuntimeConfig] Background refresh error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Any envelope that parses is accepted, even one with success false, because the file only
        /// ever holds what SaveCurrent wrote after a successful fetch. A missing or unreadable file
        /// leaves _current unchanged and only logs.
        /// </summary>
        private static void LoadCached(string audience)
        {
            try
            {
                var path = GetCachePath(audience);
                if (!File.Exists(path)) return;

                var json = File.ReadAllText(path);
                var envelope = JsonSerializer.Deserialize<RuntimeConfigEnvelope>(json, JsonOptions);

                if (envelope == null) return;

                lock (Sync)
                {
                    _current = envelope;
                }

                Console.WriteLine("[RuntimeConfig] Loaded cached config for audience=" + audience);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[RuntimeConfig] Cache load failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Memory is updated first, so if the disk write fails the fresh configuration is still
        /// served; only the next start would fall back to an older file.
        /// </summary>
        private static void SaveCurrent(string audience, RuntimeConfigEnvelope envelope)
        {
            lock (Sync)
            {
                _current = envelope;
            }

            try
            {
                var path = GetCachePath(audience);
                // Creates the runtime folder on the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonSerializer.Serialize(envelope, JsonOptions));
            }
            catch (Exception ex)
            {
                Console.WriteLine("[RuntimeConfig] Cache save failed: " + ex.Message);
            }
        }

        private static string GetCachePath(string audience)
        {
            // For example, audience "host" maps to runtime/runtime-config.host.json under the
            // application base directory. Callers pass the audience already lowercased, so each
            // audience has one file.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "runtime-config." + audience + ".json");
        }

        private static string NormalizeAudience(string audience)
        {
            return (audience ?? string.Empty).Trim().ToLowerInvariant();
        }

        private static string NormalizeWebsiteUrl(string websiteUrl)
        {
            // Backslashes become slashes and a trailing slash is added, so "a\b" becomes "a/b/"
            // and the relative API path can simply be appended.
            var value = (websiteUrl ?? string.Empty).Trim().Replace("\\", "/");
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            if (!value.EndsWith("/", StringComparison.Ordinal)) return value + "/";
            return value;
        }

        private static string TrimToNull(string value)
        {
            var normalized = value?.Trim();
            // Blank or whitespace-only values collapse to null, so callers need only check for
            // null.
            return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
        }

        private static string[] NormalizeStringArray(string[] values)
        {
            // Items are trimmed and blanks dropped, then duplicates are removed ignoring case,
            // keeping the first spelling.
            var normalized = values?
                .Select(value => value?.Trim())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Cast<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            return normalized != null && normalized.Length > 0 ? normalized : null;
        }
    }

    /// <summary>
    /// The shape both of the fetch response and of the cache file. The timestamps stay unparsed
    /// strings; the shown code only checks Success and logs ConfigVersion.
    /// </summary>
    public sealed class RuntimeConfigEnvelope
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("audience")]
        public string Audience { get; set; }

        [JsonPropertyName("config_version")]
        public string ConfigVersion { get; set; }

        [JsonPropertyName("fetched_at")]
        public string FetchedAt { get; set; }

        [JsonPropertyName("expires_at")]
        public string ExpiresAt { get; set; }

        [JsonPropertyName("gateway")]
        public RuntimeConfigGateway Gateway { get; set; }

        [JsonPropertyName("ops_write")]
        public RuntimeConfigOpsWrite OpsWrite { get; set; }

        [JsonPropertyName("http")]
        public RuntimeConfigHttp Http { get; set; }

        [JsonPropertyName("update")]
        public RuntimeConfigUpdate Update { get; set; }

        [JsonPropertyName("product")]
        public RuntimeConfigProduct Product { get; set; }
    }

    public sealed class RuntimeConfigGateway
    {
        [JsonPropertyName("host")]
        public string Host { get; set; }

        [JsonPropertyName("fallback_host")]
        public string FallbackHost { get; set; }

        /// <summary>
        /// Nullable, so an absent port stays null; GetGatewayPort also treats non-positive values
        /// as absent.
        /// </summary>
        [JsonPropertyName("port")]
        public int? Port { get; set; }
    }

    public sealed class RuntimeConfigOpsWrite
    {
        [JsonPropertyName("url")]
        public string Url { get; set; }

        [JsonPropertyName("token")]
        public string Token { get; set; }
    }

    public sealed class RuntimeConfigHttp
    {
        [JsonPropertyName("crash_report_url")]
        public string CrashReportUrl { get; set; }

        [JsonPropertyName("disconnect_url")]
        public string DisconnectUrl { get; set; }

        [JsonPropertyName("charge_page_url")]
        public string ChargePageUrl { get; set; }
    }

    public sealed class RuntimeConfigUpdate
    {
        [JsonPropertyName("host_version_url")]
        public string HostVersionUrl { get; set; }

        [JsonPropertyName("client_version_url")]
        public string ClientVersionUrl { get; set; }
    }

    public sealed class RuntimeConfigProduct
    {
        [JsonPropertyName("protocol_scheme")]
        public string ProtocolScheme { get; set; }

        [JsonPropertyName("protocol_display_name")]
        public string ProtocolDisplayName { get; set; }

        [JsonPropertyName("launch_uri")]
        public string LaunchUri { get; set; }

        [JsonPropertyName("connect_uri_template")]
        public string ConnectUriTemplate { get; set; }

        [JsonPropertyName("browser_auto_launch_origins")]
        public string[] BrowserAutoLaunchOrigins { get; set; }
    }
}
