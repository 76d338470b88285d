/*
 * Hosts a web page inside a Word task pane through WebView2 and passes its JSON messages to a
 * BridgeDispatcher bound to the Word application. The constructor builds the dispatcher, resolves
 * the page address and lays out a status label, a hidden retry button and a hidden browser. The
 * first Load event then creates the browser environment, hooks the navigation, popup and message
 * events, and sets the source. The navigation and message handlers admit only URIs whose scheme,
 * host, port and path match the resolved page, as VstoWebAppSettings checks. Each completed
 * navigation switches the pane between showing the browser and showing the status label with the
 * retry button.
 */
using IxreLin.WordHost.Bridge;
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace IxreLin.WordAddin.Beta.UI
{
    public sealed class IxreLinTaskPaneControl : UserControl
    {
        private readonly BridgeDispatcher dispatcher;
        private readonly WebView2 webView;
        private readonly Label statusLabel;
        private readonly Button retryButton;
        private readonly Uri webAppUri;

        public IxreLinTaskPaneControl(Microsoft.Office.Interop.Word.Application application)
        {
            // The same flag goes to both the read context and the dispatcher, so they agree on
            // whether writes are allowed; CoreWriteEnabled always returns true here.
            var coreWriteEnabled = VstoWebAppSettings.CoreWriteEnabled();
            dispatcher = new BridgeDispatcher(new WordReadOnlyContext(application, coreWriteEnabled), coreWriteEnabled);
            // ResolveWebAppUri throws unless the address is HTTPS on the mainland production host
            // or a loopback address, and that exception leaves the constructor, so the control is
            // never built.
            webAppUri = VstoWebAppSettings.ResolveWebAppUri();
            Dock = DockStyle.Fill;
            statusLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 38,
                Padding = new Padding(10),
                Text = "正在初始化 IxreLin WebView2…",
                BackColor = System.Drawing.Color.FromArgb(245, 246, 250)
            };
            webView = new WebView2 { Dock = DockStyle.Fill, Visible = false };
            retryButton = new Button
            {
                Dock = DockStyle.Top,
                Height = 34,
                Visible = false,
                Text = "重新加载 IxreLin"
            };
            retryButton.Click += OnRetryClick;
            // Docked controls added later are laid out first, so the label sits at the top, the
            // retry button goes below it, and the browser fills the rest.
            Controls.Add(webView);
            Controls.Add(retryButton);
            Controls.Add(statusLabel);
            Load += OnControlLoad;
        }

        /// <summary>
        /// This is an async void event handler, so InitializeWebViewAsync catches its own
        /// exceptions.
        /// </summary>
        private async void OnControlLoad(object sender, EventArgs e)
        {
            // Unsubscribing before the first await makes initialization run only once, even if
            // Load is raised again.
            Load -= OnControlLoad;
            await InitializeWebViewAsync();
        }

        private async System.Threading.Tasks.Task InitializeWebViewAsync()
        {
            try
            {
                // Browser profile data is kept in a fixed folder under the user's local
                // application data, so it persists between sessions.
                var userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxreLin", "WebView2", "Beta");
                var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder);
                await webView.EnsureCoreWebView2Async(environment);
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                webView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                webView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                // The handlers are attached before Source is set, so the first navigation already
                // passes the trust check and its completion updates the UI.
                webView.CoreWebView2.NavigationStarting += OnNavigationStarting;
                webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                webView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
                webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                webView.Source = webAppUri;
            }
            catch (Exception exception)
            {
                // After a failure here the browser stays hidden and the retry button never
                // appears, because only OnNavigationCompleted shows it; the label is made taller
                // to fit the exception message.
                statusLabel.Text = "IxreLin 无法启动 WebView2。请运行安装包修复后重试。\r\n" + exception.Message;
                statusLabel.Height = 100;
            }
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs eventArgs)
        {
            // This cancels unparseable targets and any path other than the page's exact path on
            // the same origin. For example, with the page at /word-addin/vsto.html, a link to
            // /word-addin/other.html on the same host is cancelled, while a change to only the
            // query or fragment passes, because AbsolutePath excludes both.
            if (!Uri.TryCreate(eventArgs.Uri, UriKind.Absolute, out var target) || !VstoWebAppSettings.IsTrustedDocument(webAppUri, target))
            {
                eventArgs.Cancel = true;
            }
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs eventArgs)
        {
            if (eventArgs.IsSuccess)
            {
                webView.Visible = true;
                statusLabel.Visible = false;
                retryButton.Visible = false;
                return;
            }

            // On failure the browser is hidden, and the label shows the WebView2 error status and
            // the HTTP status code.
            webView.Visible = false;
            statusLabel.Visible = true;
            statusLabel.Height = 100;
            retryButton.Enabled = true;
            retryButton.Visible = true;
            statusLabel.Text = "IxreLin 页面加载失败。请检查网络后重新加载。\r\n" +
                               "WebView2：" + eventArgs.WebErrorStatus + "；HTTP：" + eventArgs.HttpStatusCode;
        }

        private void OnRetryClick(object sender, EventArgs eventArgs)
        {
            // CoreWebView2 is null only if initialization did not finish, and then the button
            // cannot be visible, because only a completed navigation reveals it.
            if (webView.CoreWebView2 == null)
            {
                return;
            }

            // Disabling the button before Navigate stops a second click from starting an
            // overlapping reload; OnNavigationCompleted enables it again if the load fails.
            retryButton.Enabled = false;
            retryButton.Visible = false;
            statusLabel.Visible = true;
            statusLabel.Height = 60;
            statusLabel.Text = "正在重新加载 IxreLin…";
            webView.CoreWebView2.Navigate(webAppUri.AbsoluteUri);
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs eventArgs)
        {
            // Handled is set first so WebView2 never opens a popup window of its own; unparseable
            // or other-origin targets are then dropped without any message.
            eventArgs.Handled = true;
            if (!Uri.TryCreate(eventArgs.Uri, UriKind.Absolute, out var target) || !VstoWebAppSettings.IsSameOrigin(webAppUri, target))
            {
                return;
            }

            // Same-origin links, at any path, open in the default browser through the shell rather
            // than inside the pane.
            var processStartInfo = new System.Diagnostics.ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true };
            System.Diagnostics.Process.Start(processStartInfo);
        }

        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs eventArgs)
        {
            // Only the trusted page may reach the dispatcher; messages from any other source get
            // no reply.
            if (!Uri.TryCreate(eventArgs.Source, UriKind.Absolute, out var sourceUri) || !VstoWebAppSettings.IsTrustedDocument(webAppUri, sourceUri))
            {
                return;
            }

            // The raw JSON goes to the dispatcher, and its return value is posted back to the page
            // as JSON, one reply for each message received.
            var response = dispatcher.Dispatch(eventArgs.WebMessageAsJson);
            webView.CoreWebView2.PostWebMessageAsJson(response);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // If initialization never completed, CoreWebView2 is null and there are no event
                // handlers to detach.
                if (webView.CoreWebView2 != null)
                {
                    webView.CoreWebView2.NavigationStarting -= OnNavigationStarting;
                    webView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                    webView.CoreWebView2.NewWindowRequested -= OnNewWindowRequested;
                    webView.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
                }
                retryButton.Click -= OnRetryClick;
                webView.Dispose();
                retryButton.Dispose();
                statusLabel.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    internal static class VstoWebAppSettings
    {
        private const string MainlandProductionHost = "webapp.example";
        private const string InternationalProductionHost = "global.webapp.example";
        private const string WebAppUrl = "https://webapp.example/word-addin/vsto.html";
        private const string EnvironmentVariable = "IXRELIN_VSTO_WEB_APP_URL";
        private const string CoreWriteEnvironmentVariable = "IXRELIN_VSTO_CORE_WRITE_ENABLED";

        public static Uri ResolveWebAppUri()
        {
            // IXRELIN_VSTO_WEB_APP_URL, when set, replaces the production address; the same
            // checks then apply to whichever candidate is taken.
            var configured = Environment.GetEnvironmentVariable(EnvironmentVariable);
            if (!Uri.TryCreate(string.IsNullOrWhiteSpace(configured) ? WebAppUrl : configured.Trim(), UriKind.Absolute, out var candidate))
            {
                throw new InvalidOperationException("The IxreLin VSTO web application URL is invalid.");
            }

            // A candidate is accepted if it is HTTPS on the mainland production host, or HTTP or
            // HTTPS on a loopback host such as localhost or 127.0.0.1.
            var productionMainland = string.Equals(candidate.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.Equals(candidate.Host, MainlandProductionHost, StringComparison.OrdinalIgnoreCase);
            var localDevelopment = (string.Equals(candidate.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidate.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                && candidate.IsLoopback;
            if (!productionMainland && !localDevelopment)
            {
                throw new InvalidOperationException("IxreLin VSTO only permits its configured production host or an explicit loopback development URL.");
            }

            return candidate;
        }

        public static bool CoreWriteEnabled()
        {
            return true;
        }

        public static bool IsSameOrigin(Uri expected, Uri candidate)
        {
            if (expected == null || candidate == null)
            {
                return false;
            }

            return string.Equals(expected.Scheme, candidate.Scheme, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(expected.Host, candidate.Host, StringComparison.OrdinalIgnoreCase)
                   && expected.Port == candidate.Port;
        }

        public static bool IsTrustedDocument(Uri expected, Uri candidate)
        {
            // This adds a case-insensitive path match, so /Word-Addin/VSTO.html on the same origin
            // counts as the same document.
            return IsSameOrigin(expected, candidate)
                   && string.Equals(expected.AbsolutePath, candidate.AbsolutePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
