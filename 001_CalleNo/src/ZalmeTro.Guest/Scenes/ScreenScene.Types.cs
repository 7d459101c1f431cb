/*
 * Cleans PC display names and picks which one to show. SanitizeName rejects empty, overlong,
 * control-character, placeholder and address-like names. ResolveName prefers the requested name,
 * then the gateway name tagged with the PC number, then "PC #n". The file also holds private types
 * for the screen scene.
 */
using System;
using System.Linq;
using System.Net;
using ZalmeTro.Guest.App;

namespace ZalmeTro.Guest.Scenes;

internal static class PcNameResolver
{
    public static string? SanitizeName(string? name)
    {
        name = name?.Trim();
        if (string.IsNullOrEmpty(name) ||
            name.Length > 100 ||
            name.Any(char.IsControl) ||
            name.Equals("Unknown", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("PC", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Reject address-like values; plain numbers are kept.
        if (!name.All(char.IsAsciiDigit))
        {
            if (IPAddress.TryParse(name, out _) || IPEndPoint.TryParse(name, out _))
            {
                return null;
            }
        }

        return name;
    }

    public static string? ResolveName(string? requestedName, string? gatewayName, int pcNumber)
    {
        var safeRequestedName = SanitizeName(requestedName);
        if (safeRequestedName != null) return safeRequestedName;

        var safeGatewayName = SanitizeName(gatewayName);
        // With no positive PC number there is no fallback, so the result may be null.
        if (pcNumber <= 0) return safeGatewayName;

        var fallback = $"PC #{pcNumber}";
        if (safeGatewayName == null) return fallback;
        // For PC 3, gateway name "Lab" becomes "Lab-3", while "Lab-3" and "PC #3" are kept
        // unchanged, so the number is never appended twice.
        if (safeGatewayName == fallback ||
            safeGatewayName.EndsWith($"-{pcNumber}", StringComparison.Ordinal))
        {
            return safeGatewayName;
        }

        return $"{safeGatewayName}-{pcNumber}";
    }
}

/// <summary>
/// Screen display scene
/// </summary>
public partial class ScreenScene : IScene
{
    private enum ScheduledShutdownStage
    {
        Idle = 0,
        Connecting = 1,
        Connected = 2
    }

    /// <summary>
    /// Fields follow the Win32 ICONINFO layout in order, so they must not be reordered.
    /// </summary>
    private struct ICONINFO
    {
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public nint hbmMask;
        public nint hbmColor;
    }
}
