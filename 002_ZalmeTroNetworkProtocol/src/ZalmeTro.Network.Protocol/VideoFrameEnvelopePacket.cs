namespace ZalmeTro.Network.Protocol;

/// <summary>
/// 비디오 프레임 종류
/// </summary>
public enum VideoFrameKind : byte
{
    /// <summary>
    /// Unknown is zero, so a default or unset kind reads as Unknown.
    /// </summary>
    Unknown = 0,
    Idr = 1,
    Reference = 2,
    NonReference = 3,
}

/// <summary>
/// 비디오 프레임 엔벨로프 플래그
/// </summary>
[Flags]
public enum VideoFrameEnvelopeFlags : ushort
{
    None = 0,
    /// <summary>
    /// Each flag is one bit; Keyframe | Reference is 0x0005.
    /// </summary>
    Keyframe = 0x0001,
    Bootstrap = 0x0002,
    Reference = 0x0004,
    Disposable = 0x0008,
}

/// <summary>
/// 스트림 피드백 플래그
/// </summary>
[Flags]
public enum StreamFeedbackFlags : byte
{
    None = 0,
    DecoderReinitializing = 0x01,
    WaitingForKeyframe = 0x02,
    VideoChannelAttached = 0x04,
}
