using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using IxreLin.WordAddin.Beta.UI;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using OfficeStandIn;
using Xunit;

namespace IxreLin.Tests
{
    /// <summary>The add-in as the Office stand-in loads it, its pane, its page and the page's messages.</summary>
    public class AddInTests
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own free port, which
        /// both PageUrl and that test's PageServer use.
        /// </summary>
        private readonly int port = Ui.FreePort();

        private string PageUrl => "http://127.0.0.1:" + port + "/word-addin/vsto.html";

        [Fact]
        public void FirstLaunchOpensThePaneOnceAndShutdownDisposesIt()
        {
            // On a first launch the pane must already be showing at a width of 420, and the
            // registry flag must be stored as the string "true".
            OfficeHost first = Ui.Start(true, PageUrl);
            var pane = Ui.Find<IxreLinTaskPaneControl>(first);
            Assert.True(pane.Parent.Visible);
            Assert.Equal(420, pane.Parent.Width);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\IxreLin\WordAddin"))
            {
                Assert.Equal("true", key.GetValue("TaskPaneFirstLaunchCompletedV1"));
            }
            // Closing the host must dispose the pane, and a later start, with the flag already
            // written, must show no pane at all.
            first.Close();
            Assert.True(pane.IsDisposed);

            OfficeHost later = Ui.Start(null, PageUrl);
            Assert.Null(Ui.Find<IxreLinTaskPaneControl>(later));
            later.Close();
        }

        [Fact]
        public void RibbonButtonOpensAndReshowsTheOnePane()
        {
            OfficeHost host = Ui.Start(false, PageUrl);
            Assert.Equal("IxreLin", host.Ribbon.TabPages[0].Text);
            Button button = Ui.Find<Button>(host.Ribbon);
            Assert.Equal("打开文献助手", button.Text);
            button.PerformClick();
            var pane = Ui.Find<IxreLinTaskPaneControl>(host);
            Assert.True(pane.Parent.Visible);
            // Hiding the pane's parent and clicking again must show the very same control instance
            // again, not a second pane.
            pane.Parent.Visible = false;
            button.PerformClick();
            Assert.Same(pane, Ui.Find<IxreLinTaskPaneControl>(host));
            Assert.True(pane.Parent.Visible);
            host.Close();
        }

        [Fact]
        public void PaneShowsRetryWhileThePageIsDownThenLoadsItAndCancelsNavigationAway()
        {
            // No PageServer is running yet, so loading fails and the pane must show the retry
            // button and a status text that mentions CannotConnect.
            OfficeHost host = Ui.Start(true, PageUrl);
            var pane = Ui.Find<IxreLinTaskPaneControl>(host);
            var browser = Ui.Find<WebView2>(pane);
            var retry = Ui.Find<Button>(pane);
            var status = Ui.Find<Label>(pane);
            Ui.PumpUntil(() => retry.Visible);
            Assert.Contains("CannotConnect", status.Text);
            Assert.False(browser.Visible);

            using (new PageServer(port))
            {
                // With the server up, a retry click must load the page, and the browser then takes
                // the place of the retry button and status label.
                retry.PerformClick();
                Ui.PumpUntil(() => browser.Visible);
                Assert.False(retry.Visible);
                Assert.False(status.Visible);
                bool cancelled = false;
                // This handler is added after the add-in's own, so it reads e.Cancel as already
                // decided; a move to another page on the same host must be cancelled and leave
                // Source on the add-in page.
                browser.CoreWebView2.NavigationStarting += (sender, e) => cancelled = e.Cancel;
                browser.CoreWebView2.Navigate("http://127.0.0.1:" + port + "/word-addin/other.html");
                Assert.True(cancelled);
                Assert.Equal(PageUrl, browser.Source.AbsoluteUri);
            }
            host.Close();
        }

