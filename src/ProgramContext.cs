/*
 * Starts the desktop app unless an updater run consumes the arguments. It first refreshes
 * Explorer's icon cache for the running executable. Named mutexes then decide whether this process
 * is the primary instance. A secondary instance signals a named auto-reset event and exits, while
 * the primary registers a thread-pool wait on that event that marshals each signal onto the main
 * form's UI thread, then runs the message loop. The update dialog is a separate progress window
 * that reports percentages and exposes a cancellation token.
 */
using System.Runtime.InteropServices;

namespace CalviVia.Windows;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // When the updater handles the arguments, the process ends before any WinForms setup.
        if (UpdaterMode.TryRun(args))
        {
            return;
        }

        ApplicationConfiguration.Initialize();
        ShellIconCache.RefreshCurrentExecutable();
        // Exceptions thrown on the UI thread go to Application.ThreadException handling instead of
        // ending the process directly.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        try
        {
            using var instance = new SingleInstanceCoordinator();
            // On this early return the using disposes the coordinator, which releases any mutex
            // this process did create.
            if (!instance.IsPrimary)
            {
                instance.NotifyPrimaryInstance();
                return;
            }

            using var form = new WebmailForm(true, null);
            // The coordinator was declared first, so it is disposed after the form and the wait
            // stays registered for the whole message loop.
            instance.StartListening(form);
            Application.Run(form);
        }
        catch (Exception error)
        {
            MessageBox.Show(
                "PrileNix kon niet worden gestart.\n\n" + error.Message,
                "PrileNix",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}

/// <summary>
/// Asks the shell to refresh this executable's icon on every start, and to rebuild file
/// associations once per recorded assembly version.
/// </summary>
internal static class ShellIconCache
{
    /// <summary>
    /// Values of the shell's SHCNE and SHCNF constants; PathW marks item1 as a wide-character path,
    /// matching the Unicode marshalling, and FlushNoWait flushes without waiting for the shell.
    /// </summary>
    private const uint ShcneUpdateItem = 0x00002000;
    private const uint ShcneAssocChanged = 0x08000000;
    private const uint ShcnfIdList = 0x0000;
    private const uint ShcnfPathW = 0x0005;
    private const uint ShcnfFlushNoWait = 0x2000;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(
        uint eventId,
        uint flags,
        string? item1,
        nint item2);

    internal static void RefreshCurrentExecutable()
    {
        var executablePath = Environment.ProcessPath;
        // Environment.ProcessPath can be null, and then no refresh is attempted.
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return;
        }

        try
        {
            SHChangeNotify(
                ShcneUpdateItem,
                ShcnfPathW | ShcnfFlushNoWait,
                executablePath,
                IntPtr.Zero);

            var version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "unknown";
            var cacheDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PrileNix");
            var versionPath = Path.Combine(cacheDirectory, "shell-icon-cache.version");
            var storedVersion = File.Exists(versionPath)
                ? File.ReadAllText(versionPath).Trim()
                : null;
            // A missing marker reads as null, so the broadcast also runs on first start; if
            // writing the marker fails, the catch swallows it and the next start broadcasts again.
            if (!string.Equals(storedVersion, version, StringComparison.Ordinal))
            {
                // The association-changed event takes no item, hence the null path and zero second
                // item.
                SHChangeNotify(ShcneAssocChanged, ShcnfIdList | ShcnfFlushNoWait, null, IntPtr.Zero);
                Directory.CreateDirectory(cacheDirectory);
                File.WriteAllText(versionPath, version);
            }
        }
        catch
        {
            // Het pictogram werkt ook als Explorer de cache later ververst.
        }
    }
}

/// <summary>
/// Decides primary status through session-local named mutexes, one for normal mode and one for
/// offline preview, and chooses which activation event name to open.
/// </summary>
internal sealed class SingleInstanceCoordinator : IDisposable
{
    private const string MutexName = @"Local\PrileNix.Windows.SingleInstance";
    private const string ActivationEventName = @"Local\PrileNix.Windows.Activate";

    private readonly Mutex mutex;
    private readonly Mutex? previewMutex;
    private readonly bool ownsMutex;
    private readonly bool ownsPreviewMutex;
    private readonly EventWaitHandle activationEvent;
    private RegisteredWaitHandle? activationRegistration;
    private bool disposed;

    internal bool IsPrimary { get; }

    internal SingleInstanceCoordinator()
    {
        var suffix = ClientMode.OfflinePreview ? ".OfflinePreview" : "";
        // With initiallyOwned, this thread gets ownership only when createdNew is true, so
        // ownsMutex tracks real ownership.
        mutex = new Mutex(initiallyOwned: true, MutexName + suffix, out var createdNew);
        ownsMutex = createdNew;
        IsPrimary = createdNew;
        // A normal-mode primary also holds the preview mutex. A preview launch that it blocks
        // signals that window's event instead.
        if (!createdNew && ClientMode.OfflinePreview && Mutex.TryOpenExisting(MutexName, out var normal))
        {
            // The opened handle only served as an existence check.
            normal.Dispose();
            suffix = "";
        }

        // A new normal primary also claims the preview mutex; if a preview instance already holds
        // it, this process stays non-primary and targets the preview window's event, while still
        // owning the normal mutex until disposal.
        if (createdNew && !ClientMode.OfflinePreview)
        {
            previewMutex = new Mutex(
                initiallyOwned: true,
                @"Local\PrileNix.Windows.SingleInstance.OfflinePreview",
                out var previewCreated);
            ownsPreviewMutex = previewCreated;
            IsPrimary = previewCreated;
            if (!previewCreated)
            {
                suffix = ".OfflinePreview";
            }
        }

        // Both processes create or open the same named kernel event; auto-reset lets each Set
        // release one wait.
        activationEvent = new EventWaitHandle(
            initialState: false,
            EventResetMode.AutoReset,
            ActivationEventName + suffix);
    }

