using ZalmeTro.FileTransfer;
using ZalmeTro.Network.Protocol;

namespace ZalmeTro.Guest.Tests;

/// <summary>
/// Files between guest and host as the app starts them, through ClientRemoteRuntime as ScreenScene builds it
/// (ScreenSceneRuntime) against the host-agent stand-in: files dropped on the remote window (ScreenScene.UploadDroppedFiles:
/// uploads without a destination, into the host's upload folder; the progress form's cancel; a connection that closes)
/// and the files copied on the host (SendRequestClipboard without a folder at ServerInfo, then RequestPaste into the
/// Explorer folder).
/// </summary>
[Collection("host")]
public class AppFileTransferTests : IDisposable
{
    private static readonly TimeSpan Timeout = HostFixture.Timeout;
    private readonly HostFixture _host;
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "zt-tests-" + Guid.NewGuid().ToString("N"));

    public AppFileTransferTests(HostFixture host)
    {
        _host = host;
        Directory.CreateDirectory(_temp);
    }

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    private string HostDesktop => Path.Combine(_host.Host.DiskDirectory, "C", "Users", "guest", "Desktop");

    private string NewFile(string prefix, int size)
    {
        var path = Path.Combine(_temp, prefix + Guid.NewGuid().ToString("N")[..8] + ".bin");
        var content = new byte[size];
        new Random(size).NextBytes(content);
        File.WriteAllBytes(path, content);
        return path;
    }

    [Fact]
    public async Task AFileDroppedOnTheRemoteWindowLandsInTheHostsUploadFolder()
    {
        using var scene = new ScreenSceneRuntime();
        Assert.True(await scene.ConnectAsync(_host));
        var dropped = NewFile("드롭 ", 5 * 1024 * 1024 + 123);   // three 2 MB chunks, the last one short

        Assert.True(await scene.FileTransfer.UploadFileAsync(dropped).WaitAsync(Timeout));

        Assert.Equal(File.ReadAllBytes(dropped), File.ReadAllBytes(Path.Combine(HostDesktop, Path.GetFileName(dropped))));
    }

    [Fact]
    public async Task CancellingInTheProgressFormStopsTheUploadAndTheHostKeepsNoPartialFile()
    {
        using var scene = new ScreenSceneRuntime();
        Assert.True(await scene.ConnectAsync(_host));
        var dropped = NewFile("cancel ", 5 * 1024 * 1024);   // three chunks
        FileTransferState? ended = null;
        scene.FileTransfer.OnTransferError += (session, _) => ended = session.State;
        // TransferProgressForm's cancel once the first chunk is up (UploadDroppedFiles: CancelRequested -> CancelTransfers).
        scene.FileTransfer.OnProgressUpdate += _ => scene.FileTransfer.CancelTransfers();

        Assert.False(await scene.FileTransfer.UploadFileAsync(dropped));

        Assert.Equal(FileTransferState.Cancelled, ended);
        // The host had the first chunk in its partial file: the guest's FileTransferCancel drops it.
        await _host.WaitForHostAsync(() => !Directory.EnumerateFiles(HostDesktop, Path.GetFileName(dropped) + "*").Any());
    }

    [Fact]
    public async Task AnUploadWhoseConnectionClosesEndsWithAnErrorInsteadOfWaiting()
    {
        using var scene = new ScreenSceneRuntime();
        Assert.True(await scene.ConnectAsync(_host));
        FileTransferState? ended = null;
        scene.FileTransfer.OnTransferError += (session, _) => ended = session.State;
        // The host goes away once it has the upload's start: no answer to the first chunk comes.
        void Drop(string channel, PacketType type)
        {
            if (type == PacketType.FileTransferStart) _host.Host.DropGuests();
        }
        _host.Host.PacketReceived += Drop;
        try
        {
            Assert.False(await scene.FileTransfer.UploadFileAsync(NewFile("lost ", 5 * 1024 * 1024)).WaitAsync(Timeout));
        }
        finally
        {
            _host.Host.PacketReceived -= Drop;
            // A dropped guest never says it leaves: the PC is freed as the app's disconnect_tcp callback frees it.
            _host.Store.EndSession(scene.PcSessionId);
        }

        Assert.Equal(FileTransferState.Error, ended);
    }

    [Fact]
    public async Task ADroppedFileThatIsGoneFailsWithTheErrorTheSceneShows()
    {
        using var scene = new ScreenSceneRuntime();
        var error = HostFixture.Expect<(FileTransferSession Session, string Message)>();
        scene.FileTransfer.OnTransferError += (session, message) => error.TrySetResult((session, message));
        Assert.True(await scene.ConnectAsync(_host));
        var gone = NewFile("gone ", 1000);
        File.Delete(gone);

        Assert.False(await scene.FileTransfer.UploadFileAsync(gone));

        var (failed, message) = await error.Task.WaitAsync(Timeout);
        Assert.Equal((FileTransferState.Error, Path.GetFileName(gone)), (failed.State, failed.FileName));
        Assert.Contains(gone, message);
        Assert.False(File.Exists(Path.Combine(HostDesktop, Path.GetFileName(gone))));
    }

    [Fact]
    public async Task TheHostsCopiedFilesAreNamedAtSessionStartAndPastedIntoTheExplorerFolder()
    {
        using var scene = new ScreenSceneRuntime();
        var names = HostFixture.Expect<List<string>>();
        var pasted = HostFixture.Expect<(int Count, long Bytes)>();
        scene.Runtime.OnClipboardFileNotification += fileNames => names.TrySetResult(fileNames);
        scene.Runtime.OnClipboardPasteComplete += (count, bytes) => pasted.TrySetResult((count, bytes));
        Assert.True(await scene.ConnectAsync(_host));

        // At ServerInfo (SendRequestClipboard, no folder): the names of the files copied on the host (host.json clipboardFiles).
        await scene.Runtime.RequestClipboardAsync(string.Empty);
        Assert.Equal([@"C:\Users\guest\Documents\report.txt", @"C:\Users\guest\Desktop\notes.txt"], await names.Task.WaitAsync(Timeout));

        // RequestPaste: into the folder open in Explorer.
        await scene.Runtime.RequestClipboardAsync(_temp);
        var report = File.ReadAllBytes(Path.Combine(_host.Host.DiskDirectory, "C", "Users", "guest", "Documents", "report.txt"));
        var notes = File.ReadAllBytes(Path.Combine(HostDesktop, "notes.txt"));
        Assert.Equal((2, (long)(report.Length + notes.Length)), await pasted.Task.WaitAsync(Timeout));
        Assert.Equal(report, File.ReadAllBytes(Path.Combine(_temp, "report.txt")));
        Assert.Equal(notes, File.ReadAllBytes(Path.Combine(_temp, "notes.txt")));
    }
}
