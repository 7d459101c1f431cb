using System.Text.RegularExpressions;
using ZalmeTro.Guest.Logging;

namespace ZalmeTro.Guest.Tests;

/// <summary>Log (003): the client log file Program opens at start.</summary>
[Collection(ProcessWideCollection.Name)]
public class LogTests : IDisposable
{
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "zt-log-" + Guid.NewGuid().ToString("N"));
    private readonly string _marker = Guid.NewGuid().ToString("N");

    public void Dispose()
    {
        Log.Close();
        Directory.Delete(_temp, recursive: true);
    }

    // Other code may log into the same file meanwhile: only this test's lines are looked at.
    private string[] Lines(string path) => File.ReadAllLines(path).Where(l => l.Contains(_marker)).ToArray();

    [Fact]
    public void LinesGoToTheFileLastOpenedAndReopeningAppends()
    {
        var first = Path.Combine(_temp, "log", "guest.log");
        var second = Path.Combine(_temp, "other.log");

        Log.Open(first);
        Log.Info($"{_marker} started");
        Log.Open(second);
        Log.Warning($"{_marker} slow frame");
        Log.Error($"{_marker} decoder lost");
        Log.Open(first);
        Log.Info($"{_marker} reopened");
        Log.Close();
        Log.Info($"{_marker} after close");

        var line = new Regex(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} \[(\w+)\] " + _marker + " (.+)$");
        Assert.Equal(new[] { "Info: started", "Info: reopened" },
            Lines(first).Select(l => line.Match(l)).Select(m => $"{m.Groups[1].Value}: {m.Groups[2].Value}"));
        Assert.Equal(new[] { "Warning: slow frame", "Error: decoder lost" },
            Lines(second).Select(l => line.Match(l)).Select(m => $"{m.Groups[1].Value}: {m.Groups[2].Value}"));
    }
}
