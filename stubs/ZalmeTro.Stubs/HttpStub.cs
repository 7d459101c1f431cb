// Stand-in for the product web site the client reaches over HTTP (AppConstants.WebsiteUrl / Guest3.ini [Server] WebsiteUrl,
// [Api] DisconnectUrl/OpsWriteUrl/SessionAdminActionsUrl/GuestConnectionWelcomeUrl, [Update] VersionUrl), on http://127.0.0.1:<port>/:
//   POST /api/user/login.php                   web API sign-in for WebApiClient.LoginAsync (accounts from <data>/accounts.json);
//                                              the token it issues is kept in the store the gateway stand-in reads (StubStore)
//   GET  /api/runtime-config/{audience}        RuntimeConfigBootstrap's envelope (<data>/runtime-config.json)
//   GET  /<path>                               update files from <data>/update/ (ver.txt computed, a folder served as <folder>.zip)
//   POST /ops-write-api/v1/session-log-bundles SessionLogUploader's multipart upload, stored in <store>/session-logs/<bundle_id>/
//   POST /api/user/session_admin_actions.php  ScreenScene's admin session actions poll: the entry of <data>/admin-actions.json for
//                                              the sessionToken it posts (none: no actions), with serverEpoch the moment it answers
//   GET  /api/guest_connection_welcome.php     the connection welcome popup's title and message (<data>/welcome.json)
//   POST /api/user/disconnect_tcp.php          the callback HttpApiHandler posts, recorded in <store>/callbacks/disconnect_tcp.jsonl;
//                                              it ends the PC session its meta.session_id names (the PC is free again)
// Anything else is answered 404 not found.
// "{origin}" in data files becomes http://127.0.0.1:<port> of the request.
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalmeTro.Shared.SessionLogs;

namespace ZalmeTro.Stubs;

public sealed class HttpStub : IDisposable
{
    private static readonly DateTimeOffset PackageEntryTime = new(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private readonly string _dataDirectory;
    private readonly string _storeDirectory;
    private readonly StubStore _store;
    private readonly int _requestedPort;
    private readonly object _recordLock = new();
    private HttpListener? _listener;

    public HttpStub(string dataDirectory, string storeDirectory, int port = 0)
    {
        _dataDirectory = dataDirectory;
        _storeDirectory = storeDirectory;
        _store = new StubStore(storeDirectory);
        _requestedPort = port;
    }

    /// <summary>Port actually bound (valid after Start).</summary>
    public int Port { get; private set; }

    /// <summary>http://127.0.0.1:port/ — what Guest3.ini [Server] WebsiteUrl points at.</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    /// <summary>Gateway host handed out in the runtime config; null = the value in runtime-config.json.</summary>
    public string? GatewayHost { get; set; }

    /// <summary>Gateway port handed out in the runtime config; null = the value in runtime-config.json.</summary>
    public int? GatewayPort { get; set; }

    public void Start()
    {
        // HttpListener can't bind port 0 itself: take a free port from the OS, retry if another process grabs it first.
        for (var attempt = 0; ; attempt++)
        {
            var port = _requestedPort > 0 ? _requestedPort : FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
            }
            catch (HttpListenerException) when (_requestedPort == 0 && attempt < 10)
            {
                listener.Close();
                continue;
            }

            _listener = listener;
            Port = port;
            break;
        }

        _ = AcceptLoopAsync(_listener);
        Log($"listening on {BaseUrl}, data {_dataDirectory}, store {_storeDirectory}");
    }

    public void Stop()
    {
        try { _listener?.Close(); } catch { }
    }