    /// <summary>
    /// Calling this on a primary does nothing.
    /// </summary>
    internal void NotifyPrimaryInstance()
    {
        if (!IsPrimary)
        {
            activationEvent.Set();
        }
    }

    internal void StartListening(WebmailForm form)
    {
        if (!IsPrimary || activationRegistration != null)
        {
            return;
        }

        // Reading Handle creates the window handle now, so BeginInvoke from a pool thread works
        // even before the form is shown.
        _ = form.Handle;
        // With an infinite timeout and executeOnlyOnce false, the wait re-arms after every signal,
        // so each later launch activates the window again.
        activationRegistration = ThreadPool.RegisterWaitForSingleObject(
            activationEvent,
            (state, timedOut) =>
            {
                if (timedOut || state is not WebmailForm { IsDisposed: false } target)
                {
                    return;
                }

                try
                {
                    target.BeginInvoke(new Action(target.ActivateFromSecondaryInstance));
                }
                catch (InvalidOperationException)
                {
                    // Het venster is gesloten tussen deze controle en BeginInvoke.
                }
            },
            state: form,
            Timeout.Infinite,
            executeOnlyOnce: false);
    }

    /// <summary>
    /// The wait is unregistered before the event is closed; ReleaseMutex throws
    /// ApplicationException when the calling thread does not own the mutex, which is ignored.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        activationRegistration?.Unregister(null);
        activationEvent.Dispose();
        if (ownsMutex)
        {
            try
            {
                mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
        }

        mutex.Dispose();
        if (ownsPreviewMutex)
        {
            try
            {
                previewMutex?.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
        }

        previewMutex?.Dispose();
    }
}

/// <summary>
/// A fixed-size progress window used as an IProgress&lt;int&gt;; its token signals user
/// cancellation, and Complete closes it with an OK result.
/// </summary>
internal sealed class UpdateProgressDialog : Form, IProgress<int>
{
    private readonly ProgressBar progressBar = new()
    {
        Minimum = 0,
        Maximum = 100,
        Value = 0,
        Dock = DockStyle.Top,
        Height = 22
    };

    private readonly Label statusLabel = new()
    {
        AutoSize = false,
        Dock = DockStyle.Top,
        Height = 42,
        Text = "De nieuwe PrileNix-versie wordt veilig gedownload…",
        TextAlign = ContentAlignment.MiddleLeft
    };

    private readonly Button cancelButton = new()
    {
        Text = "Annuleren",
        AutoSize = true,
        Anchor = AnchorStyles.Right | AnchorStyles.Bottom
    };

    private readonly CancellationTokenSource cancellation = new();

    internal UpdateProgressDialog()
    {
        Text = "PrileNix bijwerken";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(480, 130);
        Padding = new Padding(18);

        // Top-docked controls lay out from the last added backwards, so the label sits above the
        // bar; the button is placed by hand.
        Controls.Add(cancelButton);
        Controls.Add(progressBar);
        Controls.Add(statusLabel);
        // With a 480x130 client area and 18 padding, the button's right edge lands at 462 and its
        // bottom at 112.
        cancelButton.Location = new Point(
            ClientSize.Width - Padding.Right - cancelButton.Width,
            ClientSize.Height - Padding.Bottom - cancelButton.Height);
        // Cancelling only requests it; the dialog stays open until its owner reacts to the token.
        cancelButton.Click += (_, _) =>
        {
            cancelButton.Enabled = false;
            statusLabel.Text = "Download annuleren…";
            cancellation.Cancel();
        };
        FormClosing += (_, args) =>
        {
            // A user close before any result is turned into a cancel request; a second close after
            // cancelling, or one after Complete, goes through.
            if (!cancellation.IsCancellationRequested && DialogResult == DialogResult.None)
            {
                args.Cancel = true;
                cancelButton.PerformClick();
            }
        };
    }

    internal CancellationToken CancellationToken => cancellation.Token;

    public void Report(int percentage)
    {
        if (IsDisposed || Disposing)
        {
            return;
        }

        // Calls from other threads marshal synchronously, blocking the reporter until the UI has
        // updated.
        if (InvokeRequired)
        {
            try
            {
                Invoke(new Action(() => Report(percentage)));
            }
            catch (InvalidOperationException)
            {
                // Het venster is gesloten tussen deze controle en Invoke.
            }

            return;
        }

        // ProgressBar.Value throws outside 0–100, so 120 becomes 100 and -5 becomes 0.
        percentage = Math.Clamp(percentage, 0, 100);
        progressBar.Value = percentage;
        // For example, 90 shows the percentage, 95 shows the checking stage, and 100 shows the
        // finished text.
        statusLabel.Text = percentage < 91
            ? $"Nieuwe versie downloaden… {percentage}%"
            : percentage < 100
                ? "Download controleren en voorbereiden…"
                : "Update gereed.";
    }

    internal void Complete()
    {
        // Setting a result first lets the FormClosing handler allow the close.
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Reading CancellationToken after disposal throws, because the token source is
            // disposed along with the form.
            cancellation.Dispose();
        }

        base.Dispose(disposing);
    }
}
