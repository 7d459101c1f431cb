using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using ZalmeTro.Guest.Config;
using ZalmeTro.Guest.Decoding;
using ZalmeTro.Network.Protocol;
using ZalmeTro.Stubs;
using Vortice.Direct3D11;

namespace ZalmeTro.Guest.Tests;

/// <summary>
/// One host-agent stand-in on 127.0.0.1 for the streaming tests, with the gateway stand-in that points at it and the store
/// both share (the sessions the gateway opens, the paid minutes the tests give). A host serves one guest session at a
/// time, so the tests that use it are one collection and run one after another.
/// </summary>
public sealed class HostFixture : IDisposable
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private readonly string _store = Path.Combine(Path.GetTempPath(), "zt-host-" + Guid.NewGuid().ToString("N"));

    public HostFixture()
    {
        // RenderingPipeline attaches video/audio/input at AppConstants.Direct*ConnectionPort (Guest3.ini [Streaming],
        // free ports written by GuestIni): the host listens where they point.
        var data = Path.Combine(AppContext.BaseDirectory, "data");
        Store = new StubStore(_store);
        Host = new HostAgentStub(data, _store)
        {
            VideoPort = AppConstants.DirectVideoConnectionPort,
            AudioPort = AppConstants.DirectAudioConnectionPort,
            InputPort = AppConstants.DirectInputConnectionPort,
            Store = Store,
        };
        Host.Start();
        Gateway = new GatewayStub(data, _store) { HostPort = Host.Port };
        Gateway.Start();
        SignInToken = Store.IssueToken("guest1");
    }

    public HostAgentStub Host { get; }

    public StubStore Store { get; }

    public GatewayStub Gateway { get; }

    /// <summary>The token the web site's sign-in issued guest1 (the gateway takes only such a token).</summary>
    public string SignInToken { get; }

    public void Dispose()
    {
        Gateway.Dispose();
        Host.Dispose();
        try { Directory.Delete(_store, recursive: true); } catch (IOException) { }
    }

    public static TaskCompletionSource<T> Expect<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Completes once <paramref name="condition"/> holds, checked whenever the host has handled a packet.</summary>
    public async Task WaitForHostAsync(Func<bool> condition)
    {
        var done = Expect<bool>();
        void Check(string channel, PacketType type)
        {
            if (condition()) done.TrySetResult(true);
        }

        Host.PacketReceived += Check;
        try
        {
            Check(string.Empty, PacketType.None);
            await done.Task.WaitAsync(Timeout);
        }
        finally
        {
            Host.PacketReceived -= Check;
        }
    }
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture>
{
}

/// <summary>
/// Takes the place of the GPU/FFmpeg decoders (Direct3D, NVDEC, FFmpeg: none on Linux) behind the pipeline:
/// records the access units and capture times the pipeline hands over.
/// </summary>
internal sealed class RecordingDecoder : IVideoDecoder
{
    private readonly Channel<(byte[] Data, long CaptureUnixUs)> _frames = Channel.CreateUnbounded<(byte[], long)>();

    public async Task<List<(byte[] Data, long CaptureUnixUs)>> TakeAsync(int count)
    {
        var frames = new List<(byte[], long)>();
        while (frames.Count < count)
        {
            frames.Add(await _frames.Reader.ReadAsync().AsTask().WaitAsync(HostFixture.Timeout));
        }
        return frames;
    }

    public bool DecodePacket(byte[] data, int length, long captureUnixUs) => _frames.Writer.TryWrite((data[..length], captureUnixUs));

    public bool DecodeFrame(byte[] data, long captureUnixUs) => DecodePacket(data, data.Length, captureUnixUs);

    public bool Initialize() => true;

    public void Flush()
    {
    }

    public void SetD3D11Device(ID3D11Device device, int width, int height)
    {
    }

    public void Dispose() => _frames.Writer.TryComplete();

    public event Action<DecodedVideoFrame> OnFrameDecoded { add { } remove { } }
    public event Action<string> OnError { add { } remove { } }
    public event Action<string> OnLog { add { } remove { } }

    public int Width => 0;
    public int Height => 0;
    public string CodecName => "h264";
    public string HardwareAccel => "none";
    public string PixelFormat => "nv12";
    public string DecodePath => "software_cpu";
    public int DecodeAttempts => 0;
    public int DecodeSuccess => 0;
    public int DecodeErrors => 0;
    public double DecodeSuccessRate => 0;
}