    public void Dispose() => Stop();

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task AcceptLoopAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch
            {
                return;
            }
            _ = Task.Run(() => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url?.AbsolutePath ?? "/";
        var origin = $"http://{request.Url?.Authority}";
        try
        {
            if (request.HttpMethod == "POST" && path == "/api/user/login.php")
            {
                Login(context);
            }
            else if (request.HttpMethod == "GET" && path.StartsWith("/api/runtime-config/", StringComparison.Ordinal))
            {
                RuntimeConfig(context, path["/api/runtime-config/".Length..], origin);
            }
            else if (request.HttpMethod == "POST" && path == "/ops-write-api/v1/session-log-bundles")
            {
                SessionLogBundle(context);
            }
            else if (request.HttpMethod == "POST" && path == "/api/user/session_admin_actions.php")
            {
                SessionAdminActions(context);
            }
            else if (request.HttpMethod == "GET" && path == "/api/guest_connection_welcome.php")
            {
                Reply(context, 200, JsonNode.Parse(File.ReadAllText(Path.Combine(_dataDirectory, "welcome.json")))!);
            }
            else if (request.HttpMethod == "POST" && path == "/api/user/disconnect_tcp.php")
            {
                Callback(context, "disconnect_tcp");
            }
            else if (request.HttpMethod == "GET")
            {
                UpdateFile(context, path, origin);
            }
            else
            {
                Reply(context, 404, new JsonObject { ["success"] = false, ["message"] = "not found" });
            }
        }
        catch (Exception ex)
        {
            Log($"{request.HttpMethod} {path} failed: {ex.Message}");
            Reply(context, 500, new JsonObject { ["success"] = false, ["message"] = ex.Message });
        }
    }

    private void Login(HttpListenerContext context)
    {
        var body = ReadJson(context.Request);
        var loginId = body?["loginId"]?.GetValue<string>() ?? string.Empty;
        var password = body?["password"]?.GetValue<string>() ?? string.Empty;
        var accounts = JsonNode.Parse(File.ReadAllText(Path.Combine(_dataDirectory, "accounts.json")))!.AsArray();
        var account = accounts.FirstOrDefault(a => a?["loginId"]?.GetValue<string>() == loginId)?.AsObject();
        if (account == null || account["password"]?.GetValue<string>() != password)
        {
            Log($"sign-in refused for '{loginId}'");
            Reply(context, 401, new JsonObject { ["success"] = false, ["message"] = "Invalid ID or password." });
            return;
        }

        var user = (JsonObject)account.DeepClone();
        user.Remove("password");
        Log($"sign-in '{loginId}'");
        Reply(context, 200, new JsonObject
        {
            ["success"] = true,
            ["message"] = "ok",
            ["token"] = _store.IssueToken(loginId),
            ["user"] = user,
        });
    }

    private void RuntimeConfig(HttpListenerContext context, string audience, string origin)
    {
        var all = JsonNode.Parse(File.ReadAllText(Path.Combine(_dataDirectory, "runtime-config.json")))!.AsObject();
        if (all[audience.ToLowerInvariant()] is not JsonObject template)
        {
            Reply(context, 404, new JsonObject { ["success"] = false, ["message"] = $"unknown audience '{audience}'" });
            return;
        }

        var config = (JsonObject)JsonNode.Parse(template.ToJsonString().Replace("{origin}", origin, StringComparison.Ordinal))!;
        var ttl = config["ttl_seconds"]?.GetValue<int>() ?? 300;
        config.Remove("ttl_seconds");
        if (config["gateway"] is JsonObject gateway)
        {
            if (GatewayHost != null)
            {
                gateway["host"] = GatewayHost;
                gateway["fallback_host"] = GatewayHost;
            }
            if (GatewayPort != null)
            {
                gateway["port"] = GatewayPort;
            }
        }

        var now = DateTimeOffset.UtcNow;
        config["success"] = true;
        config["audience"] = audience.ToLowerInvariant();
        config["fetched_at"] = now.ToString("o");
        config["expires_at"] = now.AddSeconds(ttl).ToString("o");
        Reply(context, 200, config);
    }

