using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalviVia.Windows;

/// <summary>
/// The update server's manifest: { "version": "1.2.0", "url": "package.zip", "sha256": "…",
/// "size": 123 }. The url may be relative to the manifest.
/// </summary>
internal sealed record ClientUpdateManifest(Version Version, Uri Package, string Sha256, long Size);

/// <summary>
/// A verified package unpacked in Directory, ready for the updater launch.
/// </summary>
internal sealed record PreparedClientUpdate(string Directory, Version Version);

/// <summary>
/// Checks the update server named by the setting CALVIVIA_UPDATE_URL (the manifest's address),
/// downloads a newer package with progress, verifies its size and SHA-256 and unpacks it for
/// UpdaterMode.
/// </summary>
internal sealed class ClientUpdater : IDisposable
{
    internal const string ManifestSetting = "CALVIVIA_UPDATE_URL";
    /// <summary>
    /// 256 MiB; a larger package is refused.
    /// </summary>
    private const long MaximumPackageBytes = 256L * 1024 * 1024;
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };

    internal static Version CurrentVersion => typeof(ClientUpdater).Assembly.GetName().Version ?? new Version(0, 0, 0);

    /// <summary>
    /// Returns the manifest when it offers a version newer than CurrentVersion, else null.
    /// </summary>
    internal async Task<ClientUpdateManifest?> CheckAsync()
    {
        var address = Environment.GetEnvironmentVariable(ManifestSetting);
        if (string.IsNullOrWhiteSpace(address))
            throw new InvalidOperationException("Er is geen updateserver ingesteld.");
        var manifestUri = TrustedUri(new Uri(address));
        using var document = JsonDocument.Parse(await http.GetStringAsync(manifestUri));
        var root = document.RootElement;
        var manifest = new ClientUpdateManifest(
            Version.Parse(root.GetProperty("version").GetString()!),
            TrustedUri(new Uri(manifestUri, root.GetProperty("url").GetString()!)),
            root.GetProperty("sha256").GetString()!.ToLowerInvariant(),
            root.GetProperty("size").GetInt64());
        return manifest.Version > CurrentVersion ? manifest : null;
    }

    /// <summary>
    /// Downloading reports 0–90, verifying 95 and the unpacked package 100. A failed or cancelled
    /// preparation removes its folder.
    /// </summary>
    internal async Task<PreparedClientUpdate> DownloadAndPrepareAsync(
        ClientUpdateManifest manifest, IProgress<int> progress, CancellationToken cancellation)
    {
        if (manifest.Size is <= 0 or > MaximumPackageBytes)
            throw new InvalidDataException("Het updatepakket heeft een ongeldige grootte.");
        var directory = Path.Combine(Path.GetTempPath(), "PrileNix", "Update", Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(directory);
            RejectReparsePoints(directory);
            var package = Path.Combine(directory, "package.zip");
            progress.Report(0);
            using (var response = await http.GetAsync(manifest.Package, HttpCompletionOption.ResponseHeadersRead, cancellation))
            {
                response.EnsureSuccessStatusCode();
                using var stream = await response.Content.ReadAsStreamAsync();
                using var output = File.Create(package);
                var buffer = new byte[81920];
                long total = 0;
                int count;
                while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, cancellation)) > 0)
                {
                    total += count;
                    if (total > manifest.Size)
                        throw new InvalidDataException("Het updatepakket is groter dan aangekondigd.");
                    await output.WriteAsync(buffer, 0, count, cancellation);
                    progress.Report((int)(total * 90 / manifest.Size));
                }
                if (total != manifest.Size)
                    throw new InvalidDataException("Het updatepakket is onvolledig gedownload.");
            }
            progress.Report(95);
            using (var sha = SHA256.Create())
            using (var read = File.OpenRead(package))
                if (Convert.ToHexString(sha.ComputeHash(read)).ToLowerInvariant() != manifest.Sha256)
                    throw new InvalidDataException("De controle van het updatepakket is mislukt.");
            cancellation.ThrowIfCancellationRequested();
            var files = Path.Combine(directory, "files");
            ZipFile.ExtractToDirectory(package, files);
            RejectReparsePoints(files);
            if (!File.Exists(Path.Combine(files, ExecutableName)))
                throw new InvalidDataException("Het updatepakket bevat geen XelaMail-client.");
            progress.Report(100);
            return new PreparedClientUpdate(files, manifest.Version);
        }
        catch
        {
            try { Directory.Delete(directory, true); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Starts the new version's executable as the updater: it waits for this process to end,
    /// puts the new files in place and starts the client again.
    /// </summary>
    internal static void LaunchInstaller(PreparedClientUpdate prepared)
    {
        var target = Path.GetDirectoryName(typeof(ClientUpdater).Assembly.Location)!;
        Process.Start(new ProcessStartInfo(Path.Combine(prepared.Directory, ExecutableName))
        {
            UseShellExecute = false,
            WorkingDirectory = prepared.Directory,
            Arguments = string.Join(" ", new[] { UpdaterMode.Switch, prepared.Directory, target,
                Process.GetCurrentProcess().Id.ToString() }.Select(argument => "\"" + argument + "\""))
        });
    }

    /// <summary>
    /// Throws when the directory or anything below it is a reparse point (a link or junction), so
    /// that deleting or writing there cannot reach another place.
    /// </summary>
    internal static void RejectReparsePoints(string directory)
    {
        var root = new DirectoryInfo(directory);
        if (root.Attributes.HasFlag(FileAttributes.ReparsePoint)
            || root.EnumerateFileSystemInfos("*", SearchOption.AllDirectories)
                .Any(entry => entry.Attributes.HasFlag(FileAttributes.ReparsePoint)))
            throw new IOException("De map bevat een koppeling en wordt niet gebruikt: " + directory);
    }

    internal static string ExecutableName => Path.GetFileName(typeof(ClientUpdater).Assembly.Location);

    /// <summary>
    /// Https, or http on this machine's loopback.
    /// </summary>
    private static Uri TrustedUri(Uri uri) => uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)
        ? uri
        : throw new InvalidOperationException("De updateserver gebruikt geen beveiligde verbinding.");

    public void Dispose() => http.Dispose();
}

