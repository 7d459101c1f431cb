/*
 * Routes each packet from the server to its handler by type, keeps the video stream's resolution
 * and generation state current, and records per-frame timing for decoded video. Control traffic is
 * handled whether or not reception is active: rejection, time sync, session status,
 * planned-disconnect acks, clipboard and input bootstrap. Audio, cursor, ServerInfo and Screen
 * packets are only handled while `_isReceiving` is set. A ServerInfo packet can rebuild the
 * decoder, rebind it, or defer a resolution change that later Screen packets apply. Screen packets
 * are unwrapped from their envelope, timed, passed through the recovery gate and queued. Decode
 * metadata is stored under each frame's capture timestamp in a bounded FIFO, so it can be matched
 * to the decoded frame later.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ZalmeTro.Guest.Clipboard;
using ZalmeTro.Guest.Decoding;
using ZalmeTro.Guest.Logging;
using ZalmeTro.Network.Protocol;
using ZalmeTro.Shared.Clipboard;

namespace ZalmeTro.Guest.Rendering
{
    /// <summary>
    /// Main rendering pipeline that orchestrates the streaming client.
    /// Handles packet reception, video decoding, and rendering.
    /// </summary>
    public sealed partial class RenderingPipeline : IClipboardLoopGuard, IDisposable
    {
        // ==================== Packet Handling ====================

        private void HandlePacketReceived(PacketType type, ReadOnlyMemory<byte> data, bool fromVideoChannel)
        {
            // Every branch up to the `_isReceiving` check runs even while reception is stopped, so
            // rejection, time sync, session status, planned-disconnect and clipboard traffic is
            // handled while media packets are dropped.
            if (type == PacketType.ConnectionRejected)
            {
                Console.WriteLine($"[PIPELINE] *** Dispatching to HandleConnectionRejected ***");
                HandleConnectionRejected(data);
                return;
            }

            if (type == PacketType.TimeSync)
            {
                HandleTimeSyncResponse(data);
                return;
            }

            if (type == PacketType.SessionRuntimeStatus)
            {
                HandleSessionRuntimeStatus(data);
                return;
            }

            if (type == PacketType.PlannedDisconnectAck)
            {
                try
                {
                    // The ack is parsed and its state applied before any waiter is released, so
                    // code awaiting the ack sees the updated planned-disconnect state. A parse
                    // failure is only logged, and the pending waiter is not completed by this
                    // packet.
                    var ack = ParsePlannedDisconnectAck(data);
                    ApplyPlannedDisconnectState(ack.HostSupportsPlannedDisconnect, ack.ScheduledDisconnectAtUtc, ack.ScheduledDisconnectState, ack.Terminating);
                    lock (_plannedDisconnectAckLock)
                    {
                        // The pending source is read under `_plannedDisconnectAckLock`, so it is
                        // not swapped while the result is set. `TrySetResult` does nothing if the
                        // source has already completed, and the null-conditional covers the case
                        // where nobody is waiting.
                        _pendingPlannedDisconnectAck?.TrySetResult(ack);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"[PIPELINE] PlannedDisconnectAck error: {ex.Message}");
                }
                return;
            }

            // Handle clipboard packet
            if (type == PacketType.Clipboard)
            {
                HandleClipboardPacket(data);
                return;
            }

            // Handle clipboard file notification packet (server has file on clipboard)
            if (type == PacketType.ClipboardFileNotification)
            {
                HandleClipboardFileNotificationPacket(data);
                return;
            }

            // Handle clipboard paste files packet (server sending files)
            if (type == PacketType.ClipboardPasteFiles)
            {
                // The returned task is discarded. The async handler catches its own exceptions, so
                // dispatch returns at once while files are written in the background.
                _ = HandleClipboardPasteFilesAsync(data);
                return;
            }

            // InputBootstrap packets are consumed here and nothing is done with them.
            if (type == PacketType.InputBootstrap)
            {
                return;
            }

            // From here on, packets are only handled while reception is active. Anything that
            // reaches this point while it is off is logged and dropped.
            if (!_isReceiving)
            {
                Log.Info($"[PIPELINE] Packet ignored (not receiving): Type={type}");
                return;
            }

            // Log progress every 100 packets
            if (_packetsReceived % 100 == 0 && _packetsReceived > 0)
            {
                // `_packetsReceived` only grows on Screen packets. While it sits on a multiple of
                // 100, every audio, cursor or info packet that arrives repeats this message.
                Console.WriteLine($"[PIPELINE] Received {_packetsReceived} packets so far");
            }

            // Handle audio packet
            if (type == PacketType.Audio)
            {
                // `ToArray` copies the payload into a new array before passing it to the audio
                // player. If no player exists, the packet is simply consumed.
                _audioPlayer?.ProcessAudioPacket(data.ToArray());
                return;
            }

            // Handle cursor packets
            if (type == PacketType.StandardCursor)
            {
                HandleStandardCursorPacket(data);
                return;
            }

            if (type == PacketType.CustomCursorFull)
            {
                HandleCustomCursorFull(data);
                return;
            }

            if (type == PacketType.CustomCursorRef)
            {
                HandleCustomCursorRef(data);
                return;
            }

            if (type == PacketType.CursorPosition)
            {
                HandleCursorPositionPacket(data);
                return;
            }

            // Handle server info packet
            if (type == PacketType.ServerInfo)
            {
                Console.WriteLine($"[PIPELINE] ServerInfo packet received, deserializing...");

                // If deserialization fails, the packet is dropped with no log and no state change.
                if (ServerInfoSerializer.TryDeserialize(data.Span, out var info))
                {
                    // The old generation and profile are captured before they are overwritten,
                    // because `streamProfileChanged` below compares the incoming values against
                    // them.
                    var previousStreamGenerationId = _streamGenerationId;
                    var previousStreamProfileVersion = _streamProfileVersion;
                    Console.WriteLine("".PadRight(50, '='));
                    Console.WriteLine($"[PIPELINE] ServerInfo: {info.Width}x{info.Height}");
                    Console.WriteLine($"   Codec: {info.Codec}, Encoder: {info.EncoderType}");
                    Console.WriteLine($"   Target: {info.TargetFps}fps, {info.Bitrate / 1e6:F1}Mbps, MaxFrame={info.MaxFrameSize / 1024}KB");
                    _serverInfo = info;
                    _serverInfoCount++;
                    // A zero generation or profile in the packet leaves the previously tracked
                    // value in place.
                    if (info.GenerationId > 0)
                    {
                        _streamGenerationId = info.GenerationId;
                    }

                    if (info.ProfileVersion > 0)
                    {
                        _streamProfileVersion = info.ProfileVersion;
                    }

                    Console.WriteLine($"   Applied profile: generation={_streamGenerationId}, profile={_streamProfileVersion}");

                    // Retry D3D11Device creation if it failed earlier
                    if (_d3d11Device == null && _serverInfoCount % 100 == 0)
                    {
                        // The device is retried only on every 100th ServerInfo while it is null.
                        // For example, the 100th packet logs retry #1 and the 200th logs retry #2.
                        Console.WriteLine($"   [RETRY #{_serverInfoCount / 100}] D3D11Device is null, attempting to create...");
                        try
                        {
                            // The `out` argument writes `_d3d11Device` directly, so the field
                            // holds whatever the call returned, even when the result reports
                            // failure.
                            var result = Vortice.Direct3D11.D3D11.D3D11CreateDevice(
                                null,
                                Vortice.Direct3D.DriverType.Hardware,
                                Vortice.Direct3D11.DeviceCreationFlags.None,
                                null,
                                out _d3d11Device);

                            if (result.Success && _d3d11Device != null)
                            {
                                Console.WriteLine($"   D3D11Device created successfully on retry!");
                            }
                            else
                            {
                                Log.Warning($"   D3D11Device creation failed (will retry in 100 packets)");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warning($"   D3D11Device creation error: {ex.Message}");
                        }
                    }

                    // Store target resolution
                    int targetWidth = info.Width;
                    int targetHeight = info.Height;
                    Console.WriteLine($"   Server encoder resolution: {targetWidth}x{targetHeight}");
                    Console.WriteLine($"   Last known server resolution: {_currentServerWidth}x{_currentServerHeight}");
                    Console.WriteLine($"   Current decoder output resolution: {_decoder.Width}x{_decoder.Height}");

                    // Check if resolution changed - reinitialize decoder if needed
                    bool hasPreviousServerInfo = _currentServerWidth > 0 && _currentServerHeight > 0;
                    // On the first ServerInfo the tracked size is 0x0, so `hasPreviousServerInfo`
                    // is false and the first announced size never counts as a resolution change.
                    bool resolutionChanged = hasPreviousServerInfo &&
                        (_currentServerWidth != targetWidth || _currentServerHeight != targetHeight);
                    // A change needs a non-zero generation id, plus a different generation or
                    // profile. For example, generation 3 with profile 1 followed by generation 3
                    // with profile 2 counts as changed.
                    bool streamProfileChanged = info.GenerationId > 0 &&
                        (previousStreamGenerationId != info.GenerationId ||
                         previousStreamProfileVersion != info.ProfileVersion);

                    if (streamProfileChanged)
                    {
                        // Clearing the flag lets the first-frame-rendered notification be sent
                        // again for the new generation. The ordering reset gets a reason string
                        // naming both transitions.
                        Interlocked.Exchange(ref _firstFrameRenderedSentFlag, 0);
                        ResetFrameOrderingForStreamGeneration(
                            $"stream_generation:{previousStreamGenerationId}->{info.GenerationId}:profile:{previousStreamProfileVersion}->{info.ProfileVersion}");
                    }

                    var decoderPath = _decoder.DecodePath ?? string.Empty;
                    // The hardware path means either the NVDEC SDK is active or the decoder's path
                    // name starts with "d3d11va_" (case-insensitive). A null path is treated as
                    // empty and does not match.
                    bool usingHardwareDecodePath = IsNvdecSdkActive() ||
                        decoderPath.StartsWith("d3d11va_", StringComparison.OrdinalIgnoreCase);
                    // Priming happens only on the very first ServerInfo, and only when a device
                    // exists and a hardware path is in use. It sizes the decoder before any resize
                    // logic has a previous size to compare against.
                    bool shouldPrimeBaselineDecoderResolution =
                        !resolutionChanged &&
                        !hasPreviousServerInfo &&
                        _d3d11Device != null &&
                        usingHardwareDecodePath;

                    if (resolutionChanged)
                    {
                        // The target is recorded as pending first. The logged settle time is zero
                        // when the profile also changed, otherwise `ServerResolutionSettleMs`.
                        SchedulePendingServerResolution(targetWidth, targetHeight, streamProfileChanged);
                        Console.WriteLine(
                            $"[PIPELINE] Resolution change announced: {_currentServerWidth}x{_currentServerHeight} -> {targetWidth}x{targetHeight} " +
                            $"(waiting for settle={(streamProfileChanged ? 0 : ServerResolutionSettleMs)}ms)");
                    }

                    // An immediate reinit happens only if scheduling left no deferred apply time,
                    // that is, the field still holds `DateTime.MinValue`. Otherwise, the change is
                    // applied now when the profile also changed, or left for the
                    // `TryApplyPendingServerResolutionChange` call each Screen packet makes.
                    if (resolutionChanged && _pendingServerResolutionApplyUtc == DateTime.MinValue)
                    {
                        Console.WriteLine($"[PIPELINE] Resolution change detected: {_decoder.Width}x{_decoder.Height} -> {targetWidth}x{targetHeight}");

                        // CRITICAL: Set reinitializing flag to DROP ALL incoming frames
                        // No new frames will be queued until decoder is ready
                        Console.WriteLine($"[PIPELINE] Starting decoder reinit sequence...");

                        // While recovery is throttled, the current decoder is kept. The pipeline
                        // still drops queued frames, waits for a keyframe and re-arms validation
                        // at the target size, so frames at the old size are not shown as valid.
                        if (ShouldThrottleDecoderRecovery($"resolution_change:{targetWidth}x{targetHeight}", targetWidth, targetHeight))
                        {
                            Console.WriteLine($"[PIPELINE]    Resolution recovery throttled; keeping current decoder until debounce expires");
                            _waitingForKeyframe = true;
                            _firstFrameDecoded = false;
                            ArmDecoderValidation(targetWidth, targetHeight);
                            ClearFrameQueue();
                        }
                        else
                        {
                            // The reinit flag is set before the queue is cleared. Without a D3D11
                            // device the decoder is not rebuilt, but the recovery handshake below
                            // is still sent.
                            _decoderReinitializing = true;
                            Console.WriteLine($"[PIPELINE]    ✓ Set reinit flag (dropping ALL frames)");

                            // Clear frame queue to discard old resolution frames
                            ClearFrameQueue();
                            Console.WriteLine($"[PIPELINE]    ✓ Frame queue cleared");

                            if (_d3d11Device != null)
                            {
                                Console.WriteLine($"[PIPELINE]    Reinitializing decoder to {targetWidth}x{targetHeight}...");

                                // Dispose old decoder and create new one with D3D11 device
                                if (!RecreateDecoderForResolutionChange(targetWidth, targetHeight))
                                {
                                    // If recreating the decoder fails, the existing decoder is
                                    // rebound to the device at the new size instead. This happens
                                    // under `_decoderStateLock` and graphics synchronization, so
                                    // decoding and rendering do not touch it mid-change.
                                    lock (_decoderStateLock)
                                    {
                                        ExecuteWithGraphicsSynchronization(() =>
                                        {
                                            _decoder.SetD3D11Device(_d3d11Device, targetWidth, targetHeight);
                                        });
                                    }
                                }

                                // Validation is armed with the new size whichever of the two
                                // rebuild paths ran.
                                ArmDecoderValidation(targetWidth, targetHeight);

                                Console.WriteLine($"[PIPELINE]    ✓ Decoder reinitialized");
                            }

                            // Send decoder recovery handshake after resolution change
                            // Client confirms it's ready for keyframes at new resolution
                            SendDecoderRecoveryHandshake();
                        }
                    }
                    else if (resolutionChanged && streamProfileChanged)
                    {
                        // When a deferred change arrives together with a new stream profile,
                        // application is attempted now rather than waiting for the next Screen
                        // packet.
                        TryApplyPendingServerResolutionChange();
                    }
                    else if (shouldPrimeBaselineDecoderResolution)
                    {
                        // Binds the hardware decoder to the server's first announced size. There
                        // is no previous size, so any pending resolution record is cleared.
                        Console.WriteLine($"[PIPELINE] Priming baseline decoder resolution: {targetWidth}x{targetHeight}");
                        lock (_decoderStateLock)
                        {
                            ExecuteWithGraphicsSynchronization(() =>
                            {
                                _decoder.SetD3D11Device(_d3d11Device, targetWidth, targetHeight);
                            });
                        }

                        ClearPendingServerResolution();
                    }
                    else
                    {
                        Console.WriteLine($"[PIPELINE] Resolution unchanged, no decoder reinit needed");
                        // This branch also covers a deferred change with no profile change. In
                        // that case the tracked size still differs from the target, so the pending
                        // record is deliberately kept for later application.
                        if (_currentServerWidth == targetWidth && _currentServerHeight == targetHeight)
                        {
                            ClearPendingServerResolution();
                        }
                    }

                    if (!resolutionChanged)
                    {
                        // Update tracked server resolution when no rebind is required.
                        _currentServerWidth = targetWidth;
                        // When a change is detected, the old size stays tracked here. Later
                        // ServerInfo packets with the same target therefore still see
                        // `resolutionChanged` as true until it is applied elsewhere.
                        _currentServerHeight = targetHeight;
                    }

                    Console.WriteLine($"═══════════════════════════════════════════════════");

                    // Allocate reusable buffer based on server's actual MaxFrameSize
                    if (info.MaxFrameSize > 0)
                    {
                        _h264Buffer = new byte[info.MaxFrameSize];
                        Console.WriteLine($"[PIPELINE] Allocated reusable frame buffer: {info.MaxFrameSize / 1024}KB");
                    }
                    else
                    {
                        // Fallback to calculated capacity
                        int allocSize = info.Width * info.Height * 3 / 2;
                        // The buffer is reallocated on every ServerInfo. The fallback size is
                        // `width*height*3/2`; for example, 1920x1080 gives 3,110,400 bytes, logged
                        // as 3037KB.
                        _h264Buffer = new byte[allocSize];
                        Log.Info($"[PIPELINE] MaxFrameSize not provided, allocated {allocSize / 1024}KB");
                    }
                    MarkStartupMilestone(
                        "server_info_received",
                        $"size={info.Width}x{info.Height} generation={info.GenerationId} profile={info.ProfileVersion}");

                    // Subscribers are notified only after generation, resolution and buffer state
                    // have all been updated.
                    OnServerInfoReceived?.Invoke(info);
                }
            }
            else if (type == PacketType.Screen)
            {
                // The counters are updated before the envelope is parsed, so malformed packets
                // still count toward packet and bitrate totals.
                _packetsReceived++;
                _bytesReceived += data.Length;
                _totalPacketsReceived++;
                _lastVideoPacketReceivedTime = DateTime.UtcNow;  // Track time of last video packet
                // A deferred resolution change is checked on every Screen packet, before the
                // packet itself is parsed or queued.
                TryApplyPendingServerResolutionChange();
                if (_totalPacketsReceived == 1)
                {
                    Console.WriteLine($"[PIPELINE] First video packet received! Size={data.Length} bytes");
                    MarkStartupMilestone("first_video_packet", $"size={data.Length}");
                }
                _totalBytesReceived += data.Length;  // For bitrate calculation
                _bytesInLastSecond += data.Length;   // For per-second bitrate tracking

                // The receive time is taken once, before parsing. The same value feeds the
                // transport latency estimate and the packet's `PacketReceiveClientUnixMs`.
                long packetReceiveClientUnixMs = TimeSync.GetCurrentUnixMs();

                var envelopePayload = data.Span;
                // On a parse failure the latency fields are zeroed so stale figures are not shown.
                // The `_lastVideo*` diagnostics keep their previous values.
                if (!VideoFrameEnvelope.TryParse(envelopePayload, out var header, out var h264Payload))
                {
                    // Real TCP video frames must be enveloped. Treat parse failures as transport/version
                    // corruption rather than silently passing through ambiguous payloads.
                    _currentCaptureUnixUs = 0;
                    _currentServerLatencyMs = 0;
                    _currentNetworkLatencyMs = 0;
                    _currentTransportLatencyMs = 0;
                    LogVideoEnvelopeParseFailure(envelopePayload);
                    return;
                }

                // Bootstrap frames get zero timestamps and latencies. A zero capture time later
                // makes `RegisterDecodeMetadata_NoLock` skip the frame.
                _lastVideoCaptureUs = header.IsBootstrap ? 0 : header.CaptureUnixUs;
                _lastVideoEncodeDoneUs = header.IsBootstrap ? 0 : header.EncodeDoneUnixUs;
                if (header.IsBootstrap)
                {
                    _currentServerLatencyMs = 0;
                    _currentNetworkLatencyMs = 0;
                    _currentTransportLatencyMs = 0;
                    _currentCaptureUnixUs = 0;
                }
                else
                {
                    // Server latency runs from capture to encode completion, both in microseconds.
                    // Network latency runs from encode completion to the local receive time, and
                    // the transport latency field mirrors it.
                    _currentServerLatencyMs = TimeSync.CalculateLatencyMsFromUs(header.CaptureUnixUs, header.EncodeDoneUnixUs);
                    _currentNetworkLatencyMs = EstimateTransportLatencyMs(header.EncodeDoneUnixUs, packetReceiveClientUnixMs);
                    _currentTransportLatencyMs = _currentNetworkLatencyMs;
                    _currentCaptureUnixUs = header.CaptureUnixUs;
                }

                // The payload is copied once into an array that the queued packet owns.
                var payloadBytes = h264Payload.ToArray();
                var h264Size = payloadBytes.Length;

                _lastVideoH264Size = h264Size;
                // Only the first bytes of the payload are copied, up to the length of
                // `_lastVideoPrefix`. The IDR, SPS and PPS scan reads only this prefix.
                _lastVideoPrefixLen = Math.Min(_lastVideoPrefix.Length, h264Size);
                if (_lastVideoPrefixLen > 0)
                    Buffer.BlockCopy(payloadBytes, 0, _lastVideoPrefix, 0, _lastVideoPrefixLen);

                // Diagnostics: detect whether this packet is an IDR.
                AnalyzeH264Prefix(_lastVideoPrefix.AsSpan(0, _lastVideoPrefixLen),
                    out _lastVideoFirstNalType, out _lastVideoHasIdr, out _lastVideoHasSps, out _lastVideoHasPps, out _lastVideoFrameKind);

                // The keyframe decision comes from the prefix scan, not the envelope header.
                // Either an SPS or a PPS counts as having parameter sets.
                bool isKeyframe = _lastVideoHasIdr;
                bool hasParameterSets = _lastVideoHasSps || _lastVideoHasPps;
                // The recovery gate can reject the packet, for example while a keyframe is
                // awaited. A rejected packet returns before the frame number is recorded or
                // anything is queued.
                if (!AdvanceRecoveryGate(isKeyframe, hasParameterSets, "TCP"))
                {
                    return;
                }

                _lastVideoFrameNumber = header.FrameNumber;
                var packet = new VideoFramePacket
                {
                    Data = payloadBytes,
                    Offset = 0,
                    Length = h264Size,
                    FrameNumber = _lastVideoFrameNumber,
                    DecodeOrder = header.DecodeOrder,
                    DisplayOrder = header.DisplayOrder,
                    IsKeyframe = isKeyframe,
                    IsBootstrap = header.IsBootstrap,
                    FrameKind = header.FrameKind == VideoFrameKind.Unknown ? _lastVideoFrameKind : header.FrameKind,
                    IsDisposable = header.IsDisposable,
                    TemporalLayer = header.TemporalLayer,
                    PacketReceiveClientUnixMs = packetReceiveClientUnixMs,
                    CaptureUnixUs = _lastVideoCaptureUs,
                    EncodeCompleteUnixUs = _lastVideoEncodeDoneUs,
                    TransportLatencyMs = _currentTransportLatencyMs,
                };

                EnqueueVideoPacket(packet);
            }
            else
            {
                // Reached only while reception is active, by types not matched above.
                Log.Info($"Unexpected packet type: {type} ({data.Length} bytes)");
            }
        }

        private void HandleSessionRuntimeStatus(ReadOnlyMemory<byte> data)
        {
            try
            {
                // SessionRuntimeStatus: [sessionId:4][flags:1][plannedDisconnect?:optional]
                if (data.Length < 5)
                {
                    Log.Warning($"[PIPELINE] SessionRuntimeStatus packet too small");
                    return;
                }

                // Both the session id and the scheduled time are read with `BitConverter`, which
                // uses the machine's byte order.
                int sessionId = BitConverter.ToInt32(data.Span.Slice(0, 4));
                byte flags = data.Span[4];

                var isCapturingNow = (flags & 0x01) != 0;
                var isStreamingNow = (flags & 0x02) != 0;
                // The extended block needs at least 16 bytes. Its layout is: byte 5 bit 0 for
                // planned-disconnect support, bytes 6–13 for scheduled Unix seconds, byte 14 for a
                // state code, and byte 15 bit 0 for terminating. Packets of 5–15 bytes only carry
                // the base fields.
                if (data.Length >= 16)
                {
                    var hostSupportsPlannedDisconnect = (data.Span[5] & 0x01) != 0;
                    var scheduledUnix = BitConverter.ToInt64(data.Span.Slice(6, 8));
                    // A scheduled value of zero or less means no schedule. A value out of range
                    // makes `FromUnixTimeSeconds` throw; the catch then logs it and the status
                    // event is not raised.
                    DateTime? scheduledUtc = scheduledUnix > 0
                        ? DateTimeOffset.FromUnixTimeSeconds(scheduledUnix).UtcDateTime
                        : null;
                    // State codes 1–4 map to names, and any other code becomes null.
                    var scheduledState = data.Span[14] switch
                    {
                        1 => "pending",
                        2 => "fired",
                        3 => "cancelled",
                        4 => "completed",
                        _ => null,
                    };
                    var terminating = (data.Span[15] & 0x01) != 0;
                    ApplyPlannedDisconnectState(hostSupportsPlannedDisconnect, scheduledUtc, scheduledState, terminating);
                    // The reason byte is read only for terminating packets of at least 17 bytes. A
                    // blank decoded reason leaves the stored reason untouched.
                    if (terminating && data.Length >= 17)
                    {
                        var terminalReason = DecodeTerminalDisconnectReason(data.Span[16]);
                        if (!string.IsNullOrWhiteSpace(terminalReason))
                        {
                            SetTerminalDisconnectReason(terminalReason);
                        }
                    }
                }

                // Raised for both the short and the extended form, once the planned-disconnect
                // state has been applied.
                OnSessionRuntimeStatusReceived?.Invoke(sessionId, isCapturingNow, isStreamingNow);
            }
            catch (Exception ex)
            {
                Log.Warning($"[PIPELINE] SessionRuntimeStatus error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle received clipboard packet from server
        /// </summary>
        private void HandleClipboardPacket(ReadOnlyMemory<byte> data)
        {
            try
            {
                // A deserialization failure is caught by the outer handler, and no clipboard
                // thread is started.
                var packet = ClipboardPacketSerializer.Deserialize(data.Span);
                Console.WriteLine($"[CLIPBOARD] Received {packet.DataType} from server: {packet.Data.Length} bytes");

                // Set clipboard on a dedicated STA thread (Windows clipboard requires STA thread)
                var staThread = new Thread(() =>
                {
                    try
                    {
                        // Text is recorded with `ClipboardSetTracker` before `SetText`, so the
                        // record already exists when the clipboard change occurs.
                        switch (packet.DataType)
                        {
                            case ClipboardDataType.Text:
                            {
                                var text = ClipboardPacketFactory.DecodeText(packet);
                                ClipboardSetTracker.RecordTextSet(text);
                                System.Windows.Forms.Clipboard.SetText(text);
                                Console.WriteLine($"[CLIPBOARD] Text set: {text.Length} chars");
                                break;
                            }
                            case ClipboardDataType.Image:
                            {
                                // The stream has to stay open while the image is used. Both are
                                // disposed only after `SetImage` returns.
                                using var ms = new MemoryStream(packet.Data);
                                using var image = Image.FromStream(ms);
                                System.Windows.Forms.Clipboard.SetImage(image);
                                Console.WriteLine($"[CLIPBOARD] Image set: {packet.Data.Length} bytes");
                                break;
                            }
                            // Files are handled by ClipboardPasteFiles packet only.
                            // ClipboardFileNotification just notifies UI that clipboard has files.
                            default:
                                Console.WriteLine($"[CLIPBOARD] Skipped data type: {packet.DataType}");
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[CLIPBOARD] Error setting clipboard: {ex.Message}");
                    }
                });

                // The thread is joined straight away, so the calling receive path blocks until the
                // clipboard has been set or the attempt has failed.
                staThread.SetApartmentState(ApartmentState.STA);
                staThread.Start();
                staThread.Join();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CLIPBOARD] Error handling packet: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle clipboard file notification from server (server has files on clipboard)
        /// </summary>
        private void HandleClipboardFileNotificationPacket(ReadOnlyMemory<byte> data)
        {
            try
            {
                var packet = ClipboardFileNotificationPacket.Deserialize(data.ToArray());

                // A count of zero is reported to subscribers as an empty list, which tells them
                // the server's clipboard no longer holds files.
                if (packet.FileCount == 0)
                {
                    // File count is 0 = server cleared clipboard (text/image copied)
                    Console.WriteLine($"[CLIPBOARD] Server clipboard cleared (text/image copied)");
                    OnClipboardFileNotification?.Invoke(new List<string>());
                }
                else
                {
                    Console.WriteLine($"[CLIPBOARD] Server has {packet.FileCount} files in clipboard");
                    foreach (var name in packet.FileNames)
                    {
                        Console.WriteLine($"  - {name}");
                    }
                    OnClipboardFileNotification?.Invoke(packet.FileNames);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CLIPBOARD] Error handling file notification: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle clipboard paste files packet from server (actual file content)
        /// </summary>
        private async Task HandleClipboardPasteFilesAsync(ReadOnlyMemory<byte> data)
        {
            try
            {
                var packet = ClipboardPastePacket.Deserialize(data.ToArray());

                // An empty packet returns early, and the paste-complete event is not raised.
                if (packet.Files.Count == 0)
                {
                    Console.WriteLine($"[CLIPBOARD] Server clipboard is empty");
                    return;
                }

                Console.WriteLine($"[CLIPBOARD] Received {packet.Files.Count} files from server, saving to: {packet.DestinationPath}");

                int savedCount = 0;
                long savedBytes = 0;

                foreach (var file in packet.Files)
                {
                    try
                    {
                        // `GetFullPath` resolves any ".." segments before the containment check.
                        // The check is made against `ClipboardPasteDestination`, not the packet's
                        // own destination, so a relative path that climbs out of that folder is
                        // skipped.
                        var fullPath = Path.GetFullPath(Path.Combine(packet.DestinationPath, file.RelativePath));
                        if (!ClipboardFilePayload.IsUnderDirectory(ClipboardPasteDestination, fullPath))
                        {
                            Console.WriteLine($"[CLIPBOARD] Skipped {file.RelativePath}: outside {ClipboardPasteDestination}");
                            continue;
                        }

                        // Directory entries are created but not counted in `savedCount`.
                        if (file.IsDirectory)
                        {
                            Directory.CreateDirectory(fullPath);
                            Console.WriteLine($"[CLIPBOARD] Created directory: {fullPath}");
                        }
                        else
                        {
                            // Ensure parent directory exists
                            var dir = Path.GetDirectoryName(fullPath);
                            if (!string.IsNullOrEmpty(dir))
                            {
                                Directory.CreateDirectory(dir);
                            }

                            // Write file
                            await File.WriteAllBytesAsync(fullPath, file.Content);
                            // Counters grow only after a successful write. A failed file is logged
                            // by the inner catch, and the remaining files are still processed.
                            savedBytes += file.Content.Length;
                            savedCount++;
                            Console.WriteLine($"[CLIPBOARD] Saved file: {fullPath} ({file.Content.Length} bytes)");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[CLIPBOARD] Failed to save {file.RelativePath}: {ex.Message}");
                    }
                }

                Console.WriteLine($"[CLIPBOARD] Paste complete: {savedCount} files, {savedBytes} bytes");

                // Notify UI
                OnClipboardPasteComplete?.Invoke(savedCount, savedBytes);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CLIPBOARD] Error handling paste files: {ex.Message}");
            }
        }

        // ==================== Cursor Handling ====================

        private void HandleStandardCursorPacket(ReadOnlyMemory<byte> data)
        {
            // The packet needs two bytes, read as a ushort and cast to `StandardCursor`. Short
            // packets are dropped, as is everything when cursor streaming is off.
            if (data.Length < 2 || !_cursorStreamingEnabled)
                return;

            ushort cursorType = BitConverter.ToUInt16(data.Span);
            _cursorSync?.SetStandardCursor((StandardCursor)cursorType);
        }

        private void HandleCustomCursorFull(ReadOnlyMemory<byte> data)
        {
            try
            {
                if (!_cursorStreamingEnabled)
                    return;

                var span = data.Span;
                int pos = 0;

                // The minimum size is 52 bytes: a 32-byte hash followed by five 4-byte ints
                // (width, height, hotspot X, hotspot Y and image length).
                if (span.Length < 52)
                    return;

                // The 32 hash bytes become a 64-character hex string. Reference packets use the
                // same string to name a cached cursor.
                string hash = Convert.ToHexString(span.Slice(pos, 32).ToArray());
                pos += 32;

                int width = BitConverter.ToInt32(span.Slice(pos, 4)); pos += 4;
                int height = BitConverter.ToInt32(span.Slice(pos, 4)); pos += 4;
                int hotspotX = BitConverter.ToInt32(span.Slice(pos, 4)); pos += 4;
                int hotspotY = BitConverter.ToInt32(span.Slice(pos, 4)); pos += 4;

                int dataLen = BitConverter.ToInt32(span.Slice(pos, 4)); pos += 4;
                // A packet whose declared image length runs past the buffer is dropped without an
                // error.
                if (span.Length < pos + dataLen)
                    return;

                byte[] imageData = span.Slice(pos, dataLen).ToArray();

                var info = new CursorInfo
                {
                    Width = width,
                    Height = height,
                    HotspotX = hotspotX,
                    HotspotY = hotspotY,
                    ImageData = imageData
                };

                _cursorSync?.SetCustomCursorFull(hash, info);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error handling CustomCursorFull: {ex.Message}");
            }
        }

        private void HandleCustomCursorRef(ReadOnlyMemory<byte> data)
        {
            try
            {
                if (!_cursorStreamingEnabled)
                    return;

                var span = data.Span;
                if (span.Length < 32)
                    return;

                // A reference packet carries only the 32-byte hash. The same hex conversion makes
                // it match the key stored from a full cursor packet.
                string hash = Convert.ToHexString(span.Slice(0, 32).ToArray());
                _cursorSync?.SetCustomCursorRef(hash);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error handling CustomCursorRef: {ex.Message}");
            }
        }

        private void HandleCursorPositionPacket(ReadOnlyMemory<byte> data)
        {
            // A packet that fails to deserialize is dropped, and the last stored position is kept.
            if (!CursorPositionPacket.TryDeserialize(data.Span, out var positionPacket))
                return;

            lock (_remoteCursorPositionLock)
            {
                // The latest position is stored under its lock before subscribers are notified.
                _latestRemoteCursorPosition = positionPacket;
            }

            OnCursorPositionReceived?.Invoke(positionPacket);
        }

        private void ResetFrameReadyPacingState()
        {
            // Clears the last-seen pacing timestamps and all pending decode metadata together, so
            // later frames are not matched against old state.
            _lastFrameReadyPacingClientUnixMs = 0;
            _lastPacketReceivePacingClientUnixMs = 0;
            _lastDecodeEndPacingClientUnixMs = 0;
            _lastCapturePacingUnixUs = 0;
            ClearDecodeMetadata();
        }

        private void ClearDecodeMetadata()
        {
            // The map, the order queue and the sequence counter are reset together under
            // `_decodeTimingLock`, so eviction never sees them out of step.
            lock (_decodeTimingLock)
            {
                _decodeMetadataByCaptureUs.Clear();
                _decodeMetadataOrder.Clear();
                _decodeMetadataSequence = 0;
            }
        }

        /// <summary>
        /// Uses the same collections that `ClearDecodeMetadata` and `TryResolveDecodeMetadata`
        /// guard with `_decodeTimingLock`, but takes no lock itself, so it relies on the caller
        /// holding that lock.
        /// </summary>
        private void RegisterDecodeMetadata_NoLock(
            VideoFramePacket packet,
            long dequeueTime,
            long decodeStartClientUnixMs)
        {
            // Frames with no capture time, such as bootstrap frames, get no entry.
            // `TryResolveDecodeMetadata` then falls back to the pending fields for them.
            if (packet.CaptureUnixUs <= 0)
            {
                return;
            }

            // Each registration gets a new sequence number. This tells apart repeat registrations
            // of the same capture time.
            var sequence = ++_decodeMetadataSequence;
            var metadata = new VideoFrameDecodeMetadata
            {
                Sequence = sequence,
                FrameNumber = packet.FrameNumber,
                DecodeOrder = packet.DecodeOrder,
                DisplayOrder = packet.DisplayOrder,
                FrameKind = packet.FrameKind,
                PacketReceiveClientUnixMs = packet.PacketReceiveClientUnixMs,
                DecoderDequeueClientUnixMs = dequeueTime,
                DecodeStartClientUnixMs = decodeStartClientUnixMs,
                DecodeEndClientUnixMs = 0,
                CaptureUnixUs = packet.CaptureUnixUs,
                EncodeCompleteUnixUs = packet.EncodeCompleteUnixUs,
                TransportLatencyMs = packet.TransportLatencyMs,
            };

            // A repeated capture time overwrites the map entry, but the queue keeps both pairs.
            _decodeMetadataByCaptureUs[packet.CaptureUnixUs] = metadata;
            _decodeMetadataOrder.Enqueue((packet.CaptureUnixUs, sequence));

            // The oldest pair is removed from the map only if its sequence still matches. For
            // example, capture 500 registered as seq 1 and again as seq 7 keeps seq 7 when (500,1)
            // is evicted.
            while (_decodeMetadataOrder.Count > MaxDecodeMetadataEntries)
            {
                var stale = _decodeMetadataOrder.Dequeue();
                if (_decodeMetadataByCaptureUs.TryGetValue(stale.CaptureUnixUs, out var candidate) &&
                    candidate.Sequence == stale.Sequence)
                {
                    _decodeMetadataByCaptureUs.Remove(stale.CaptureUnixUs);
                }
            }
        }

        private void UpdateDecodeMetadataEnd_NoLock(long captureUnixUs, long decodeEndClientUnixMs)
        {
            if (captureUnixUs <= 0)
            {
                return;
            }

            // Unknown capture times are ignored, including ones already evicted or resolved.
            if (_decodeMetadataByCaptureUs.TryGetValue(captureUnixUs, out var metadata))
            {
                metadata.DecodeEndClientUnixMs = decodeEndClientUnixMs;
                _decodeMetadataByCaptureUs[captureUnixUs] = metadata;
            }
        }

        private bool TryResolveDecodeMetadata(DecodedVideoFrame frame, out VideoFrameDecodeMetadata metadata)
        {
            lock (_decodeTimingLock)
            {
                // A matched entry is removed, so each capture time resolves once. If its decode
                // end was never recorded, the current time is used.
                if (frame.CaptureUnixUs > 0 &&
                    _decodeMetadataByCaptureUs.TryGetValue(frame.CaptureUnixUs, out metadata))
                {
                    _decodeMetadataByCaptureUs.Remove(frame.CaptureUnixUs);
                    if (metadata.DecodeEndClientUnixMs <= 0)
                    {
                        metadata.DecodeEndClientUnixMs = TimeSync.GetCurrentUnixMs();
                    }

                    return true;
                }

                // The fallback is built from the pending fields of the frame being decoded.
                // Sequence 0 and the false return mark it as not matched to a registered packet.
                metadata = new VideoFrameDecodeMetadata
                {
                    Sequence = 0,
                    FrameNumber = _pendingDecodedSourceFrameNumber,
                    DecodeOrder = _pendingDecodedSourceFrameNumber,
                    DisplayOrder = _pendingDecodedSourceFrameNumber,
                    FrameKind = VideoFrameKind.Unknown,
                    PacketReceiveClientUnixMs = _pendingPacketReceiveClientUnixMs,
                    DecoderDequeueClientUnixMs = _pendingDecoderDequeueClientUnixMs,
                    DecodeStartClientUnixMs = _pendingDecodeStartClientUnixMs,
                    DecodeEndClientUnixMs = _pendingDecodeEndClientUnixMs > 0 ? _pendingDecodeEndClientUnixMs : TimeSync.GetCurrentUnixMs(),
                    CaptureUnixUs = frame.CaptureUnixUs,
                    EncodeCompleteUnixUs = 0,
                    TransportLatencyMs = _currentTransportLatencyMs
                };

                return false;
            }
        }

        private void MaybeTraceFrameReadyPacing(DecodedVideoFrame frame)
        {
            // Each pacing field is updated only when the frame carries a positive value. A zero
            // keeps the previous timestamp.
            if (frame.FrameReadyClientUnixMs > 0)
            {
                _lastFrameReadyPacingClientUnixMs = frame.FrameReadyClientUnixMs;
            }

            if (frame.PacketReceiveClientUnixMs > 0)
            {
                _lastPacketReceivePacingClientUnixMs = frame.PacketReceiveClientUnixMs;
            }

            if (frame.DecodeEndClientUnixMs > 0)
            {
                _lastDecodeEndPacingClientUnixMs = frame.DecodeEndClientUnixMs;
            }

            if (frame.CaptureUnixUs > 0)
            {
                _lastCapturePacingUnixUs = frame.CaptureUnixUs;
            }
        }

    }
}
