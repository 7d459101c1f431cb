using System.Diagnostics;
using ZalmeTro.Guest.Update;

namespace ZalmeTro.Guest.Tests;

/// <summary>
/// UpdateManager (003) against the site stand-in's ver.txt, which Guest3.ini [Update] VersionUrl points at.
/// The running version is the host process's file version: the dotnet host carries none here, so it reads 0.0.0.0.
/// No autoupdate.exe lies beside the test binaries, so no updater is ever started.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public class UpdateManagerTests
{
    private readonly GuestSite _site;

    public UpdateManagerTests(GuestSite site) => _site = site;

    /// <summary>Runs the check with the console captured: what UpdateManager prints is all it tells about its reasons.</summary>
    private static (UpdateCheckResult Result, string Output) Check()
    {
        var original = Console.Out;
        var output = new StringWriter();
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            return (UpdateManager.CheckForUpdateDetailed(), output.ToString());
        }
        finally
        {
            Console.SetOut(original);
        }
    }

    [Fact]
    public void VersionFileDecidesBetweenUpToDateAndUpdatingAndABadOneFails()
    {
        Assert.Null(FileVersionInfo.GetVersionInfo(Environment.ProcessPath!).FileVersion);
        Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "autoupdate.exe")));

        _site.SetVersion("0.0.0.0");
        Assert.Equal(UpdateCheckResult.UpToDate, Check().Result);

        // Newer: it goes for the updater, and without one it reports the check as failed.
        _site.SetVersion("1.0.0.5");
        var (result, output) = Check();
        Assert.Equal(UpdateCheckResult.CheckFailed, result);
        Assert.Contains("[UPDATE] New version available: 1.0.0.5", output);
        Assert.Contains("autoupdate.exe not found", output);

        _site.SetVersion("1.0.beta");
        (result, output) = Check();
        Assert.Equal(UpdateCheckResult.CheckFailed, result);
        Assert.DoesNotContain("New version available", output);
    }
}
