/*
 * Carries the flags, upstream latency figures and optional callbacks a remote-surface render pass
 * needs, along with a record describing a presented frame. All properties are init-only, so an
 * options instance is fixed once it is built.
 */
using System;
using ZalmeTro.Guest.Decoding;

namespace ZalmeTro.Guest.Rendering;

/// <summary>Renderer callbacks and environment state.</summary>
public sealed class ClientRemoteSurfaceRenderOptions
{
    public bool IsGpuDeviceRecoveryInProgress { get; init; }
    public bool IsWithinPlaneResizeHazardWindow { get; init; }
    public bool IsVideoInputLimitedRange { get; init; }
    public bool AllowBicubicScaling { get; init; }
    public bool PreferPointSamplingForCpuNv12 { get; init; }
    public double ServerLatencyMs { get; init; }
    public double TransportLatencyMs { get; init; }
    public double DecodeLatencyMs { get; init; }
    /// <summary>
    /// Each callback is nullable, so a renderer using these options must treat an absent callback
    /// as nothing to call.
    /// </summary>
    public Action<string, int, int>? BeginGraphicsDeviceRecovery { get; init; }
    public Action? RequestRenderIfVideoWorkRemains { get; init; }
    public Action<double, double>? ReportRenderMetrics { get; init; }
    public Action<ClientRemoteSurfaceFramePresented>? OnFramePresented { get; init; }
}

/// <summary>
/// Immutable snapshot passed through OnFramePresented, pairing server and video dimensions with
/// capture and render-complete times and a frame count.
/// </summary>
public sealed record ClientRemoteSurfaceFramePresented(
    int ServerWidth,
    int ServerHeight,
    int VideoWidth,
    int VideoHeight,
    long LastFrameCaptureTime,
    long LastFrameRenderCompleteTime,
    int FrameCount);
