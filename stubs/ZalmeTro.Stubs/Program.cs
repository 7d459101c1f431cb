// Command line for the server stand-ins (stands in for the gateway, the web site and a PC's host agent while the client runs on this machine):
//   dotnet run --project stubs/ZalmeTro.Stubs -- gateway [--port N] [--data DIR] [--store DIR] [--host-ip IP] [--host-port N]
//   dotnet run --project stubs/ZalmeTro.Stubs -- http    [--port N] [--data DIR] [--store DIR] [--gateway-host H] [--gateway-port N]
//   dotnet run --project stubs/ZalmeTro.Stubs -- host    [--port N] [--video-port N] [--audio-port N] [--input-port N] [--data DIR] [--store DIR]
//   dotnet run --project stubs/ZalmeTro.Stubs -- all     [--port N] [--gateway-port N] [--host-port N] [--video-port N] [--audio-port N] [--input-port N] [--data DIR] [--store DIR]
// Port 0 (the default) lets the OS choose; the bound ports are printed. In "all" the gateway's connectInfo points at the
// host stand-in (127.0.0.1:<host port>). The host keeps its records and disk in <store>/host. The site's tokens, the paid
// minutes and the PC sessions are StubStore's files in <store>, shared by the stand-ins given the same --store. The guest
// finds the video, audio and input channels through Guest3.ini [Streaming] Direct*ConnectionPort (printed). Lines on
// standard input:
//   disconnect [uniqueId|all] [reason] [message...]   ping   (gateway)      clipboard <text>   drop   (host)
//   minutes <loginId> <n>   (the account's paid minutes, in the store)      quit
using System.Runtime.InteropServices;

namespace ZalmeTro.Stubs;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length == 0 || args[0] is not ("gateway" or "http" or "host" or "all"))
        {
            Console.Error.WriteLine("usage: ZalmeTro.Stubs gateway|http|host|all [--port N] [--gateway-port N] [--host-port N] [--video-port N] [--audio-port N] [--input-port N] [--data DIR] [--store DIR] [--host-ip IP] [--gateway-host H]");
            return 2;
        }

        var mode = args[0];
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 1; i + 1 < args.Length; i += 2)
        {
            options[args[i]] = args[i + 1];
        }

        string Option(string name, string fallback) => options.TryGetValue(name, out var value) ? value : fallback;
        int? IntOption(string name) => options.TryGetValue(name, out var value) ? int.Parse(value) : null;

        var data = Path.GetFullPath(Option("--data", Path.Combine(AppContext.BaseDirectory, "data")));
        var store = Path.GetFullPath(Option("--store", Path.Combine(Path.GetTempPath(), "zalmetro-stubs")));

        GatewayStub? gateway = null;
        HttpStub? http = null;
        HostAgentStub? host = null;
        if (mode is "host" or "all")
        {
            host = new HostAgentStub(data, Path.Combine(store, "host"), IntOption(mode == "all" ? "--host-port" : "--port") ?? 0)
            {
                VideoPort = IntOption("--video-port"),
                AudioPort = IntOption("--audio-port"),
                InputPort = IntOption("--input-port"),
                Store = new StubStore(store),
            };
            host.Start();
            Console.WriteLine($"host: Guest3.ini [Streaming] DirectControlConnectionPort={host.Port} DirectVideoConnectionPort={host.VideoPort} " +
                              $"DirectAudioConnectionPort={host.AudioPort} DirectInputConnectionPort={host.InputPort}");
        }
        if (mode is "gateway" or "all")
        {
            gateway = new GatewayStub(data, store, IntOption(mode == "all" ? "--gateway-port" : "--port") ?? 0)
            {
                HostIp = options.GetValueOrDefault("--host-ip") ?? (host != null ? "127.0.0.1" : null),
                HostPort = host?.Port ?? IntOption("--host-port"),
            };
            gateway.Start();
        }
        if (mode is "http" or "all")
        {
            http = new HttpStub(data, store, IntOption("--port") ?? 0)
            {
                GatewayHost = options.GetValueOrDefault("--gateway-host") ?? (gateway != null ? "127.0.0.1" : null),
                GatewayPort = gateway?.Port ?? IntOption("--gateway-port"),
            };
            http.Start();
        }

        var done = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; done.TrySetResult(); });

        // Standard input drives the gateway and the host; at its end (no terminal) the stand-ins keep running until a signal.
        _ = Task.Run(() =>
        {
            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                switch (words[0])
                {
                    case "quit":
                        done.TrySetResult();
                        return;
                    case "ping" when gateway != null:
                        Console.WriteLine($"ping sent to {gateway.Ping()} guest(s)");
                        break;
                    case "clipboard" when host != null:
                        Console.WriteLine(host.SetClipboardText(line.Trim()["clipboard".Length..].Trim()) ? "clipboard sent to the guest" : "no guest connected");
                        break;
                    case "drop" when host != null:
                        Console.WriteLine($"closed {host.DropGuests()} guest connection(s)");
                        break;
                    case "minutes" when words.Length == 3 && int.TryParse(words[2], out var minutes):
                        new StubStore(store).SetMinutes(words[1], minutes);
                        Console.WriteLine($"{words[1]} has {minutes} paid minute(s)");
                        break;
                    case "disconnect" when gateway != null:
                        long? target = words.Length > 1 && long.TryParse(words[1], out var id) ? id : null;
                        var reason = words.Length > 2 ? words[2] : "admin";
                        var message = words.Length > 3 ? string.Join(' ', words[3..]) : "Disconnected by the operator.";
                        Console.WriteLine($"forceDisconnect sent to {gateway.ForceDisconnect(target, reason, message)} guest(s)");
                        break;
                    default:
                        Console.WriteLine("commands: disconnect [uniqueId|all] [reason] [message...], ping, clipboard <text>, drop, minutes <loginId> <n>, quit");
                        break;
                }
            }
        });

        await done.Task.ConfigureAwait(false);
        gateway?.Stop();
        http?.Stop();
        host?.Stop();
        return 0;
    }
}
