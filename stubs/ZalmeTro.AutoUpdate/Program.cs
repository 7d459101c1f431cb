// Stand-in for autoupdate.exe, the updater that UpdateChecker (001_CalleNo/src/ObneFen.Client/Services/UpdateChecker.cs)
// starts from beside the app when the web site announces a newer version; no project of the product builds one.
//   autoupdate <target executable>
// It reads new.upt beside the target (what UpdateChecker wrote: the site's ver.txt, i.e. version, package size in bytes
// and package URL, one a line), waits for the target to exit, downloads the package, checks its size, unpacks it over the
// target's folder, removes new.upt and starts the target again.
using System.Diagnostics;
using System.IO.Compression;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: autoupdate <target executable>");
    return 2;
}

var target = Path.GetFullPath(args[0]);
var folder = Path.GetDirectoryName(target)!;
var manifest = File.ReadAllLines(Path.Combine(folder, "new.upt"));
var (version, size, url) = (manifest[0].Trim(), long.Parse(manifest[1].Trim()), manifest[2].Trim());
Console.WriteLine($"[autoupdate] {Path.GetFileName(target)} -> {version}: {url} ({size} bytes)");

// The app exits once it has started the update; its files can be replaced after that.
foreach (var running in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(target)))
{
    running.WaitForExit();
}

using var http = new HttpClient();
var package = await http.GetByteArrayAsync(url);
if (package.Length != size)
{
    Console.Error.WriteLine($"[autoupdate] the package has {package.Length} bytes, new.upt says {size}: nothing installed");
    return 1;
}

ZipFile.ExtractToDirectory(new MemoryStream(package), folder, overwriteFiles: true);
File.Delete(Path.Combine(folder, "new.upt"));
Process.Start(new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = folder });
Console.WriteLine($"[autoupdate] {version} installed in {folder}, {Path.GetFileName(target)} started again");
return 0;