    private void SessionLogBundle(HttpListenerContext context)
    {
        var tokens = JsonNode.Parse(File.ReadAllText(Path.Combine(_dataDirectory, "runtime-config.json")))!.AsObject()
            .Select(a => a.Value?["ops_write"]?["token"]?.GetValue<string>())
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .ToList();
        var auth = context.Request.Headers["Authorization"] ?? string.Empty;
        if (tokens.Count > 0 && !tokens.Any(t => auth == "Bearer " + t))
        {
            Reply(context, 401, new JsonObject { ["success"] = false, ["message"] = "invalid ops-write token" });
            return;
        }

        var boundary = MediaTypeHeaderValue.Parse(context.Request.ContentType ?? string.Empty).Parameters
            .FirstOrDefault(p => p.Name.Equals("boundary", StringComparison.OrdinalIgnoreCase))?.Value?.Trim('"');
        var parts = boundary == null ? new Dictionary<string, byte[]>() : ReadMultipart(ReadBody(context.Request), boundary);
        if (!parts.TryGetValue("manifest", out var manifestBytes) || !parts.TryGetValue("bundle", out var bundle))
        {
            Reply(context, 400, new JsonObject { ["success"] = false, ["message"] = "manifest and bundle parts are required" });
            return;
        }

        var manifest = JsonSerializer.Deserialize<SessionLogBundleManifest>(manifestBytes);
        var sha256 = Convert.ToHexString(SHA256.HashData(bundle)).ToLowerInvariant();
        if (manifest == null || string.IsNullOrWhiteSpace(manifest.BundleId) || manifest.BundleId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || manifest.Sha256 != sha256 || manifest.BundleSize != bundle.Length)
        {
            Reply(context, 422, new JsonObject { ["success"] = false, ["message"] = "manifest does not match bundle" });
            return;
        }

        var target = Path.Combine(_storeDirectory, "session-logs", manifest.BundleId);
        Directory.CreateDirectory(target);
        File.WriteAllBytes(Path.Combine(target, "manifest.json"), manifestBytes);
        File.WriteAllBytes(Path.Combine(target, "bundle.zip"), bundle);
        Log($"session-log bundle {manifest.BundleId} stored ({bundle.Length} bytes)");
        Reply(context, 200, new JsonObject { ["success"] = true, ["bundle_id"] = manifest.BundleId });
    }

