// Stand-in for the product's back-end records that the web site, the gateway and the PCs' host agents share: one store
// directory (--store) holding plain files:
//   tokens/<token>          the loginId the web site signed in with that token (HttpStub, /api/user/login.php)
//   minutes/<loginId>       the account's paid minutes; no file = none. Time is paid for: only SetMinutes writes it, i.e. a
//                           test's own call or the stdin line "minutes <loginId> <n>" of the stand-ins
//   sessions/<pcSessionId>  "<PC uniqueId> <loginId> <session token>" while the gateway's connect keeps that PC in use (the
//                           token is the one the gateway issued with it), " host" added once the PC's host agent took the
//                           session up; the file goes when the session ends
using System.Security.Cryptography;

namespace ZalmeTro.Stubs;

public sealed class StubStore
{
    private static readonly object SessionLock = new();
    private readonly string _directory;
    private int _lastSessionId = 500;

    public StubStore(string directory)
    {
        _directory = directory;
    }

    /// <summary>A new sign-in token for <paramref name="loginId"/>.</summary>
    public string IssueToken(string loginId)
    {
        var token = NewToken();
        Write("tokens", token, loginId);
        return token;
    }

    /// <summary>The login the web site issued <paramref name="token"/> for; null if it issued no such token.</summary>
    public string? LoginOf(string token) => token.Length > 0 && token.All(char.IsAsciiHexDigit) ? Read("tokens", token) : null;

    public int Minutes(string loginId) => int.TryParse(Read("minutes", loginId), out var minutes) ? minutes : 0;

    public void SetMinutes(string loginId, int minutes) => Write("minutes", loginId, minutes.ToString());

    /// <summary>The paid minutes of the login session <paramref name="pcSessionId"/> was opened for; 0 if it is not open.</summary>
    public int SessionMinutes(int pcSessionId) => Read("sessions", pcSessionId.ToString()) is { } record ? Minutes(record.Split(' ')[1]) : 0;

    /// <summary>Puts PC <paramref name="pcUniqueId"/> in use for <paramref name="loginId"/>; returns the new pcSessionId and
    /// the new session token recorded with it.</summary>
    public (int PcSessionId, string Token) OpenSession(long pcUniqueId, string loginId)
    {
        lock (SessionLock)
        {
            var id = Math.Max(_lastSessionId, Sessions().Select(s => s.Id).DefaultIfEmpty(0).Max()) + 1;
            _lastSessionId = id;
            var token = NewToken();
            Write("sessions", id.ToString(), $"{pcUniqueId} {loginId} {token}");
            return (id, token);
        }
    }

    /// <summary>The session token recorded with session <paramref name="pcSessionId"/>; null if it is not open.</summary>
    public string? SessionToken(int pcSessionId) => Read("sessions", pcSessionId.ToString())?.Split(' ')[2];

    public bool InUse(long pcUniqueId)
    {
        lock (SessionLock)
        {
            return Sessions().Any(s => s.PcUniqueId == pcUniqueId);
        }
    }

    /// <summary>The host agent took session <paramref name="pcSessionId"/> up (its guest authenticated with it).</summary>
    public void TakeUpSession(int pcSessionId)
    {
        lock (SessionLock)
        {
            var record = Read("sessions", pcSessionId.ToString());
            if (record != null && !record.EndsWith(" host", StringComparison.Ordinal))
            {
                Write("sessions", pcSessionId.ToString(), record + " host");
            }
        }
    }

    /// <summary>Ends session <paramref name="pcSessionId"/> (with <paramref name="unlessTakenUp"/>: only if no host took it up).
    /// Returns whether it was open.</summary>
    public bool EndSession(int pcSessionId, bool unlessTakenUp = false)
    {
        lock (SessionLock)
        {
            var session = Sessions().FirstOrDefault(s => s.Id == pcSessionId);
            if (session == null || (unlessTakenUp && session.TakenUp))
            {
                return false;
            }
            File.Delete(Path.Combine(_directory, "sessions", pcSessionId.ToString()));
            return true;
        }
    }

    private List<SessionRecord> Sessions()
    {
        var directory = Path.Combine(_directory, "sessions");
        if (!Directory.Exists(directory))
        {
            return new List<SessionRecord>();
        }
        return Directory.GetFiles(directory)
            .Select(file => (Id: int.Parse(Path.GetFileName(file)), Words: File.ReadAllText(file).Split(' ')))
            .Select(s => new SessionRecord(s.Id, long.Parse(s.Words[0]), s.Words[^1] == "host"))
            .ToList();
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private string? Read(string kind, string name)
    {
        var file = Path.Combine(_directory, kind, name);
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    private void Write(string kind, string name, string text)
    {
        Directory.CreateDirectory(Path.Combine(_directory, kind));
        File.WriteAllText(Path.Combine(_directory, kind, name), text);
    }

    private sealed record SessionRecord(int Id, long PcUniqueId, bool TakenUp);
}
