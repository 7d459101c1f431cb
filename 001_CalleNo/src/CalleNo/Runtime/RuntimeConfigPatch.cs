using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ZalmeTro.Guest.Config;
using ZalmeTro.Shared.RuntimeConfig;

namespace ObneFen.Client.Runtime
{
    internal static class ProductConfiguration
    {
        public const string ProtocolScheme = "obnefen";
        public const string ProductName = "ObneFen";
        public const string WebsiteUrl = "https://product-site.example/";
        public const string ProtocolSchemeAlias = "obnefen";
        public const string ProtocolDisplayName = "URL:ObneFen Protocol";
        public const string GatewayHost = "203.0.113.10";
        public const string GatewayFallbackHost = "203.0.113.10";
        public const int LegacyGatewayPort = 29884;
        public const int GatewayPort = 29885;
        public const int AlternateGatewayPort = 29886;
        public const int SecondaryGatewayPort = 29887;
        public const string OpsWriteUrl = "";
        public const string OpsWriteToken = "";
        private const string ConfigFileName = "Guest3.ini";
        private static readonly JsonSerializerOptions RuntimeConfigJsonOptions = new() { WriteIndented = true };
        public static int LocalBridgePort => 29888;
        public static string MutexName => "ZalmeTro_CalleNo_Mutex";

        public static bool GatewayEnabled
        {
            get
            {
                var value = Environment.GetEnvironmentVariable("OBNEFEN_ENABLE_GATEWAY");
                // Unset means enabled. Any set value other than exactly "1", including "0", "true"
                // or blank, disables it.
                return value is null || string.Equals(value, "1", StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Runs before any other code in this assembly. Environment defaults come first, then the
        /// packaged ini, then the runtime JSON.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            ApplyEnvironmentDefaults();
            ApplyPackagedConfig();
            WriteRuntimeConfig("guest");
        }

        public static void ApplyEnvironmentDefaults()
        {
            // These two are always overwritten, unlike the defaults below, which keep any
            // non-blank value already set.
            Environment.SetEnvironmentVariable("ZALMETRO_OPS_WRITE_URL", "");
            Environment.SetEnvironmentVariable("ZALMETRO_OPS_WRITE_TOKEN", "");
            SetDefaultEnvironmentVariable("ZALMETRO_CLIENT_D3D11VA_RENDER_THREAD_DECODE", "1");
            SetDefaultEnvironmentVariable("ZALMETRO_CLIENT_ENABLE_NVDEC_SDK", "0");
        }

        private static void SetDefaultEnvironmentVariable(string name, string value)
        {
            // Whitespace-only counts as unset.
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(name)))
                Environment.SetEnvironmentVariable(name, value);
        }

        public static void ApplyPackagedConfig()
        {
            const BindingFlags NonPublicStatic = BindingFlags.Static | BindingFlags.NonPublic;
            try
            {
                var config = CreateConfigManager();
                config.SetString("Server", "WebsiteUrl", WebsiteUrl);
                config.SetString("Server", "GatewayHost", GatewayHost);
                config.SetString("Server", "GatewayFallbackHost", GatewayFallbackHost);
                config.SetInt("Server", "GatewayPort", GatewayPort);
                config.SetInt("Server", "LocalBridgePort", LocalBridgePort);
                config.SetString("Product", "ProtocolScheme", ProtocolScheme);
                config.SetString("Product", "ProtocolDisplayName", ProtocolDisplayName);
                config.SetString("Api", "CrashReportUrl", "https://product-site.example/api/crash_report.php");
                config.SetString("Api", "DisconnectUrl", "https://product-site.example/api/user/disconnect_tcp.php");
                config.SetString("Api", "ChargePageUrl", "https://product-site.example/charge.php");
                config.SetString("Api", "OpsWriteUrl", OpsWriteUrl);
                config.SetString("Api", "OpsWriteToken", OpsWriteToken);
                config.SetString("Update", "VersionUrl", "https://product-site.example/new/client/ver.txt");
                config.Save();
                var configType = typeof(AppConstants);
                // Missing fields give null, and the null-conditional calls below then skip the
                // write silently.
                var configField = configType.GetField("_config", NonPublicStatic);
                var loadedField = configType.GetField("_loaded", NonPublicStatic);
                // When AppConstants exposes a lock, the config and loaded flag are swapped under
                // it so readers never see one without the other.
                var lockObject = configType.GetField("ConfigLock", NonPublicStatic)?.GetValue(null);
                if (lockObject is null)
                {
                    configField?.SetValue(null, config);
                    loadedField?.SetValue(null, true);
                }
                else
                {
                    lock (lockObject)
                    {
                        configField?.SetValue(null, config);
                        loadedField?.SetValue(null, true);
                    }
                }
            }
            catch
            {
            }
        }

