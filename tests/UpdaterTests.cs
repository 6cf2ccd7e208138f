/*
 * Tests ClientUpdater and UpdaterMode against a local HttpListener that serves a JSON manifest and
 * a zip package holding one entry named ExecutableName. Serve builds the package, starts the
 * listener and points ClientUpdater.ManifestSetting at it before each test, and Stop closes it
 * afterward. Offer rewrites the manifest field, which the server loop reads on every request, so a
 * test can change the offer after setup. CheckAsync yields the offered update or null,
 * DownloadAndPrepareAsync fetches and checks the package, and UpdaterMode moves the prepared files
 * into a target folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;

namespace CalviVia.Windows.Tests;

public sealed class UpdaterTests
{
    private HttpListener server = null!;
    private string url = "";
    private byte[] package = [];
    private string manifest = "";

    [SetUp]
    public void Serve()
    {
        using (var memory = new MemoryStream())
        {
            // leaveOpen is true so the memory stream stays readable after the archive is disposed,
            // and ToArray runs only after that dispose, when the archive has been fully written.
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(zip.CreateEntry(ClientUpdater.ExecutableName).Open()))
                writer.Write("nieuwe versie");
            package = memory.ToArray();
        }
        // The upper bound is exclusive, so the port falls between 20000 and 39999.
        var port = new Random().Next(20000, 40000);
        url = $"http://127.0.0.1:{port}/";
        server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        Offer("9.0.0", Hash(package), package.Length);
        // Serves requests in the background until Stop closes the listener.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                // Only /manifest.json gets the manifest, and every other path gets the package
                // bytes, so the relative "package.zip" in the manifest works.
                var body = context.Request.Url!.AbsolutePath == "/manifest.json"
                    ? System.Text.Encoding.UTF8.GetBytes(manifest) : package;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable(ClientUpdater.ManifestSetting, url + "manifest.json");
    }

    [TearDown]
    public void Stop() => server.Close();

    /// <summary>
    /// The manifest gives the package URL relative to itself, along with its lowercase SHA-256 hex
    /// digest and its byte size.
    /// </summary>
    private void Offer(string version, string sha256, long size) =>
        manifest = $"{{\"version\":\"{version}\",\"url\":\"package.zip\",\"sha256\":\"{sha256}\",\"size\":{size}}}";

    /// <summary>
    /// Gives the digest as 64 lowercase hex characters without dashes.
    /// </summary>
    private static string Hash(byte[] data) => BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant();

    private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Records each reported value, so a test can check the last one.
    /// </summary>
    private sealed class Progress : IProgress<int>
    {
        internal readonly List<int> Reports = [];
        public void Report(int value) => Reports.Add(value);
    }

    [Test]
    public async Task NewerVersionIsDownloadedVerifiedAndPutInPlace()
    {
        using var updater = new ClientUpdater();
        var offered = await updater.CheckAsync();
        Assert.AreEqual(new Version(9, 0, 0), offered!.Version);
        var progress = new Progress();
        var prepared = await updater.DownloadAndPrepareAsync(offered, progress, CancellationToken.None);
        Assert.AreEqual(100, progress.Reports.Last());

        var target = NewFolder();
        File.WriteAllText(Path.Combine(target, ClientUpdater.ExecutableName), "oude versie");
        // The test expects the new executable in place and no .old backup left beside it.
        UpdaterMode.Apply(prepared.Directory, target);
        Assert.AreEqual("nieuwe versie", File.ReadAllText(Path.Combine(target, ClientUpdater.ExecutableName)));
        Assert.IsFalse(File.Exists(Path.Combine(target, ClientUpdater.ExecutableName + ".old")));
    }

    [Test]
    public void FailedReplacementStartsTheOldClientAgain()
    {
        var source = NewFolder();
        var target = NewFolder();
        var client = Path.Combine(target, ClientUpdater.ExecutableName);
        // A shell script that creates the file "gestart" when it runs; the test looks for that
        // file in the target folder, and the chmod call that follows needs a Unix-like system.
        File.WriteAllText(client, "#!/bin/sh\ntouch gestart\n");
        Process.Start("chmod", "+x " + client)!.WaitForExit();
        File.WriteAllText(Path.Combine(source, ClientUpdater.ExecutableName), "nieuwe versie");
        File.WriteAllText(Path.Combine(source, "System.Memory.dll"), "nieuw");
        File.WriteAllText(Path.Combine(target, "System.Memory.dll"), "oud");
        // A folder where the backup should go makes that file's replacement fail.
        Directory.CreateDirectory(Path.Combine(target, "System.Memory.dll.old"));

        // The test expects TryRun to accept these arguments, and the old client to be started
        // again once the replacement fails.
        Assert.IsTrue(UpdaterMode.TryRun([UpdaterMode.Switch, source, target, int.MaxValue.ToString()]));
        for (var tries = 0; tries < 100 && !File.Exists(Path.Combine(target, "gestart")); tries++) Thread.Sleep(50);
        Assert.IsTrue(File.Exists(Path.Combine(target, "gestart")));
        // After the failed replacement, both the executable and the library must hold their old
        // contents.
        StringAssert.StartsWith("#!/bin/sh", File.ReadAllText(client));
        Assert.AreEqual("oud", File.ReadAllText(Path.Combine(target, "System.Memory.dll")));
    }

    [Test]
    public async Task SameVersionIsNoUpdate()
    {
        // The full four-part current version, offered as the new one, must give null.
        Offer(ClientUpdater.CurrentVersion.ToString(), Hash(package), package.Length);
        using var updater = new ClientUpdater();
        Assert.IsNull(await updater.CheckAsync());
    }

    [Test]
    public async Task PackageThatFailsItsCheckIsRefusedAndRemoved()
    {
        // A digest that does not match the package, so the download must throw
        // InvalidDataException.
        Offer("9.0.0", new string('0', 64), package.Length);
        using var updater = new ClientUpdater();
        var offered = await updater.CheckAsync();
        // Counts the update folders first, so that the final check shows the refused download left
        // no new folder behind.
        var folders = Directory.Exists(UpdateRoot) ? Directory.GetDirectories(UpdateRoot).Length : 0;
        Assert.ThrowsAsync<InvalidDataException>(() => updater.DownloadAndPrepareAsync(offered!, new Progress(), CancellationToken.None));
        Assert.AreEqual(folders, Directory.GetDirectories(UpdateRoot).Length);
    }

    [Test]
    public void ManifestOverPlainHttpElsewhereIsRefused()
    {
        Environment.SetEnvironmentVariable(ClientUpdater.ManifestSetting, "http://updates.example.nl/manifest.json");
        using var updater = new ClientUpdater();
        Assert.ThrowsAsync<InvalidOperationException>(() => updater.CheckAsync());
    }

    private static string UpdateRoot => Path.Combine(Path.GetTempPath(), "PrileNix", "Update");
}
