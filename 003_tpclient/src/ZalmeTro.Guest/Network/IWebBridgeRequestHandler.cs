/*
 * Declares web bridge request handlers that each return a string response; connect and PC list
 * take JSON input.
 */
using System.Threading.Tasks;

namespace ZalmeTro.Guest.Network
{
    public interface IWebBridgeRequestHandler
    {
        Task<string> HandleConnectAsync(string jsonData);
        Task<string> HandleHealthAsync();
        Task<string> HandleStatusAsync();
        Task<string> HandleDisconnectAsync();
        Task<string> HandleGetPcListAsync(string jsonData);
    }
}
