using System;
using System.Threading;
using System.Threading.Tasks;
using ZalmeTro.Guest.Config;
using ZalmeTro.Guest.Network;
using ZalmeTro.Shared.RuntimeConfig;

namespace ObneFen.Client.Runtime
{
    internal sealed class RuntimeSession : IDisposable
    {
        public const string WebsiteUrl = "https://product-site.example/";
        public const string GatewayIpAddress = "203.0.113.10";
        public const string PackagedGatewayHost = "203.0.113.10";
        public const int PackagedGatewayPort = 29885;
        public const int LegacyGatewayPort = 29884;
        public const int AlternateGatewayPort = 29886;
        public const int SecondaryGatewayPort = 29887;
        public const string OpsWriteUrl = "";
        public const string OpsWriteToken = "";

        private readonly GatewayManager _gateway = new();
        private bool _didSetup;

        public bool IsConfigReady { get; private set; }
        public bool IsConnectRequested { get; private set; }
        public string StatusMessage { get; private set; } = "runtime idle";
        public bool IsGatewayConnected => _gateway.IsConnected;
        public long GatewayUniqueId => _gateway.UniqueId;
        public string GatewayPublicIp => _gateway.PublicIp;

        public static void PrepareEnvironment()
        {
            ProductConfiguration.ApplyEnvironmentDefaults();
            ProductConfiguration.WriteRuntimeConfig("guest");
        }

        public async Task StartRuntimeAsync(bool connectGateway, CancellationToken cancellationToken = default)
        {
            if (!_didSetup)
            {
                _didSetup = true;
                PrepareEnvironment();
                IsConfigReady = await RuntimeConfigBootstrap.PrimeAsync(
                    "guest",
                    AppConstants.WebsiteUrl,
                    cancellationToken: cancellationToken).ContinueWith(static task => !task.IsFaulted && !task.IsCanceled, cancellationToken).ConfigureAwait(false);
                StatusMessage = IsConfigReady
                    ? $"runtime-config ready: {AppConstants.GatewayHost}:{AppConstants.GatewayPort}"
                    : $"runtime-config unavailable, using packaged config: {PackagedGatewayHost}:{PackagedGatewayPort}";
            }

            if (!connectGateway)
                return;

            IsConnectRequested = true;
            try
            {
                var connected = await _gateway.ConnectAnonymousAsync(AppConstants.GatewayHost, AppConstants.GatewayPort).ConfigureAwait(false);
                StatusMessage = connected ? $"gateway connected: uniqueId={_gateway.UniqueId}" : "gateway connection failed";
            }
            catch (Exception ex)
            {
                StatusMessage = $"gateway connection error: {ex.Message}";
            }
        }

        public void Dispose()
        {
            _gateway.Dispose();
        }
    }
}