        [Fact]
        public void SameOriginPopupOpensInTheSystemBrowserAndOthersAreDropped()
        {
            // Mono's shell execute runs the program that PATH holds under the address itself, so
            // the test's openers sit at <dir>/http:/<host>/<path>.
            string openers = Path.Combine(Path.GetTempPath(), "ixrelin-openers-" + Guid.NewGuid().ToString("N"));
            // Two fake openers are made, one under the page's own host and port and one under
            // another host; each leaves a marker file when it runs.
            string sameOrigin = Opener(openers, "127.0.0.1:" + port, "help");
            string otherOrigin = Opener(openers, "other.example", "help");
            Environment.SetEnvironmentVariable("PATH", openers + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            using (new PageServer(port))
            {
                OfficeHost host = Ui.Start(true, PageUrl);
                var browser = Ui.Find<WebView2>(host);
                Ui.PumpUntil(() => browser.Visible);
                // The other-origin request goes first, and the 300 ms sleep after the same-origin
                // marker appears leaves time for a wrongly launched opener to leave its own
                // marker.
                Ui.Page.Add("open http://other.example/help");
                Ui.Page.Add("open http://127.0.0.1:" + port + "/help");
                Ui.PumpUntil(() => File.Exists(sameOrigin + ".opened"));
                Thread.Sleep(300);
                Assert.False(File.Exists(otherOrigin + ".opened"));
                host.Close();
            }
        }

        [Fact]
        public void EachPageMessageGetsOneReplyWithItsErrorCode()
        {
            using (new PageServer(port))
            {
                OfficeHost host = Ui.Start(true, PageUrl);
                Ui.PumpUntil(() => Ui.Find<WebView2>(host).Visible);
                // The insert creates the anchor tag that listAnchors must then return, so these
                // two messages must stay in this order.
                Assert.Null(Send("{\"contract\":\"ixrelin.wordhost.v1\",\"id\":\"1\",\"method\":\"insertCitationText\",\"parameters\":{\"wordAnchorTag\":\"citation-agent:s1:anchor_1\",\"text\":\"[1]\"}}"));
                Assert.Null(Send("{\"contract\":\"ixrelin.wordhost.v1\",\"id\":\"2\",\"method\":\"listAnchors\",\"parameters\":{}}"));
                Assert.Equal("[\"citation-agent:s1:anchor_1\"]", lastResult);
                // Each malformed or failing request still gets one reply with its own code, for
                // example word_read_failed for a tag with no anchor and word_write_failed for
                // deleteAnchor without parameters.
                Assert.Equal("invalid_json", Send("not json"));
                Assert.Equal("unsupported_contract", Send("{\"contract\":\"other\",\"id\":\"3\",\"method\":\"ready\"}"));
                Assert.Equal("missing_request_id", Send("{\"contract\":\"ixrelin.wordhost.v1\",\"method\":\"ready\"}"));
                Assert.Equal("unsupported_method", Send("{\"contract\":\"ixrelin.wordhost.v1\",\"id\":\"4\",\"method\":\"format\"}"));
                Assert.Equal("word_read_failed", Send("{\"contract\":\"ixrelin.wordhost.v1\",\"id\":\"5\",\"method\":\"findAnchor\",\"parameters\":{\"wordAnchorTag\":\"x\"}}"));
                Assert.Equal("word_write_failed", Send("{\"contract\":\"ixrelin.wordhost.v1\",\"id\":\"6\",\"method\":\"deleteAnchor\",\"parameters\":{}}"));
                // No unread reply may be left over, so no message produced more than one reply.
                Assert.Empty(Ui.Replies);
                host.Close();
            }
        }

        private static string lastResult;

        /// <summary>Types a page message and returns the reply's error code, or null when it succeeded.</summary>
        private static string Send(string line)
        {
            Ui.Page.Add(line);
            var reply = Json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(Ui.Reply());
            // The result is serialized before ok is checked, so listAnchors's array can be
            // compared as JSON text such as ["citation-agent:s1:anchor_1"].
            lastResult = Json.Serialize(reply["result"]);
            return (bool)reply["ok"] ? null : (string)((System.Collections.Generic.Dictionary<string, object>)reply["error"])["code"];
        }

        private static string Opener(string root, string host, string path)
        {
            // Builds the path <root>/http:/<host>/<path> and writes there a shell script that
            // touches <script>.opened; waiting for chmod makes it executable before the test goes
            // on.
            string directory = Path.Combine(root, "http:", host);
            Directory.CreateDirectory(directory);
            string opener = Path.Combine(directory, path);
            File.WriteAllText(opener, "#!/bin/sh\ntouch '" + opener + ".opened'\n");
            Process.Start("chmod", "+x '" + opener + "'").WaitForExit();
            return opener;
        }
    }
}
