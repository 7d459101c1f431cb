using ZalmeTro.Guest.Config;

namespace ZalmeTro.Guest.Scenes
{
    /// <summary>
    /// 서버 정보 모델
    /// </summary>
    public class ServerInfo
    {
        public long UniqueId { get; set; }
        public string Name { get; set; } = "";
        public string Ip { get; set; } = "";
        public List<string>? PrivateIps { get; set; }  // 우선 시도할 사설 IP 목록
        public int Port { get; set; } = AppConstants.DefaultServerPort;
        public string Status { get; set; } = "";
        public int PcNumber { get; set; }

        // Store info
        public string StoreName { get; set; } = "";
        public string Region { get; set; } = "";

        // Location
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        // 추가 정보 (서버에서 수신)
        public string GpuName { get; set; } = "";
        public int PingMs { get; set; } = -1;          // 네트워크 응답 시간 (ms)
        public double DistanceKm { get; set; } = -1;   // 거리 (km)
    }
}
