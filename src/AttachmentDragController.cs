/*
 * Prepares webmail attachments so they can be dragged out as files. Handle validates a page
 * message, then posts it to the form's thread, where HandleAsync keeps up to eight entries keyed
 * by id and shares one preparation task per id. PrepareAsync reads the attachment from the offline
 * store. If the attachment is not there and the store reports a connection, PrepareAsync downloads
 * it with the WebView's cookies instead. It then writes the bytes into a new GUID-named folder
 * under the temp root. A start message awaits that file, runs DoDragDrop and posts status messages
 * back to the page. Navigation, a clear message or disposal bumps the generation and cancels the
 * shared token, so older requests stop reporting and their unexported folders are deleted.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace CalviVia.Windows;

// Materializes the already authenticated attachment download through a bounded transition directory before
// handing a native FileDrop object to Explorer and other shell targets.
internal sealed class AttachmentDragController : IDisposable
{
    private readonly Form owner;
    private readonly CoreWebView2 core;
    private readonly Func<string> host, account;
    /// <summary>
    /// Entries are keyed by the page-supplied id. Once eight are held, HandleAsync evicts whatever
    /// prepared.Values.First() returns.
    /// </summary>
    private readonly Dictionary<string, Prepared> prepared = [];
    /// <summary>
    /// At most two preparations read or download at once. Later ones wait, and that wait can be
    /// cancelled by the lifetime token.
    /// </summary>
    private readonly SemaphoreSlim downloads = new(2);
    /// <summary>
    /// Redirects and automatic cookies are off, so only the cookies copied from the WebView are
    /// sent. A 3xx answer fails EnsureSuccessStatusCode.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false
    })
    { Timeout = TimeSpan.FromSeconds(45) };
    /// <summary>
    /// Clear replaces this source, and each preparation keeps the token that was current when it
    /// started.
    /// </summary>
    private CancellationTokenSource lifetime = new();
    private bool disposed, dragging;
    /// <summary>
    /// Each request copies this value, and Current compares it so results from before the last
    /// Clear are ignored.
    /// </summary>
    private int generation;
    private readonly string root = Path.Combine(Path.GetTempPath(), "PrileNix", "DragAttachments");

    internal AttachmentDragController(Form owner, CoreWebView2 core,
        Func<string> host, Func<string> account)
    {
        this.owner = owner;
        this.core = core;
        this.host = host;
        this.account = account;
        core.NavigationStarting += Navigation;
        // Old export folders are pruned on a pool thread so construction does not wait on disk
        // work.
        _ = Task.Run(CleanupOldExports);
    }

    private void Navigation(object? sender, CoreWebView2NavigationStartingEventArgs e) => Clear();

    internal void Handle(JsonElement message)
    {
        // Only the shape is checked here: a GUID id, a string url and a name of at most 1024
        // characters. The URL itself goes through AttachmentExportPolicy, and anything that fails
        // is ignored without a reply.
        string type = message.GetProperty("type").GetString() ?? "";
        if (type == "attachment-drag-clear") { Clear(); return; }
        if (type is not "attachment-drag-prepare" and not "attachment-drag-start") return;
        if (!message.TryGetProperty("id", out JsonElement idValue) ||
            !Guid.TryParse(idValue.GetString(), out _) ||
            !message.TryGetProperty("url", out JsonElement urlValue) ||
            urlValue.ValueKind != JsonValueKind.String ||
            !message.TryGetProperty("name", out JsonElement nameValue) ||
            nameValue.ValueKind != JsonValueKind.String || nameValue.GetString()!.Length > 1024) return;
        Dictionary<string, string>? query = AttachmentExportPolicy.Parse(urlValue.GetString()!, host());
        if (query is null) return;
        // Page source, host, account and generation are captured now, so Current can reject the
        // request later if any of them changed before it ran.
        Prepared request = new()
        {
            Id = idValue.GetString()!,
            Url = urlValue.GetString()!,
            Name = AttachmentExportPolicy.SafeName(nameValue.GetString()!),
            Source = core.Source,
            Host = host(),
            Account = account(),
            Query = query,
            Generation = generation
        };
        // Posting to the form's thread keeps the dictionary, the dragging flag and the awaits that
        // follow on that thread.
        owner.BeginInvoke(() => _ = HandleAsync(type, request));
    }

    /// <summary>
    /// True only while nothing is disposed and the generation, host, account and page source all
    /// still match the snapshot taken in Handle.
    /// </summary>
    private bool Current(Prepared item) => !disposed && !owner.IsDisposed &&
        generation == item.Generation && host() == item.Host && account() == item.Account &&
        core.Source == item.Source;

    private void Status(Prepared item, string state, string? message = null)
    {
        // Stale items post nothing, so a page never receives status for a request from an earlier
        // page, host or account.
        if (!Current(item)) return;
        core.PostWebMessageAsJson(JsonSerializer.Serialize(new
        {
            type = "attachment-drag-status",
            id = item.Id,
            state,
            message
        }));
    }

    private async Task HandleAsync(string type, Prepared request)
    {
        if (!Current(request)) return;
        Prepared item = request;
        try
        {
            // A repeated id reuses the existing task only when url and name both match. A
            // mismatching request is dropped rather than replacing the entry.
            if (prepared.TryGetValue(request.Id, out Prepared? existing))
            {
                if (existing.Url != request.Url || existing.Name != request.Name) return;
                item = existing;
            }
            else
            {
                // The first enumerated entry is removed, and its folder is deleted unless a drag
                // was already offered its file.
                if (prepared.Count >= 8)
                {
                    Prepared oldest = prepared.Values.First();
                    prepared.Remove(oldest.Id);
                    DeleteUnused(oldest);
                }
                prepared.Add(item.Id, item);
                // The task is created once per id, so a prepare message followed by a start with
                // the same id awaits the same file instead of fetching it twice.
                item.File = PrepareAsync(item, lifetime.Token);
            }
            // A prepare message only warms the file, but its failures still reach the catch blocks
            // below.
            if (type != "attachment-drag-start") { await item.File; return; }
            // Only one drag runs at a time, and a second start during it returns without any
            // status.
            if (dragging) return;
            dragging = true;
            try
            {
                string file = await item.File;
                if (!Current(item)) return;
                Offline.OfflineBinaryReader.Authorize(
                    Offline.OfflineProfile.Store(item.Host, item.Account), item.Query);
                // Preparation can finish after the user has released the button. In that case the
                // page is asked to retry rather than starting a drag with no button held.
                if ((Control.MouseButtons & MouseButtons.Left) == 0) { Status(item, "retry"); return; }
                if (!owner.ContainsFocus) { Status(item, "cancelled"); return; }
                DataObject data = new();
                data.SetData(DataFormats.FileDrop, new[] { file });
                // This is set before the drag because the drop target may still use the file
                // afterwards. DeleteUnused then leaves the folder for CleanupOldExports.
                item.Exported = true;
                Status(item, "dragging");
                // DoDragDrop blocks in a nested message loop until a drop or cancel. Only Copy is
                // offered, so any other result is reported as cancelled.
                DragDropEffects result = owner.DoDragDrop(data, DragDropEffects.Copy);
                Status(item, result == DragDropEffects.Copy ? "done" : "cancelled");
            }
            finally { dragging = false; }
        }
        catch (OperationCanceledException) { prepared.Remove(item.Id); Status(item, "cancelled"); }
        catch (Exception)
        {
            // Forgetting the failed or cancelled entry lets the same id start over. Only start
            // requests show the error.
            prepared.Remove(item.Id);
            DeleteUnused(item);
            if (type == "attachment-drag-start")
            {
                Status(item, "error", "Deze bijlage kon niet worden klaargezet. " +
                    "Controleer de verbinding of gebruik de downloadknop.");
            }
        }
    }

    /// <summary>
    /// If the wait is cancelled it throws before the try block, so no slot is released that was
    /// never taken.
    /// </summary>
    private async Task<string> PrepareAsync(Prepared item, CancellationToken cancellation)
    {
        await downloads.WaitAsync(cancellation);
        string? directory = null;
        try
        {
            cancellation.ThrowIfCancellationRequested();
            if (!Current(item)) throw new OperationCanceledException();
            var store = Offline.OfflineProfile.Store(item.Host, item.Account);
            // The offline read runs off the UI thread. An IOException there counts as not cached
            // and falls through to the network path.
            byte[]? bytes = await Task.Run(() =>
            {
                Offline.OfflineBinaryReader.Authorize(store, item.Query);
                try { return Offline.OfflineBinaryReader.Read(store, item.Query, true)?.Body; }
                catch (IOException) { return null; }
            }, cancellation);
            // The network is used only when the stored "network" record has connected set to true.
            // A missing or false value throws IOException, which HandleAsync reports as an error
            // on start.
            if (bytes is null)
            {
                using JsonDocument network = JsonDocument.Parse(store.Read("network")?.Value ?? "{}");
                if (!network.RootElement.TryGetProperty("connected", out JsonElement connected) ||
                    !connected.GetBoolean()) throw new IOException();
                if (!Current(item)) throw new OperationCanceledException();
                // Cookies for exactly this URL are copied by hand because the handler does not
                // manage cookies.
                var cookies = await core.CookieManager.GetCookiesAsync(item.Url);
                using var request = new HttpRequestMessage(HttpMethod.Get, item.Url);
                request.Headers.TryAddWithoutValidation("Cookie",
                    string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value)));
                request.Headers.TryAddWithoutValidation("User-Agent", core.Settings.UserAgent);
                request.Headers.TryAddWithoutValidation("X-CalviVia-Account", item.Query["account"]);
                using var response = await http.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, cancellation);
                response.EnsureSuccessStatusCode();
                // Beyond a 2xx status, the response must be exactly 200, have an attachment
                // disposition and declare no length above 64 MiB.
                if (response.StatusCode != HttpStatusCode.OK ||
                    response.Content.Headers.ContentDisposition?.DispositionType != "attachment" ||
                    response.Content.Headers.ContentLength > AttachmentExportPolicy.MaximumBytes)
                    throw new IOException();
                using CancellationTokenSource timeout = CancellationTokenSource
                    .CreateLinkedTokenSource(cancellation);
                // A separate 45-second limit on reading the body, still linked to the lifetime
                // token, abandons a stalled stream.
                timeout.CancelAfter(TimeSpan.FromSeconds(45));
                using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token);
                using MemoryStream output = new();
                byte[] buffer = new byte[81920];
                while (await stream.ReadAsync(buffer, timeout.Token) is int count and > 0)
                {
                    // The limit is checked per chunk, so a missing or false length still stops at
                    // 64 MiB. For example, 67,100,000 bytes plus an 81,920-byte chunk makes
                    // 67,181,920, which exceeds 67,108,864 and fails.
                    if (output.Length + count > AttachmentExportPolicy.MaximumBytes)
                        throw new IOException();
                    await output.WriteAsync(buffer.AsMemory(0, count), timeout.Token);
                }
                // A declared length must equal the bytes actually read, which rejects truncated
                // bodies.
                if (response.Content.Headers.ContentLength is long length && length != output.Length)
                    throw new IOException();
                bytes = output.ToArray();
            }
            cancellation.ThrowIfCancellationRequested();
            // A new GUID folder per export keeps attachments with the same name apart and matches
            // the names CleanupOldExports will prune.
            directory = Path.Combine(root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            ClientUpdater.RejectReparsePoints(directory);
            string file = Path.Combine(directory, item.Name);
            await File.WriteAllBytesAsync(file, bytes, cancellation);
            // A Zone.Identifier alternate stream marks the file as coming from the Internet zone
            // with the webmail host. It is read back, and the export fails if that mark cannot be
            // confirmed.
            await File.WriteAllTextAsync(file + ":Zone.Identifier",
                $"[ZoneTransfer]\r\nZoneId=3\r\nHostUrl=https://{item.Host}/\r\n", cancellation);
            if (!File.ReadAllText(file + ":Zone.Identifier").Contains("ZoneId=3",
                    StringComparison.Ordinal)) throw new IOException();
            cancellation.ThrowIfCancellationRequested();
            return file;
        }
        catch
        {
            // Any failure after the folder exists removes the folder before the exception is
            // rethrown.
            if (directory is not null) TryDelete(directory);
            throw;
        }
        finally { downloads.Release(); }
    }

    /// <summary>
    /// Callers do not wait for this method. It waits for a still-running preparation to finish
    /// before deleting the folder, and it swallows every error.
    /// </summary>
    private static async void DeleteUnused(Prepared item)
    {
        if (item.File is null) return;
        try
        {
            string file = await item.File;
            if (!item.Exported)
                TryDelete(Path.GetDirectoryName(file)!);
        }
        catch { }
    }

    private static void TryDelete(string directory)
    {
        try
        {
            ClientUpdater.RejectReparsePoints(directory);
            Directory.Delete(directory, true);
        }
        catch { }
    }

    /// <summary>
    /// Only GUID-named folders last written more than two days ago are deleted. Other entries and
    /// any errors are ignored.
    /// </summary>
    private void CleanupOldExports()
    {
        try
        {
            if (!Directory.Exists(root)) return;
            ClientUpdater.RejectReparsePoints(root);
            foreach (string directory in Directory.EnumerateDirectories(root))
            {
                if (Guid.TryParseExact(Path.GetFileName(directory), "N", out _) &&
                    Directory.GetLastWriteTimeUtc(directory) < DateTime.UtcNow.AddDays(-2))
                    TryDelete(directory);
            }
        }
        catch { }
    }

    /// <summary>
    /// The generation is bumped first so every pending item fails Current. The token is then
    /// cancelled and replaced, and entries are forgotten while exported folders stay on disk.
    /// </summary>
    private void Clear()
    {
        generation++;
        lifetime.Cancel();
        lifetime.Dispose();
        lifetime = new CancellationTokenSource();
        foreach (Prepared item in prepared.Values) DeleteUnused(item);
        prepared.Clear();
    }

    public void Dispose()
    {
        // A second call does nothing.
        if (disposed) return;
        disposed = true;
        core.NavigationStarting -= Navigation;
        Clear();
        lifetime.Dispose();
        http.Dispose();
    }

    /// <summary>
    /// Holds one attachment request and its shared file task. Exported becomes true once a drag has
    /// been offered the file.
    /// </summary>
    private sealed class Prepared
    {
        internal required string Id, Url, Name, Source, Host, Account;
        internal required Dictionary<string, string> Query;
        internal required int Generation;
        internal Task<string>? File;
        internal bool Exported;
    }
}
