/*
 * Sets up a streaming session. ConnectAsync first clears the per-connection state it shares with
 * the rest of the partial class, including decoder recovery, audio transport, latency, snapshot
 * and disconnect-scheduling fields, and tears down any earlier channels. It then opens and
 * authenticates the control TCP connection and waits for the server's answer. Next it attaches the
 * video and input channels, and UDP audio when audio readiness is required, running these at the
 * same time. Each step moves a ControlReconnectStage tagged with the reconnect generation, so a
 * result from a superseded attempt can be thrown away. On success it starts the timers and the
 * stats loop, then raises OnConnected.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using ZalmeTro.Guest.Network;
using ZalmeTro.Network.Protocol;
using ZalmeTro.Guest.Clipboard;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Guest.Audio;
using ZalmeTro.Guest.Protocol;
using Vortice.Direct3D11;

namespace ZalmeTro.Guest.Rendering
{
    /// <summary>
    /// Complete rendering pipeline: Receive → Decode → Render
    /// - Video: TCP
    /// - Audio: TCP preferred, optional UDP preference behind a build define
    /// - Input: TCP
    /// </summary>
    public sealed partial class RenderingPipeline : IClipboardLoopGuard, IDisposable
    {
        private enum DecoderSelection
        {
            Auto,
            NvdecSdk,
            D3d11va,
            Software
        }

        private enum NvdecZeroCopyRearmAction
        {
            None,
            ResumeAfterResizeSuspend,
            ResumeAfterGraphicsRecovery,
            RecoverOutput
        }

        /// <summary>
        /// Data, Offset and Length describe a slice of a buffer, so a packet can point into a
        /// larger array rather than owning a buffer of exactly its size.
        /// </summary>
        private struct VideoFramePacket
        {
            public byte[] Data;
            public int Offset;
            public int Length;
            public uint FrameNumber;
            public long DecodeOrder;
            public long DisplayOrder;
            public bool IsKeyframe;
            public bool IsBootstrap;
            public VideoFrameKind FrameKind;
            public bool IsDisposable;
            public byte TemporalLayer;
            public long PacketReceiveClientUnixMs;
            public long CaptureUnixUs;
            public long EncodeCompleteUnixUs;
            public double TransportLatencyMs;
        }

        /// <summary>
        /// Carries one frame's identity and timing through decode. Client-side timestamps are named
        /// in milliseconds, while capture and encode times are named in microseconds, so convert
        /// before comparing them.
        /// </summary>
        private struct VideoFrameDecodeMetadata
        {
            public long Sequence;
            public uint FrameNumber;
            public long DecodeOrder;
            public long DisplayOrder;
            public VideoFrameKind FrameKind;
            public long PacketReceiveClientUnixMs;
            public long DecoderDequeueClientUnixMs;
            public long DecodeStartClientUnixMs;
            public long DecodeEndClientUnixMs;
            public long CaptureUnixUs;
            public long EncodeCompleteUnixUs;
            public double TransportLatencyMs;
        }

        /// <summary>
        /// ConnectAsync sets ReconnectingControl at the start and Failed on every early exit. It
        /// sets AttachingAux once the server accepts, and Connected once the required channels
        /// report ready.
        /// </summary>
        private enum ControlReconnectStage
        {
            Connected,
            ReconnectingControl,
            AttachingAux,
            Failed
        }

        /// <summary>
        /// Returns true only after the control link is authenticated and accepted and the required
        /// channels are ready. It returns false on connect timeout or failure, when auth fails to
        /// send, when no auth response arrives within 10 seconds, on rejection, when the generation
        /// is stale, or when the initial ready check times out.
        /// </summary>
        public async Task<bool> ConnectAsync(
            string host,
            int port,
            int reconnectGeneration,
            string reconnectReason,
            ScreenInfo? initialScreenInfo,
            string sessionToken,
            int pcSessionId,
            long guestUniqueId,
            string leaseId,
            string leaseExpiresAt,
            int? deviceEpoch,
            string producerVersion,
            bool capabilityDeviceEpoch,
            bool capabilityStructuredDecision,
            bool capabilityPlannedDisconnectV1)
        {
            Console.WriteLine("═══════════════════════════════════════════════════");
            Console.WriteLine($"[PIPELINE] ConnectAsync to {host}:{port}");
            Console.WriteLine("═══════════════════════════════════════════════════");

            _disconnected = false;
            TransitionControlReconnectStage(ControlReconnectStage.ReconnectingControl, reconnectGeneration, reconnectReason);
            InitializeConnectionSet(true);
            TimeSync.Reset();
            _serverTimeOffset = 0;
            lock (_timeSyncStateLock)
            {
                // Both values are cleared under _timeSyncStateLock, so code holding that lock
                // never sees one reset without the other.
                _pendingTimeSyncRequestClientUnixMs = 0;
                _lastTimeSyncRoundTripMs = 0;
            }
            ResetAuxiliaryChannelRetryLoop("control_connect_begin:" + reconnectReason);

            _currentServerWidth = 0;
            _currentServerHeight = 0;
            _streamGenerationId = 0;
            _streamProfileVersion = 0;
            // Setting this to -1 while _streamGenerationId is 0 means generation 0 still counts as
            // not yet announced.
            _lastGenerationReadySentId = -1;
            _lastGenerationReadySentUtc = DateTime.MinValue;
            _lastDecoderRecoveryActionUtc = DateTime.MinValue;
            _lastDecoderRecoveryWidth = 0;
            _lastDecoderRecoveryHeight = 0;
            _decoderReinitializing = false;
            _waitingForKeyframe = false;
            _recoveryParameterSetsObserved = false;
            _pendingIdrFrame = null;
            _videoChannelAttached = false;
            _audioChannelAttached = false;
            _inputChannelAttached = false;
            _udpAudioInitialized = false;
            _audioTcpFallbackActive = false;
            _lastUdpAudioRecoveryAttemptUtc = DateTime.MinValue;
            _lastAudioTcpFallbackAttemptUtc = DateTime.MinValue;
            _lastUdpAudioPacketReceivedUtc = DateTime.MinValue;
            _currentParserSendLatencyMs = 0;
            _currentReceiveDrainLatencyMs = 0;
            _currentFrameDispatchLatencyMs = 0;
            _currentGpuSnapshotCopyLatencyMs = 0;
            _currentSnapshotModeActive = false;
            _currentSnapshotPoolBusyCount = 0;
            _currentPurgeEventsPerSecond = 0;
            _snapshotPressureSeconds = 0;
            _snapshotStableSeconds = 0;
            _lastSnapshotPoolBusyTotal = 0;
            _stalePurgeEventsSinceLastStats = 0;
            _consecutiveLatencyRegressionSamples = 0;
            _lastLatencyRegressionLogTime = DateTime.MinValue;
            _lastVideoEnvelopeParseFailureLogTime = DateTime.MinValue;
            _hostSupportsPlannedDisconnectV1 = false;
            _scheduledDisconnectAtUtc = null;
            _scheduledDisconnectState = null;
            _sessionTerminating = false;
            _terminalDisconnectReason = null;
            // With no initial screen info, audio defaults to enabled; otherwise the screen info
            // decides.
            _audioPlaybackEnabled = !initialScreenInfo.HasValue || IsAudioEnabled(initialScreenInfo.Value);
            ResetStartupMilestones();

            // Auxiliary channels and queued frames from an earlier session are dropped before the
            // new control link opens, so stale data is never decoded against the new stream.
            _videoConnection.Disconnect();
            _audioConnection.Disconnect();
            _inputConnection.Disconnect();
            DisconnectUdpAudioTransport();
            ClearFrameQueue();

            Console.WriteLine("[PIPELINE] Calling TcpConnection.ConnectAsync...");
            // The connect attempt is cancelled after 3000 ms; the catch below turns that
            // cancellation into a Failed stage and a false result.
            using var connectTimeout = new CancellationTokenSource(3000);

            bool connected;
            try
            {
                connected = await _connection.ConnectAsync(host, port, connectTimeout.Token);
            }
            catch (OperationCanceledException)
            {
                TransitionControlReconnectStage(ControlReconnectStage.Failed, reconnectGeneration, "control_connect_timeout");
                OnError?.Invoke("Connection timeout (1s)");
                Log.Warning("[PIPELINE] TCP connection timeout (1 second)");
                Log.Warning($"[Phase19Shadow] control_timeout host={host} port={port} reason=connect_timeout");
                return false;
            }

            if (!connected)
            {
                TransitionControlReconnectStage(ControlReconnectStage.Failed, reconnectGeneration, "control_connect_failed");
                OnError?.Invoke("Connection failed");
                Log.Warning("[PIPELINE] TCP connection failed");
                return false;
            }

            Console.WriteLine("[PIPELINE] TCP connection established");
            // The attach credentials and capability flags are kept on the instance so code outside
            // this method can reuse them after the connect finishes.
            _serverHost = host;
            _attachSessionToken = sessionToken;
            _attachPcSessionId = pcSessionId;
            _attachGuestUniqueId = guestUniqueId;
            _attachLeaseId = leaseId;
            _attachLeaseExpiresAt = leaseExpiresAt;
            _attachDeviceEpoch = deviceEpoch;
            _attachProducerVersion = producerVersion;
            _attachCapabilityDeviceEpoch = capabilityDeviceEpoch;
            _attachCapabilityStructuredDecision = capabilityStructuredDecision;
            _attachCapabilityPlannedDisconnectV1 = capabilityPlannedDisconnectV1;

            // The video transport is prepared before _isReceiving is set and before the counters
            // below are reset.
            await InitializeVideoTransport(host);

            _isReceiving = true;
            _totalFramesReceived = 0;
            _totalFramesDecoded = 0;
            _totalFramesDropped = 0;
            _disposableFramesDropped = 0;
            _requestedIdrCount = 0;
            _totalBytesReceived = 0;
            _totalPacketsReceived = 0;
            _connectionStartTime = DateTime.UtcNow;
            _framesInLastSecond = 0;
            _bytesInLastSecond = 0;
            _packetsReceived = 0;
            _framesDecoded = 0;
            _firstFrameDecoded = false;
            // The flag is cleared with Interlocked because other threads may test-and-set it; a
            // plain write could race with them.
            Interlocked.Exchange(ref _firstFrameRenderedSentFlag, 0);
            _bytesReceived = 0;
            _lastAcceptedVideoFrameNumber = 0;
            _lastAcceptedLiveVideoFrameNumber = 0;
            _pendingDecodedSourceFrameNumber = 0;
            _lastFrameReadySourceFrameNumber = 0;
            _lastFrameReadyCaptureUnixUs = 0;
            _lastStaleVideoFrameLogTime = DateTime.MinValue;
            _lastStatsTime = DateTime.UtcNow;
            ResetFrameReadyPacingState();
            Console.WriteLine("[PIPELINE] _isReceiving set to true");

            Console.WriteLine("📤 [PIPELINE] Sending authentication...");
            // The control channel authenticates using the same session, lease and capability
            // values that the video and input attaches receive later.
            bool authSent = await _connection.AuthenticateAsync(
                "R_2511",
                sessionToken,
                pcSessionId,
                leaseId,
                leaseExpiresAt,
                deviceEpoch,
                producerVersion,
                capabilityDeviceEpoch,
                capabilityStructuredDecision,
                "control",
                true,
                true,
                true,
                capabilityPlannedDisconnectV1,
                null,
                guestUniqueId);

            if (!authSent)
            {
                TransitionControlReconnectStage(ControlReconnectStage.Failed, reconnectGeneration, "control_auth_failed");
                OnError?.Invoke("Authentication failed");
                Log.Warning("[PIPELINE] Authentication failed");
                _isReceiving = false;
                return false;
            }

            Console.WriteLine("[PIPELINE] Authentication successful");
            if (PreferUdpAudioTransport)
            {
                Console.WriteLine("[PIPELINE] Mixed transport policy active: TCP control/video/input with UDP-preferred audio");
            }
            else
            {
                Console.WriteLine("[PIPELINE] TCP-only policy active: UDP input/audio fallback disabled");
            }

            Console.WriteLine("⏳ Waiting for server response (max 10 seconds)...");
            DateTime waitStart = DateTime.UtcNow;
            TimeSpan waitTimeout = TimeSpan.FromSeconds(10);
            // Polls AuthResponseResult every 50 ms for up to 10 seconds and stops at the first
            // value that is not Pending. For example, a reply that arrives at 120 ms is seen on
            // the third poll, at about 150 ms.
            while (DateTime.UtcNow - waitStart < waitTimeout)
            {
                if (_connection.AuthResponseResult != AuthResult.Pending)
                {
                    Console.WriteLine($"Response received: {_connection.AuthResponseResult}");
                    break;
                }

                await Task.Delay(50);
            }

            if (_connection.AuthResponseResult == AuthResult.Pending)
            {
                TransitionControlReconnectStage(ControlReconnectStage.Failed, reconnectGeneration, "control_response_timeout");
                OnError?.Invoke("Connection timeout - no response from server");
                Log.Warning("Connection timeout - no AuthResponse");
                Log.Warning($"[Phase19Shadow] control_timeout host={host} port={port} reason=no_auth_response");
                _isReceiving = false;
                return false;
            }

            // Any result other than Accept adds its enum name in lower case to the failure reason
            // passed to TransitionControlReconnectStage.
            if (_connection.AuthResponseResult != AuthResult.Accept)
            {
                TransitionControlReconnectStage(
                    ControlReconnectStage.Failed,
                    reconnectGeneration,
                    "control_response_" + _connection.AuthResponseResult.ToString().ToLowerInvariant());
                OnError?.Invoke($"Connection rejected: {_connection.AuthResponseResult}");
                Log.Warning("Connection rejected by server");
                _isReceiving = false;
                return false;
            }

            Console.WriteLine("🎉 Connection fully established (TCP only)");
            TransitionControlReconnectStage(ControlReconnectStage.AttachingAux, reconnectGeneration, "control_authenticated");
            MarkStartupMilestone("control_authenticated", null);

            // Screen info and the first time sync are sent only when initial screen info was
            // supplied. Without it, the first time sync comes from the 60-second timer.
            if (initialScreenInfo.HasValue)
            {
                ScreenInfo screenInfo = initialScreenInfo.Value;
                byte[] screenInfoPayload = ScreenInfoSerializer.Serialize(ref screenInfo);
                await SendPacketAsync(PacketType.ScreenInfoRequest, screenInfoPayload);
                MarkStartupMilestone(
                    "initial_screeninfo_sent",
                    $"size={initialScreenInfo.Value._pic_width}x{initialScreenInfo.Value._pic_height} sound={initialScreenInfo.Value._sound}");

                await SendTimeSyncAsync();
                MarkStartupMilestone("initial_timesync_sent", null);
            }

            // The video and input attaches, and UDP audio when needed, start at the same time.
            // WaitForInitialReadyAsync then waits on all of them together instead of one after
            // another.
            Task<bool> videoAttachTask = TryAttachVideoChannelAsync(host, sessionToken, pcSessionId, leaseId, leaseExpiresAt, deviceEpoch, producerVersion, capabilityDeviceEpoch, capabilityStructuredDecision, reconnectGeneration);
            Task<bool> inputAttachTask = TryAttachInputChannelAsync(host, sessionToken, pcSessionId, leaseId, leaseExpiresAt, deviceEpoch, producerVersion, capabilityDeviceEpoch, capabilityStructuredDecision, reconnectGeneration);
            Task<bool> udpAudioTask = null;
            // The recovery timestamp is recorded before the UDP connect starts, so later recovery
            // attempts measure their spacing from this one.
            if (IsAudioReadyRequired())
            {
                _lastUdpAudioRecoveryAttemptUtc = DateTime.UtcNow;
                udpAudioTask = ConnectUdpAudioTransportAsync(host, false);
            }

            bool ready = await WaitForInitialReadyAsync(host, reconnectGeneration, IsAudioReadyRequired(), videoAttachTask, inputAttachTask, udpAudioTask, null);

            // The generation is checked before the ready flag, so a superseded attempt disconnects
            // quietly without raising OnError or moving the stage to Failed.
            if (!IsReconnectGenerationCurrent(reconnectGeneration))
            {
                Log.Info($"[PIPELINE] Dropping stale connect result for generation {reconnectGeneration}");
                Disconnect();
                return false;
            }

            if (!ready)
            {
                TransitionControlReconnectStage(ControlReconnectStage.Failed, reconnectGeneration, "initial_ready_timeout");
                OnError?.Invoke("Connection failed - required channels were not ready");
                Log.Warning("[PIPELINE] Initial ready timeout before required channels became available");
                Disconnect();
                return false;
            }

            TransitionControlReconnectStage(ControlReconnectStage.Connected, reconnectGeneration, "control_ready");
            // Fault timestamps are cleared so that faults from before this connect are not counted
            // against the new session.
            _lastControlTransportFaultUtc = DateTime.MinValue;
            _lastAuxiliaryTransportFaultUtc = DateTime.MinValue;
            // Auxiliary channels that did not attach during the initial wait are retried in the
            // background under this generation.
            ScheduleDetachedAuxiliaryChannelRetries(reconnectGeneration);

            if (_audioPlaybackEnabled)
            {
                _audioPlayer?.Start();
            }
            else
            {
                _audioPlayer?.Stop();
            }

            // Time sync repeats every 60 seconds, with the first timer tick 60 seconds from now.
            _timeSyncTimer = new System.Threading.Timer(OnTimeSyncTimer, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));

            // The watchdog's last-frame time starts at now, so its first 1-second tick does not
            // mistake the time before any frame as a stall.
            _lastFrameReceivedTime = DateTime.UtcNow;
            _watchdogEnabled = true;
            _frameWatchdogTimer = new System.Threading.Timer(OnFrameWatchdogTimer, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

            // The stats loop runs without being awaited; this method does not observe its
            // failures.
            _ = Task.Run(UpdateStatsLoop);

            OnConnected?.Invoke();
            EmitInitialStats();
            Console.WriteLine("Connected and authenticated - ready to receive");

            // When audio is wanted but UDP audio did not come up during the initial wait, recovery
            // is queued instead of failing the connect.
            if (_audioPlaybackEnabled && !_udpAudioInitialized)
            {
                QueueUdpAudioRecovery("post_ready");
            }

            return true;
        }

        private async ValueTask SendUdpAudioPingAsync()
        {
            // Awaiting a completed task only makes the method asynchronous. A failure in SendPing
            // is logged and not passed to the caller.
            await ValueTask.CompletedTask;

            if (!PreferUdpAudioTransport)
            {
                return;
            }

            try
            {
                _udpAudioClient?.SendPing();
            }
            catch (Exception ex)
            {
                Log.Warning("[AUDIO] UDP ping failed: " + ex.Message);
            }
        }
    }
}
