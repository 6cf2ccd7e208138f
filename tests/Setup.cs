using System.Text;
using CalviVia.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CalviVia.Windows.Tests;

/// <summary>
/// Keeps every test's files in a fresh folder and captures what the WebView2 stand-in writes.
/// </summary>
[SetUpFixture]
public sealed class Setup
{
    internal static readonly StringWriter Output = new();

    [OneTimeSetUp]
    public void Start()
    {
        var home = Path.Combine(Path.GetTempPath(), "calvivia-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        // Requests that no handler answers fail at once instead of reaching the network.
        Environment.SetEnvironmentVariable("WEBVIEW2_STUB_ORIGIN", "http://127.0.0.1:1");
        WindowsFormsSynchronizationContext.AutoInstall = false;
        Console.SetOut(TextWriter.Synchronized(Output));
    }

    /// <summary>
    /// The primary window as Program starts it, initialized and showing the home page.
    /// </summary>
    internal static (WebmailForm Form, CoreWebView2 Core) OpenWindow(string address = "jan@example.nl")
    {
        var form = new WebmailForm(true, address);
        WindowsCredentialStore.UseHost(MailServerAddress.HostFor(address));
        form.InitializeAsync().GetAwaiter().GetResult();
        var core = form.Controls.OfType<WebView2>().Single().CoreWebView2!;
        core.NavigateAsync("https://" + MailServerAddress.HostFor(address) + "/", false).GetAwaiter().GetResult();
        return (form, core);
    }

    /// <summary>
    /// Plays one page line and returns what the program wrote in reply.
    /// </summary>
    internal static string Play(CoreWebView2 core, string line)
    {
        var before = Output.ToString().Length;
        core.PlayAsync(line).GetAwaiter().GetResult();
        return Output.ToString().Substring(before);
    }

    internal static void WaitFor(string text)
    {
        for (var tries = 0; tries < 100 && !Output.ToString().Contains(text); tries++) Thread.Sleep(50);
        StringAssert.Contains(text, Output.ToString());
    }
}
