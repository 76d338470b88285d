/*
 * Runs a live Word instance with one document and joins it to a BridgeDispatcher the way the task
 * pane does, so tests can exercise the real request path. Reply wraps a method name and parameters
 * in a request envelope with a fresh id, dispatches it and parses the JSON reply. Call and Error
 * build on Reply and assert success or failure. Tag and Payload build the anchor tags and field
 * data the tests pass as parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using IxreLin.WordAddin.Beta.UI;
using IxreLin.WordHost.Bridge;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxreLin.Tests
{
    /// <summary>A document behind BridgeDispatcher over WordReadOnlyContext(application, true), joined as the task pane joins them.</summary>
    internal sealed class Bridge
    {
        /// <summary>
        /// The size limit is lifted so large replies, such as a file returned as base64, can still
        /// be parsed.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly BridgeDispatcher dispatcher;
        /// <summary>
        /// Counts requests, so the first request gets id "1" and each later one the next number.
        /// </summary>
        private int id;

        public Bridge(params string[] paragraphs)
        {
            Application = new Word.Application();
            // With no paragraphs the document is new and unsaved, so FilePath stays null; the save
            // and identity tests rely on this.
            if (paragraphs.Length == 0)
            {
                Document = Application.Documents.Add();
            }
            else
            {
                FilePath = Path.Combine(Path.GetTempPath(), "ixrelin-" + Guid.NewGuid().ToString("N") + ".txt");
                // The trailing "\n" ends the last paragraph too, so ("Alpha beta") is written as
                // "Alpha beta\n".
                File.WriteAllText(FilePath, string.Join("\n", paragraphs) + "\n", Encoding.UTF8);
                Document = Application.Documents.Open(FilePath);
            }
            // Built with true, unlike the read-only dispatcher in RuleTests, which refuses write
            // requests.
            dispatcher = new BridgeDispatcher(new WordReadOnlyContext(Application, true), true);
        }

        public Word.Application Application { get; }
        public Word.Document Document { get; }
        public string FilePath { get; }
        public string Text => Document.Content.Text;

        public Dictionary<string, object> Reply(string method, object parameters = null)
        {
            id += 1;
            // A missing parameters object is sent as an empty object rather than null.
            string request = Json.Serialize(new { contract = BridgeContract.Name, id = id.ToString(), method, parameters = parameters ?? new { } });
            return Json.Deserialize<Dictionary<string, object>>(dispatcher.Dispatch(request));
        }

        public dynamic Call(string method, object parameters = null)
        {
            Dictionary<string, object> reply = Reply(method, parameters);
            // The failure message is the serialized error, so a failed assertion shows the error
            // code.
            Assert.True((bool)reply["ok"], Json.Serialize(reply["error"]));
            return reply["result"];
        }

        public string Error(string method, object parameters = null)
        {
            Dictionary<string, object> reply = Reply(method, parameters);
            Assert.False((bool)reply["ok"]);
            return (string)((Dictionary<string, object>)reply["error"])["code"];
        }

        /// <summary>
        /// Tag(1) gives "citation-agent:s1:anchor_1"; the "s1" part is what
        /// readDocumentSessionIdFromAnchors later reports.
        /// </summary>
        public static string Tag(int number) => "citation-agent:s1:anchor_" + number;

        /// <summary>A citationFieldData payload for the tag, as the web page builds it.</summary>
        public static string Payload(string tag)
        {
            string json = "{\"schema\":\"ixrelin-citation-v1\",\"schema_version\":1,\"word_anchor_tag\":\"" + tag + "\",\"source_document_session_id\":\"s1\"}";
            // Base64url without padding: '=' is trimmed, '+' becomes '-' and '/' becomes '_'.
            return "IXRELIN_CITATION v1:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