        internal static ConfigManager CreateConfigManager()
        {
            var configPath = Path.Combine(AppContext.BaseDirectory, ConfigFileName);
            // Existence and the ShowStats scan are checked before the manager is built, because
            // the caller then saves the manager and may create the file.
            var fileExisted = File.Exists(configPath);
            var legacyManagedStatsFile = fileExisted && IsLegacyManagedStatsFile(configPath);
            var config = new ConfigManager(ConfigFileName);
            if (fileExisted)
                config.Load();
            // ShowStats is forced to false unless the user's file already set it, so an explicit
            // user choice survives every start.
            if (!legacyManagedStatsFile)
                config.SetBool("UI", "ShowStats", false);
            return config;
        }

        /// <summary>
        /// Returns true when the [UI] section already has a ShowStats key. Read failures other than
        /// a missing file also count as true, so an unreadable file is never given a forced
        /// ShowStats value.
        /// </summary>
        private static bool IsLegacyManagedStatsFile(string path)
        {
            try
            {
                var insideUiSection = false;
                foreach (var rawLine in File.ReadLines(path))
                {
                    var line = rawLine.Trim();
                    if (line.StartsWith('[') && line.EndsWith(']'))
                    {
                        // A bare "[]" gives an empty name, which ends the UI section.
                        var sectionName = line[1..^1].Trim();
                        insideUiSection = string.Equals(sectionName, "UI", StringComparison.OrdinalIgnoreCase);
                        continue;
                    }

                    var separatorIndex = line.IndexOf('=');
                    // Skips lines outside [UI], lines with no '=' and lines starting with '='
                    // (empty key).
                    if (!insideUiSection || separatorIndex <= 0)
                        continue;

                    var key = line[..separatorIndex].Trim();
                    if (string.Equals(key, "ShowStats", StringComparison.OrdinalIgnoreCase))
                        return true;
                }

                return false;
            }
            catch (FileNotFoundException)
            {
                // The file vanished between the existence check and the read, so it is handled
                // like a fresh file.
                return false;
            }
            catch (IOException)
            {
                // Treated like an existing key, so CreateConfigManager leaves ShowStats alone
                // rather than overwriting a file it could not inspect.
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }

        public static void VerifyEndpoints()
        {
            // Fail-closed: refuse to connect if any executed endpoint value drifted away from
            // the embedded ObneFen product values.
            if (!string.Equals(AppConstants.WebsiteUrl, WebsiteUrl, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(AppConstants.ProtocolScheme, ProtocolScheme, StringComparison.Ordinal) ||
                AppConstants.LocalBridgePort != LocalBridgePort ||
                !string.Equals(AppConstants.GatewayHost, GatewayHost, StringComparison.OrdinalIgnoreCase) ||
                AppConstants.GatewayPort != GatewayPort ||
                !string.Equals(AppConstants.DisconnectUrl, "https://product-site.example/api/user/disconnect_tcp.php", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(AppConstants.CrashReportUrl, "https://product-site.example/api/crash_report.php", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("ObneFen product endpoints could not be verified; no Gateway connection is allowed.");
            }
        }

        public static void WriteRuntimeConfig(string audience)
        {
            var targetDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime");
            Directory.CreateDirectory(targetDir);
            // One file per audience, overwritten on every call. The audience text goes into the
            // file name unchanged.
            var targetPath = Path.Combine(targetDir, $"runtime-config.{audience}.json");
            // Local time with its offset. The "O" format keeps the offset, so readers can compare
            // across time zones.
            var fetchedAt = DateTimeOffset.Now;
            var envelope = new RuntimeConfigEnvelope
            {
                Success = true,
                Audience = audience,
                ConfigVersion = "packaged-obnefen",
                FetchedAt = fetchedAt.ToString("O"),
                ExpiresAt = fetchedAt.AddMinutes(5).ToString("O"),
                Gateway = new RuntimeConfigGateway
                {
                    Host = GatewayHost,
                    FallbackHost = GatewayFallbackHost,
                    Port = GatewayPort
                },
                OpsWrite = new RuntimeConfigOpsWrite
                {
                    Url = OpsWriteUrl,
                    Token = OpsWriteToken
                },
                Http = new RuntimeConfigHttp
                {
                    CrashReportUrl = "https://product-site.example/api/crash_report.php",
                    DisconnectUrl = "https://product-site.example/api/user/disconnect_tcp.php",
                    ChargePageUrl = "https://product-site.example/charge.php"
                },
                Update = new RuntimeConfigUpdate
                {
                    ClientVersionUrl = "https://product-site.example/new/client/ver.txt",
                    HostVersionUrl = "https://product-site.example/new/host/ver.txt"
                },
                Product = new RuntimeConfigProduct
                {
                    ProtocolScheme = ProtocolScheme,
                    ProtocolDisplayName = ProtocolDisplayName,
                    LaunchUri = $"{ProtocolScheme}://launch",
                    ConnectUriTemplate = $"{ProtocolScheme}://connect?uniqueid={{UniqueId}}",
                    BrowserAutoLaunchOrigins = new[] { WebsiteUrl.TrimEnd('/') }
                }
            };
            File.WriteAllText(targetPath, JsonSerializer.Serialize(envelope, RuntimeConfigJsonOptions));
        }
    }
}
