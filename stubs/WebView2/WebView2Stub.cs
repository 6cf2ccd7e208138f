/*
 * WebView2 stand-in. This is NOT Microsoft's WebView2: it is a plain replacement, compiled on
 * non-Windows builds in place of the Microsoft.Web.WebView2 package (which needs the Edge runtime
 * and WebView2Loader), holding only the types and members that the client calls. It renders no
 * pages and runs no script. It plays the browser plainly:
 * - Navigate / Source / Reload raise NavigationStarting (Cancel stops it), then WebResourceRequested
 *   when an added filter matches, then NavigationCompleted. A request that no handler answers is
 *   fetched over HTTP; the setting WEBVIEW2_STUB_ORIGIN (for example http://127.0.0.1:8090) sends
 *   such fetches, with their path and query, to a server on this machine instead.
 * - Standard input plays the page, one line each: a JSON object is raised as WebMessageReceived
 *   from the current Source; "navigate URL" (a link), "open URL" (window.open), "download URL",
 *   "close" (window.close()) and "request URL [METHOD]" (a resource request) raise the other events.
 *   A download raises DownloadStarting once its response is in, named from its Content-Disposition.
 * - What the program sends to the page is written to standard output, one line each.
 */
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2BrowsingDataKinds { ServiceWorkers = 1 << 8 }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow, Cancel, Default }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2WebResourceRequestSourceKinds { All = 0xFFFF }

    public class CoreWebView2Deferral : IDisposable
    {
        private readonly TaskCompletionSource<bool> done = new();
        internal Task Completed => done.Task;
        public void Complete() => done.TrySetResult(true);
        public void Dispose() => Complete();
    }

    /// <summary>Event arguments that can hand out a deferral.</summary>
    public abstract class DeferrableEventArgs : EventArgs
    {
        private CoreWebView2Deferral? deferral;
        public CoreWebView2Deferral GetDeferral() => deferral ??= new CoreWebView2Deferral();
        internal Task WaitAsync() => deferral?.Completed ?? Task.CompletedTask;
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(string? userDataFolder) => UserDataFolder = userDataFolder;
        public string? UserDataFolder { get; }

        /// <summary>
        /// This stub ignores browserExecutableFolder and options and starts no runtime, unlike
        /// WebView2, where they choose the runtime and its settings; here the call only creates the
        /// user data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(
            string? browserExecutableFolder = null, string? userDataFolder = null, object? options = null)
        {
            if (userDataFolder is not null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(
            Stream content, int statusCode, string reasonPhrase, string headers) =>
            new(content, statusCode, reasonPhrase, headers);
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            Content = content;
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            Headers = headers;
        }
        public Stream Content { get; }
        public int StatusCode { get; }
        public string ReasonPhrase { get; }
        public string Headers { get; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, string method) { Uri = uri; Method = method; }
        public string Uri { get; }
        public string Method { get; }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// The user agent is a fixed string here, unlike WebView2, whose default is the Edge
        /// browser's. In this stub only UserAgent and IsWebMessageEnabled change what happens; the
        /// other settings have no effect.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (WebView2 stand-in)";
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
    }

    public class CoreWebView2Profile
    {
        /// <summary>
        /// This stub only logs the request and clears nothing, while WebView2 deletes the chosen
        /// kinds of browsing data.
        /// </summary>
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
        {
            CoreWebView2.Log("clear-browsing-data " + dataKinds);
            return Task.CompletedTask;
        }
    }

    public class CoreWebView2Cookie
    {
        public string Name { get; set; } = "";
        public string Value { get; set; } = "";
    }

    /// <summary>Keeps the cookies that responses set, per host.</summary>
    public class CoreWebView2CookieManager
    {
        private readonly List<(string Host, CoreWebView2Cookie Cookie)> cookies = [];

        /// <summary>
        /// Cookies here match on the exact host only and keep just a name and a value, while
        /// WebView2 also applies domain, path and expiry rules.
        /// </summary>
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            string host = new Uri(uri).Host;
            return Task.FromResult(cookies.Where(c => c.Host == host).Select(c => c.Cookie).ToList());
        }

        internal void Store(string uri, string headers)
        {
            foreach (Match match in Regex.Matches(headers, @"^Set-Cookie:\s*([^=;\s]+)=([^;\r\n]*)",
                RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                string host = new Uri(uri).Host;
                cookies.RemoveAll(c => c.Host == host && c.Cookie.Name == match.Groups[1].Value);
                cookies.Add((host, new CoreWebView2Cookie { Name = match.Groups[1].Value, Value = match.Groups[2].Value }));
            }
        }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
    {
        public CoreWebView2ServerCertificateErrorAction Action { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool userInitiated)
        {
            Uri = uri;
            IsUserInitiated = userInitiated;
        }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success) => IsSuccess = success;
        public bool IsSuccess { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : DeferrableEventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        /// <summary>
        /// Always true in this stub, whereas WebView2 reports whether a user gesture opened the
        /// window.
        /// </summary>
        public bool IsUserInitiated => true;
        public bool Handled { get; set; }
        public CoreWebView2? NewWindow { get; set; }
    }

    public class CoreWebView2DownloadOperation
    {
        internal CoreWebView2DownloadOperation(string uri) => Uri = uri;
        public string Uri { get; }
        public CoreWebView2DownloadState State { get; private set; }
        public event EventHandler<object>? StateChanged;

        internal void Finish(CoreWebView2DownloadState state)
        {
            State = state;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class CoreWebView2DownloadStartingEventArgs : DeferrableEventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation, string resultFilePath)
        {
            DownloadOperation = operation;
            ResultFilePath = resultFilePath;
        }
        public CoreWebView2DownloadOperation DownloadOperation { get; }
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json)
        {
            Source = source;
            WebMessageAsJson = json;
        }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2ContextMenuTarget
    {
        public bool IsEditable { get; internal set; }
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public CoreWebView2ContextMenuTarget ContextMenuTarget { get; } = new();
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : DeferrableEventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) => Request = request;
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient http = new();
        private readonly List<Regex> filters = [];
        private readonly Dictionary<string, string> scripts = [];
        private int nextScriptId;

        internal CoreWebView2(CoreWebView2Environment environment) => Environment = environment;

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2Profile Profile { get; } = new();
        public CoreWebView2CookieManager CookieManager { get; } = new();
        public string Source { get; private set; } = "about:blank";

        /// <summary>
        /// PermissionRequested, ServerCertificateErrorDetected, FrameNavigationStarting,
        /// LaunchingExternalUriScheme and ContextMenuRequested are never raised in this stub,
        /// unlike WebView2, which raises them for those page events.
        /// </summary>
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs>? ServerCertificateErrorDetected;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? FrameNavigationStarting;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs>? LaunchingExternalUriScheme;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<object>? WindowCloseRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs>? ContextMenuRequested;
        public event EventHandler<object>? DocumentTitleChanged;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;

        internal static void Log(string line)
        {
            lock (http) Console.Out.WriteLine("webview2: " + line);
            Console.Out.Flush();
        }

        /// <summary>
        /// Context and source kinds are ignored, so a pattern matches every request to its URL,
        /// while WebView2 also filters on the resource context.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context,
            CoreWebView2WebResourceRequestSourceKinds sourceKinds) =>
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*").Replace(@"\?", ".") + "$"));

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            string id = (++nextScriptId).ToString();
            scripts[id] = javaScript;
            Log($"script-added {id} ({javaScript.Length} chars)");
            return Task.FromResult(id);
        }

        public void RemoveScriptToExecuteOnDocumentCreated(string id)
        {
            scripts.Remove(id);
            Log("script-removed " + id);
        }

        /// <summary>No script engine runs here, so every script evaluates to JSON null.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Log($"execute-script ({javaScript.Length} chars) -> null");
            return Task.FromResult("null");
        }

        /// <summary>
        /// Always answers with an empty JSON object and runs nothing, unlike WebView2, which
        /// returns the method's result.
        /// </summary>
        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            Log("devtools " + methodName + " " + parametersAsJson);
            return Task.FromResult("{}");
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => Log("post-message " + webMessageAsJson);

        /// <summary>
        /// A malformed address does not throw here; it ends as a failed navigation, while
        /// WebView2's Navigate throws ArgumentException.
        /// </summary>
        public void Navigate(string uri) => _ = NavigateAsync(uri, false);

        public void Reload() => _ = NavigateAsync(Source, false);

        internal async Task NavigateAsync(string uri, bool userInitiated)
        {
            Log("navigate " + uri);
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, userInitiated);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                Log("navigation-cancelled " + uri);
                return;
            }

            bool success = await RequestAsync(uri, "GET") is >= 200 and < 400;
            Source = uri;
            Log($"navigation-completed {uri} success={success}");
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success));
            // Raised after every completed navigation, whereas WebView2 raises it only when the
            // page title changes.
            DocumentTitleChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Runs one request through the filters and handlers, else over HTTP. Returns the status, 0 on failure.</summary>
        internal async Task<int> RequestAsync(string uri, string method)
        {
            var response = await ResponseAsync(uri, method);
            return response is null ? 0 : await ReadAsync(uri, method, response, null);
        }

        /// <summary>The response that a handler sets, else the one fetched over HTTP; null when the fetch fails.</summary>
        private async Task<CoreWebView2WebResourceResponse?> ResponseAsync(string uri, string method)
        {
            CoreWebView2WebResourceResponse? response = null;
            if (filters.Any(f => f.IsMatch(uri)))
            {
                var args = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri, method));
                WebResourceRequested?.Invoke(this, args);
                await args.WaitAsync();
                response = args.Response;
            }
            if (response is null)
            {
                try
                {
                    response = await FetchAsync(uri, method);
                }
                catch (Exception error)
                {
                    Log($"request-failed {method} {uri}: {error.Message}");
                }
            }
            return response;
        }

        /// <summary>Reads the body, keeps its cookies and logs it; saveTo, when given, receives the body. Returns the status.</summary>
        private async Task<int> ReadAsync(string uri, string method, CoreWebView2WebResourceResponse response, string? saveTo)
        {
            using var body = new MemoryStream();
            await response.Content.CopyToAsync(body);
            CookieManager.Store(uri, response.Headers);
            Log($"response {method} {uri} {response.StatusCode} {response.ReasonPhrase} headers=" +
                System.Text.Json.JsonSerializer.Serialize(response.Headers) + $" length={body.Length}");
            if (saveTo is not null) File.WriteAllBytes(saveTo, body.ToArray());
            return response.StatusCode;
        }

        private async Task<CoreWebView2WebResourceResponse> FetchAsync(string uri, string method)
        {
            string? origin = System.Environment.GetEnvironmentVariable("WEBVIEW2_STUB_ORIGIN");
            Uri target = new(uri);
            if (!string.IsNullOrEmpty(origin) && target.Scheme.StartsWith("http"))
                target = new Uri(new Uri(origin), target.PathAndQuery);
            using var request = new HttpRequestMessage(new HttpMethod(method), target);
            request.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
            using var reply = await http.SendAsync(request);
            string headers = string.Concat(reply.Headers.Concat(reply.Content.Headers)
                .Select(h => h.Key + ": " + string.Join(", ", h.Value) + "\r\n"));
            return new CoreWebView2WebResourceResponse(new MemoryStream(await reply.Content.ReadAsByteArrayAsync()),
                (int)reply.StatusCode, reply.ReasonPhrase ?? "", headers);
        }

        /// <summary>Plays one line of the page's side.</summary>
        internal async Task PlayAsync(string line)
        {
            string[] parts = line.Trim().Split([' '], 3, StringSplitOptions.RemoveEmptyEntries);
            string command = parts.Length > 0 ? parts[0] : "";
            string argument = parts.Length > 1 ? parts[1] : "";
            if (command.StartsWith("{"))
            {
                if (Settings.IsWebMessageEnabled)
                    WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, line.Trim()));
            }
            else if (command == "navigate")
            {
                await NavigateAsync(argument, true);
            }
            else if (command == "open")
            {
                var args = new CoreWebView2NewWindowRequestedEventArgs(argument);
                NewWindowRequested?.Invoke(this, args);
                await args.WaitAsync();
                // When no handler supplies a NewWindow or sets Handled, nothing opens here, while
                // WebView2 opens its own popup window.
                if (args.NewWindow is not null) await args.NewWindow.NavigateAsync(argument, false);
                Log($"new-window {argument} handled={args.Handled} opened={args.NewWindow is not null}");
            }
            else if (command == "download")
            {
                await DownloadAsync(argument);
            }
            else if (command == "close")
            {
                WindowCloseRequested?.Invoke(this, EventArgs.Empty);
            }
            else if (command == "request")
            {
                await RequestAsync(argument, parts.Length > 2 ? parts[2] : "GET");
            }
            else if (command.Length > 0)
            {
                Log("unknown-command " + command);
            }
        }

        /// <summary>
        /// As the browser does once the response headers are in: the suggested name comes from
        /// Content-Disposition (filename* first, then filename), else from the URL path.
        /// </summary>
        private async Task DownloadAsync(string uri)
        {
            var response = await ResponseAsync(uri, "GET");
            Match header = Regex.Match(response?.Headers ?? "", @"^Content-Disposition:\s*(.+?)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            System.Net.Http.Headers.ContentDispositionHeaderValue.TryParse(header.Groups[1].Value, out var disposition);
            string? name = disposition?.FileNameStar ?? disposition?.FileName?.Trim('"');
            if (string.IsNullOrEmpty(name)) name = Path.GetFileName(new Uri(uri).AbsolutePath);
            string folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads");
            var operation = new CoreWebView2DownloadOperation(uri);
            var args = new CoreWebView2DownloadStartingEventArgs(operation, Path.Combine(folder, name));
            // Handled is never read in this stub, whereas in WebView2 leaving it false shows the
            // browser's own download UI.
            DownloadStarting?.Invoke(this, args);
            await args.WaitAsync();
            if (args.Cancel)
            {
                Log("download-cancelled " + uri);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(args.ResultFilePath)!);
            bool saved = response is not null && await ReadAsync(uri, "GET", response, args.ResultFilePath) is >= 200 and < 300;
            Log($"download {(saved ? "completed" : "interrupted")} {uri} -> {args.ResultFilePath}");
            operation.Finish(saved ? CoreWebView2DownloadState.Completed : CoreWebView2DownloadState.Interrupted);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>The control: shows the current address as plain text and feeds standard input to the newest open window's core.</summary>
    public class WebView2 : Control
    {
        private static readonly List<WebView2> live = [];
        private static Thread? input;
        private Uri? source;

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Uri? Source
        {
            get => CoreWebView2 is null ? source : new Uri(CoreWebView2.Source);
            set
            {
                source = value;
                // Setting Source before EnsureCoreWebView2Async only stores the address, and
                // initialization does not navigate to it. The WinForms control, by contrast,
                // starts initialization and then loads the set Source.
                if (value is not null) CoreWebView2?.Navigate(value.AbsoluteUri);
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 is not null) return Task.CompletedTask;
            CreateControl();
            // Initialization finishes synchronously by blocking on the environment task, so the
            // returned task is already complete; in WebView2 it completes later, after the browser
            // process starts.
            CoreWebView2 = new CoreWebView2(environment ?? CoreWebView2Environment.CreateAsync().Result);
            CoreWebView2.NavigationCompleted += (_, _) => Invalidate();
            lock (live) live.Add(this);
            if (input is null)
            {
                input = new Thread(ReadInput) { IsBackground = true, Name = "WebView2 stand-in input" };
                input.Start();
            }
            return Task.CompletedTask;
        }

        private static void ReadInput()
        {
            string? line;
            while ((line = Console.In.ReadLine()) is not null)
            {
                string command = line;
                WebView2? target;
                lock (live) target = live.LastOrDefault();
                if (target is null || target.IsDisposed || target.CoreWebView2 is null) continue;
                try
                {
                    target.BeginInvoke(new Action(() => _ = target.CoreWebView2.PlayAsync(command)));
                }
                catch (InvalidOperationException)
                {
                    // The window closed in between.
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            lock (live) live.Remove(this);
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, "WebView2 stand-in\n" + (CoreWebView2?.Source ?? source?.ToString() ?? ""),
                Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
