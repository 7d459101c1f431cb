using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Shared.RuntimeConfig;

namespace ZalmeTro.Guest.Config
{
    /// <summary>
    /// Product-specific defaults for GUEST.EXE.
    /// Keep product naming isolated here so the
    /// network/session code can stay opaque to the public product branding.
    /// </summary>
    public static class AppConstants
    {
        public const string APP_DISPLAY_NAME = "Contoso Client";
        public const string PROTOCOL_SCHEME = "zalmetropc";
        public const string PROTOCOL_DISPLAY_NAME = "URL:ZalmeTroPC Protocol";
        public const string GATEWAY_HOST = "pcgateway.contoso.example";
        public const int GATEWAY_PORT = 17885;
        public const string GATEWAY_FALLBACK_HOST = "pcgateway.zalmetro.example";
        public const string WEBSITE_URL = "https://www.contoso.example/";
        public const int DEFAULT_QUALITY = 2;
        public const int DEFAULT_FPS = 60;
        public const int DIRECT_CONTROL_CONNECTION_PORT = 8555;
        public const int DIRECT_VIDEO_CONNECTION_PORT = 8556;
        public const int DIRECT_AUDIO_CONNECTION_PORT = 8557;
        public const int DIRECT_INPUT_CONNECTION_PORT = 8558;
        public const bool AUTO_RECONNECT = true;
        public const int RECONNECT_DELAY_SECONDS = 5;
        public const int HEARTBEAT_INTERVAL_SECONDS = 5;
        public const bool AUTO_ADJUST_QUALITY = true;
        public const bool SHOW_NOTIFICATIONS = true;
        public const bool SOUND_ALERTS = true;
        public const bool DEBUG_LOGGING = false;
        public const int LOG_RETENTION_DAYS = 7;
        private static readonly object ConfigLock = new();
        private static ConfigManager? _config;
        private static bool _loaded;

        public static string GatewayHost => RuntimeConfigBootstrap.GetGatewayHost() ?? ResolveString("Server", "GatewayHost", GATEWAY_HOST);

        public static int GatewayPort => RuntimeConfigBootstrap.GetGatewayPort() ?? ResolveInt("Server", "GatewayPort", GATEWAY_PORT);

        public static string GatewayFallbackHost => RuntimeConfigBootstrap.GetGatewayFallbackHost() ?? ResolveString("Server", "GatewayFallbackHost", GATEWAY_FALLBACK_HOST);

        public static string WebsiteUrl => EnsureTrailingSlash(ResolveString("Server", "WebsiteUrl", WEBSITE_URL));

        public static string WebApiBaseUrl => RemoveTrailingSlash(WebsiteUrl);

        public static string ProtocolScheme => NormalizeProtocolScheme(RuntimeConfigBootstrap.GetProtocolScheme() ?? ResolveString("Product", "ProtocolScheme", PROTOCOL_SCHEME));

        public static string ProtocolDisplayName => RuntimeConfigBootstrap.GetProtocolDisplayName() ?? ResolveString("Product", "ProtocolDisplayName", PROTOCOL_DISPLAY_NAME);

        public static string LaunchUri => RuntimeConfigBootstrap.GetLaunchUri() ?? ResolveString("Product", "LaunchUri", $"{ProtocolScheme}://launch");

        public static string ConnectUriTemplate => RuntimeConfigBootstrap.GetConnectUriTemplate()
            ?? ResolveString("Product", "ConnectUriTemplate", $"{ProtocolScheme}://connect?uniqueid={{UniqueId}}");

        public static string[] BrowserAutoLaunchOrigins => RuntimeConfigBootstrap.GetBrowserAutoLaunchOrigins()
            ?? ResolveStringList("Product", "BrowserAutoLaunchOrigins", NormalizeOrigin(WebsiteUrl));

        public static string CrashReportUrl => ResolveString("Api", "CrashReportUrl", RuntimeConfigBootstrap.GetCrashReportUrl() ?? WebsiteUrl + "api/crash_report.php");

        public static string OpsWriteUrl =>
            NormalizeOpsWriteUrl(RuntimeConfigBootstrap.GetOpsWriteUrl()) ??
            NormalizeOpsWriteUrl(Environment.GetEnvironmentVariable("ZALMETRO_OPS_WRITE_URL")) ??
            NormalizeOpsWriteUrl(ResolveString("Api", "OpsWriteUrl", string.Empty));

        public static string OpsWriteToken => ResolveString("Api", "OpsWriteToken", RuntimeConfigBootstrap.GetOpsWriteToken() ?? Environment.GetEnvironmentVariable("ZALMETRO_OPS_WRITE_TOKEN") ?? string.Empty);

