using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using IxreLin.WordHost.Bridge;
using IxreLin.WordAddin.Beta.UI;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace IxreLin.Tests
{
    /// <summary>Bridge requests on a document, checked in the reply and in the document.</summary>
    public class BridgeRequestTests
    {
        /// <summary>
        /// Every test opens its own document, so reusing the same tags across tests cannot collide.
        /// </summary>
        private static readonly string Tag1 = Bridge.Tag(1);
        private static readonly string Tag2 = Bridge.Tag(2);

        [Fact]
        public void ReadsSelectionParagraphAndDocumentAfterTheSelectionMoved()
        {
            var bridge = new Bridge("Alpha beta", "Gamma delta", "Omega");
            Assert.True(bridge.Call("ready")["hasDocument"]);
            // Position 16 is 11 (the 10 letters of "Alpha beta" plus its paragraph mark) plus the
            // 5 letters of "Gamma", so the marker lands right after "Gamma".
            bridge.Call("insertCitationText", new { wordAnchorTag = Tag1, text = "[1]", insertionPosition = 16 });
            bridge.Call("selectCitationAnchor", new { wordAnchorTag = Tag1 });

            // After selectCitationAnchor the selection covers exactly the marker, so the marker is
            // what the selection readers report.
            var selection = bridge.Call("readSelection");
            Assert.Equal("[1]", selection["text"]);
            Assert.Equal("Gamma[1] delta", selection["paragraphContext"]);
            Assert.Equal(1, selection["currentParagraphIndex"]);
            Assert.Equal(16, selection["start"]);
            // The document context lists all three paragraphs, not only the one holding the
            // selection.
            Assert.Equal(3, ((ArrayList)selection["documentContext"]["paragraphs"]).Count);
            Assert.Equal("[1]", bridge.Call("readSelectionSnapshot")["selectedText"]);
            Assert.Equal("[1]", bridge.Call("readSelectionText"));
            var paragraph = bridge.Call("readCurrentParagraph");
            Assert.Equal(1, paragraph["paragraphIndex"]);
            // The paragraph runs from 11 to 26: "Gamma[1] delta" is 14 characters plus 1 for its
            // mark, and the end includes that mark.
            Assert.Equal(11, paragraph["start"]);
            Assert.Equal(26, paragraph["end"]);

            var context = bridge.Call("readDocumentContext");
            Assert.Equal(3, context["paragraphCount"]);
            // The inserted citation has changed the document, so Word reports it as unsaved.
            Assert.False(context["saved"]);
            // The path is the folder holding the file, without the file name.
            Assert.Equal(Path.GetDirectoryName(bridge.FilePath), context["path"]);
            Assert.Equal(16, context["selectionStart"]);
            var first = context["paragraphs"][0];
            Assert.Equal("Alpha beta", first["text"]);
            // A paragraph opened from plain text carries the Normal style and is not a heading.
            Assert.Equal("Normal", first["style"]);
            Assert.False(first["is_heading"]);
        }

        [Fact]
        public void InsertsAndRewritesAnInlineCitationAndRefusesAPlacementChangeOrDuplicate()
        {
            var bridge = new Bridge("Alpha beta");
            string payload = Bridge.Payload(Tag1);
            // The superscript marker format shows up below as Font.Superscript equal to -1, which
            // is Word's true.
            var inserted = bridge.Call("insertCitationText", new { wordAnchorTag = Tag1, text = "[1]", insertionPosition = 5, markerFormat = "superscript", citationFieldData = payload });
            Assert.True(inserted["inserted"]);
            Assert.Equal("Alpha[1] beta\r", bridge.Text);
            // The insert wraps the marker in exactly one content control.
            Word.ContentControl control = bridge.Document.ContentControls.Cast<Word.ContentControl>().Single();
            Assert.Equal(-1, control.Range.Font.Superscript);
            var field = bridge.Call("readCitationFields")[0];
            // The field code is "ADDIN " followed by the payload unchanged.
            Assert.Equal("ADDIN " + payload, field["field_code"]);
            Assert.Equal("[1]", field["visible_text"]);

            // This call repeats the tag and gives no position, so the existing citation is
            // rewritten in place; without a marker format the superscript drops back to 0.
            var rewritten = bridge.Call("insertCitationText", new { wordAnchorTag = Tag1, renderedCitationText = "[2]", citationFieldData = payload });
            Assert.True(rewritten["replaced"]);
            Assert.Equal("Alpha[2] beta\r", bridge.Text);
            // The rewrite keeps a single field and adds no second one.
            Assert.Single(bridge.Call("readCitationFields"));
            Assert.Equal(0, control.Range.Font.Superscript);

            // Changing an inline citation to a footnote through insertCitationText is refused.
            Assert.Equal("word_write_failed", bridge.Error("insertCitationText", new { wordAnchorTag = Tag1, text = "[3]", renderMode = "footnote" }));
            // A second control with the same tag is placed over "Alpha"; with the tag now
            // duplicated, inserting under it is refused.
            bridge.Document.ContentControls.Add(Word.WdContentControlType.wdContentControlRichText, bridge.Document.Range(0, 5)).Tag = Tag1;
            Assert.Equal("word_write_failed", bridge.Error("insertCitationText", new { wordAnchorTag = Tag1, text = "[4]" }));
            // Neither refusal has changed the text.
            Assert.Equal("Alpha[2] beta\r", bridge.Text);
        }

        [Fact]
        public void FindsListsAndVerifiesCitations()
        {
            var bridge = new Bridge("Alpha beta");
            bridge.Call("insertCitationText", new { wordAnchorTag = Tag1, text = "[1]", insertionPosition = 5 });
            // The footnote at position 0 is inserted after the inline citation but sits before it
            // in the document.
            bridge.Call("insertCitationText", new { wordAnchorTag = Tag2, text = "[2]", renderedFootnoteText = "Smith 2020", renderMode = "footnote", insertionPosition = 0 });

            // Anchors are listed in document order, so Tag2 at 0 comes before Tag1.
            Assert.Equal(new[] { Tag2, Tag1 }, ((ArrayList)bridge.Call("listAnchors")).Cast<string>());
            Assert.Equal("[1]", bridge.Call("findAnchor", new { wordAnchorTag = Tag1 })["text"]);
            // For a footnote citation, findAnchor returns the note's body text rather than a
            // visible marker.
            Assert.Equal("Smith 2020", bridge.Call("findAnchor", new { wordAnchorTag = Tag2 })["text"]);
            // An unknown tag is reported as not found rather than as an error.
            Assert.False(bridge.Call("verifyCitationAnchor", new { wordAnchorTag = Bridge.Tag(3) })["found"]);
            Assert.Equal("footnote", bridge.Call("detectCitationRenderMode", new { wordAnchorTag = Tag2 })["renderMode"]);
            Assert.Equal("inline", bridge.Call("detectCitationRenderMode", new { wordAnchorTag = Tag1 })["renderMode"]);
            Assert.Equal("s1", bridge.Call("readDocumentSessionIdFromAnchors")["documentSessionId"]);
            Assert.True(bridge.Call("supportsWordNotes")["endnotes"]);
            // A new client id is "vsto_" followed by 32 lowercase hex digits.
            Assert.Matches("^vsto_[0-9a-f]{32}$", (string)bridge.Call("newAnchorClientId"));
            var identityOnly = bridge.Call("readCitationFields");
            // Neither insert passed citationFieldData, so no citation fields exist.
            Assert.Empty(identityOnly);
        }

        [Fact]
        public void SyncUpdatesExistingCitationsAndCountsMissingOnes()
        {
            var bridge = new Bridge("Alpha beta");
            bridge.Call("insertCitationText", new { wordAnchorTag = Tag1, text = "[1]", insertionPosition = 5 });
            bridge.Call("insertCitationText", new { wordAnchorTag = Tag2, text = "[2]", renderMode = "footnote", insertionPosition = 0 });
            // Entries may use camelCase or snake_case keys. Tag(9) is not in the document, so it
            // is counted as missing instead of failing the call.
            var result = bridge.Call("syncCitationControls", new
            {
                anchors = new object[]
                {
                    new { wordAnchorTag = Tag1, renderedCitationText = "[A]" },
                    new { wordAnchorTag = Tag2, rendered_citation_text = "[B]", rendered_footnote_text = "Note B" },
                    new { wordAnchorTag = Bridge.Tag(9), renderedCitationText = "[C]" },
                },
            });
            Assert.Equal(2, result["updated"]);
            Assert.Equal(1, result["missing"]);
            // The footnote reference mark sits at 0, and the inline marker now reads "[A]".
            Assert.Equal("\u0002Alpha[A] beta\r", bridge.Text);
            Assert.Equal("Note B", bridge.Call("findAnchor", new { wordAnchorTag = Tag2 })["text"]);
        }

        [Fact]
        public void SelectMovesWordsSelectionToTheCitation()
        {
            var bridge = new Bridge("Alpha beta");
            bridge.Call("insertCitationText", new { wordAnchorTag = Tag1, text = "[1]", insertionPosition = 5 });
            // Position 13 is the end of "Alpha[1] beta", counted after the inline marker was
            // added.
            bridge.Call("insertCitationText", new { wordAnchorTag = Tag2, text = "Note", renderMode = "endnote", insertionPosition = 13 });
            Assert.True(bridge.Call("selectCitationAnchor", new { wordAnchorTag = Tag1 })["selected"]);
            Assert.Equal("[1]", bridge.Application.Selection.Range.Text);
            bridge.Call("selectCitationAnchor", new { wordAnchorTag = Tag2 });
            Assert.Equal(13, bridge.Application.Selection.Range.Start);
            Assert.Equal("\u0002", bridge.Application.Selection.Range.Text);
            // The tag is recovered from whatever is currently selected.
            Assert.Equal(Tag2, bridge.Call("readSelectedAnchorTag")["wordAnchorTag"]);
            // Selecting an unknown tag reports selected false rather than an error.
            Assert.False(bridge.Call("selectCitationAnchor", new { wordAnchorTag = Bridge.Tag(7) })["selected"]);
        }

        [Fact]
        public void ConvertsBetweenInlineFootnoteAndEndnoteKeepingTheTag()
        {
            var bridge = new Bridge("Alpha beta");
            bridge.Call("insertCitationText", new { wordAnchorTag = Tag1, text = "[1]", insertionPosition = 5 });

            var toFootnote = bridge.Call("convertCitationAnchor", new { wordAnchorTag = Tag1, targetRenderMode = "footnote", renderedCitationText = "[1]", renderedFootnoteText = "Smith 2020" });
            Assert.True(toFootnote["converted"]);
            // The inline "[1]" is replaced by a note reference mark, and the note body holds the
            // footnote text.
            Assert.Equal("Alpha\u0002 beta\r", bridge.Text);
            Assert.Equal("Smith 2020", bridge.Call("findAnchor", new { wordAnchorTag = Tag1 })["text"]);

            bridge.Call("convertCitationAnchor", new { wordAnchorTag = Tag1, targetRenderMode = "endnote", renderedCitationText = "[1]", renderedFootnoteText = "Smith 2020" });
            Assert.Equal("Alpha\u0002 beta\r", bridge.Text);
            Assert.Equal("endnote", bridge.Call("detectCitationRenderMode", new { wordAnchorTag = Tag1 })["renderMode"]);
            // Converting to an endnote removes the footnote rather than leaving both.
            Assert.Empty(bridge.Document.Footnotes.Cast<object>());

            bridge.Call("convertCitationAnchor", new { wordAnchorTag = Tag1, targetRenderMode = "inline", renderedCitationText = "[1]" });
            // Back to inline, the "[1]" marker returns in the same place and the endnote is
            // removed.
            Assert.Equal("Alpha[1] beta\r", bridge.Text);
            Assert.Empty(bridge.Document.Endnotes.Cast<object>());
            // The tag survives all three conversions unchanged.
            Assert.Equal(new[] { Tag1 }, ((ArrayList)bridge.Call("listAnchors")).Cast<string>());
            // Converting an unknown tag fails, unlike verify and select, which report false.
            Assert.Equal("word_write_failed", bridge.Error("convertCitationAnchor", new { wordAnchorTag = Tag2, targetRenderMode = "footnote", renderedCitationText = "[2]" }));
        }

        [Fact]
        public void DeletesInlineAndNoteCitationsAndReportsOnesAlreadyGone()
        {
            var bridge = new Bridge("Alpha beta");
            bridge.Call("insertCitationText", new { wordAnchorTag = Tag1, text = "[1]", insertionPosition = 5 });
            bridge.Call("insertCitationText", new { wordAnchorTag = Tag2, text = "Note", renderMode = "footnote", insertionPosition = 0 });

            Assert.True(bridge.Call("deleteAnchor", new { wordAnchorTag = Tag1 })["deleted"]);
            Assert.True(bridge.Call("deleteAnchor", new { wordAnchorTag = Tag2 })["deleted"]);
            // Deleting the footnote citation removes its reference mark as well as the note.
            Assert.Equal("Alpha beta\r", bridge.Text);
            Assert.Empty(bridge.Document.Footnotes.Cast<object>());
            // Word leaves bookmarks whose names start with "_" out of enumeration unless
            // ShowHidden is set, so this check sees them all.
            bridge.Document.Bookmarks.ShowHidden = true;
            Assert.Empty(bridge.Document.Bookmarks.Cast<object>());
            // Deleting again is reported as already absent rather than as an error.
            Assert.True(bridge.Call("deleteAnchor", new { wordAnchorTag = Tag2 })["alreadyAbsent"]);
        }

        [Fact]
        public void CreatesReplacesFindsAndDeletesTheBibliography()
        {
            // The second, empty paragraph is where the block goes; the text below shows it
            // replaced.
            var bridge = new Bridge("Body", string.Empty);
            // The blank line is dropped and each "[n] " label is followed by a tab. Entry formats
            // apply by position: the first to [1], the second to [12].
            var created = bridge.Call("createOrReplaceBibliographyBlock", new
            {
                bibliographyBlockText = "References\n[1] Smith. Deep Learning.\n\n[12] Doe. Title here.",
                bibliographyLayout = new { hanging_indent = true, second_field_align = "flush", max_offset = 4 },
                bibliographyEntryFormats = new object[]
                {
                    new { italic_fragments = new[] { "Deep Learning" } },
                    new { format_spans = new object[] { new { text = "Title", occurrence = 0, formats = new[] { "italic", "bold" } } } },
                },
            });
            Assert.True(created["created"]);
            // Offsets: "References" starts at 5, the [1] entry at 16, so "Deep Learning" is 27–40;
            // the [12] entry starts at 42, so "Title" is 52–57.
            Assert.Equal("Body\rReferences\r[1]\tSmith. Deep Learning.\r[12]\tDoe. Title here.\r", bridge.Text);
            Word.Paragraphs paragraphs = bridge.Document.Paragraphs;
            Assert.Equal(-1, paragraphs[2].Range.Font.Bold);
            // The hanging indent gives each entry a left indent of 30 and a first-line indent of
            // -30, with one tab stop.
            Assert.Equal(30F, paragraphs[3].LeftIndent);
            Assert.Equal(-30F, paragraphs[3].FirstLineIndent);
            Assert.Equal(1, paragraphs[3].TabStops.Count);
            Assert.Equal(-1, bridge.Document.Range(27, 40).Font.Italic);
            // "Smith. " before the fragment stays upright; only the named fragment is italic.
            Assert.Equal(0, bridge.Document.Range(20, 27).Font.Italic);
            Assert.Equal(-1, bridge.Document.Range(52, 57).Font.Bold);
            Assert.Equal(-1, bridge.Document.Range(52, 57).Font.Italic);

            // The block is replaced and reported as updated. A bare "text" key is also accepted,
            // "\r\n\r\n" collapses to one break, and an entry without a label gets no tab.
            Assert.True(bridge.Call("createOrReplaceBibliographyBlock", new { text = "Refs\r\n\r\nA. Other." })["updated"]);
            Assert.Equal("Body\rRefs\rA. Other.\r", bridge.Text);
            Assert.True(bridge.Call("findBibliographyBlock")["found"]);
            Assert.Equal(1, bridge.Call("deleteBibliographyBlock")["deletedCount"]);
            // One block is deleted, and the empty paragraph that held it remains.
            Assert.Equal("Body\r\r", bridge.Text);

            // With the selection inside body text, creating a block is refused and, as the find
            // shows, nothing is written.
            bridge.Document.Range(0, 4).Select();
            Assert.Equal("word_write_failed", bridge.Error("createOrReplaceBibliographyBlock", new { text = "Refs" }));
            Assert.False(bridge.Call("findBibliographyBlock")["found"]);
        }

        [Fact]
        public void KeepsPerDocumentSettings()
        {
            var bridge = new Bridge("Alpha");
            Assert.False(bridge.Call("readDocumentLibraryBinding")["found"]);
            bridge.Call("saveDocumentLibraryBinding", new { projectId = "p1", documentSessionId = "s1" });
            Assert.Equal("p1", bridge.Call("readDocumentLibraryBinding")["projectId"]);
            // With nothing saved, the render mode reads as "inline".
            Assert.Equal("inline", bridge.Call("readCitationRenderModeSetting")["value"]);
            bridge.Call("saveCitationRenderModeSetting", new { value = "endnote" });
            Assert.Equal("endnote", bridge.Call("readCitationRenderModeSetting")["value"]);
            // Only known render modes are accepted; "sidenote" is refused.
            Assert.Equal("word_write_failed", bridge.Error("saveCitationRenderModeSetting", new { value = "sidenote" }));
            bridge.Call("saveCitationNoteGroupingSetting", new { value = "merged" });
            Assert.Equal("merged", bridge.Call("readCitationNoteGroupingSetting")["value"]);
            bridge.Call("saveCitationRecoveryJournal", new { value = "{\"pending\":[1]}" });
            Assert.Equal("{\"pending\":[1]}", bridge.Call("readCitationRecoveryJournal")["value"]);
            // The settings change the document in memory without saving it.
            Assert.False(bridge.Document.Saved);
        }

        [Fact]
        public void SavesAndReadsTheRegistrySnapshotInOneCustomXmlPart()
        {
            var bridge = new Bridge("Alpha");
            Assert.False(bridge.Call("readDocumentRegistrySnapshot")["found"]);
            // The first snapshot carries "<&>" to check that XML-special characters are stored;
            // the second save replaces it.
            bridge.Call("saveDocumentRegistrySnapshot", new { snapshotJson = "{\"a\":\"<&>\"}" });
            bridge.Call("saveDocumentRegistrySnapshot", new { snapshotJson = "{\"b\":2}" });
            Assert.Equal("{\"b\":2}", bridge.Call("readDocumentRegistrySnapshot")["snapshotJson"]);
            // Both saves share one custom XML part under the registry namespace.
            Assert.Equal(1, bridge.Document.CustomXMLParts.SelectByNamespace("urn:ixrelin:document-registry:v1").Count);
        }

        [Fact]
        public void WritesReadsAndPersistsDocumentIdentityV2()
        {
            var identity = new Dictionary<string, object>
            {
                { "managed_document_id", "d1" }, { "managed_document_branch_id", "b1" }, { "word_session_id", "w1" },
                { "version_id", "v1" }, { "registry_revision_id", "r1" }, { "binding_digest", new string('A', 64) },
            };
            // A new document has no file, so the identity can be written in memory but not saved
            // to disk.
            var unsaved = new Bridge();
            Assert.False(unsaved.Call("readDocumentIdentityV2")["found"]);
            unsaved.Call("writeDocumentIdentityV2UploadMarker", new { identity });
            // The 64 'A' digest is read back in lowercase.
            Assert.Equal(new string('a', 64), unsaved.Call("readDocumentIdentityV2")["binding_digest"]);
            Assert.Equal("document_save_required", unsaved.Call("persistDocumentIdentityV2", new { identity })["state"]);

            var onDisk = new Bridge("Alpha");
            Assert.Equal("document_saved", onDisk.Call("persistDocumentIdentityV2", new { identity })["state"]);
            // On a document with a file, persisting the identity also saves it.
            Assert.True(onDisk.Document.Saved);
            Assert.Equal("d1", onDisk.Call("readDocumentIdentityV2")["managed_document_id"]);
            identity["binding_digest"] = "xyz";
            // A digest that is not 64 hex characters is refused.
            Assert.Equal("word_write_failed", onDisk.Error("writeDocumentIdentityV2UploadMarker", new { identity }));
        }

        [Fact]
        public void SavesTheDocumentAndReadsItsFile()
        {
            // A new document has no file, so saving it needs the user to act.
            Assert.Equal("user_action_required", new Bridge().Call("saveWordDocument")["saveResult"]);
            var bridge = new Bridge("Alpha beta");
            bridge.Call("insertCitationText", new { wordAnchorTag = Tag1, text = "[1]", insertionPosition = 5 });
            // While the insert is still unsaved, reading the file fails.
            Assert.Equal("word_read_failed", bridge.Error("readCompressedDocumentFile"));
            Assert.Equal("saved", bridge.Call("saveWordDocument")["saveResult"]);
            byte[] bytes = File.ReadAllBytes(bridge.FilePath);
            // The file keeps its plain-text form, so only the visible text and a "\n" ending are
            // written.
            Assert.Equal("Alpha[1] beta\n", System.Text.Encoding.UTF8.GetString(bytes));
            // The reply carries the file's bytes as base64, their count and a lowercase hex
            // SHA-256, each checked against the bytes on disk.
            var file = bridge.Call("readCompressedDocumentFile");
            Assert.Equal(Convert.ToBase64String(bytes), file["base64"]);
            Assert.Equal(bytes.Length, file["size"]);
            using (SHA256 hash = SHA256.Create())
            {
                Assert.Equal(BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant(), file["sha256"]);
            }
        }
    }
}
