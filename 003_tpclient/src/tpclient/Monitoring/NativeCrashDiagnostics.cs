namespace ZalmeTro.Guest.Monitoring;
public static class NativeCrashDiagnostics { }