        public static string ChargePageUrl => ResolveString("Api", "ChargePageUrl", RuntimeConfigBootstrap.GetChargePageUrl() ?? WebsiteUrl + "charge.php");

        public static string DisconnectUrl => ResolveString("Api", "DisconnectUrl", RuntimeConfigBootstrap.GetDisconnectUrl() ?? WebsiteUrl + "api/user/disconnect_tcp.php");

        public static string SessionAdminActionsUrl => ResolveString("Api", "SessionAdminActionsUrl", "https://portal.example/api/user/session_admin_actions.php");

        public static string GuestConnectionWelcomeUrl => ResolveString("Api", "GuestConnectionWelcomeUrl", "https://welcome-service.example/api/guest_connection_welcome.php");

        public const string UPDATE_BASE_URL = "https://update.contoso.example/viewer/client";

        public static string UpdateVersionUrl =>
            ResolveString("Update", "VersionUrl", RuntimeConfigBootstrap.GetClientUpdateUrl() ?? $"{UPDATE_BASE_URL}/ver.txt");

        public static string DefaultServerIp => ResolveString("Server", "DefaultServerIp", "127.0.0.1");

        public static int DefaultServerPort => ResolveInt("Server", "DefaultServerPort", 7555);

        public static string DebugServerIp => ResolveString("Server", "DebugServerIp", DefaultServerIp);

        public static int DebugServerPort => ResolveInt("Server", "DebugServerPort", DefaultServerPort);

        public static int DirectControlConnectionPort => ResolveInt("Streaming", "DirectControlConnectionPort", DIRECT_CONTROL_CONNECTION_PORT);

        public static int DirectVideoConnectionPort => ResolveInt("Streaming", "DirectVideoConnectionPort", DIRECT_VIDEO_CONNECTION_PORT);

        public static int DirectAudioConnectionPort => ResolveInt("Streaming", "DirectAudioConnectionPort", DIRECT_AUDIO_CONNECTION_PORT);

        public static int DirectInputConnectionPort => ResolveInt("Streaming", "DirectInputConnectionPort", DIRECT_INPUT_CONNECTION_PORT);

        public static int LocalBridgePort => ResolveInt("Server", "LocalBridgePort", 17888);

        public static string ProtocolRegistryPath => $@"Software\Classes\{ProtocolScheme}";

        private static string ResolveString(string section, string key, string fallback)
        {
            var value = EnsureConfig().GetString(section, key);
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        private static string[] ResolveStringList(string section, string key, string fallback)
        {
            var value = ResolveString(section, key, fallback);
            return value
                .Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        private static int ResolveInt(string section, string key, int fallback)
        {
            var value = EnsureConfig().GetInt(section, key);
            return value > 0 ? value : fallback;
        }

        private static ConfigManager EnsureConfig()
        {
            lock (ConfigLock)
            {
                if (_loaded && _config != null)
                {
                    return _config;
                }

                _config = new ConfigManager();
                _config.Load();
                _loaded = true;
                return _config;
            }
        }

        private static string EnsureTrailingSlash(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return value ?? string.Empty;
            }

            return value.EndsWith("/", StringComparison.Ordinal) ? value : value + "/";
        }

        private static string RemoveTrailingSlash(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return value ?? string.Empty;
            }

            return value.EndsWith("/", StringComparison.Ordinal) ? value.TrimEnd('/') : value;
        }

        private static string NormalizeProtocolScheme(string value)
        {
            var trimmed = value.Trim();
            if (trimmed.EndsWith("://", StringComparison.Ordinal))
            {
                trimmed = trimmed[..^3];
            }

            return string.IsNullOrWhiteSpace(trimmed) ? PROTOCOL_SCHEME : trimmed;
        }

        private static string NormalizeOrigin(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
                ? uri.GetLeftPart(UriPartial.Authority)
                : string.Empty;
        }

        private static string? NormalizeOpsWriteUrl(string? value)
        {
            var trimmed = value?.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return null;
            }

            trimmed = trimmed.Replace("\\", "/").TrimEnd('/');

