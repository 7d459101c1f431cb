using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using CalleNo;
using ZalmeTro.Guest.Network;

namespace ZalmeTro.Guest.Tests;

/// <summary>
/// The local web bridge as Program.StartServices builds it (ProgramServices), with one stand-in: the scene adapter of
/// Program's HttpApiHandler reports a connected remote screen, which needs a window, Direct3D and a live session (Windows
/// only). Also what a web page does on the bridge, for the tests that run on it.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public class WebBridgeTests : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private readonly ProgramServices _services = new();

    public void Dispose() => _services.Dispose();

    internal static async Task<ClientWebSocket> OpenAsync(string query = "")
    {
        var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("Origin", GuestIni.SiteOrigin);   // a page of the product web site
        await ws.ConnectAsync(new Uri($"ws://localhost:{GuestIni.BridgePort}/{query}"), CancellationToken.None).WaitAsync(Timeout);
        return ws;
    }

    internal static async Task<JsonObject> AskAsync(ClientWebSocket ws, string message)
    {
        await ws.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None).WaitAsync(Timeout);
        return await ReceiveAsync(ws);
    }

    /// <summary>The next message the page gets: the answer to its request, or an event the bridge broadcast.</summary>
    internal static async Task<JsonObject> ReceiveAsync(ClientWebSocket ws)
    {
        var buffer = new byte[16384];
        var length = 0;
        ValueWebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer.AsMemory(length), CancellationToken.None).AsTask().WaitAsync(Timeout);
            length += result.Count;
        }
        while (!result.EndOfMessage);
        return JsonNode.Parse(buffer.AsSpan(0, length))!.AsObject();
    }

    internal static (bool?, string?) Error(JsonObject reply) => (reply["success"]?.GetValue<bool>(), reply["error"]?.GetValue<string>());

    [Fact]
    public async Task ConnectIsRefusedDuringALiveScreenSession()
    {
        typeof(HttpApiHandler).GetField("_scene", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Program.GetHttpApiHandler(), new ConnectedScreen());
        using var ws = await OpenAsync();

        Assert.Equal((false, "ALREADY_CONNECTED"), Error(await AskAsync(ws, """{"event":"connect","data":{"uniqueId":7001}}""")));
    }

    /// <summary>A ScreenScene connected to its PC (Windows only: see the class summary).</summary>
    private sealed class ConnectedScreen : IWebBridgeSceneFacade
    {
        public WebBridgeSceneState GetState() => new() { Kind = WebBridgeSceneKind.Screen, ScreenConnected = true, ScreenTransportConnected = true };

        public Task SwitchToHomeAsync() => throw new NotSupportedException();

        public Task<WebBridgeLobbyConnectResult> ConnectFromLobbyAsync(long uniqueId) => throw new NotSupportedException();

        public void StartScreen(WebBridgeScreenStartRequest request) => throw new NotSupportedException();

        public bool DisconnectCurrentScreen() => throw new NotSupportedException();

        public WebBridgeConnectedStatusSnapshot GetConnectedStatusSnapshot() => throw new NotSupportedException();

        public IReadOnlyList<WebBridgeServerSnapshot> GetLobbyServerSnapshots() => throw new NotSupportedException();
    }
}