    private void SessionAdminActions(HttpListenerContext context)
    {
        var sessionToken = ReadJson(context.Request)?["sessionToken"]?.GetValue<string>() ?? string.Empty;
        var all = JsonNode.Parse(File.ReadAllText(Path.Combine(_dataDirectory, "admin-actions.json")))!.AsObject();
        var actions = all[sessionToken]?.DeepClone().AsObject() ?? new JsonObject();
        actions["serverEpoch"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Reply(context, 200, actions);
    }

    private void Callback(HttpListenerContext context, string name)
    {
        var body = ReadJson(context.Request);
        var headers = new JsonObject();
        foreach (var key in context.Request.Headers.AllKeys.Where(k => k != null && k.StartsWith("X-ZalmeTro-", StringComparison.OrdinalIgnoreCase)))
        {
            headers[key!] = context.Request.Headers[key];
        }

        var record = new JsonObject { ["received_at"] = DateTimeOffset.UtcNow.ToString("o"), ["headers"] = headers, ["body"] = body };
        var file = Path.Combine(_storeDirectory, "callbacks", name + ".jsonl");
        lock (_recordLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.AppendAllText(file, record.ToJsonString() + "\n");
        }

        var sessionToken = body?["sessionToken"]?.GetValue<string>();
        Log($"callback {name} recorded (sessionToken={(string.IsNullOrEmpty(sessionToken) ? "-" : sessionToken)})");
        if (string.IsNullOrWhiteSpace(sessionToken))
        {
            Reply(context, 400, new JsonObject { ["success"] = false, ["message"] = "sessionToken required" });
            return;
        }
        if (int.TryParse(body?["meta"]?["session_id"]?.GetValue<string>(), out var pcSessionId) && _store.EndSession(pcSessionId))
        {
            Log($"pcSessionId={pcSessionId} ended ({body?["disconnect_reason"]})");
        }
        Reply(context, 200, new JsonObject { ["success"] = true });
    }

    private void UpdateFile(HttpListenerContext context, string path, string origin)
    {
        var root = Path.GetFullPath(Path.Combine(_dataDirectory, "update"));
        var file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(path).TrimStart('/')));
        if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            Reply(context, 404, new JsonObject { ["success"] = false, ["message"] = "not found" });
            return;
        }

        if (Path.GetFileName(file) == "ver.txt" && File.Exists(file))
        {
            // ver.txt in the data holds the version and the package name; served as
            // version, package size in bytes, package URL (UpdateChecker reads the size, autoupdate the URL).
            var lines = File.ReadAllLines(file);
            var packageName = lines.Length > 1 ? lines[1].Trim() : string.Empty;
            var package = Package(Path.Combine(Path.GetDirectoryName(file)!, packageName));
            if (lines.Length == 0 || package == null)
            {
                Reply(context, 500, new JsonObject { ["success"] = false, ["message"] = "package missing" });
                return;
            }
            var folderUrl = origin + path[..(path.LastIndexOf('/') + 1)];
            ReplyBytes(context, 200, "text/plain", Encoding.UTF8.GetBytes($"{lines[0].Trim()}\n{package.Length}\n{folderUrl}{packageName}\n"));
            return;
        }

        var bytes = File.Exists(file) ? File.ReadAllBytes(file) : Package(file);
        if (bytes == null)
        {
            Reply(context, 404, new JsonObject { ["success"] = false, ["message"] = "not found" });
            return;
        }
        ReplyBytes(context, 200, file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? "application/zip" : "application/octet-stream", bytes);
    }

    /// <summary>A .zip file as it lies, or the folder of the same name zipped.</summary>
    private static byte[]? Package(string zipPath)
    {
        if (File.Exists(zipPath))
        {
            return File.ReadAllBytes(zipPath);
        }

        var folder = zipPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? zipPath[..^4] : string.Empty;
        if (!Directory.Exists(folder))
        {
            return null;
        }

        using var ms = new MemoryStream();
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var source in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                var entry = archive.CreateEntry(Path.GetRelativePath(folder, source).Replace('\\', '/'), CompressionLevel.Optimal);
                entry.LastWriteTime = PackageEntryTime;
                using var output = entry.Open();
                output.Write(File.ReadAllBytes(source));
            }
        }
        return ms.ToArray();
    }

    private static Dictionary<string, byte[]> ReadMultipart(byte[] body, string boundary)
    {
        var parts = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
        var span = body.AsSpan();
        var pos = span.IndexOf(delimiter);
        while (pos >= 0)
        {
            var start = pos + delimiter.Length;
            if (span[start..].StartsWith("--"u8))
            {
                break;
            }
            start += 2; // CRLF after the delimiter
            var length = span[start..].IndexOf(delimiter);
            if (length < 2)
            {
                break;
            }

            var part = span.Slice(start, length - 2); // CRLF before the next delimiter
            var headerEnd = part.IndexOf("\r\n\r\n"u8);
            if (headerEnd >= 0)
            {
                var disposition = Encoding.UTF8.GetString(part[..headerEnd]).Split("\r\n")
                    .FirstOrDefault(h => h.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase));
                var name = disposition == null ? null : ContentDispositionHeaderValue.Parse(disposition["Content-Disposition:".Length..].Trim()).Name?.Trim('"');
                if (name != null)
                {
                    parts[name] = part[(headerEnd + 4)..].ToArray();
                }
            }
            pos = start + length;
        }
        return parts;
    }

    private static byte[] ReadBody(HttpListenerRequest request)
    {
        using var ms = new MemoryStream();
        request.InputStream.CopyTo(ms);
        return ms.ToArray();
    }

    private static JsonNode? ReadJson(HttpListenerRequest request)
    {
        var body = ReadBody(request);
        try
        {
            return body.Length == 0 ? null : JsonNode.Parse(body);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static void Reply(HttpListenerContext context, int status, JsonNode body)
    {
        ReplyBytes(context, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(body.ToJsonString()));
    }

    private static void ReplyBytes(HttpListenerContext context, int status, string contentType, byte[] body)
    {
        try
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or IOException)
        {
        }
    }

    private static void Log(string message) => Console.WriteLine("[http-stub] " + message);
}
