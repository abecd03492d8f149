// Stand-in for the Microsoft.Web.WebView2 SDK (Microsoft.Web.WebView2.Core) and its Edge WebView2 Runtime:
// the calls are served by Debian's chromium, driven through PuppeteerSharp over the DevTools protocol.
using PuppeteerSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message, Exception inner = null) : base(message, inner) { }
    }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2PrintOrientation { Portrait, Landscape }
    public enum CoreWebView2PrintMediaSize { Default, Custom }
    public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }
    public enum CoreWebView2WebResourceContext
    {
        All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, TextTrack,
        EventSource, Websocket, Manifest, SignedExchange, Ping, CspViolationReport, Other
    }
    [Flags]
    public enum CoreWebView2WebResourceRequestSourceKinds : uint { Document = 1, All = 0xFFFFFFFF }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2ControllerOptions
    {
        internal CoreWebView2ControllerOptions() { }
        public bool IsInPrivateModeEnabled { get; set; }
    }

    /// <summary>
    /// Only IsScriptEnabled is read here, once per Navigate call; the other settings are kept and
    /// change nothing, whereas WebView2 applies each of them to the page.
    /// </summary>
    public class CoreWebView2Settings
    {
        internal CoreWebView2Settings() { }
        public bool IsScriptEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
    }

    public class CoreWebView2PrintSettings
    {
        internal CoreWebView2PrintSettings() { }
        public CoreWebView2PrintMediaSize MediaSize { get; set; }
        public double PageWidth { get; set; } = 8.5;
        public double PageHeight { get; set; } = 11;
        public CoreWebView2PrintOrientation Orientation { get; set; }
        public double MarginTop { get; set; } = 0.4;
        public double MarginRight { get; set; } = 0.4;
        public double MarginBottom { get; set; } = 0.4;
        public double MarginLeft { get; set; } = 0.4;
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
        public string PrinterName { get; set; } = "";
        public int Copies { get; set; } = 1;
        public string PageRanges { get; set; } = "";
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }
        public string Uri { get; }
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
        internal string Headers { get; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceContext context)
        {
            Request = request;
            ResourceContext = context;
        }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceContext ResourceContext { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2Environment
    {
        private const string Chromium = "/usr/bin/chromium";
        private static string loaderDllFolderPath;
        private readonly IBrowser browser;
        private readonly string userDataFolder;
        private int controllers;
        private int shutDown;

        private CoreWebView2Environment(IBrowser browser, string userDataFolder, string version)
        {
            this.browser = browser;
            this.userDataFolder = userDataFolder;
            BrowserVersionString = version;
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Shutdown();
        }

        public string BrowserVersionString { get; }

        /// <summary>
        /// The path is stored and never read here; in the SDK it chooses the folder that
        /// WebView2Loader.dll is loaded from.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath)
        {
            loaderDllFolderPath = folderPath;
        }

        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // A given folder must hold a file named chromium, and null means /usr/bin/chromium;
            // the SDK looks for an installed WebView2 Runtime instead.
            string executable = browserExecutableFolder == null ? Chromium : Path.Combine(browserExecutableFolder, "chromium");
            if (!File.Exists(executable))
                throw new WebView2RuntimeNotFoundException("Couldn't find a compatible Webview2 Runtime installation to host WebViews.");
            // Each environment gets a fresh, randomly named folder under userDataFolder, and
            // shutdown deletes it, so cookies, cache and storage never outlive the process; the
            // SDK uses the given folder itself and keeps it.
            string dataFolder = Path.Combine(userDataFolder ?? Path.GetTempPath(), "chromium-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataFolder);
            string[] args = new[]
            {
                "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking",
                "--disable-component-update", "--disable-sync"
            }.Union((options?.AdditionalBrowserArguments ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToArray();
            IBrowser browser;
            try
            {
                browser = await Puppeteer.LaunchAsync(new LaunchOptions
                {
                    ExecutablePath = executable,
                    Headless = true,
                    UserDataDir = dataFolder,
                    Args = args
                }).ConfigureAwait(false);
            }
            catch (Win32Exception error)
            {
                throw new WebView2RuntimeNotFoundException("The WebView2 Runtime could not be started.", error);
            }
            string version = await browser.GetVersionAsync().ConfigureAwait(false);
            // Holds the Chromium version that follows the slash in the browser's product string,
            // not a WebView2 Runtime version.
            return new CoreWebView2Environment(browser, dataFolder, version.Substring(version.IndexOf('/') + 1));
        }

        public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() => new CoreWebView2ControllerOptions();

        public CoreWebView2PrintSettings CreatePrintSettings() => new CoreWebView2PrintSettings();

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse(content, statusCode, reasonPhrase, headers);
        }

        internal async Task<CoreWebView2> CreateWebViewAsync(CoreWebView2ControllerOptions options,
            Func<ViewPortOptions> viewport, Action<Bitmap> showFrame)
        {
            IBrowserContext context = options?.IsInPrivateModeEnabled == true
                ? await browser.CreateBrowserContextAsync().ConfigureAwait(false)
                : browser.DefaultContext;
            IPage page = await context.NewPageAsync().ConfigureAwait(false);
            await page.SetViewportAsync(viewport()).ConfigureAwait(false);
            await page.SetRequestInterceptionAsync(true).ConfigureAwait(false);
            await page.Client.SendAsync("Emulation.setDefaultBackgroundColorOverride", new Dictionary<string, object>
            {
                ["color"] = new Dictionary<string, object> { ["r"] = 0, ["g"] = 0, ["b"] = 0, ["a"] = 0 }
            }).ConfigureAwait(false);
            lock (this) controllers++;
            return new CoreWebView2(this, page, context == browser.DefaultContext ? null : context, viewport, showFrame);
        }

        internal void Release()
        {
            lock (this)
            {
                if (--controllers > 0) return;
            }
            Shutdown();
        }

        private void Shutdown()
        {
            if (Interlocked.Exchange(ref shutDown, 1) == 1) return;
            try
            {
                if (!browser.IsClosed) Task.Run(() => browser.CloseAsync()).Wait(5000);
                Process process = browser.Process;
                if (process != null && !process.WaitForExit(5000))
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
            catch (Exception error) when (error is AggregateException || error is InvalidOperationException || error is Win32Exception)
            {
            }
            try
            {
                Directory.Delete(userDataFolder, true);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
            }
        }
    }

    public class CoreWebView2
    {
        private readonly CoreWebView2Environment environment;
        private readonly IPage page;
        private readonly IBrowserContext privateContext;
        private readonly Func<ViewPortOptions> viewport;
        private readonly Action<Bitmap> showFrame;
        private readonly List<(Regex Uri, CoreWebView2WebResourceContext Context, CoreWebView2WebResourceRequestSourceKinds Kinds)> filters
            = new List<(Regex, CoreWebView2WebResourceContext, CoreWebView2WebResourceRequestSourceKinds)>();
        private readonly object renderGate = new object();
        private Task operations = Task.CompletedTask;
        private bool renderPending;
        private bool closed;

        internal CoreWebView2(CoreWebView2Environment environment, IPage page, IBrowserContext privateContext,
            Func<ViewPortOptions> viewport, Action<Bitmap> showFrame)
        {
            this.environment = environment;
            this.page = page;
            this.privateContext = privateContext;
            this.viewport = viewport;
            this.showFrame = showFrame;
            page.Request += OnRequest;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

#pragma warning disable CS0067 // kept for the callers; the browser never raises them here
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
#pragma warning restore CS0067
        /// <summary>
        /// Raised only by Navigate, synchronously on the caller's thread before the page loads, so
        /// links, redirects and scripts that navigate raise nothing; WebView2 raises it for every
        /// top-level navigation.
        /// </summary>
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext,
            CoreWebView2WebResourceRequestSourceKinds requestSourceKinds)
        {
            Regex pattern = new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$");
            lock (filters) filters.Add((pattern, resourceContext, requestSourceKinds));
        }

        public void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            bool scripts = Settings.IsScriptEnabled;
            Enqueue(() => NavigateAsync(uri, scripts, starting.Cancel));
        }

        private void Enqueue(Func<Task> operation)
        {
            lock (renderGate) operations = operations.ContinueWith(_ => operation(), TaskScheduler.Default).Unwrap();
        }

        private async Task NavigateAsync(string uri, bool scripts, bool cancelled)
        {
            bool success = false;
            if (!cancelled)
            {
                try
                {
                    await page.SetJavaScriptEnabledAsync(scripts).ConfigureAwait(false);
                    IResponse response = await page.GoToAsync(uri).ConfigureAwait(false);
                    success = response == null || (int)response.Status < 400;
                }
                catch (PuppeteerException)
                {
                }
            }
            // Raised on a thread-pool thread, because the queue runs on the default scheduler and
            // awaits without the caller's context; WebView2 raises it on the UI thread, so
            // handlers that touch controls must marshal back.
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success));
            ScheduleRender();
        }

        private async void OnRequest(object sender, RequestEventArgs e)
        {
            IRequest request = e.Request;
            try
            {
                CoreWebView2WebResourceContext context = GetContext(request.ResourceType);
                bool filtered;
                lock (filters)
                    filtered = filters.Any(filter => filter.Uri.IsMatch(request.Url)
                        && (filter.Context == CoreWebView2WebResourceContext.All || filter.Context == context)
                        && (filter.Kinds & CoreWebView2WebResourceRequestSourceKinds.Document) != 0);
                if (!filtered || request.Url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    await request.ContinueAsync().ConfigureAwait(false);
                    return;
                }
                CoreWebView2WebResourceRequestedEventArgs args = new CoreWebView2WebResourceRequestedEventArgs(
                    new CoreWebView2WebResourceRequest(request.Url), context);
                WebResourceRequested?.Invoke(this, args);
                CoreWebView2WebResourceResponse response = args.Response;
                // With no Response set, the request is aborted as blocked by client; WebView2 lets
                // such a request go on to the network.
                if (response == null)
                {
                    await request.AbortAsync(RequestAbortErrorCode.BlockedByClient).ConfigureAwait(false);
                    return;
                }
                MemoryStream body = new MemoryStream();
                response.Content?.CopyTo(body);
                Dictionary<string, object> headers = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in (response.Headers ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                // The reason phrase is not passed on, so the browser gets only the status code,
                // the parsed headers and the body; WebView2 sends the reason phrase as well.
                await request.RespondAsync(new ResponseData
                {
                    Status = (HttpStatusCode)response.StatusCode,
                    Headers = headers,
                    BodyData = body.ToArray()
                }).ConfigureAwait(false);
            }
            catch (PuppeteerException)
            {
            }
        }

        private static CoreWebView2WebResourceContext GetContext(ResourceType type)
        {
            switch (type)
            {
                case ResourceType.Document: return CoreWebView2WebResourceContext.Document;
                case ResourceType.StyleSheet: return CoreWebView2WebResourceContext.Stylesheet;
                case ResourceType.Image: case ResourceType.Img: case ResourceType.ImageSet: return CoreWebView2WebResourceContext.Image;
                case ResourceType.Media: return CoreWebView2WebResourceContext.Media;
                case ResourceType.Font: return CoreWebView2WebResourceContext.Font;
                case ResourceType.Script: return CoreWebView2WebResourceContext.Script;
                case ResourceType.Xhr: return CoreWebView2WebResourceContext.XmlHttpRequest;
                case ResourceType.Fetch: return CoreWebView2WebResourceContext.Fetch;
                case ResourceType.TextTrack: return CoreWebView2WebResourceContext.TextTrack;
                case ResourceType.EventSource: return CoreWebView2WebResourceContext.EventSource;
                case ResourceType.WebSocket: return CoreWebView2WebResourceContext.Websocket;
                case ResourceType.Manifest: return CoreWebView2WebResourceContext.Manifest;
                case ResourceType.Ping: case ResourceType.Beacon: return CoreWebView2WebResourceContext.Ping;
                default: return CoreWebView2WebResourceContext.Other;
            }
        }

        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            try
            {
                JsonElement result = await page.Client.SendAsync<JsonElement>("Runtime.evaluate", new Dictionary<string, object>
                {
                    ["expression"] = javaScript,
                    ["returnByValue"] = true
                }).ConfigureAwait(false);
                return !result.TryGetProperty("exceptionDetails", out _)
                    && result.GetProperty("result").TryGetProperty("value", out JsonElement value) ? value.GetRawText() : "null";
            }
            finally
            {
                ScheduleRender();
            }
        }

        public async Task<bool> PrintToPdfAsync(string resultFilePath, CoreWebView2PrintSettings printSettings = null)
        {
            CoreWebView2PrintSettings settings = printSettings ?? new CoreWebView2PrintSettings();
            try
            {
                JsonElement result = await page.Client.SendAsync<JsonElement>("Page.printToPDF", new Dictionary<string, object>
                {
                    ["landscape"] = settings.Orientation == CoreWebView2PrintOrientation.Landscape,
                    ["displayHeaderFooter"] = settings.ShouldPrintHeaderAndFooter,
                    ["printBackground"] = settings.ShouldPrintBackgrounds,
                    ["paperWidth"] = settings.PageWidth,
                    ["paperHeight"] = settings.PageHeight,
                    ["marginTop"] = settings.MarginTop,
                    ["marginRight"] = settings.MarginRight,
                    ["marginBottom"] = settings.MarginBottom,
                    ["marginLeft"] = settings.MarginLeft
                }).ConfigureAwait(false);
                File.WriteAllBytes(resultFilePath, Convert.FromBase64String(result.GetProperty("data").GetString()));
                return true;
            }
            catch (Exception error) when (error is PuppeteerException || error is IOException
                || error is UnauthorizedAccessException || error is ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Prints by writing a temporary PDF and handing it to CUPS lp with the copies (0 or less
        /// becomes 1) and page ranges. A named printer that lpstat -p does not report, or a missing
        /// lpstat, gives PrinterUnavailable, and an empty name leaves the choice to the CUPS
        /// default. WebView2 prints through the system print service instead.
        /// </summary>
        public async Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
        {
            string printer = printSettings.PrinterName;
            if (!string.IsNullOrEmpty(printer) && await RunAsync("lpstat", "-p " + Quote(printer)).ConfigureAwait(false) != 0)
                return CoreWebView2PrintStatus.PrinterUnavailable;
            string file = Path.Combine(Path.GetTempPath(), "webview2-print-" + Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                if (!await PrintToPdfAsync(file, printSettings).ConfigureAwait(false))
                    return CoreWebView2PrintStatus.OtherError;
                string arguments = (string.IsNullOrEmpty(printer) ? "" : "-d " + Quote(printer) + " ")
                    + "-n " + Math.Max(1, printSettings.Copies) + " "
                    + (string.IsNullOrEmpty(printSettings.PageRanges) ? "" : "-o " + Quote("page-ranges=" + printSettings.PageRanges) + " ")
                    + "-- " + Quote(file);
                return await RunAsync("lp", arguments).ConfigureAwait(false) == 0
                    ? CoreWebView2PrintStatus.Succeeded
                    : CoreWebView2PrintStatus.OtherError;
            }
            finally
            {
                File.Delete(file);
            }
        }

        private static string Quote(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        private static Task<int> RunAsync(string command, string arguments)
        {
            return Task.Run(() =>
            {
                ProcessStartInfo start = new ProcessStartInfo(command, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                try
                {
                    using (Process process = Process.Start(start))
                    {
                        Task<string> output = process.StandardOutput.ReadToEndAsync();
                        Task<string> error = process.StandardError.ReadToEndAsync();
                        process.WaitForExit();
                        Task.WaitAll(output, error);
                        return process.ExitCode;
                    }
                }
                catch (Win32Exception)
                {
                    return -1;
                }
            });
        }

        /// <summary>
        /// The page runs headless, and the control shows a PNG screenshot of the whole content
        /// height passed to showFrame. A screenshot is taken only after a navigation or a script
        /// call, and one that takes over five seconds is dropped. Changes the page makes on its
        /// own, such as timers and animations, therefore appear only at the next of these calls,
        /// while WebView2 shows the page live.
        /// </summary>
        internal void ScheduleRender()
        {
            lock (renderGate)
            {
                if (renderPending || closed) return;
                renderPending = true;
            }
            Enqueue(RenderAsync);
        }

        private async Task RenderAsync()
        {
            lock (renderGate) renderPending = false;
            try
            {
                ViewPortOptions wanted = viewport();
                ViewPortOptions current = page.Viewport;
                if (current == null || current.Width != wanted.Width || current.Height != wanted.Height
                    || current.DeviceScaleFactor != wanted.DeviceScaleFactor)
                    await page.SetViewportAsync(wanted).ConfigureAwait(false);
                JsonElement metrics = await page.Client.SendAsync<JsonElement>("Page.getLayoutMetrics").ConfigureAwait(false);
                double height = Math.Max(1, metrics.GetProperty("cssContentSize").GetProperty("height").GetDouble());
                Task<JsonElement> shot = page.Client.SendAsync<JsonElement>("Page.captureScreenshot", new Dictionary<string, object>
                {
                    ["format"] = "png",
                    ["captureBeyondViewport"] = true,
                    ["clip"] = new Dictionary<string, object> { ["x"] = 0, ["y"] = 0, ["width"] = wanted.Width, ["height"] = height, ["scale"] = 1 }
                });
                if (await Task.WhenAny(shot, Task.Delay(5000)).ConfigureAwait(false) == shot)
                    showFrame(new Bitmap(new MemoryStream(Convert.FromBase64String((await shot).GetProperty("data").GetString()))));
            }
            catch (Exception error) when (error is PuppeteerException || error is ArgumentException)
            {
            }
        }

        internal void Close()
        {
            lock (renderGate)
            {
                if (closed) return;
                closed = true;
            }
            page.Request -= OnRequest;
            try
            {
                Task.Run(async () =>
                {
                    await page.CloseAsync().ConfigureAwait(false);
                    if (privateContext != null) await privateContext.CloseAsync().ConfigureAwait(false);
                }).Wait(5000);
            }
            catch (AggregateException)
            {
            }
            environment.Release();
        }
    }
}
