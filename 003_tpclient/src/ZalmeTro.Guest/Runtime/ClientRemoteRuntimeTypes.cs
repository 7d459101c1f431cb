/*
 * Defines immutable input and viewport values exchanged between the guest client and its remote
 * session. RemoteViewportState converts between client-window coordinates and the remote video
 * using the offset and size of the rendered rectangle. Non-positive sizes fall back to 1, or to
 * the render size, so no division by zero occurs.
 */
using System;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Guest.Runtime;

public sealed record RemotePointerInput(int X, int Y, MouseEventFlags Flags, int WheelDelta = 0);

public sealed record RemoteKeyboardInput(ushort VirtualKey, ushort ScanCode, KeyEventFlags Flags);

public sealed record RemoteViewportState(float OffsetX, float OffsetY, float RenderWidth, float RenderHeight, int VideoWidth, int VideoHeight)
{
    public bool IsReady => VideoWidth > 0 && VideoHeight > 0 && RenderWidth > 0f && RenderHeight > 0f;

    public (int X, int Y) MapClientPointToRemote(int clientX, int clientY)
    {
        var renderWidth = RenderWidth <= 0f ? 1f : RenderWidth;
        var renderHeight = RenderHeight <= 0f ? 1f : RenderHeight;
        var localX = clientX - OffsetX;
        var localY = clientY - OffsetY;
        // Absolute positions are scaled to 0..65535 across the rendered rectangle and then
        // clamped, so points outside it snap to an edge; e.g. OffsetX 100, RenderWidth 800,
        // clientX 500 gives 400/800*65535 = 32767.
        var x = (int)((localX / renderWidth) * ushort.MaxValue);
        var y = (int)((localY / renderHeight) * ushort.MaxValue);
        return (Math.Clamp(x, 0, ushort.MaxValue), Math.Clamp(y, 0, ushort.MaxValue));
    }

    public (int X, int Y) MapClientDeltaToRemote(int deltaX, int deltaY)
    {
        var renderWidth = RenderWidth <= 0f ? 1f : RenderWidth;
        var renderHeight = RenderHeight <= 0f ? 1f : RenderHeight;
        var videoWidth = VideoWidth <= 0 ? (int)renderWidth : VideoWidth;
        var videoHeight = VideoHeight <= 0 ? (int)renderHeight : VideoHeight;
        // Relative motion is scaled to video pixels and not clamped: video 1920 over render 960
        // turns deltaX 5 into 10.
        var x = (int)Math.Round(deltaX * (videoWidth / renderWidth));
        var y = (int)Math.Round(deltaY * (videoHeight / renderHeight));
        return (x, y);
    }

    public (int ClientX, int ClientY) MapRemotePointToClient(int remoteX, int remoteY)
    {
        var renderWidth = RenderWidth <= 0f ? 1f : RenderWidth;
        var renderHeight = RenderHeight <= 0f ? 1f : RenderHeight;
        var videoWidth = VideoWidth <= 0 ? (int)renderWidth : VideoWidth;
        var videoHeight = VideoHeight <= 0 ? (int)renderHeight : VideoHeight;
        // Here remote coordinates are video pixels, not the 0..65535 scale.
        var clientX = (int)Math.Round(OffsetX + (remoteX / (float)Math.Max(1, videoWidth)) * renderWidth);
        var clientY = (int)Math.Round(OffsetY + (remoteY / (float)Math.Max(1, videoHeight)) * renderHeight);
        return (clientX, clientY);
    }
}

public sealed record ClientRemoteRuntimeSnapshot(
    bool IsConnected,
    bool HasQueuedVideoPackets,
    bool UsesRenderThreadDecode,
    int Width,
    int Height,
    string? TerminalDisconnectReason);
