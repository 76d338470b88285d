/*
 * Checks the fallbacks that find a citation note, the address the task pane page is allowed to
 * load, and the refusals a library caller gets. Notes are located by a bookmark named from the
 * tag's session and number, by a field once that bookmark is gone, or by a marker at the start of
 * the note body. The web address comes from an environment variable that the test saves and
 * restores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using IxreLin.WordAddin.Beta.UI;
using IxreLin.WordHost.Bridge;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace IxreLin.Tests
{
    /// <summary>The rules the jobs rest on: how a note is found, which page address is allowed, and what a library caller is refused.</summary>
    public class RuleTests
    {
        [Fact]
        public void FindsANoteByItsBookmarkThenItsFieldThenItsBodyMarker()
        {
            var bridge = new Bridge("Alpha beta");
            Word.Document document = bridge.Document;
            // A footnote added directly, with only a "_caf_s1_5" bookmark on its reference, is
            // found under Tag(5); the bookmark name is built from the tag's session and number.
            Word.Footnote bookmarked = document.Footnotes.Add(document.Range(5, 5), Type.Missing, "Plain");
            document.Bookmarks.Add("_caf_s1_5", bookmarked.Reference);
            Assert.Equal("Plain", bridge.Call("findAnchor", new { wordAnchorTag = Bridge.Tag(5) })["text"]);

            bridge.Call("insertCitationText", new { wordAnchorTag = Bridge.Tag(6), text = "Field", renderMode = "endnote", insertionPosition = 0 });
            // With the bookmark gone, the endnote is still found through its field.
            document.Bookmarks["_caf_s1_6"].Delete();
            Assert.Equal("endnote", bridge.Call("detectCitationRenderMode", new { wordAnchorTag = Bridge.Tag(6) })["renderMode"]);
            Assert.True(bridge.Call("insertCitationText", new { wordAnchorTag = Bridge.Tag(6), text = "Field 2", renderMode = "endnote" })["replaced"]);
            // Rewriting the note puts its bookmark back.
            Assert.True(document.Bookmarks.Exists("_caf_s1_6"));
            // Each step below first removes the bookmark, so verify, select, convert and delete
            // are all checked through the field alone.
            document.Bookmarks["_caf_s1_6"].Delete();
            Assert.True(bridge.Call("verifyCitationAnchor", new { wordAnchorTag = Bridge.Tag(6) })["found"]);
            bridge.Call("selectCitationAnchor", new { wordAnchorTag = Bridge.Tag(6) });
            Assert.Equal(0, bridge.Application.Selection.Range.Start);
            Assert.True(bridge.Call("convertCitationAnchor", new { wordAnchorTag = Bridge.Tag(6), targetRenderMode = "footnote", renderedCitationText = "Field 3" })["converted"]);
            document.Bookmarks["_caf_s1_6"].Delete();
            Assert.True(bridge.Call("deleteAnchor", new { wordAnchorTag = Bridge.Tag(6) })["deleted"]);
            Assert.Empty(document.Endnotes.Cast<object>());
            // The one footnote left is the Tag(5) note.
            Assert.Single(document.Footnotes.Cast<object>());

            document.Footnotes.Add(document.Range(0, 0), Type.Missing, "\u2063citation-agent-footnote:" + Bridge.Tag(7) + "\u2063Marked");
            Assert.Equal("Marked", bridge.Call("findAnchor", new { wordAnchorTag = Bridge.Tag(7) })["text"]);
            // In document order, Tag(7) at 0 comes before Tag(5) at 5.
            Assert.Equal(new[] { Bridge.Tag(7), Bridge.Tag(5) }, ((System.Collections.ArrayList)bridge.Call("listAnchors")).Cast<string>());
        }

        [Fact]
        public void PageAddressComesFromItsSettingAndOnlyProductionOrLoopbackPass()
        {
            // The variable is process-wide, so its prior value is saved here and restored in
            // finally.
            string previous = Environment.GetEnvironmentVariable("IXRELIN_VSTO_WEB_APP_URL");
            try
            {
                // With the variable unset, the production address is used.
                Environment.SetEnvironmentVariable("IXRELIN_VSTO_WEB_APP_URL", null);
                Assert.Equal("https://webapp.example/word-addin/vsto.html", VstoWebAppSettings.ResolveWebAppUri().AbsoluteUri);
                // A loopback address over http is accepted, port included.
                Environment.SetEnvironmentVariable("IXRELIN_VSTO_WEB_APP_URL", "http://127.0.0.1:8123/word-addin/vsto.html");
                Assert.Equal(8123, VstoWebAppSettings.ResolveWebAppUri().Port);
                // Any other host is refused, as is the production host over plain http.
                Environment.SetEnvironmentVariable("IXRELIN_VSTO_WEB_APP_URL", "https://other.example/word-addin/vsto.html");
                Assert.Throws<InvalidOperationException>(() => VstoWebAppSettings.ResolveWebAppUri());
                Environment.SetEnvironmentVariable("IXRELIN_VSTO_WEB_APP_URL", "http://webapp.example/word-addin/vsto.html");
                Assert.Throws<InvalidOperationException>(() => VstoWebAppSettings.ResolveWebAppUri());
            }
            finally
            {
                Environment.SetEnvironmentVariable("IXRELIN_VSTO_WEB_APP_URL", previous);
            }
        }

        [Fact]
        public void LibraryCallersWithoutCoreWriteOrACoreContextAreRefused()
        {
            var application = new Word.Application();
            application.Documents.Add();
            // Built without the write flag, this dispatcher refuses writes and reports read_only
            // mode.
            var readOnly = new BridgeDispatcher(new WordReadOnlyContext(application));
            Assert.Equal("core_write_disabled", Code(readOnly.Dispatch(Request("deleteAnchor"))));
            Assert.Contains("\"mode\":\"read_only\"", readOnly.Dispatch(Request("ready")));

            // A context that implements only the read interface cannot serve anchor methods, but
            // selection reads still succeed.
            var selectionOnly = new BridgeDispatcher(new SelectionOnlyHost(), true);
            Assert.Equal("host_capability_unavailable", Code(selectionOnly.Dispatch(Request("listAnchors"))));
            Assert.Contains("\"ok\":true", selectionOnly.Dispatch(Request("readSelectionText")));
        }

        private static string Request(string method)
        {
            return "{\"contract\":\"ixrelin.wordhost.v1\",\"id\":\"1\",\"method\":\"" + method + "\",\"parameters\":{}}";
        }

        private static string Code(string reply)
        {
            // Takes the code from the reply's error object.
            var error = (Dictionary<string, object>)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reply)["error"];
            return (string)error["code"];
        }

        /// <summary>A library caller's context that implements only IWordReadOnlyContext.</summary>
        private sealed class SelectionOnlyHost : IWordReadOnlyContext
        {
            /// <summary>
            /// Each member returns an empty object, which is enough for a read request to succeed.
            /// </summary>
            public object Ready() => new { };
            public object ReadSelection() => new { };
            public object ReadSelectionSnapshot() => new { };
            public string ReadSelectionText() => "text";
            public object ReadCurrentParagraph() => new { };
            public object ReadDocumentContext() => new { };
        }
    }
}
