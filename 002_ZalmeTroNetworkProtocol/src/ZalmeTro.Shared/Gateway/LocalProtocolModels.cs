/*
 * Plain data holders: a command with an operation name, an optional job id and an optional
 * requesting admin id, and a count per process name.
 */
namespace ZalmeTro.Shared.Gateway
{
    public class ZalmetroCommandData
    {
        public string Operation { get; set; } = "";
        public string JobId { get; set; }
        public int? RequestedByAdminId { get; set; }
    }

    public class GatewayTrackedProcessCount
    {
        public string ProcessName { get; set; } = "";
        public int Count { get; set; }
    }
}
