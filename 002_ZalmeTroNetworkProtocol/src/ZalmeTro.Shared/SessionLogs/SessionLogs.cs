/*
 * Turns session log files into bundles on disk and uploads them to an HTTP endpoint.
 * SessionLogBundleBuilder copies the given logs into spoolRoot/pending/<bundle id>, zips them,
 * records the zip's size and SHA-256 in manifest.json, and writes a state.json. SessionLogUploader
 * then moves each bundle directory between state folders under the same spool root (pending,
 * uploading, uploaded, failed, discarded), rewriting state.json before each move. Each upload
 * posts the manifest and zip as multipart form data. Every public upload method takes one shared
 * semaphore, so only one of them moves bundle directories at a time.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http.Json;

namespace ZalmeTro.Shared.SessionLogs;

/// <summary>
/// Serialized to manifest.json and posted verbatim as the "manifest" form field; JSON names come
/// from the attributes because JsonOptions sets no naming policy.
/// </summary>
public sealed class SessionLogBundleManifest
{
    [JsonPropertyName("bundle_id")]
    public string BundleId { get; set; } = string.Empty;

    [JsonPropertyName("app_name")]
    public string AppName { get; set; } = string.Empty;

    [JsonPropertyName("app_version")]
    public string AppVersion { get; set; } = string.Empty;

    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = string.Empty;

    [JsonPropertyName("session_token")]
    public string? SessionToken { get; set; }

    /// <summary>
    /// GenerateBundleId uses this in the id only when it is greater than zero; otherwise it uses a
    /// sanitized session token.
    /// </summary>
    [JsonPropertyName("pc_session_id")]
    public int? PcSessionId { get; set; }

    /// <summary>
    /// GenerateBundleId prefers this over DeviceId when it is greater than zero.
    /// </summary>
    [JsonPropertyName("guest_unique_id")]
    public long? GuestUniqueId { get; set; }

    [JsonPropertyName("device_epoch")]
    public int? DeviceEpoch { get; set; }

    [JsonPropertyName("machine_name")]
    public string MachineName { get; set; } = string.Empty;

    [JsonPropertyName("started_at")]
    public string StartedAt { get; set; } = string.Empty;

    [JsonPropertyName("ended_at")]
    public string EndedAt { get; set; } = string.Empty;

    [JsonPropertyName("disconnect_reason")]
    public string DisconnectReason { get; set; } = "unknown";

    /// <summary>
    /// QueueBundle overwrites this with the file names it actually copied, so values set by the
    /// caller are lost.
    /// </summary>
    [JsonPropertyName("log_files")]
    public List<string> LogFiles { get; set; } = new();

    /// <summary>
    /// QueueBundle sets this to the byte length of bundle.zip; it does not count manifest.json.
    /// </summary>
    [JsonPropertyName("bundle_size")]
    public long BundleSize { get; set; }

    /// <summary>
    /// QueueBundle sets this to the lowercase hex SHA-256 of bundle.zip.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("crash_recovered")]
    public bool CrashRecovered { get; set; }

    [JsonPropertyName("previous_bundle_id")]
    public string? PreviousBundleId { get; set; }

    [JsonPropertyName("summary")]
    public SessionLogBundleSummary Summary { get; set; } = new();
}

public sealed class SessionLogBundleSummary
{
    [JsonPropertyName("failure_classes")]
    public List<string> FailureClasses { get; set; } = new();

    [JsonPropertyName("capture_backend")]
    public string CaptureBackend { get; set; } = string.Empty;

    [JsonPropertyName("capture_failures")]
    public Dictionary<string, int> CaptureFailures { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("event_counts")]
    public Dictionary<string, int> EventCounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Mirrors the bundle's folder in the spool; Status takes the values pending, uploading, uploaded,
/// failed and discarded as the uploader moves the directory.
/// </summary>
public sealed class SessionLogSpoolState
{
    [JsonPropertyName("bundle_id")]
    public string BundleId { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = "pending";

    /// <summary>
    /// Incremented once per upload attempt, before the post; the failure backoff in
    /// UploadBundleDirectoryAsync is computed from it.
    /// </summary>
    [JsonPropertyName("attempt_count")]
    public int AttemptCount { get; set; }

    [JsonPropertyName("last_attempt_at")]
    public string? LastAttemptAt { get; set; }

    /// <summary>
    /// Set on failure to the current time plus the backoff, and cleared on success or discard.
    /// </summary>
    [JsonPropertyName("next_attempt_at")]
    public string? NextAttemptAt { get; set; }

    [JsonPropertyName("last_error")]
    public string? LastError { get; set; }

    [JsonPropertyName("created_by")]
    public string CreatedBy { get; set; } = string.Empty;

    [JsonPropertyName("previous_bundle_id")]
    public string? PreviousBundleId { get; set; }

    [JsonPropertyName("crash_recovered")]
    public bool CrashRecovered { get; set; }
}

public static class SessionLogBundleBuilder
{
    /// <summary>
    /// Shared by WriteUtf8Json and ReadUtf8Json. Reads and writes therefore use the same indented
    /// form and the attribute-defined property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
    };

    /// <summary>
    /// Builds a lowercase id of the form app_yyyyMMdd_HHmmss_device_session_random. For example,
    /// with guestUniqueId null, deviceId "AB:CD-12", pcSessionId 0 and sessionToken null, the
    /// device part is "ABCD-12" and the session part is "na"; lowercasing then gives "abcd-12".
    /// </summary>
    public static string GenerateBundleId(
        string appName,
        DateTimeOffset startedAt,
        long? guestUniqueId,
        string deviceId,
        int? pcSessionId,
        string sessionToken)
    {
        // Formatted in startedAt's own offset; it is not converted to UTC.
        string timestamp = startedAt.ToString("yyyyMMdd_HHmmss");
        // The pattern `is > 0` is false for null as well as for zero and negative values.
        string deviceToken = guestUniqueId is > 0
            ? guestUniqueId.Value.ToString()
            : SanitizeSegment(deviceId, 24);
        string sessionSuffix = pcSessionId is > 0
            ? pcSessionId.Value.ToString()
            : SanitizeSegment(sessionToken, 8);
        // Eight hex characters from a new Guid, so repeated calls with identical inputs still
        // produce different ids.
        string entropy = Guid.NewGuid().ToString("N")[..8];
        return $"{SanitizeSegment(appName, 12)}_{timestamp}_{deviceToken}_{sessionSuffix}_{entropy}".ToLowerInvariant();
    }

    /// <summary>
    /// Creates spoolRoot/pending/&lt;BundleId&gt; and fills it with copies of the logs, bundle.zip,
    /// manifest.json and state.json. It returns that directory path. The manifest passed in is
    /// changed in place.
    /// </summary>
    public static string QueueBundle(
        string spoolRoot,
        SessionLogBundleManifest manifest,
        IReadOnlyList<string> logFilePaths,
        SessionLogSpoolState? initialState = null)
    {
        if (string.IsNullOrWhiteSpace(spoolRoot))
        {
            throw new ArgumentException("spoolRoot is required.", nameof(spoolRoot));
        }

        if (string.IsNullOrWhiteSpace(manifest.BundleId))
        {
            throw new ArgumentException("manifest.BundleId is required.", nameof(manifest));
        }

        if (logFilePaths.Count == 0)
        {
            throw new ArgumentException("At least one log file must be provided.", nameof(logFilePaths));
        }

        // Creating the directory is a no-op if it already exists, so several bundles share the
        // pending folder.
        string pendingRoot = Path.Combine(spoolRoot, "pending");
        Directory.CreateDirectory(pendingRoot);

        string bundleDir = Path.Combine(pendingRoot, manifest.BundleId);
        Directory.CreateDirectory(bundleDir);

        List<string> bundledLogFiles = new();
        foreach (string filePath in logFilePaths)
        {
            // Blank or missing paths are skipped silently; only the check at the end of the loop
            // fails the call.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                continue;
            }

            string destinationName = Path.GetFileName(filePath);
            string extension = Path.GetExtension(destinationName);
            // Crash dump files are excluded by extension, compared case-insensitively.
            if (string.Equals(extension, ".dmp", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".mdmp", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".hdmp", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string destinationPath = Path.Combine(bundleDir, destinationName);

            // The copy is kept beside the zip. A later path with the same file name overwrites the
            // earlier copy.
            File.Copy(filePath, destinationPath, overwrite: true);
            bundledLogFiles.Add(destinationName);
        }

        // When this throws, the bundle directory has already been created. It stays without a
        // manifest or zip, so EnumeratePendingBundleDirectories passes over it.
        if (bundledLogFiles.Count == 0)
        {
            throw new InvalidOperationException("No readable log files were available to bundle.");
        }

        string zipPath = Path.Combine(bundleDir, "bundle.zip");
        // Each entry is stored under a folder named after the bundle id, for example
        // "<id>/app.log".
        string internalRoot = manifest.BundleId;
        // The using block closes the archive before the size and hash are read, so both describe
        // the finished zip.
        using (ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            foreach (string fileName in bundledLogFiles)
            {
                string sourcePath = Path.Combine(bundleDir, fileName);
                archive.CreateEntryFromFile(
                    sourcePath,
                    $"{internalRoot}/{fileName}",
                    CompressionLevel.Optimal);
            }
        }

        manifest.LogFiles = bundledLogFiles;
        manifest.BundleSize = new FileInfo(zipPath).Length;
        manifest.Sha256 = ComputeSha256(zipPath);

        string manifestPath = Path.Combine(bundleDir, "manifest.json");
        // The manifest is written after the zip, so the hash covers bundle.zip only.
        WriteUtf8Json(manifestPath, manifest);

        string statePath = Path.Combine(bundleDir, "state.json");
        // A caller-supplied initialState is written as given; its BundleId and Status are not
        // reconciled with the manifest.
        SessionLogSpoolState state = initialState ?? new SessionLogSpoolState
        {
            BundleId = manifest.BundleId,
            Status = "pending",
            AttemptCount = 0,
            PreviousBundleId = manifest.PreviousBundleId,
            CreatedBy = manifest.AppName,
            CrashRecovered = manifest.CrashRecovered,
        };
        WriteUtf8Json(statePath, state);

        return bundleDir;
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 lowercase hex characters.
    /// </summary>
    public static string ComputeSha256(string filePath)
    {
        using FileStream stream = File.OpenRead(filePath);
        using SHA256 sha256 = SHA256.Create();
        byte[] hash = sha256.ComputeHash(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static void WriteUtf8Json<T>(string path, T payload)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string json = JsonSerializer.Serialize(payload, JsonOptions);
        // Writes UTF-8 without a byte order mark and replaces any existing file.
        File.WriteAllText(path, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    /// <summary>
    /// Returns default when the file is missing. A malformed file throws JsonException to the
    /// caller.
    /// </summary>
    public static T? ReadUtf8Json<T>(string path)
    {
        if (!File.Exists(path))
        {
            return default;
        }

        string json = File.ReadAllText(path, Encoding.UTF8);
        return JsonSerializer.Deserialize<T>(json, JsonOptions);
    }

    /// <summary>
    /// Keeps letters, digits, '_' and '-', then cuts the result to maxLen characters. For example,
    /// "pc:01 a" becomes "pc01a". Null, blank, or input with nothing left after filtering gives
    /// "na".
    /// </summary>
    private static string SanitizeSegment(string? value, int maxLen)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "na";
        }

        string filtered = new(value
            .Where(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '-')
            .ToArray());
        if (string.IsNullOrWhiteSpace(filtered))
        {
            return "na";
        }

        return filtered.Length <= maxLen ? filtered : filtered[..maxLen];
    }
}

/// <summary>
/// Owns one HttpClient and one gate. The private upload and move helpers assume the caller already
/// holds the gate.
/// </summary>
public sealed class SessionLogUploader : IDisposable
{
    private readonly string _endpoint;
    private readonly string _token;
    private readonly string _spoolRoot;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Not reentrant: a public method that holds the gate must not call another public method.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// An int so that Interlocked and Volatile can read and set it; nonzero means disposed.
    /// </summary>
    private int _disposed;

    public SessionLogUploader(string endpoint, string token, string spoolRoot)
    {
        // An empty endpoint makes UploadPendingAsync and UploadLatestPendingAsync return at once.
        // The QueueAndUpload methods do not check it, so their post fails inside the upload's
        // catch.
        _endpoint = endpoint.Trim();
        _token = token.Trim();
        _spoolRoot = spoolRoot;

        // A request that exceeds this timeout raises an exception, which sends the bundle to
        // failed.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20),
        };

        // The Bearer header is attached to every request only when a non-blank token was supplied.
        if (!string.IsNullOrWhiteSpace(_token))
        {
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        }
    }

    /// <summary>
    /// Tries every bundle in pending and then in failed, with no check of NextAttemptAt.
    /// </summary>
    public async Task UploadPendingAsync(CancellationToken cancellationToken = default)
    {
        if (Volatile.Read(ref _disposed) != 0 || string.IsNullOrWhiteSpace(_endpoint))
        {
            return;
        }

        // Cancelling while waiting here throws before anything is touched.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string[] states = { "pending", "failed" };
            foreach (string state in states)
            {
                string stateRoot = Path.Combine(_spoolRoot, state);
                if (!Directory.Exists(stateRoot))
                {
                    continue;
                }

                // GetDirectories returns a snapshot, so moving bundles out of this folder does not
                // disturb the loop.
                foreach (string bundleDir in Directory.GetDirectories(stateRoot))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The result is ignored. A bundle that fails during the pending pass is moved
                    // into failed and attempted again in the failed pass of the same call.
                    await UploadBundleDirectoryAsync(bundleDir, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Queues a new bundle, then uploads it. Returns true only when the server answered with a
    /// success status. Exceptions from QueueBundle propagate, and the finally block still releases
    /// the gate.
    /// </summary>
    public async Task<bool> QueueAndUploadWithStatusAsync(
        SessionLogBundleManifest manifest,
        IReadOnlyList<string> logFilePaths,
        CancellationToken cancellationToken = default)
    {
        // Checked before waiting so a cancelled call never queues a bundle.
        cancellationToken.ThrowIfCancellationRequested();

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string bundleDir = SessionLogBundleBuilder.QueueBundle(_spoolRoot, manifest, logFilePaths);
            return await UploadBundleDirectoryAsync(bundleDir, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Uploads only the newest pending or failed log bundle. Older pending bundles are
    /// marked discarded without transmitting network payloads that will be immediately
    /// superseded.
    /// </summary>
    public async Task UploadLatestPendingAsync(int maxBundles = 1, CancellationToken cancellationToken = default)
    {
        if (Volatile.Read(ref _disposed) != 0 || string.IsNullOrWhiteSpace(_endpoint))
        {
            return;
        }

        // Zero or negative values are treated as 1.
        maxBundles = Math.Max(1, maxBundles);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The candidates include bundles in failed as well as pending. They are sorted newest
            // first, and ToList fixes the set before any directory moves. Example: A ended 10:00,
            // B ended 11:00, C is unreadable (MinValue); with maxBundles 1, B is uploaded and A
            // and C are discarded.
            List<string> candidates = EnumeratePendingBundleDirectories()
                .OrderByDescending(GetBundleSortTimeUtc)
                .ToList();

            foreach (string bundleDir in candidates.Take(maxBundles))
            {
                cancellationToken.ThrowIfCancellationRequested();
                await UploadBundleDirectoryAsync(bundleDir, cancellationToken).ConfigureAwait(false);
            }

            // The older bundles are discarded whether or not the upload above succeeded.
            foreach (string staleBundleDir in candidates.Skip(maxBundles))
            {
                cancellationToken.ThrowIfCancellationRequested();
                DiscardBundleDirectory(staleBundleDir, "Skipped because a newer pending session log bundle exists.");
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns the pending path that QueueBundle created. A completed upload attempt has already
    /// moved that directory under uploaded or failed.
    /// </summary>
    public async Task<string?> QueueAndUploadAsync(
        SessionLogBundleManifest manifest,
        IReadOnlyList<string> logFilePaths,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string bundleDir = SessionLogBundleBuilder.QueueBundle(_spoolRoot, manifest, logFilePaths);
            await UploadBundleDirectoryAsync(bundleDir, cancellationToken).ConfigureAwait(false);
            return bundleDir;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Flow: move to uploading, record the attempt, post, then move to uploaded or failed with the
    /// updated state. Returns true only on a success status.
    /// </summary>
    private async Task<bool> UploadBundleDirectoryAsync(string bundleDir, CancellationToken cancellationToken)
    {
        string manifestPath = Path.Combine(bundleDir, "manifest.json");
        string bundlePath = Path.Combine(bundleDir, "bundle.zip");
        string statePath = Path.Combine(bundleDir, "state.json");

        // Without both files the bundle is left where it is and its state is not changed.
        if (!File.Exists(manifestPath) || !File.Exists(bundlePath))
        {
            return false;
        }

        SessionLogSpoolState? state = null;
        // A malformed state.json is treated as missing. I/O errors are not caught here.
        try
        {
            state = SessionLogBundleBuilder.ReadUtf8Json<SessionLogSpoolState>(statePath);
        }
        catch (JsonException)
        {
        }

        state ??= new SessionLogSpoolState
                  {
                      BundleId = Path.GetFileName(bundleDir),
                      Status = "pending",
                  };

        // This move happens outside the try, so a failure here propagates. A process that stops
        // after this line leaves the bundle in uploading, which the pending and failed scans do
        // not visit.
        string uploadingDir = MoveBundleDirectory(bundleDir, "uploading");
        string uploadingStatePath = Path.Combine(uploadingDir, "state.json");

        state.Status = "uploading";
        // Local time with its offset, in round-trip format.
        state.LastAttemptAt = DateTimeOffset.Now.ToString("O");
        state.AttemptCount += 1;
        SessionLogBundleBuilder.WriteUtf8Json(uploadingStatePath, state);

        try
        {
            // The manifest is read from the new location because the directory has just moved.
            string manifestJson = await File.ReadAllTextAsync(
                Path.Combine(uploadingDir, "manifest.json"),
                Encoding.UTF8,
                cancellationToken).ConfigureAwait(false);

            HttpResponseMessage response;
            string responseText;
            // Disposing the form also disposes the zip content, so the response body is read
            // inside this block.
            using (MultipartFormDataContent form = new())
            {
                form.Add(new StringContent(manifestJson, Encoding.UTF8, "application/json"), "manifest");

                using FileStream zipStream = File.OpenRead(Path.Combine(uploadingDir, "bundle.zip"));
                using StreamContent zipContent = new(zipStream);
                zipContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                form.Add(zipContent, "bundle", "bundle.zip");

                response = await _httpClient.PostAsync(_endpoint, form, cancellationToken)
                    .ConfigureAwait(false);
                // The body is read before the status check so that a failure message can include
                // the server's reply.
                responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            }

            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    // Thrown into this method's own catch, which sends the bundle to failed.
                    throw new HttpRequestException($"Bundle upload failed ({(int)response.StatusCode}): {responseText}");
                }

                state.Status = "uploaded";
                state.LastError = null;
                state.NextAttemptAt = null;
                // The state is written before the move so the uploaded directory carries its final
                // state.
                SessionLogBundleBuilder.WriteUtf8Json(uploadingStatePath, state);
                MoveBundleDirectory(uploadingDir, "uploaded");
                return true;
            }
        }
        catch (Exception ex)
        {
            // Every exception lands here, including cancellation, so a cancelled upload is marked
            // failed and is not rethrown. Errors from writing the state or from the move do
            // propagate.
            state.Status = "failed";
            state.LastError = ex.Message;
            // Backoff is AttemptCount × 2 minutes, limited to between 1 and 30. For example,
            // attempt 1 gives 2 minutes, attempt 3 gives 6, and attempt 15 or later gives 30.
            state.NextAttemptAt = DateTimeOffset.Now
                .AddMinutes(Math.Min(30, Math.Max(1, state.AttemptCount * 2)))
                .ToString("O");
            SessionLogBundleBuilder.WriteUtf8Json(uploadingStatePath, state);
            MoveBundleDirectory(uploadingDir, "failed");
            return false;
        }
    }

    /// <summary>
    /// A lazy iterator that yields only directories holding both manifest.json and bundle.zip.
    /// </summary>
    private IEnumerable<string> EnumeratePendingBundleDirectories()
    {
        foreach (string state in new[] { "pending", "failed" })
        {
            string stateRoot = Path.Combine(_spoolRoot, state);
            if (!Directory.Exists(stateRoot))
            {
                continue;
            }

            foreach (string bundleDir in Directory.GetDirectories(stateRoot))
            {
                if (File.Exists(Path.Combine(bundleDir, "manifest.json"))
                    && File.Exists(Path.Combine(bundleDir, "bundle.zip")))
                {
                    yield return bundleDir;
                }
            }
        }
    }

    /// <summary>
    /// The sort key is the manifest's EndedAt, else its StartedAt, else the latest file or
    /// directory timestamp. Any exception, such as malformed JSON, gives DateTime.MinValue, so that
    /// bundle sorts last.
    /// </summary>
    private static DateTime GetBundleSortTimeUtc(string bundleDir)
    {
        string manifestPath = Path.Combine(bundleDir, "manifest.json");
        string zipPath = Path.Combine(bundleDir, "bundle.zip");

        try
        {
            SessionLogBundleManifest? manifest = SessionLogBundleBuilder
                .ReadUtf8Json<SessionLogBundleManifest>(manifestPath);

            if (TryParseManifestTimeUtc(manifest?.EndedAt, out DateTime endedAtUtc))
            {
                return endedAtUtc;
            }

            if (TryParseManifestTimeUtc(manifest?.StartedAt, out DateTime startedAtUtc))
            {
                return startedAtUtc;
            }

            // The latest of the four timestamps is used when neither manifest time parses.
            return new[]
            {
                File.GetLastWriteTimeUtc(manifestPath),
                File.GetLastWriteTimeUtc(zipPath),
                Directory.GetLastWriteTimeUtc(bundleDir),
                Directory.GetCreationTimeUtc(bundleDir),
            }.Max();
        }
        catch
        {
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Parses with the current culture. A string with no offset is read in the local offset before
    /// conversion to UTC.
    /// </summary>
    private static bool TryParseManifestTimeUtc(string? value, out DateTime utc)
    {
        utc = DateTime.MinValue;
        if (string.IsNullOrWhiteSpace(value) || !DateTimeOffset.TryParse(value, out DateTimeOffset parsed))
        {
            return false;
        }

        utc = parsed.UtcDateTime;
        return true;
    }

    /// <summary>
    /// Marks the bundle discarded and moves it under discarded; nothing is deleted. A malformed
    /// state.json throws from ReadUtf8Json here.
    /// </summary>
    private void DiscardBundleDirectory(string bundleDir, string reason)
    {
        string statePath = Path.Combine(bundleDir, "state.json");
        SessionLogSpoolState state = SessionLogBundleBuilder.ReadUtf8Json<SessionLogSpoolState>(statePath)
                                     ?? new SessionLogSpoolState
                                     {
                                         BundleId = Path.GetFileName(bundleDir),
                                     };
        state.Status = "discarded";
        state.LastError = reason;
        state.NextAttemptAt = null;
        SessionLogBundleBuilder.WriteUtf8Json(statePath, state);
        MoveBundleDirectory(bundleDir, "discarded");
    }

    /// <summary>
    /// Moves the directory to spoolRoot/&lt;targetState&gt;/&lt;same name&gt; and returns the new
    /// path. Any directory already at the target is deleted first, because Directory.Move needs the
    /// target to be absent.
    /// </summary>
    private string MoveBundleDirectory(string sourceDir, string targetState)
    {
        string bundleName = Path.GetFileName(sourceDir);
        string targetStateRoot = Path.Combine(_spoolRoot, targetState);
        string targetDir = Path.Combine(targetStateRoot, bundleName);

        Directory.CreateDirectory(targetStateRoot);
        if (Directory.Exists(targetDir))
        {
            Directory.Delete(targetDir, recursive: true);
        }

        Directory.Move(sourceDir, targetDir);
        return targetDir;
    }

    /// <summary>
    /// Interlocked.Exchange lets only the first call dispose; later calls return early.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _httpClient.Dispose();
        _gate.Dispose();
    }
}
