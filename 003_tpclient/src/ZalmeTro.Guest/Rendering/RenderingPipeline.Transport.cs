/*
 * Manages the transport side of a streaming session: it attaches the video, input and TCP audio
 * channels to a host, brings up a UDP audio path kept alive by a periodic ping, and tears
 * everything down on disconnect. At startup, WaitForInitialReadyAsync polls the attach tasks and
 * retries each failed channel on a backoff schedule. It stops once video and input are attached
 * and, when audio is needed, either UDP audio or the TCP audio channel is up. The attach helpers
 * set shared flags such as _videoChannelAttached, _udpAudioInitialized and
 * _audioTcpFallbackActive, and DisconnectCore clears them. Each TCP attach rechecks the reconnect
 * generation after every await, so a superseded attempt closes its connection instead of marking
 * it attached. The rest covers a frame watchdog that asks for an IDR frame, refresh requests, and
 * switches for hardware decoding and audio playback.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using ZalmeTro.Guest.Audio;
using ZalmeTro.Guest.Clipboard;
using ZalmeTro.Guest.Config;
using ZalmeTro.Guest.Input;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Guest.Network;
using ZalmeTro.Network.Protocol;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace ZalmeTro.Guest.Rendering
{
    public sealed partial class RenderingPipeline : IClipboardLoopGuard, IDisposable
    {
        /// <summary>
        /// Returns true only when a new UDP client connects and its first ping goes out. Any
        /// previous UDP client is torn down first, so a failed call leaves no UDP transport at all.
        /// When disconnectTcpFallbackOnSuccess is set and the TCP audio channel is attached,
        /// success closes that TCP channel and leaves UDP as the audio path.
        /// </summary>
        private async Task<bool> ConnectUdpAudioTransportAsync(string host, bool disconnectTcpFallbackOnSuccess)
        {
            if (!PreferUdpAudioTransport || string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            // Tearing down first stops the old ping timer and clears _udpAudioInitialized, so the
            // old client can no longer feed HandleUdpAudioReceived while the new one connects.
            DisconnectUdpAudioTransport();

            try
            {
                var udpAudioClient = new UdpInputClient();
                // The handler is attached before Connect. On connect failure it is detached again
                // before Dispose, so the discarded client keeps no reference to this pipeline.
                udpAudioClient.OnAudioReceived += HandleUdpAudioReceived;

                if (!udpAudioClient.Connect(host, AppConstants.DirectAudioConnectionPort))
                {
                    udpAudioClient.OnAudioReceived -= HandleUdpAudioReceived;
                    udpAudioClient.Dispose();
                    Log.Warning($"[AUDIO] UDP audio client connect failed host={host} port={AppConstants.DirectAudioConnectionPort}");
                    return false;
                }

                // The client is stored in the field only after a successful connect, and the ping
                // timer reads this field on every tick. Seeding the last-packet time with now
                // replaces the MinValue left by the teardown above.
                _udpAudioClient = udpAudioClient;
                _udpAudioInitialized = true;
                _lastUdpAudioPacketReceivedUtc = DateTime.UtcNow;
                // The timer's first tick comes one UdpAudioPingInterval after start, so the
                // awaited ping below is what reaches the host straight away.
                StartUdpAudioPingLoop();
                await SendUdpAudioPingAsync();
                MarkStartupMilestone("udp_audio_initialized", $"host={host} port={AppConstants.DirectAudioConnectionPort}");

                // The TCP audio channel is closed only when it is actually attached.
                // _audioTcpFallbackActive is cleared before Disconnect, so the fallback is no
                // longer marked active when the channel is being closed.
                if (disconnectTcpFallbackOnSuccess && _audioChannelAttached)
                {
                    Console.WriteLine("[AUDIO] UDP audio is ready; disconnecting TCP audio fallback");
                    _audioTcpFallbackActive = false;
                    _audioConnection.Disconnect();
                    _audioChannelAttached = false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // An exception here, including one from the first ping, is rolled back by
                // DisconnectUdpAudioTransport. It stops the timer and detaches and disposes a
                // client already stored in _udpAudioClient, then the method returns false.
                Log.Warning("[AUDIO] UDP audio setup failed: " + ex.Message);
                DisconnectUdpAudioTransport();
                return false;
            }
        }

        /// <summary>
        /// Replaces any running ping timer with a new one that first fires after one
        /// UdpAudioPingInterval and then repeats at that interval. Each tick reads _udpAudioClient
        /// afresh, so once the disconnect path nulls the field a tick sends nothing. Exceptions are
        /// caught inside the callback because an unhandled exception on a timer's thread-pool
        /// thread would end the process.
        /// </summary>
        private void StartUdpAudioPingLoop()
        {
            _udpAudioPingTimer?.Dispose();
            _udpAudioPingTimer = new Timer(_ =>
            {
                try
                {
                    _udpAudioClient?.SendPing();
                }
                catch (Exception ex)
                {
                    Log.Warning("[AUDIO] UDP ping timer error: " + ex.Message);
                }
            }, null, UdpAudioPingInterval, UdpAudioPingInterval);
        }

        /// <summary>
        /// Can be called any number of times. The timer and readiness state are reset even when no
        /// client exists, and the client field is nulled in finally so that a Dispose that throws
        /// still leaves the next connect starting from an empty field.
        /// </summary>
        private void DisconnectUdpAudioTransport()
        {
            _udpAudioPingTimer?.Dispose();
            _udpAudioPingTimer = null;
            _udpAudioInitialized = false;
            // MinValue marks that no UDP packet has been seen on the current transport.
            _lastUdpAudioPacketReceivedUtc = DateTime.MinValue;

            if (_udpAudioClient == null)
            {
                return;
            }

            try
            {
                _udpAudioClient.OnAudioReceived -= HandleUdpAudioReceived;
                _udpAudioClient.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warning("[AUDIO] UDP audio dispose error: " + ex.Message);
            }
            finally
            {
                _udpAudioClient = null;
            }
        }

        /// <summary>
        /// The receipt time is updated before playback and even when no audio player exists, so it
        /// tracks packets arriving on the transport rather than audio being played.
        /// </summary>
        private void HandleUdpAudioReceived(byte[] audioData)
        {
            _lastUdpAudioPacketReceivedUtc = DateTime.UtcNow;
            _audioPlayer?.ProcessAudioPacket(audioData);
        }

        /// <summary>
        /// Takes _frameQueueLock around ClearFrameQueueLocked, which expects that lock to be held
        /// by its caller. The log line is written after the lock is released.
        /// </summary>
        private void ClearFrameQueue()
        {
            lock (_frameQueueLock)
            {
                ClearFrameQueueLocked();
            }

            Console.WriteLine("[PIPELINE] 🧹 Frame queue cleared");
        }

        /// <summary>
        /// Publishes a baseline stats snapshot through OnDetailedStats. Only the fields the decoder
        /// reports (resolution, codec, hardware acceleration, pixel format, decode counters and
        /// rate, decode path) carry values; every traffic, frame, latency and FEC figure is zero.
        /// Resolution reads "Unknown" while the decoder width is not positive, and otherwise, for
        /// example with width 1920 and height 1080, reads "1920x1080".
        /// </summary>
        private void EmitInitialStats()
        {
            var detailedStats = new DetailedStats
            {
                Resolution = _decoder.Width > 0 ? $"{_decoder.Width}x{_decoder.Height}" : "Unknown",
                CurrentFps = 0,
                Codec = _decoder.CodecName,
                HardwareAccel = _decoder.HardwareAccel,
                PixelFormat = _decoder.PixelFormat,
                DecodeAttempts = _decoder.DecodeAttempts,
                DecodeSuccess = _decoder.DecodeSuccess,
                DecodeErrors = _decoder.DecodeErrors,
                DecodeSuccessRate = _decoder.DecodeSuccessRate,
                ConnectionSpeed = 0,
                TotalBytesReceived = 0,
                PacketsReceived = 0,
                TotalFrames = 0,
                DecodedFrames = 0,
                DroppedFrames = 0,
                AssemblerCompletedFrames = 0,
                AssemblerDuplicateChunks = 0,
                AssemblerOutOfRangeChunks = 0,
                AverageFps = 0,
                AverageBitrate = 0,
                ConnectionDuration = 0,
                E2ELatencyMs = 0,
                UserVisibleLatencyMs = 0,
                FreshnessLagMs = 0,
                ServerLatencyMs = 0,
                TransportLatencyMs = 0,
                NetworkLatencyMs = 0,
                DecodeQueueLatencyMs = 0,
                RenderQueueLatencyMs = 0,
                ClientQueueLatencyMs = 0,
                DecodeLatencyMs = 0,
                ParserSendMs = 0,
                ReceiveDrainMs = 0,
                GpuTextureRefMs = 0,
                GpuSnapshotPrepareMs = 0,
                GpuSnapshotCopySubmitMs = 0,
                GpuSnapshotFrameAllocMs = 0,
                FrameDispatchMs = 0,
                GpuSnapshotCopyMs = 0,
                SnapshotModeActive = false,
                PurgeEventsPerSecond = 0,
                SnapshotPoolBusyCount = 0,
                RenderLatencyMs = 0,
                PresentLatencyMs = 0,
                VideoComposeLatencyMs = 0,
                SceneCpuLatencyMs = 0,
                ImGuiDrawLatencyMs = 0,
                SceneStateLatencyMs = 0,
                SceneVideoLatencyMs = 0,
                SceneInputLatencyMs = 0,
                SceneUiLatencyMs = 0,
                UiPrepLatencyMs = 0,
                VideoPumpLatencyMs = 0,
                VideoPumpDequeueLatencyMs = 0,
                VideoPumpDecodeLatencyMs = 0,
                VideoDrainLatencyMs = 0,
                VideoPickupLatencyMs = 0,
                VideoMutexLatencyMs = 0,
                VideoRecreateLatencyMs = 0,
                VideoEnsureLatencyMs = 0,
                VideoCopyLatencyMs = 0,
                VideoConvertLatencyMs = 0,
                VideoFinalizeLatencyMs = 0,
                DecodePacketQueuePrepLatencyMs = 0,
                DecodePacketPayloadCopyLatencyMs = 0,
                DecodePacketSubmitLatencyMs = 0,
                DecodePacketFinalizeLatencyMs = 0,
                DecodePath = _decoder.DecodePath,
                FecParityPackets = 0,
                FecTotalPackets = 0,
                FecLostPackets = 0,
                FecPacketLossRate = 0,
                FecRecoveredFrames = 0,
                FecRecoveryRate = 0
            };

            // The null-conditional call means nothing is built up further and nothing is raised
            // when there are no subscribers.
            OnDetailedStats?.Invoke(detailedStats);
        }

        /// <summary>
        /// Emptying the set lets every milestone be logged once more on the next connection.
        /// DisconnectCore calls this during teardown.
        /// </summary>
        private void ResetStartupMilestones()
        {
            lock (_startupMilestoneLock)
            {
                _startupMilestonesLogged.Clear();
            }
        }

        /// <summary>
        /// Logs each milestone name at most once per connection, because HashSet.Add returns false
        /// for a name already present. Only the set access is under the lock; the timing and
        /// console write happen outside it. Elapsed time is 0 while _connectionStartTime is unset
        /// and is clamped at 0 if the clock steps back. For example, 1250.4 ms after start with
        /// extra "host=h port=p", F0 rounding gives "[STARTUP] udp_audio_initialized at 1250ms
        /// host=h port=p".
        /// </summary>
        private void MarkStartupMilestone(string name, string? extra = null)
        {
            lock (_startupMilestoneLock)
            {
                if (!_startupMilestonesLogged.Add(name))
                {
                    return;
                }
            }

            var elapsedMs = _connectionStartTime == DateTime.MinValue
                ? 0d
                : Math.Max(0d, (DateTime.UtcNow - _connectionStartTime).TotalMilliseconds);
            var suffix = string.IsNullOrWhiteSpace(extra) ? string.Empty : $" {extra}";
            Console.WriteLine($"[STARTUP] {name} at {elapsedMs:F0}ms{suffix}");
        }

        /// <summary>
        /// Audio counts as enabled only when _sound is exactly 1; any other value is treated as
        /// off.
        /// </summary>
        private static bool IsAudioEnabled(in ScreenInfo screenInfo) => screenInfo._sound == 1;

        /// <summary>
        /// Audio readiness is demanded only when playback is switched on and an audio player
        /// exists.
        /// </summary>
        private bool IsAudioReadyRequired() => _audioPlaybackEnabled && _audioPlayer != null;

        /// <summary>
        /// Video and input must both be attached. Audio is then satisfied by UDP audio, by the TCP
        /// audio channel, or by not being required. For example, with video and input attached,
        /// playback on and UDP failed, an attached TCP audio channel still makes this true.
        /// </summary>
        private bool IsInitialReadyStateSatisfied()
        {
            if (!_videoChannelAttached || !_inputChannelAttached)
            {
                return false;
            }

            return !IsAudioReadyRequired() || _udpAudioInitialized || _audioChannelAttached;
        }

        /// <summary>
        /// Polls until InitialReadyTimeout runs out. Each pass does five things in order: returns
        /// false if the reconnect generation has moved on, collects attach tasks that have finished
        /// and schedules retries for channels still missing, returns true once ready, starts any
        /// retries whose time has come, and sleeps InitialReadyPollInterval. Tasks still running
        /// when the method returns are neither awaited nor cancelled here.
        /// </summary>
        private async Task<bool> WaitForInitialReadyAsync(
            string host,
            int reconnectGeneration,
            bool audioRequested,
            Task<bool>? videoAttachTask,
            Task<bool>? inputAttachTask,
            Task<bool>? udpAudioTask,
            Task<bool>? audioFallbackTask)
        {
            var deadlineUtc = DateTime.UtcNow + InitialReadyTimeout;
            var videoRetryAttempt = 0;
            var inputRetryAttempt = 0;
            var audioFallbackRetryAttempt = 0;
            var nextVideoRetryUtc = DateTime.MinValue;
            var nextInputRetryUtc = DateTime.MinValue;
            var nextAudioFallbackRetryUtc = DateTime.MinValue;
            while (DateTime.UtcNow < deadlineUtc)
            {
                if (!IsReconnectGenerationCurrent(reconnectGeneration))
                {
                    return false;
                }

                // Awaiting a task that has already completed only observes its outcome. Exceptions
                // are swallowed because success is read from the attached flags rather than from
                // the result. Nulling the reference is what allows a retry to be started later.
                if (videoAttachTask != null && videoAttachTask.IsCompleted)
                {
                    try
                    {
                        await videoAttachTask;
                    }
                    catch
                    {
                    }

                    videoAttachTask = null;
                    // The retry delay is indexed by the number of failures so far and clamped to
                    // the last table entry. With a table of {250, 500, 1000}, the first failure
                    // waits 250 ms and the fourth or later waits 1000 ms. Counting the task passed
                    // in, a channel gets at most AUXILIARY_CHANNEL_RETRY_ATTEMPTS attempts in all.
                    if (!_videoChannelAttached && videoRetryAttempt < AUXILIARY_CHANNEL_RETRY_ATTEMPTS)
                    {
                        nextVideoRetryUtc = DateTime.UtcNow.AddMilliseconds(AuxiliaryChannelRetryDelaysMs[Math.Min(videoRetryAttempt, AuxiliaryChannelRetryDelaysMs.Length - 1)]);
                        videoRetryAttempt++;
                    }
                }

                if (inputAttachTask != null && inputAttachTask.IsCompleted)
                {
                    try
                    {
                        await inputAttachTask;
                    }
                    catch
                    {
                    }

                    inputAttachTask = null;
                    if (!_inputChannelAttached && inputRetryAttempt < AUXILIARY_CHANNEL_RETRY_ATTEMPTS)
                    {
                        nextInputRetryUtc = DateTime.UtcNow.AddMilliseconds(AuxiliaryChannelRetryDelaysMs[Math.Min(inputRetryAttempt, AuxiliaryChannelRetryDelaysMs.Length - 1)]);
                        inputRetryAttempt++;
                    }
                }

                // UDP audio has no attempt counter. Its retries are spaced only by
                // UdpAudioRecoveryRetryInterval further down.
                if (udpAudioTask != null && udpAudioTask.IsCompleted)
                {
                    try
                    {
                        await udpAudioTask;
                    }
                    catch
                    {
                    }

                    udpAudioTask = null;
                }

                // The TCP fallback result is written to _audioTcpFallbackActive, and an exception
                // counts as not attached. A retry is scheduled only while neither UDP nor TCP
                // audio is up.
                if (audioFallbackTask != null && audioFallbackTask.IsCompleted)
                {
                    try
                    {
                        var attached = await audioFallbackTask;
                        _audioTcpFallbackActive = attached;
                    }
                    catch
                    {
                        _audioTcpFallbackActive = false;
                    }

                    audioFallbackTask = null;
                    if (audioRequested && !_udpAudioInitialized && !_audioChannelAttached && audioFallbackRetryAttempt < AUXILIARY_CHANNEL_RETRY_ATTEMPTS)
                    {
                        nextAudioFallbackRetryUtc = DateTime.UtcNow.AddMilliseconds(AuxiliaryChannelRetryDelaysMs[Math.Min(audioFallbackRetryAttempt, AuxiliaryChannelRetryDelaysMs.Length - 1)]);
                        audioFallbackRetryAttempt++;
                    }
                }

                // Readiness is checked after finished tasks are collected and before any new
                // attempt is started, so no new attempt is launched once the session is ready.
                if (IsInitialReadyStateSatisfied())
                {
                    return true;
                }

                var now = DateTime.UtcNow;
                // Retries read the stored _attach* session values rather than taking them as
                // parameters. A retry is started only when no attempt for that channel is in
                // flight, the channel is still down, attempts remain and its scheduled time has
                // passed.
                if (videoAttachTask == null && !_videoChannelAttached && videoRetryAttempt < AUXILIARY_CHANNEL_RETRY_ATTEMPTS && now >= nextVideoRetryUtc)
                {
                    videoAttachTask = TryAttachVideoChannelAsync(
                        host,
                        _attachSessionToken,
                        _attachPcSessionId,
                        _attachLeaseId,
                        _attachLeaseExpiresAt,
                        _attachDeviceEpoch,
                        _attachProducerVersion,
                        _attachCapabilityDeviceEpoch,
                        _attachCapabilityStructuredDecision,
                        reconnectGeneration);
                }

                if (inputAttachTask == null && !_inputChannelAttached && inputRetryAttempt < AUXILIARY_CHANNEL_RETRY_ATTEMPTS && now >= nextInputRetryUtc)
                {
                    inputAttachTask = TryAttachInputChannelAsync(
                        host,
                        _attachSessionToken,
                        _attachPcSessionId,
                        _attachLeaseId,
                        _attachLeaseExpiresAt,
                        _attachDeviceEpoch,
                        _attachProducerVersion,
                        _attachCapabilityDeviceEpoch,
                        _attachCapabilityStructuredDecision,
                        reconnectGeneration);
                }

                // The UDP attempt time is kept in _lastUdpAudioRecoveryAttemptUtc, which
                // QueueUdpAudioRecovery also reads and writes, so startup and later recovery share
                // one spacing window. A successful UDP connect closes an attached TCP fallback.
                if (audioRequested && !_udpAudioInitialized && udpAudioTask == null && (now - _lastUdpAudioRecoveryAttemptUtc) >= UdpAudioRecoveryRetryInterval)
                {
                    _lastUdpAudioRecoveryAttemptUtc = now;
                    udpAudioTask = ConnectUdpAudioTransportAsync(host, disconnectTcpFallbackOnSuccess: true);
                }

                // A TCP fallback attempt may run at the same time as a UDP attempt. If UDP then
                // succeeds while the TCP channel is attached, ConnectUdpAudioTransportAsync closes
                // that channel.
                if (audioRequested &&
                    !_udpAudioInitialized &&
                    !_audioChannelAttached &&
                    audioFallbackTask == null &&
                    audioFallbackRetryAttempt < AUXILIARY_CHANNEL_RETRY_ATTEMPTS &&
                    now >= nextAudioFallbackRetryUtc)
                {
                    _lastAudioTcpFallbackAttemptUtc = now;
                    audioFallbackTask = TryAttachAudioChannelAsync(
                        host,
                        _attachSessionToken,
                        _attachPcSessionId,
                        _attachLeaseId,
                        _attachLeaseExpiresAt,
                        _attachDeviceEpoch,
                        _attachProducerVersion,
                        _attachCapabilityDeviceEpoch,
                        _attachCapabilityStructuredDecision,
                        reconnectGeneration);
                }

                // The deadline is tested only at the top of the loop, so the method can run up to
                // one poll interval past InitialReadyTimeout.
                await Task.Delay(InitialReadyPollInterval);
            }

            // This final check catches an attach that finished during the last sleep.
            return IsInitialReadyStateSatisfied();
        }

        /// <summary>
        /// Starts a background UDP audio reconnect and returns at once. Nothing is started unless
        /// the pipeline is receiving, playback is on, UDP is preferred, a host is known and UDP
        /// audio is not already up. It also waits for UdpAudioRecoveryRetryInterval since the last
        /// attempt and allows only one recovery in flight.
        /// </summary>
        private void QueueUdpAudioRecovery(string reason)
        {
            if (!_isReceiving || !_audioPlaybackEnabled || !PreferUdpAudioTransport || string.IsNullOrWhiteSpace(_serverHost) || _udpAudioInitialized)
            {
                return;
            }

            var nowUtc = DateTime.UtcNow;
            if ((nowUtc - _lastUdpAudioRecoveryAttemptUtc) < UdpAudioRecoveryRetryInterval)
            {
                return;
            }

            // CompareExchange returns the previous value, so a nonzero result means another
            // recovery holds the flag and this call gives up.
            if (Interlocked.CompareExchange(ref _udpAudioRecoveryInProgress, 1, 0) != 0)
            {
                return;
            }

            // The attempt time is recorded only after the flag is won, so a rejected call does not
            // push back the next allowed window.
            _lastUdpAudioRecoveryAttemptUtc = nowUtc;
            // The task is discarded, and the caller never sees its result. The flag is released in
            // finally even when the connect throws, so a failed recovery does not block later
            // ones; reason is used only in log text.
            _ = Task.Run(async () =>
            {
                try
                {
                    var recovered = await ConnectUdpAudioTransportAsync(_serverHost, disconnectTcpFallbackOnSuccess: true);
                    if (recovered)
                    {
                        Console.WriteLine($"[AUDIO] UDP audio recovery succeeded ({reason})");
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"[AUDIO] UDP audio recovery failed ({reason}): {ex.Message}");
                }
                finally
                {
                    Interlocked.Exchange(ref _udpAudioRecoveryInProgress, 0);
                }
            });
        }

        /// <summary>
        /// Binds the shared attach routine to _videoConnection, the video port and the
        /// _videoChannelAttached flag.
        /// </summary>
        private async Task<bool> TryAttachVideoChannelAsync(
            string host,
            string sessionToken,
            int pcSessionId,
            string leaseId,
            string leaseExpiresAt,
            int? deviceEpoch,
            string producerVersion,
            bool capabilityDeviceEpoch,
            bool capabilityStructuredDecision,
            int expectedGeneration)
        {
            return await TryAttachAuxiliaryChannelAsync(
                _videoConnection,
                host,
                sessionToken,
                pcSessionId,
                leaseId,
                leaseExpiresAt,
                deviceEpoch,
                producerVersion,
                capabilityDeviceEpoch,
                capabilityStructuredDecision,
                "video",
                AppConstants.DirectVideoConnectionPort,
                attached => _videoChannelAttached = attached,
                expectedGeneration);
        }

        /// <summary>
        /// Same binding for the TCP audio channel. On success the shared routine also sets
        /// _audioTcpFallbackActive.
        /// </summary>
        private async Task<bool> TryAttachAudioChannelAsync(
            string host,
            string sessionToken,
            int pcSessionId,
            string leaseId,
            string leaseExpiresAt,
            int? deviceEpoch,
            string producerVersion,
            bool capabilityDeviceEpoch,
            bool capabilityStructuredDecision,
            int expectedGeneration)
        {
            return await TryAttachAuxiliaryChannelAsync(
                _audioConnection,
                host,
                sessionToken,
                pcSessionId,
                leaseId,
                leaseExpiresAt,
                deviceEpoch,
                producerVersion,
                capabilityDeviceEpoch,
                capabilityStructuredDecision,
                "audio",
                AppConstants.DirectAudioConnectionPort,
                attached => _audioChannelAttached = attached,
                expectedGeneration);
        }

        /// <summary>
        /// Same binding for the input channel and _inputChannelAttached.
        /// </summary>
        private async Task<bool> TryAttachInputChannelAsync(
            string host,
            string sessionToken,
            int pcSessionId,
            string leaseId,
            string leaseExpiresAt,
            int? deviceEpoch,
            string producerVersion,
            bool capabilityDeviceEpoch,
            bool capabilityStructuredDecision,
            int expectedGeneration)
        {
            return await TryAttachAuxiliaryChannelAsync(
                _inputConnection,
                host,
                sessionToken,
                pcSessionId,
                leaseId,
                leaseExpiresAt,
                deviceEpoch,
                producerVersion,
                capabilityDeviceEpoch,
                capabilityStructuredDecision,
                "input",
                AppConstants.DirectInputConnectionPort,
                attached => _inputChannelAttached = attached,
                expectedGeneration);
        }

        /// <summary>
        /// Attaches one auxiliary TCP channel in four steps: connect, authenticate, wait for the
        /// host's verdict, then mark it attached. The flag is cleared first, so the channel reads
        /// as detached during the attempt and after any failure. The reconnect generation is
        /// rechecked before connecting and after each await. Every failure once connecting has
        /// begun calls Disconnect on the connection before returning false.
        /// </summary>
        private async Task<bool> TryAttachAuxiliaryChannelAsync(
            ZalmeTro.Guest.Network.TcpConnection connection,
            string host,
            string sessionToken,
            int pcSessionId,
            string leaseId,
            string leaseExpiresAt,
            int? deviceEpoch,
            string producerVersion,
            bool capabilityDeviceEpoch,
            bool capabilityStructuredDecision,
            string channelType,
            int port,
            Action<bool> setAttached,
            int expectedGeneration)
        {
            setAttached(false);

            // A blank session token ends the attempt before the connection is touched.
            if (string.IsNullOrWhiteSpace(sessionToken))
            {
                return false;
            }

            if (!CanAttachAuxiliaryChannelForGeneration(expectedGeneration))
            {
                return false;
            }

            // Capitalizes only the first letter for log text, so "video" becomes "Video".
            // channelType must be non-empty; the three callers pass non-empty literals.
            var channelLabel = char.ToUpperInvariant(channelType[0]) + channelType[1..];

            try
            {
                // This token bounds only the connect step. The authentication handshake and the
                // response wait have their own timeouts, and the source is disposed when the try
                // block exits.
                using var connectCts = new CancellationTokenSource(AuxiliaryChannelConnectTimeout);

                if (!await connection.ConnectAsync(host, port, connectCts.Token))
                {
                    Console.WriteLine($"[PIPELINE] {channelLabel} TCP attach skipped: connect failed");
                    LogChannelConnectFailure(channelType, "connect_failed", $"host={host} port={port}");
                    connection.Disconnect();
                    return false;
                }

                if (!CanAttachAuxiliaryChannelForGeneration(expectedGeneration))
                {
                    connection.Disconnect();
                    return false;
                }

                // The capability flags for multi-channel TCP, the video envelope and stream
                // feedback are always sent as true, while planned-disconnect support comes from
                // the stored _attachCapabilityPlannedDisconnectV1. authSent reports only the send
                // step; the host's verdict is read afterwards from AuthResponseResult.
                var authSent = await connection.AuthenticateAsync(
                    "R_2511",
                    sessionToken,
                    pcSessionId,
                    leaseId,
                    leaseExpiresAt,
                    deviceEpoch,
                    producerVersion,
                    capabilityDeviceEpoch,
                    capabilityStructuredDecision,
                    channelType,
                    capabilityMultiChannelTcp: true,
                    capabilityTcpVideoEnvelope: true,
                    capabilityStreamFeedback: true,
                    capabilityPlannedDisconnectV1: _attachCapabilityPlannedDisconnectV1,
                    startAuthTimeout: AuxiliaryChannelAuthHandshakeTimeout,
                    guestUniqueId: _attachGuestUniqueId);

                if (!authSent)
                {
                    Console.WriteLine($"[PIPELINE] {channelLabel} TCP attach skipped: auth failed");
                    LogChannelConnectFailure(channelType, "auth_failed", $"host={host} port={port}");
                    connection.Disconnect();
                    return false;
                }

                if (!CanAttachAuxiliaryChannelForGeneration(expectedGeneration))
                {
                    connection.Disconnect();
                    return false;
                }

                // Polls every 50 ms and leaves as soon as the result is no longer Pending. Because
                // of the poll step, the wait can run up to about 50 ms past
                // AuthResponseResponseTimeout.
                var startTime = DateTime.UtcNow;

                while ((DateTime.UtcNow - startTime) < AuxiliaryChannelAuthResponseTimeout)
                {
                    if (connection.AuthResponseResult != AuthResult.Pending)
                    {
                        break;
                    }

                    await Task.Delay(50);
                }

                // Anything other than Accept fails, including a result still Pending after the
                // wait. A Pending result is logged as "response_timeout"; any other result is
                // logged as "response_" plus its lower-cased enum name.
                if (connection.AuthResponseResult != AuthResult.Accept)
                {
                    Console.WriteLine($"[PIPELINE] {channelLabel} TCP attach skipped: response={connection.AuthResponseResult}");
                    var failureReason = connection.AuthResponseResult == AuthResult.Pending
                        ? "response_timeout"
                        : "response_" + connection.AuthResponseResult.ToString().ToLowerInvariant();
                    LogChannelConnectFailure(channelType, failureReason, $"host={host} port={port}");
                    connection.Disconnect();
                    return false;
                }

                // The last generation check sits just before the flag is set, so a superseded
                // attempt cannot appear attached to the newer connection.
                if (!CanAttachAuxiliaryChannelForGeneration(expectedGeneration))
                {
                    connection.Disconnect();
                    return false;
                }

                // An attached TCP audio channel also sets _audioTcpFallbackActive. Each milestone
                // prints only once per connection because of MarkStartupMilestone's set.
                setAttached(true);
                Console.WriteLine($"[PIPELINE] {channelLabel} TCP channel attached on port {port}");
                if (channelType == "video")
                {
                    MarkStartupMilestone("video_attached");
                }
                else if (channelType == "input")
                {
                    MarkStartupMilestone("input_attached");
                }
                else if (channelType == "audio")
                {
                    _audioTcpFallbackActive = true;
                    MarkStartupMilestone("audio_tcp_fallback_attached");
                }
                return true;
            }
            catch (Exception ex)
            {
                setAttached(false);
                Console.WriteLine($"[PIPELINE] {channelLabel} TCP attach failed: {ex.Message}");
                LogChannelConnectFailure(channelType, "exception", $"host={host} port={port} message={SanitizeLogValue(ex.Message)}");
                connection.Disconnect();
                return false;
            }
        }

        /// <summary>
        /// Graceful teardown. When the control channel is connected and authenticated, the host is
        /// told of the planned disconnect (if it supports that) and sent ScreenEnd.
        /// </summary>
        public void Disconnect()
        {
            DisconnectCore(gracefulControlClose: true);
        }

        /// <summary>
        /// Tears down without notifying the host and records the fault time. The reason is only
        /// logged.
        /// </summary>
        public void ForceTransportReconnect(string reason = "transport_fault")
        {
            if (!string.IsNullOrWhiteSpace(reason))
            {
                Log.Warning("[Phase19Shadow] force_transport_reconnect reason=" + reason);
            }
            _lastControlTransportFaultUtc = DateTime.UtcNow;
            DisconnectCore(gracefulControlClose: false);
        }

        /// <summary>
        /// A blank reason becomes "user". DisconnectCore sends this value as the ScreenEnd payload
        /// and the planned-disconnect reason, so it has to be set before Disconnect to take effect.
        /// </summary>
        public void SetDisconnectReason(string reason)
        {
            _screenEndReason = string.IsNullOrWhiteSpace(reason) ? "user" : reason;
        }

        /// <summary>
        /// Runs once: nothing here clears _disconnected, so later calls return immediately.
        /// Receiving and the watchdog are switched off first. The host is then notified while the
        /// control channel is still open, audio stops, auxiliary retries are cancelled, the
        /// transports are closed with the control connection last, timers are disposed and attach
        /// and time-sync state is reset for a later connection.
        /// </summary>
        private void DisconnectCore(bool gracefulControlClose)
        {
            if (_disconnected)
            {
                return;
            }

            _disconnected = true;
            _isReceiving = false;
            _watchdogEnabled = false;

            // The planned-disconnect intent is sent only when the host advertised support and the
            // control channel is both connected and authenticated. Its result is only logged, and
            // an exception does not stop teardown.
            var controlChannelReady = _connection.IsConnected && _connection.IsAuthenticated;
            if (gracefulControlClose && _hostSupportsPlannedDisconnectV1 && controlChannelReady)
            {
                try
                {
                    var registration = TryNotifyPlannedDisconnectIntent(_screenEndReason, 1200);
                    Console.WriteLine($"[Pipeline] PlannedDisconnectIntent result: {registration}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Pipeline] PlannedDisconnectIntent failed: {ex.Message}");
                }
            }
            else if (gracefulControlClose && _hostSupportsPlannedDisconnectV1)
            {
                Console.WriteLine("[Pipeline] Skipping PlannedDisconnectIntent because control channel is not authenticated");
            }

            if (gracefulControlClose)
            {
                try
                {
                    if (_connection != null && _connection.IsConnected && _connection.IsAuthenticated)
                    {
                        Console.WriteLine("[Pipeline] Sending ScreenEnd to server...");
                        // The payload is the UTF-8 bytes of the reason, or empty when it is blank.
                        // Wait(500) returns false on timeout without throwing, so a slow send does
                        // not stop teardown. Together with the following 100 ms sleep, the calling
                        // thread can block for about 600 ms.
                        var endData = string.IsNullOrWhiteSpace(_screenEndReason)
                            ? Array.Empty<byte>()
                            : System.Text.Encoding.UTF8.GetBytes(_screenEndReason);
                        _connection.SendPacketAsync(PacketType.ScreenEnd, endData).AsTask().Wait(500);
                        Thread.Sleep(100);
                    }
                    else
                    {
                        Console.WriteLine("[Pipeline] Skipping ScreenEnd because control channel is not authenticated");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[Pipeline] ScreenEnd send failed (connection may be already closed): " + ex.Message);
                }
            }
            else
            {
                Console.WriteLine("[Pipeline] Closing transport for reconnect without ScreenEnd");
            }

            _audioPlayer?.Stop();

            lock (_auxiliaryRetryLock)
            {
                // The auxiliary retry token is cancelled before any channel is closed.
                _auxiliaryChannelRetryCts.Cancel();
            }
            // Closing order is UDP audio, then the video, audio and input TCP channels, then the
            // control connection.
            DisconnectUdpAudioTransport();
            _videoConnection.Disconnect();
            _audioConnection.Disconnect();
            _inputConnection.Disconnect();

            _connection.Disconnect();

            _timeSyncTimer?.Dispose();
            _timeSyncTimer = null;

            _frameWatchdogTimer?.Dispose();
            _frameWatchdogTimer = null;

            // The attach flags are cleared only after their connections are closed, so the next
            // connection starts with every channel marked down.
            _videoChannelAttached = false;
            _audioChannelAttached = false;
            _audioTcpFallbackActive = false;
            _inputChannelAttached = false;
            _cursorSync?.ResetToDefaultCursor();
            _cursorSync?.ClearCache();
            ClearAuxiliaryChannelRetryFlags();
            ResetStartupMilestones();
            // The clock offset, pending request time and last round trip are zeroed, so the next
            // connection measures time sync from scratch. The request and round-trip fields are
            // cleared under _timeSyncStateLock.
            TimeSync.Reset();
            _serverTimeOffset = 0;
            lock (_timeSyncStateLock)
            {
                _pendingTimeSyncRequestClientUnixMs = 0;
                _lastTimeSyncRoundTripMs = 0;
            }

            Console.WriteLine("[PIPELINE] Disconnected and cleaned up");
        }

        /// <summary>
        /// Does nothing unless the watchdog is enabled and frames are being received. Once the gap
        /// since the last frame reaches FRAME_WATCHDOG_INTERVAL_MS, it fires an IDR request without
        /// waiting for it and resets _lastFrameReceivedTime to now. For example, with a 3000 ms
        /// interval and a 3200 ms gap, one request goes out; a check 1 s later sees only a 1000 ms
        /// gap and sends nothing.
        /// </summary>
        private void CheckFrameTimeout()
        {
            if (!_watchdogEnabled || !_isReceiving)
                return;

            var now = DateTime.UtcNow;
            var timeSinceLastFrame = now - _lastFrameReceivedTime;

            if (timeSinceLastFrame.TotalMilliseconds >= FRAME_WATCHDOG_INTERVAL_MS)
            {
                Log.Warning($"[WATCHDOG] No frames for {timeSinceLastFrame.TotalSeconds:F1}s! Requesting reinitialization...");
                Console.WriteLine($"   Total packets received: {_totalPacketsReceived}");
                Console.WriteLine($"   Total frames decoded: {_totalFramesDecoded}");

                _ = RequestServerReinitAsync();

                _lastFrameReceivedTime = DateTime.UtcNow;
            }
        }
        /// <summary>
        /// A fire-and-forget wrapper that is never awaited by its caller. Its catch only logs, so
        /// no exception escapes.
        /// </summary>
        private async Task RequestServerReinitAsync()
        {
            try
            {
                Console.WriteLine("[WATCHDOG] Requesting IDR frame (will trigger encoder refresh)");
                await RequestIdrFrameAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WATCHDOG] Failed to request reinit: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends RequestIDR with an empty payload over the control connection. The counter is
        /// incremented before the send, so it also counts requests whose send failed. Failures are
        /// logged, not thrown.
        /// </summary>
        public async Task RequestIdrFrameAsync()
        {
            try
            {
                var idrRequest = Array.Empty<byte>();
                Interlocked.Increment(ref _requestedIdrCount);
                await _connection.SendPacketAsync(ZalmeTro.Network.Protocol.PacketType.RequestIDR, idrRequest);
                Console.WriteLine("[IDR] Request sent to server via TCP");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[IDR] Failed to send request: {ex.Message}");
            }
        }

        /// <summary>
        /// Unlike RequestIdrFrameAsync, this throws when the control connection is down and
        /// rethrows send failures. It sends RequestIDR with a one-byte payload, and the statistics
        /// are reset only after that send succeeds.
        /// </summary>
        public async Task ReinitializeDecoderAsync()
        {
            Console.WriteLine("[REFRESH] Requesting refresh from server...");

            try
            {
                if (!_connection.IsConnected)
                {
                    Log.Error("[REFRESH] Not connected to server!");
                    throw new InvalidOperationException("Not connected to server");
                }

                var refreshRequest = new byte[] { 0x01 };
                await _connection.SendPacketAsync(ZalmeTro.Network.Protocol.PacketType.RequestIDR, refreshRequest);

                Console.WriteLine("[REFRESH] RequestIDR packet sent");

                // Totals, per-second counters, first-frame state and pacing state restart from
                // zero, so rates measured after the refresh exclude earlier traffic.
                // _requestedIdrCount is not reset.
                _totalFramesReceived = 0;
                _totalFramesDecoded = 0;
                _totalFramesDropped = 0;
                _totalBytesReceived = 0;
                _totalPacketsReceived = 0;

                _framesInLastSecond = 0;
                _bytesInLastSecond = 0;

                _packetsReceived = 0;
                _framesDecoded = 0;
                _firstFrameDecoded = false;
                _bytesReceived = 0;
                ResetFrameReadyPacingState();

                Console.WriteLine("[REFRESH] Statistics reset");
                Console.WriteLine("[REFRESH] Waiting for server to refresh...");
            }
            catch (Exception ex)
            {
                Log.Error($"[REFRESH] Failed: {ex.Message}");
                Console.WriteLine($"   Stack: {ex.StackTrace}");
                throw;
            }
        }

        public void SendUdpPing()
        {
        }

        /// <summary>
        /// Does nothing when the requested mode is already active. Otherwise _decoderReinitializing
        /// is raised, the thread blocks 100 ms, _useGpuPipe is switched and an IDR frame is
        /// requested without waiting. The flag is cleared in finally, before that request has
        /// completed.
        /// </summary>
        public void SetHardwareAcceleration(bool enabled)
        {
            if (_useGpuPipe == enabled)
            {
                return;
            }

            Log.Info("[PIPELINE] Requesting decoder reinitialization...");
            _decoderReinitializing = true;

            Thread.Sleep(100);

            try
            {
                _useGpuPipe = enabled;

                _ = RequestIdrFrameAsync();
            }
            catch (Exception ex)
            {
                Log.Error($"[PIPELINE] Reinit failed: {ex.Message}");
            }
            finally
            {
                _decoderReinitializing = false;
                Console.WriteLine("[PIPELINE] Decoder reinitialization complete.");
            }
        }

        /// <summary>
        /// Enabling starts the player and asks for UDP audio recovery, which still obeys that
        /// method's guards and spacing. Disabling stops the player and closes the TCP audio channel
        /// only if it was serving as fallback. An existing UDP audio transport stays connected
        /// either way.
        /// </summary>
        public void SetAudioEnabled(bool enabled)
        {
            _audioPlaybackEnabled = enabled;
            if (enabled)
            {
                _audioPlayer?.Start();
                Console.WriteLine("Audio enabled");
                QueueUdpAudioRecovery("audio_enabled");
            }
            else
            {
                _audioPlayer?.Stop();
                Console.WriteLine("Audio disabled");

                if (_audioTcpFallbackActive)
                {
                    _audioTcpFallbackActive = false;
                    _audioConnection.Disconnect();
                }
            }
        }

        /// <summary>
        /// Both handlers feed one HandlePacketReceived routine. Packets from the video channel pass
        /// fromVideoChannel true; the two-argument overload passes false.
        /// </summary>
        private void HandleVideoChannelPacketReceived(ZalmeTro.Network.Protocol.PacketType type, ReadOnlyMemory<byte> data)
        {
            HandlePacketReceived(type, data, fromVideoChannel: true);
        }

        private void HandlePacketReceived(ZalmeTro.Network.Protocol.PacketType type, ReadOnlyMemory<byte> data)
        {
            HandlePacketReceived(type, data, fromVideoChannel: false);
        }
    }
}
