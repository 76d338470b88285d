using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using IxreLin.WordAddin.Beta;
using Microsoft.Win32;
using OfficeStandIn;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace IxreLin.Tests
{
    /// <summary>Starts the add-in in the Office stand-in as the example program does, and plays the page through standard input and output.</summary>
    internal static class Ui
    {
        internal static readonly BlockingCollection<string> Page = new BlockingCollection<string>();
        internal static readonly BlockingCollection<string> Replies = new BlockingCollection<string>();

        /// <summary>
        /// Runs once, before the first use of Ui, and swaps the console for the whole test process.
        /// </summary>
        static Ui()
        {
            Console.SetIn(new PageReader());
            Console.SetOut(new ReplyWriter());
        }

        /// <summary>firstLaunch null leaves the registry flag as the last start left it.</summary>
        internal static OfficeHost Start(bool? firstLaunch, string pageUrl)
        {
            if (firstLaunch != null)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\IxreLin\WordAddin"))
                {
                    // The stored value is the inverse of the argument: firstLaunch true writes
                    // "false", meaning the first launch is not yet completed.
                    key.SetValue("TaskPaneFirstLaunchCompletedV1", firstLaunch.Value ? "false" : "true");
                }
            }
            // Drains replies left over from an earlier start, so Reply only returns output written
            // after this start.
            while (Replies.TryTake(out _))
            {
            }
            // Set before the host is created, so the URL is already in place when the add-in
            // assembly is handed to the host.
            Environment.SetEnvironmentVariable("IXRELIN_VSTO_WEB_APP_URL", pageUrl);
            var application = new Word.Application();
            application.Documents.Add();
            var host = new OfficeHost(application, typeof(ThisAddIn).Assembly);
            host.Show();
            Application.DoEvents();
            return host;
        }

        /// <summary>
        /// Searches depth-first in Controls order, testing each child before its descendants, and
        /// returns null when no control matches.
        /// </summary>
        internal static T Find<T>(Control root) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                T found = child as T ?? Find<T>(child);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        internal static void PumpUntil(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                // The test fails once 20 seconds have passed; a condition that is already true
                // returns without pumping.
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        internal static string Reply()
        {
            string reply = null;
            // TryTake assigns reply only when it succeeds, and the pumping lets UI-thread work
            // that writes the reply run.
            PumpUntil(() => Replies.TryTake(out reply));
            return reply;
        }

        internal static int FreePort()
        {
            // Port 0 lets the OS choose the port, which is released again at Stop so the caller
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private sealed class PageReader : TextReader
        {
            public override string ReadLine() => Page.Take();
        }

        private sealed class ReplyWriter : TextWriter
        {
            private readonly StringBuilder line = new StringBuilder();

            public override Encoding Encoding => Encoding.UTF8;

            /// <summary>
            /// Only the per-character overload is overridden; TextWriter's string and WriteLine
            /// overloads end up here, so WriteLine("ok") writes 'o', 'k', '\r', '\n' and adds "ok".
            /// </summary>
            public override void Write(char value)
            {
                if (value == '\n')
                {
                    Replies.Add(line.ToString().TrimEnd('\r'));
                    line.Clear();
                }
                else
                {
                    line.Append(value);
                }
            }
        }
    }

    /// <summary>Serves any path on loopback with a small page, as the web app's host would.</summary>
    internal sealed class PageServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public PageServer(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (listener.IsListening)
                {
                    // Blocks until a request arrives; Dispose closes the listener, which makes
                    // this call throw and ends the loop.
                    HttpListenerContext context = listener.GetContext();
                    byte[] page = Encoding.UTF8.GetBytes("<!doctype html><title>page</title>");
                    context.Response.ContentType = "text/html";
                    context.Response.OutputStream.Write(page, 0, page.Length);
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
