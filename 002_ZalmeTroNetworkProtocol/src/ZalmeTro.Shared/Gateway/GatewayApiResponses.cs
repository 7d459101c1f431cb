/*
 * Plain data classes that carry gateway API payloads: device details, peer and server listings,
 * connect commands and results, rejection decisions and forced-disconnect notices. Only
 * GatewayDecisionError and DeviceInfo pin JSON names with attributes; the other classes take their
 * wire names from the serializer options in use. Initializer defaults remain when a payload omits
 * a property.
 */
using System.Text.Json.Serialization;

namespace ZalmeTro.Shared.Gateway
{
    /// <summary>
    /// 게이트웨이 API가 거부 응답에 포함하는 구조화된 결정 정보
    /// JSON 필드명은 snake_case (게이트웨이 와이어 계약).
    /// </summary>
    public class GatewayDecisionError
    {
        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("final_decision_source")]
        public string? FinalDecisionSource { get; set; }

        [JsonPropertyName("canonical_block_reason")]
        public string? CanonicalBlockReason { get; set; }

        [JsonPropertyName("device_epoch_authority_source")]
        public string? DeviceEpochAuthoritySource { get; set; }

        /// <summary>
        /// Non-nullable, so a response without retriable deserializes as false, which cannot be
        /// told apart from an explicit false.
        /// </summary>
        [JsonPropertyName("retriable")]
        public bool Retriable { get; set; }
    }

    public class DeviceInfo
    {
        /// <summary>
        /// The required members (DeviceId, LoginId, InsideIp, Mac, Version) must be set in every
        /// object initializer, and System.Text.Json rejects a payload missing any of them with a
        /// JsonException.
        /// </summary>
        [JsonPropertyName("deviceId")]
        public required string DeviceId { get; set; }

        [JsonPropertyName("loginId")]
        public required string LoginId { get; set; }

        /// <summary>
        /// Nullable, unlike the int LoginNum in PcInfo and ConnectInfo, so an absent loginNum stays
        /// null instead of becoming 0.
        /// </summary>
        [JsonPropertyName("loginNum")]
        public int? LoginNum { get; set; }

        [JsonPropertyName("insideIp")]
        public required string InsideIp { get; set; }

        [JsonPropertyName("mac")]
        public required string Mac { get; set; }

        [JsonPropertyName("version")]
        public required string Version { get; set; }

        [JsonPropertyName("port")]
        public int Port { get; set; }

        [JsonPropertyName("gpuName")]
        public string? GpuName { get; set; }

        [JsonPropertyName("storeName")]
        public string? StoreName { get; set; }

        [JsonPropertyName("region")]
        public string? Region { get; set; }

        /// <summary>
        /// Null coordinates mean the payload gave none; ServerInfo uses plain doubles, where a
        /// missing value reads as 0.
        /// </summary>
        [JsonPropertyName("latitude")]
        public double? Latitude { get; set; }

        [JsonPropertyName("longitude")]
        public double? Longitude { get; set; }

        [JsonPropertyName("isInUse")]
        public bool IsInUse { get; set; }

        /// <summary>
        /// 현재 연결 중인 게스트의 uniqueId.
        /// </summary>
        [JsonPropertyName("connectedGuestUniqueId")]
        public long ConnectedGuestUniqueId { get; set; }

        [JsonPropertyName("transportProtocol")]
        public string? TransportProtocol { get; set; }

        [JsonPropertyName("allocationState")]
        public string? AllocationState { get; set; }

        [JsonPropertyName("clientVersion")]
        public string? ClientVersion { get; set; }
    }

    public class PeerInfo
    {
        public long SrcUniqueId { get; set; }
        public long DestUniqueId { get; set; }
        public string PublicIp { get; set; } = "";
        public int Port { get; set; }
    }

    public class ServerInfo
    {
        public string Name { get; set; } = "";
        public long UniqueId { get; set; }
        public string IpAddress { get; set; } = "";
        public List<string>? PrivateIps { get; set; }
        /// <summary>
        /// 7555 and online apply only when nothing assigns these properties.
        /// </summary>
        public int Port { get; set; } = 7555;
        public string Status { get; set; } = "online";
        public int PcNumber { get; set; }
        public string StoreName { get; set; } = "";
        public string Region { get; set; } = "";
        public string GpuName { get; set; } = "";
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>
        /// Starts at -1, so an unassigned value differs from an assigned 0.
        /// </summary>
        public int PingMs { get; set; } = -1;
        public string AllocationState { get; set; } = "";
    }

    public class PcInfo
    {
        public long UniqueId { get; set; }
        public string PublicIp { get; set; } = "";
        public int Port { get; set; }
        public int LoginNum { get; set; }
        public bool IsInUse { get; set; }
        public string AllocationState { get; set; } = "";
    }

    public class ConnectCommandData
    {
        public long TargetUniqueId { get; set; }
        public string TargetIp { get; set; } = "";
        public int TargetPort { get; set; }
        /// <summary>
        /// Null when no token is supplied; the non-nullable strings start empty, but an explicit
        /// JSON null still sets them to null.
        /// </summary>
        public string? Token { get; set; }
    }

    /// <summary>
    /// 연결 성공 응답
    /// </summary>
    public class ConnectInfo
    {
        public long TargetUniqueId { get; set; }
        public string Ip { get; set; } = "";
        public string InsideIp { get; set; } = "";
        public int Port { get; set; }
        public int LoginNum { get; set; }
        public string? Name { get; set; }
        public string? Token { get; set; }

        /// <summary>
        /// 세션 허용 시간(분).
        /// </summary>
        public int AllowedMinutes { get; set; }

        public int SessionId { get; set; }

        public string? LeaseId { get; set; }

        /// <summary>
        /// Kept as raw text; no parsing happens in this class.
        /// </summary>
        public string? LeaseExpiresAt { get; set; }

        /// <summary>
        /// Nullable so an absent epoch is not confused with epoch 0.
        /// </summary>
        public int? DeviceEpoch { get; set; }

        public bool RebootRequired { get; set; }

        public string? AllocationBlockReason { get; set; }

        /// <summary>
        /// These decision fields mirror GatewayDecisionError but carry no JsonPropertyName, so
        /// their wire names follow the serializer options rather than snake_case attributes.
        /// </summary>
        public string? FinalDecisionSource { get; set; }

        public string? CanonicalBlockReason { get; set; }

        public string? DeviceEpochAuthoritySource { get; set; }

        public bool Retriable { get; set; }

        public string? ProducerVersion { get; set; }
        public string? DecisionContractVersion { get; set; }
        /// <summary>
        /// Capability flags default to false, so a response without them reads as lacking each
        /// capability.
        /// </summary>
        public bool CapabilityDeviceEpoch { get; set; }
        public bool CapabilityStructuredDecision { get; set; }
        public bool CapabilityRebootLatch { get; set; }
    }

    /// <summary>
    /// 연결 종료 데이터
    /// </summary>
    public class ForceDisconnectData
    {
        public string Reason { get; set; } = "";
        /// <summary>
        /// GracePeriod starts at 5 when the payload omits it.
        /// </summary>
        public int GracePeriod { get; set; } = 5;
        public string Message { get; set; } = "";
        public string? DisconnectMode { get; set; }
        public string? UpdateUrl { get; set; }
    }
}