            return trimmed.Contains("/ops-write-api/", StringComparison.OrdinalIgnoreCase)
                ? trimmed
                : trimmed + "/ops-write-api/v1/session-log-bundles";
        }
    }

    /// <summary>
    /// Configuration storage in an INI file (Guest3.ini)
    /// </summary>
    public class ConfigManager
    {
        private readonly string _filePath;
        private Dictionary<string, Dictionary<string, string>> _data;

        public ConfigManager(string fileName = "Guest3.ini")
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            _filePath = Path.Combine(baseDir, fileName);
            _data = new(StringComparer.OrdinalIgnoreCase);
            SetDefaults();
        }

        /// <summary>
        /// Set default values
        /// </summary>
        private void SetDefaults()
        {
            SetInt("Settings", "Quality", AppConstants.DEFAULT_QUALITY);
            SetInt("Settings", "FrameSpeed", 3);
            SetInt("Settings", "Protocol", 0);
            SetBool("Settings", "GraphicsAccel", true);
            SetBool("Settings", "Sound", true);
            SetBool("Settings", "ShowCursor", true);
            SetBool("Settings", "ConfineMouse", false);
            SetBool("Settings", "FpsMouseMode", false);
            SetBool("Settings", "AlwaysOnTop", false);
            
            // UI defaults
            SetBool("UI", "ShowStats", true);
            SetFloat("UI", "TopPanelPercent", -1.0f);
        }

        /// <summary>
        /// Load configuration from file
        /// </summary>
        public void Load()
        {
            SetDefaults(); // Reset to defaults first

            if (!File.Exists(_filePath))
            {
                Console.WriteLine($"[Config] File not found: {_filePath}, using defaults");
                Save(); // Create default file
                return;
            }

            try
            {
                var lines = File.ReadAllLines(_filePath);
                var currentSection = "";

                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith(';') || trimmed.StartsWith('#'))
                        continue;

                    // Section header
                    if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
                    {
                        currentSection = trimmed[1..^1].Trim();
                        if (!_data.ContainsKey(currentSection))
                            _data[currentSection] = new(StringComparer.OrdinalIgnoreCase);
                        continue;
                    }

                    // Key=Value pair
                    var equalsIndex = trimmed.IndexOf('=');
                    if (equalsIndex > 0)
                    {
                        var key = trimmed[..equalsIndex].Trim();
                        var value = trimmed[(equalsIndex + 1)..].Trim();

                        if (!_data.ContainsKey(currentSection))
                            _data[currentSection] = new(StringComparer.OrdinalIgnoreCase);

                        _data[currentSection][key] = value;
                    }
                }

                Log.Info($"[Config] Loaded from {_filePath}");
            }
            catch (Exception ex)
            {
                Log.Warning($"[Config] Failed to load: {ex.Message}");
            }
        }

        /// <summary>
        /// Save configuration to file
        /// </summary>
        public void Save()
        {
            try
            {
                using var writer = new StreamWriter(_filePath, false, System.Text.Encoding.UTF8);
                
                writer.WriteLine("; Guest3 Configuration File");
                writer.WriteLine($"; Auto-generated on {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                writer.WriteLine();

                foreach (var section in _data)
                {
                    writer.WriteLine($"[{section.Key}]");
                    foreach (var kvp in section.Value)
                    {
                        writer.WriteLine($"{kvp.Key}={kvp.Value}");
                    }
                    writer.WriteLine();
                }

                Log.Info($"[Config] Saved to {_filePath}");
            }
            catch (Exception ex)
            {
                Log.Warning($"[Config] Failed to save: {ex.Message}");
            }
        }

        /// <summary>
        /// Get string value
        /// </summary>
        public string GetString(string section, string key, string defaultValue = "")
        {
            if (_data.TryGetValue(section, out var sectionData))
            {
                if (sectionData.TryGetValue(key, out var value))
                    return value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Get int value
        /// </summary>
        public int GetInt(string section, string key, int defaultValue = 0)
        {
            return int.TryParse(GetString(section, key), out var result) ? result : defaultValue;
        }

        /// <summary>
        /// Get float value
        /// </summary>
        public float GetFloat(string section, string key, float defaultValue = 0.0f)
        {
            return float.TryParse(GetString(section, key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
        }

        /// <summary>
        /// Get bool value
        /// </summary>
        public bool GetBool(string section, string key, bool defaultValue = false)
        {
            var str = GetString(section, key).ToLower();
            if (str == "true" || str == "1" || str == "yes")
                return true;
            if (str == "false" || str == "0" || str == "no")
                return false;
            return defaultValue;
        }

        /// <summary>
        /// Set string value
        /// </summary>
        public void SetString(string section, string key, string value)
        {
            if (!_data.ContainsKey(section))
                _data[section] = new(StringComparer.OrdinalIgnoreCase);
            _data[section][key] = value;
        }

        /// <summary>
        /// Set int value
        /// </summary>
        public void SetInt(string section, string key, int value)
        {
            SetString(section, key, value.ToString());
        }

        /// <summary>
        /// Set float value
        /// </summary>
        public void SetFloat(string section, string key, float value)
        {
            SetString(section, key, value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));

        }

        /// <summary>
        /// Set bool value
        /// </summary>
        public void SetBool(string section, string key, bool value)
        {
            SetString(section, key, value ? "true" : "false");
        }
    }
}