/// <summary>
/// The updater launch: "--apply-update SOURCE TARGET PID" waits for the client PID to end, copies
/// the prepared files from SOURCE over TARGET and starts the client in TARGET again. A failed copy
/// puts the old files back.
/// </summary>
internal static class UpdaterMode
{
    internal const string Switch = "--apply-update";

    internal static bool TryRun(string[] args)
    {
        if (args.Length != 4 || args[0] != Switch) return false;
        try
        {
            try { Process.GetProcessById(int.Parse(args[3])).WaitForExit(60_000); }
            catch (ArgumentException) { }
            try { Apply(args[1], args[2]); }
            finally { Process.Start(new ProcessStartInfo(Path.Combine(args[2], ClientUpdater.ExecutableName)) { UseShellExecute = false, WorkingDirectory = args[2] }); }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("Bijwerken mislukt: " + error.Message);
        }
        return true;
    }

    internal static void Apply(string source, string target)
    {
        ClientUpdater.RejectReparsePoints(source);
        ClientUpdater.RejectReparsePoints(target);
        List<(string File, string Backup)> replaced = [];
        List<string> added = [];
        try
        {
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                var destination = Path.Combine(target, file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                if (File.Exists(destination))
                {
                    var backup = destination + ".old";
                    File.Delete(backup);
                    File.Move(destination, backup);
                    replaced.Add((destination, backup));
                }
                else added.Add(destination);
                File.Copy(file, destination);
            }
        }
        catch
        {
            foreach (var file in added) try { File.Delete(file); } catch { }
            foreach (var (file, backup) in replaced) try { File.Delete(file); File.Move(backup, file); } catch { }
            throw;
        }
        foreach (var (_, backup) in replaced) try { File.Delete(backup); } catch { }
    }
}
