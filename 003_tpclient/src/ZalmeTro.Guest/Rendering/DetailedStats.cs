/*
 * Holds one unchangeable snapshot of client streaming statistics in a sealed class of init-only
 * properties. It groups video format, decode counts, network totals, frame and assembler counters,
 * latency and render timing breakdowns, snapshot pool state and FEC counters. Nothing in the class
 * computes or checks a value: every rate, average and timing is stored exactly as the creator
 * supplies it in an object initializer. The five string properties marked required must be
 * assigned in that initializer or the code does not compile. Numeric and bool properties left out
 * default to zero and false.
 */
namespace ZalmeTro.Guest.Rendering
{
    /// <summary>
    /// Detailed statistics data structure
    /// </summary>
    public sealed class DetailedStats
    {
        // Video
        public required string Resolution { get; init; }
        public double CurrentFps { get; init; }
        /// <summary>
        /// Codec, HardwareAccel and PixelFormat are required like Resolution, so no snapshot can be
        /// built without naming them. The compiler checks only that they are assigned, not what
        /// they contain.
        /// </summary>
        public required string Codec { get; init; }
        public required string HardwareAccel { get; init; }
        public required string PixelFormat { get; init; }
        
        // Decode
        public int DecodeAttempts { get; init; }
        public int DecodeSuccess { get; init; }
        public int DecodeErrors { get; init; }
        /// <summary>
        /// DecodeSuccessRate is not derived from DecodeAttempts and DecodeSuccess here. A creator
        /// can supply a rate that disagrees with those counts, including for a snapshot with zero
        /// attempts.
        /// </summary>
        public double DecodeSuccessRate { get; init; }
        
        // Network
        public long ConnectionSpeed { get; init; }
        public long TotalBytesReceived { get; init; }
        public int PacketsReceived { get; init; }
        
        // Frames
        public int TotalFrames { get; init; }
        public int DecodedFrames { get; init; }
        public int DroppedFrames { get; init; }
        /// <summary>
        /// The assembler counters are long while the frame counts above are int. They can therefore
        /// hold totals above int.MaxValue (2,147,483,647), which TotalFrames, DecodedFrames and
        /// DroppedFrames cannot.
        /// </summary>
        public long AssemblerCompletedFrames { get; init; }
        public long AssemblerDuplicateChunks { get; init; }
        public long AssemblerOutOfRangeChunks { get; init; }
        
        // Performance
        public double AverageFps { get; init; }
        public long AverageBitrate { get; init; }
        public double ConnectionDuration { get; init; }
        
        // Latency
        public double E2ELatencyMs { get; init; }
        public double UserVisibleLatencyMs { get; init; }
        public double FreshnessLagMs { get; init; }
        public double ServerLatencyMs { get; init; }
        public double TransportLatencyMs { get; init; }
        public double NetworkLatencyMs { get; init; }
        public double DecodeQueueLatencyMs { get; init; }
        public double RenderQueueLatencyMs { get; init; }
        public double ClientQueueLatencyMs { get; init; }
        public double DecodeLatencyMs { get; init; }
        public double ParserSendMs { get; init; }
        public double ReceiveDrainMs { get; init; }
        public double GpuTextureRefMs { get; init; }
        public double GpuSnapshotPrepareMs { get; init; }
        public double GpuSnapshotCopySubmitMs { get; init; }
        public double GpuSnapshotFrameAllocMs { get; init; }
        public double FrameDispatchMs { get; init; }
        // GPU snapshot copy time
        public double GpuSnapshotCopyMs { get; init; }
        // Snapshot pool mode
        public bool SnapshotModeActive { get; init; }
        public int PurgeEventsPerSecond { get; init; }
        public int SnapshotPoolBusyCount { get; init; }
        
        // Render
        public double RenderLatencyMs { get; init; }
        public double PresentLatencyMs { get; init; }
        public double VideoComposeLatencyMs { get; init; }
        public double SceneCpuLatencyMs { get; init; }
        public double ImGuiDrawLatencyMs { get; init; }
        public double SceneStateLatencyMs { get; init; }
        public double SceneVideoLatencyMs { get; init; }
        public double SceneInputLatencyMs { get; init; }
        public double SceneUiLatencyMs { get; init; }
        public double UiPrepLatencyMs { get; init; }
        public double VideoPumpLatencyMs { get; init; }
        public double VideoPumpDequeueLatencyMs { get; init; }
        public double VideoPumpDecodeLatencyMs { get; init; }
        public double VideoDrainLatencyMs { get; init; }
        public double VideoPickupLatencyMs { get; init; }
        public double VideoMutexLatencyMs { get; init; }
        public double VideoRecreateLatencyMs { get; init; }
        public double VideoEnsureLatencyMs { get; init; }
        public double VideoCopyLatencyMs { get; init; }
        public double VideoConvertLatencyMs { get; init; }
        public double VideoFinalizeLatencyMs { get; init; }
        public double DecodePacketQueuePrepLatencyMs { get; init; }
        public double DecodePacketPayloadCopyLatencyMs { get; init; }
        public double DecodePacketSubmitLatencyMs { get; init; }
        public double DecodePacketFinalizeLatencyMs { get; init; }
        /// <summary>
        /// DecodePath is the only required member outside the video group and must be set alongside
        /// the four video strings.
        /// </summary>
        public required string DecodePath { get; init; }

        // FEC statistics
        public int FecParityPackets { get; init; }
        public long FecTotalPackets { get; init; }
        public long FecLostPackets { get; init; }
        /// <summary>
        /// FecPacketLossRate and FecRecoveryRate are stored values, not computed from
        /// FecLostPackets, FecTotalPackets or FecRecoveredFrames. FecParityPackets is an int while
        /// the other FEC counts are long.
        /// </summary>
        public double FecPacketLossRate { get; init; }
        public long FecRecoveredFrames { get; init; }
        public double FecRecoveryRate { get; init; }
    }

}
