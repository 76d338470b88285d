/*
 * STAND-IN for WebView2 (Microsoft.Web.WebView2.WinForms and Microsoft.Web.WebView2.Core), whose
 * package is Windows-only and needs Edge. No page script runs: a navigation fetches its address
 * over HTTP off the UI thread and reports the real outcome; while a page is loaded, standard input
 * plays the page, a line an action ("open URL" asks for a new window, any other line is a web
 * message), and PostWebMessageAsJson writes its JSON as one line to standard output.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get { return CoreWebView2?.Source == null ? null : new Uri(CoreWebView2.Source); }
            // With no CoreWebView2 yet, setting Source throws NullReferenceException in this stub,
            // whereas WebView2 starts its own initialization and then navigates.
            set { CoreWebView2.Navigate(value.AbsoluteUri); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
            }
            return Task.FromResult(0);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null)
            {
                CoreWebView2.Close();
            }
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Only five of WebView2's error statuses exist here, and their numbers don't match the real
    /// enum's, so compare them by name, not by number.
    /// </summary>
    public enum CoreWebView2WebErrorStatus { Unknown, Timeout, CannotConnect, HostNameNotResolved, ConnectionAborted }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            // A null userDataFolder throws ArgumentNullException here, while WebView2 accepts null
            // and picks a default folder beside the executable.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        private static readonly object PageLock = new object();
        private static CoreWebView2 loadedPage;
        private static Thread pageInput;
        private SynchronizationContext pageContext;
        private bool closed;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        internal string Source { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// Raises NavigationStarting (a cancel stops here), fetches the address off the UI thread,
        /// then raises NavigationCompleted on the caller's thread with the outcome.
        /// </summary>
        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                return;
            }
            SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();
            Task.Run(() => Fetch(uri)).ContinueWith(fetched => context.Post(state => Complete(uri, fetched.Result, context), null));
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
        }

        internal void Close()
        {
            closed = true;
        }

        private void Complete(string uri, CoreWebView2NavigationCompletedEventArgs outcome, SynchronizationContext context)
        {
            if (closed)
            {
                return;
            }
            lock (PageLock)
            {
                // Here Source is set only when the fetch completes and is cleared on failure,
                // whereas WebView2 updates Source as the navigation starts and keeps the failed
                // address.
                Source = outcome.IsSuccess ? uri : null;
                pageContext = context;
                loadedPage = outcome.IsSuccess ? this : loadedPage == this ? null : loadedPage;
                if (outcome.IsSuccess && pageInput == null)
                {
                    pageInput = new Thread(ReadPageInput) { IsBackground = true, Name = "WebView2 page input" };
                    pageInput.Start();
                }
            }
            NavigationCompleted?.Invoke(this, outcome);
        }

        private static CoreWebView2NavigationCompletedEventArgs Fetch(string uri)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Timeout = 15000;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return new CoreWebView2NavigationCompletedEventArgs(true, (int)response.StatusCode, CoreWebView2WebErrorStatus.Unknown);
                }
            }
            catch (WebException exception) when (exception.Response is HttpWebResponse response)
            {
                return new CoreWebView2NavigationCompletedEventArgs(false, (int)response.StatusCode, CoreWebView2WebErrorStatus.Unknown);
            }
            catch (WebException exception)
            {
                CoreWebView2WebErrorStatus status =
                    exception.Status == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect
                    : exception.Status == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.HostNameNotResolved
                    : exception.Status == WebExceptionStatus.Timeout ? CoreWebView2WebErrorStatus.Timeout
                    : exception.Status == WebExceptionStatus.ConnectionClosed ? CoreWebView2WebErrorStatus.ConnectionAborted
                    : CoreWebView2WebErrorStatus.Unknown;
                return new CoreWebView2NavigationCompletedEventArgs(false, 0, status);
            }
        }

        /// <summary>Standard input plays the loaded page: a line an action.</summary>
        private static void ReadPageInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                CoreWebView2 page;
                lock (PageLock)
                {
                    page = loadedPage;
                }
                if (page == null || page.closed || line.Trim().Length == 0)
                {
                    continue;
                }
                string action = line;
                page.pageContext.Post(state => page.Act(action), null);
            }
        }

        private void Act(string line)
        {
            if (closed || Source == null)
            {
                return;
            }
            if (line.StartsWith("open ", StringComparison.Ordinal))
            {
                // Handled is never read in this stub, so nothing opens when no handler acts,
                // whereas WebView2 opens a popup window unless a handler sets Handled or supplies
                // a new window.
                NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(line.Substring(5).Trim()));
                return;
            }
            // The typed line goes through unchanged as WebMessageAsJson, so it is JSON only if the
            // line was, while WebView2 always gives the JSON form of what the page posted.
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, line));
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, int httpStatusCode, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            HttpStatusCode = httpStatusCode;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; }
        public int HttpStatusCode { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
        {
            Source = source;
            WebMessageAsJson = webMessageAsJson;
        }

        public string Source { get; }
        public string WebMessageAsJson { get; }
    }
}
