using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace ZalmeTro.Guest.Runtime;

/// <summary>
/// Data needed to open a remote session. DeviceEpoch is nullable, so "no epoch" stays distinct from
/// an epoch of zero.
/// </summary>
public sealed record ClientRemoteConnectRequest(
    string Host,
    int Port,
    string SessionToken,
    int PcSessionId,
    string LeaseId,
    string LeaseExpiresAt,
    int? DeviceEpoch,
    string GuestProducerVersion,
    bool GuestCapabilityDeviceEpoch,
    bool GuestCapabilityStructuredDecision);

public sealed record RemoteSurfaceRenderRequest(
    Vector2 ClientSize,
    Vector2 VideoMin,
    Vector2 VideoMax,
    float DeltaTime);
