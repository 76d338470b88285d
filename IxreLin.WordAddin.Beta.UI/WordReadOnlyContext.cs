/*
 * Exposes the active Word document, its selection and its paragraphs to a caller that passes
 * parameters as string-keyed dictionaries and gets dictionaries or anonymous objects back. It can
 * also insert, rewrite, convert, select and delete tagged citations. A citation lives either in a
 * rich-text content control in the body, or in a footnote or endnote that is found through a
 * hidden bookmark on its reference mark or through an ADDIN field in its body. It also keeps a
 * formatted bibliography block, and stores the library binding, render settings, the V2 identity,
 * a recovery journal and a registry snapshot inside the document. Every mutating entry point first
 * calls EnsureCoreWriteEnabled and RequireWritableDocument. Every entry point that takes a tag
 * checks, before changing anything, that the tag matches at most one content control or note.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml;
using IxreLin.WordHost.Bridge;
using Office = Microsoft.Office.Core;
using Word = Microsoft.Office.Interop.Word;

namespace IxreLin.WordAddin.Beta.UI
{
    internal sealed partial class WordReadOnlyContext : IWordCoreWriteContext, IWordReadOnlyContext
    {
        /// <summary>
        /// Citation anchor tags have the form prefix + session + ":anchor_" + number.
        /// IsCitationAnchorTag tests for this prefix before it applies the full pattern, and
        /// SessionIdFromCitationAnchorTag skips exactly this many characters to reach the session.
        /// </summary>
        private const string CitationAnchorPrefix = "citation-agent:";
        /// <summary>
        /// Bookmark names for note citations start with this prefix when the session fits Word's
        /// 40-character bookmark limit. Long worddoc_ sessions use the packed "_c_" form instead. A
        /// leading underscore makes a Word bookmark hidden, which is why CitationBookmarkTags turns
        /// ShowHidden on while it scans.
        /// </summary>
        private const string CitationNoteBookmarkPrefix = "_caf_";
        /// <summary>
        /// The marker opens with U+2063, an invisible separator, and CitationNoteBodyMarker closes
        /// it with another. This lets a tag embedded in note text be located and cut off by
        /// CitationAnchorTagFromNoteBody and VisibleCitationNoteText.
        /// </summary>
        private const string CitationNoteBodyMarkerPrefix = "\u2063citation-agent-footnote:";
        private const string BibliographyTag = "citation-agent:references";
        /// <summary>
        /// These names key Word document variables, which are stored inside the document file. They
        /// are read and written only through ReadDocumentVariable and WriteDocumentVariable,
        /// matched by exact ordinal name.
        /// </summary>
        private const string DocumentLibraryProjectVariable = "IxreLinLibraryProjectV1";
        private const string DocumentLibrarySessionVariable = "IxreLinLibrarySessionV1";
        private const string CitationRenderModeVariable = "IxreLinCitationRenderModeV1";
        private const string CitationNoteGroupingVariable = "IxreLinCitationNoteGroupingV1";
        private const string CitationRecoveryJournalVariable = "IxreLinCitationRecoveryV1";
        /// <summary>
        /// The namespace identifies the single custom XML part holding the registry snapshot. Both
        /// reading and saving throw if more than one part carries it.
        /// </summary>
        private const string DocumentRegistryXmlNamespace =
            "urn:ixrelin:document-registry:v1";
        private const string DocumentRegistryXmlRoot = "registry";
        /// <summary>
        /// The limit is measured in UTF-8 bytes of the JSON: 5 × 1024 × 1024 = 5,242,880. The
        /// stored XML wrapper is allowed up to twice this on read.
        /// </summary>
        private const int DocumentRegistrySnapshotMaxBytes = 5 * 1024 * 1024;
        /// <summary>
        /// These six variables hold the V2 identity. WriteDocumentIdentityV2 writes them as a set
        /// and ReadDocumentIdentityV2 reads them back; an empty managed id means no identity was
        /// found.
        /// </summary>
        private const string DocumentIdentityManagedIdVariable = "IxreLinManagedDocumentIdV2";
        private const string DocumentIdentityBranchIdVariable = "IxreLinManagedDocumentBranchIdV2";
        private const string DocumentIdentityWordSessionIdVariable = "IxreLinManagedWordSessionIdV2";
        private const string DocumentIdentityVersionIdVariable = "IxreLinManagedVersionIdV2";
        private const string DocumentIdentityRegistryRevisionIdVariable =
            "IxreLinManagedRegistryRevisionIdV2";
        private const string DocumentIdentityBindingDigestVariable =
            "IxreLinManagedBindingDigestV2";
        /// <summary>
        /// Bibliography measurements are in points. The hanging indent is the default, the line
        /// height is multiplied by the line_spacing ratio, and the character width turns max_offset
        /// into a tab stop position.
        /// </summary>
        private const float BibliographyHangingIndentPoints = 21.3F;
        private const float BibliographyLineSpacingPoints = 12F;
        private const float BibliographyCharacterWidthPoints = 6F;
        /// <summary>
        /// A citation payload is a keyword, whitespace, "v1:" and a base64url body with no padding.
        /// The pattern gates incoming citationFieldData and is also used to recognise field codes
        /// already in the document.
        /// </summary>
        private static readonly Regex CitationFieldDataPattern = new Regex(
            "^IXRELIN_CITATION\\s+v1:[A-Za-z0-9_-]+$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Note identity fields use the same shape under their own keyword.
        /// CitationAnchorTagFromFieldData accepts either form, and IxreLinCitationFieldCode
        /// accepts only the citation form.
        /// </summary>
        private static readonly Regex CitationNoteIdentityFieldDataPattern = new Regex(
            "^IXRELIN_NOTE_ID\\s+v1:[A-Za-z0-9_-]+$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Example of a match: "citation-agent:worddoc_ab12:anchor_7". The session is 1–120
        /// characters from the base64url alphabet, and the anchor number is one or more digits.
        /// </summary>
        private static readonly Regex CitationAnchorTagPattern = new Regex(
            "^citation-agent:[A-Za-z0-9_-]{1,120}:anchor_[0-9]+$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// The Word application is the only shared state. Every call looks up the active document
        /// and the selection again rather than caching them.
        /// </summary>
        private readonly Word.Application application;
        /// <summary>
        /// When false, every mutating entry point throws at EnsureCoreWriteEnabled before it reads
        /// parameters or touches the document.
        /// </summary>
        private readonly bool coreWriteEnabled;

        /// <summary>
        /// Write access defaults to off, so an instance is read-only unless it is constructed with
        /// coreWriteEnabled set to true.
        /// </summary>
        public WordReadOnlyContext(Word.Application application, bool coreWriteEnabled = false)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            this.coreWriteEnabled = coreWriteEnabled;
        }

        /// <summary>
        /// hasDocument comes from TryGetActiveDocument, and the document it returns is discarded.
        /// read_only and mode are both derived from the single coreWriteEnabled flag.
        /// </summary>
        public object Ready()
        {
            return new
            {
                host = "Microsoft Word",
                hostVersion = application.Version,
                contract = BridgeContract.Name,
                mode = coreWriteEnabled ? "core_write_beta" : "read_only",
                read_only = !coreWriteEnabled,
                coreWriteEnabled = coreWriteEnabled,
                hasDocument = TryGetActiveDocument(out _),
            };
        }

        public object ReadSelection()
        {
            Word.Selection selection = application.Selection;
            if (selection == null || selection.Range == null)
            {
                throw new InvalidOperationException("No active Word selection is available.");
            }

            Word.Range selectionRange = selection.Range;
            // Word collections are 1-based, so Paragraphs[1] is the paragraph where the selection
            // begins, even when the selection spans several paragraphs.
            Word.Range paragraph = selectionRange.Paragraphs[1].Range;
            Word.Document activeDocument = RequireDocument();
            // BuildDocumentContext walks every paragraph of the document, so the cost of this call
            // grows with document length.
            object documentContext = BuildDocumentContext(activeDocument);
            int paragraphIndex = FindParagraphIndex(
                activeDocument,
                paragraph.Start,
                paragraph.End);
            // text and selectedText carry the same normalized value. collapsed is true when start
            // equals end, meaning a bare cursor.
            return new
            {
                text = NormalizeText(selectionRange.Text),
                selectedText = NormalizeText(selectionRange.Text),
                paragraphContext = NormalizeText(paragraph.Text),
                currentParagraphIndex = paragraphIndex,
                documentContext = documentContext,
                start = selectionRange.Start,
                end = selectionRange.End,
                storyType = selectionRange.StoryType.ToString(),
                collapsed = selectionRange.Start == selectionRange.End,
            };
        }

        public string ReadSelectionText()
        {
            return NormalizeText(RequireSelectionRange().Text);
        }

        /// <summary>
        /// Returns the same selection fields as ReadSelection but skips the paragraph lookup and
        /// the whole-document context, so its cost does not depend on document size.
        /// </summary>
        public object ReadSelectionSnapshot()
        {
            Word.Range range = RequireSelectionRange();
            return new
            {
                text = NormalizeText(range.Text),
                selectedText = NormalizeText(range.Text),
                start = range.Start,
                end = range.End,
                storyType = range.StoryType.ToString(),
                collapsed = range.Start == range.End,
            };
        }

        public object ReadCurrentParagraph()
        {
            Word.Range paragraph = RequireSelectionRange().Paragraphs[1].Range;
            // The index is zero-based over document.Paragraphs. It is -1 when no paragraph in the
            // document's main collection contains the selection's paragraph.
            int paragraphIndex = FindParagraphIndex(
                RequireDocument(),
                paragraph.Start,
                paragraph.End);
            return new
            {
                text = NormalizeText(paragraph.Text),
                paragraphIndex = paragraphIndex,
                start = paragraph.Start,
                end = paragraph.End,
                storyType = paragraph.StoryType.ToString(),
            };
        }

        /// <summary>
        /// With no document open this returns only hasDocument false instead of throwing. Once a
        /// document exists, a missing selection still throws from RequireSelectionRange.
        /// </summary>
        public object ReadDocumentContext()
        {
            Word.Document document;
            if (!TryGetActiveDocument(out document))
            {
                return new
                {
                    hasDocument = false,
                };
            }

            Word.Range selection = RequireSelectionRange();
            Dictionary<string, object> context = BuildDocumentContext(document);
            context["hasDocument"] = true;
            context["name"] = document.Name;
            context["path"] = document.Path;
            context["readOnly"] = document.ReadOnly;
            context["saved"] = document.Saved;
            context["paragraphCount"] = document.Paragraphs.Count;
            context["selectionStart"] = selection.Start;
            context["selectionEnd"] = selection.End;
            context["storyType"] = selection.StoryType.ToString();
            return context;
        }

        /// <summary>
        /// Writes one citation for a tag. If a content control or note already carries the tag, its
        /// text is rewritten in place. Otherwise a new inline control, footnote or endnote is
        /// created in the main body at the requested position or at the selection end.
        /// </summary>
        public object InsertCitationText(Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            Word.Document document = RequireWritableDocument();
            string renderedCitationText = OptionalString(
                parameters,
                "renderedCitationText",
                4000);
            if (string.IsNullOrEmpty(renderedCitationText))
            {
                // When renderedCitationText is absent or blank, the "text" key is accepted
                // instead.
                renderedCitationText = OptionalString(parameters, "text", 4000);
            }
            string renderedFootnoteText = OptionalString(
                parameters,
                "renderedFootnoteText",
                20000);
            string citationFieldData = OptionalCitationFieldData(parameters);
            string wordAnchorTag = RequiredCitationAnchorTag(parameters);
            string markerFormat = OptionalString(parameters, "markerFormat", 40);
            string renderMode = OptionalString(parameters, "renderMode", 40);
            if (string.IsNullOrEmpty(renderMode))
            {
                renderMode = "inline";
            }
            if (
                renderMode != "inline" &&
                renderMode != "footnote" &&
                renderMode != "endnote")
            {
                throw new InvalidOperationException("Unsupported citation render mode.");
            }
            // An empty markerFormat is allowed. ApplyMarkerFormat treats it like "normal", leaving
            // superscript off.
            if (markerFormat != string.Empty &&
                markerFormat != "normal" &&
                markerFormat != "superscript")
            {
                throw new InvalidOperationException("Unsupported inline citation marker format.");
            }
            // Note modes prefer the longer footnote text. For example, renderMode "footnote" with
            // renderedFootnoteText empty and renderedCitationText "[3]" writes "[3]" into the note
            // body.
            string displayText = renderMode == "inline"
                ? renderedCitationText
                : string.IsNullOrEmpty(renderedFootnoteText)
                    ? renderedCitationText
                    : renderedFootnoteText;
            if (string.IsNullOrEmpty(displayText))
            {
                throw new InvalidOperationException("Missing rendered citation text.");
            }

            List<Word.ContentControl> existing = CitationControlsByTag(document, wordAnchorTag);
            CitationNoteAnchor existingNote = CitationNoteAnchorByTag(document, wordAnchorTag);
            // A tag must identify at most one anchor across content controls and notes together.
            // The count is checked before any write, so a duplicate leaves the document untouched.
            if (existing.Count + (existingNote == null ? 0 : 1) > 1)
            {
                throw new InvalidOperationException("Duplicate Word citation anchors were detected; no mutation was performed.");
            }
            if (existing.Count == 1)
            {
                Word.ContentControl replacement = existing[0];
                // A placement change is never made here; ConvertCitationAnchor owns moving between
                // inline and note forms, and it keeps the tag unique while it does so.
                if (!string.Equals(
                    RenderModeForControl(replacement),
                    renderMode,
                    StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("The existing Word anchor uses a different placement mode; run conversion first.");
                }
                WriteCitationFieldOrText(
                    replacement.Range,
                    displayText,
                    citationFieldData);
                if (renderMode == "inline")
                {
                    // Only body controls get marker formatting. Text inside a note keeps whatever
                    // formatting the note body has.
                    ApplyMarkerFormat(replacement.Range, markerFormat);
                }
                return new Dictionary<string, object>
                {
                    { "inserted", false },
                    { "replaced", true },
                    { "wordAnchorTag", wordAnchorTag },
                    { "renderedCitationText", displayText },
                    { "renderMode", renderMode },
                };
            }
            if (existingNote != null)
            {
                if (!string.Equals(
                    existingNote.RenderMode,
                    renderMode,
                    StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("The existing Word anchor uses a different placement mode; run conversion first.");
                }
                // WriteCitationNoteBody also recreates the reference-mark bookmark if it has gone
                // missing, so replacing a note's text can add a bookmark as a side effect.
                WriteCitationNoteBody(
                    document,
                    existingNote,
                    wordAnchorTag,
                    displayText,
                    citationFieldData);
                return new Dictionary<string, object>
                {
                    { "inserted", false },
                    { "replaced", true },
                    { "wordAnchorTag", wordAnchorTag },
                    { "renderedCitationText", displayText },
                    { "renderMode", renderMode },
                };
            }

            Word.Range selection = RequireSelectionRange();
            // New anchors are placed only in the main text story. A cursor inside a footnote,
            // header or text box fails here before anything is inserted.
            if (selection.StoryType != Word.WdStoryType.wdMainTextStory)
            {
                throw new InvalidOperationException("IxreLin core write currently supports the main document body only.");
            }
            // An explicit nonnegative insertionPosition wins. Otherwise the selection end is used,
            // clamped by SelectionInsertionPosition. The insert helpers clamp either value again
            // into the body.
            int insertionPosition = OptionalNonnegativeInt(
                parameters,
                "insertionPosition") ?? SelectionInsertionPosition(document, selection);
            if (renderMode == "footnote" || renderMode == "endnote")
            {
                InsertNoteAtPosition(
                    document,
                    insertionPosition,
                    displayText,
                    wordAnchorTag,
                    renderMode,
                    citationFieldData);
                return new Dictionary<string, object>
                {
                    { "inserted", true },
                    { "replaced", false },
                    { "wordAnchorTag", wordAnchorTag },
                    { "renderedCitationText", displayText },
                    { "renderMode", renderMode },
                };
            }
            InsertInlineAtPosition(
                document,
                insertionPosition,
                displayText,
                wordAnchorTag,
                markerFormat,
                citationFieldData);
            return new Dictionary<string, object>
            {
                { "inserted", true },
                { "replaced", false },
                { "wordAnchorTag", wordAnchorTag },
                { "renderedCitationText", displayText },
                { "renderMode", renderMode },
            };
        }

        /// <summary>
        /// Throws on duplicates, unlike VerifyCitationAnchor. For a note, text is the note body
        /// with any embedded tag marker removed.
        /// </summary>
        public object FindAnchor(Dictionary<string, object> parameters)
        {
            string wordAnchorTag = RequiredCitationAnchorTag(parameters);
            Word.Document document = RequireDocument();
            List<Word.ContentControl> matches = CitationControlsByTag(document, wordAnchorTag);
            CitationNoteAnchor noteMatch = CitationNoteAnchorByTag(document, wordAnchorTag);
            if (matches.Count + (noteMatch == null ? 0 : 1) > 1)
            {
                throw new InvalidOperationException("Duplicate Word citation anchors were detected.");
            }
            return new Dictionary<string, object>
            {
                { "found", matches.Count == 1 || noteMatch != null },
                { "wordAnchorTag", wordAnchorTag },
                { "duplicateCount", Math.Max(0, matches.Count + (noteMatch == null ? 0 : 1) - 1) },
                {
                    "text",
                    matches.Count == 1
                        ? NormalizeText(matches[0].Range.Text)
                        : noteMatch == null
                            ? string.Empty
                            : NormalizeText(VisibleCitationNoteText(noteMatch.Body.Text))
                },
            };
        }

        /// <summary>
        /// Collects tags from citation content controls and from note anchors: bookmarks, note
        /// fields and body markers. Each tag is keyed by its body position and sorted, and the
        /// first occurrence of each tag is kept. The result is a document-order list with no
        /// repeats, even when one note is found by several routes.
        /// </summary>
        public object ListAnchors(Dictionary<string, object> parameters)
        {
            Word.Document document = RequireDocument();
            var ordered = new List<KeyValuePair<int, string>>();
            foreach (Word.ContentControl control in AllCitationContentControls(document))
            {
                string tag = control.Tag ?? string.Empty;
                if (!IsCitationAnchorTag(tag))
                {
                    continue;
                }
                // A control inside a note is positioned at its note's reference mark, not at its
                // own offset in the note story, so its position is comparable with body positions.
                ordered.Add(new KeyValuePair<int, string>(
                    DocumentPositionForControl(document, control),
                    tag));
            }
            ordered.AddRange(CitationBookmarkTags(document));
            // List.Sort is not stable, so two tags at the same position may come out in either
            // order.
            ordered.Sort((left, right) => left.Key.CompareTo(right.Key));
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<int, string> item in ordered)
            {
                if (seen.Add(item.Value))
                {
                    result.Add(item.Value);
                }
            }
            return result;
        }

        public object ReadCitationFields(Dictionary<string, object> parameters)
        {
            Word.Document document = RequireDocument();
            var result = new List<Dictionary<string, object>>();
            // Anchors are revisited in ListAnchors order, and tags that now resolve to zero or
            // several anchors are skipped rather than reported.
            foreach (string tag in ListAnchors(parameters) as List<string> ?? new List<string>())
            {
                List<Word.ContentControl> controls = CitationControlsByTag(document, tag);
                CitationNoteAnchor note = CitationNoteAnchorByTag(document, tag);
                if (controls.Count + (note == null ? 0 : 1) != 1)
                {
                    continue;
                }
                string renderMode = controls.Count == 1
                    ? "inline"
                    : note.RenderMode;
                Word.Range targetRange = controls.Count == 1
                    ? controls[0].Range
                    : note.Body;
                // Only a IxreLin citation payload counts here. A note that carries just an
                // identity field yields an empty code and is left out of the result.
                string citationCode = IxreLinCitationFieldCode(targetRange);
                if (citationCode == string.Empty)
                {
                    continue;
                }
                // ordinal is the position in this result list, so skipped tags leave no gaps in
                // the numbering.
                result.Add(new Dictionary<string, object>
                {
                    { "ordinal", result.Count },
                    { "word_anchor_tag", tag },
                    { "render_mode", renderMode },
                    {
                        "host_kind",
                        renderMode == "inline"
                            ? "inline_content_control"
                            : renderMode + "_bookmark"
                    },
                    { "field_code", citationCode },
                    {
                        "visible_text",
                        controls.Count == 1
                            ? NormalizeText(controls[0].Range.Text)
                            : NormalizeText(VisibleCitationNoteText(note.Body.Text))
                    },
                });
            }
            return result;
        }

        public object DeleteAnchor(Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            Word.Document document = RequireWritableDocument();
            string wordAnchorTag = RequiredCitationAnchorTag(parameters);
            List<Word.ContentControl> matches = CitationControlsByTag(document, wordAnchorTag);
            CitationNoteAnchor noteMatch = CitationNoteAnchorByTag(document, wordAnchorTag);
            if (matches.Count + (noteMatch == null ? 0 : 1) > 1)
            {
                throw new InvalidOperationException("Duplicate Word citation anchors were detected; no mutation was performed.");
            }
            // Deleting a tag that is already gone succeeds with alreadyAbsent true, so a repeated
            // delete is harmless.
            if (matches.Count == 0 && noteMatch == null)
            {
                return new Dictionary<string, object>
                {
                    { "deleted", false },
                    { "alreadyAbsent", true },
                    { "wordAnchorTag", wordAnchorTag },
                };
            }
            if (noteMatch != null)
            {
                // The bookmark is removed before the note it sits on, so no tagged bookmark is
                // left behind if the note deletion then throws.
                DeleteCitationNoteBookmark(document, wordAnchorTag);
                noteMatch.Delete();
            }
            else
            {
                // DeleteManagedAnchor removes the whole footnote or endnote when the control sits
                // inside one, and otherwise deletes the control along with its contents.
                DeleteManagedAnchor(document, matches[0]);
            }
            return new Dictionary<string, object>
            {
                { "deleted", true },
                { "alreadyAbsent", false },
                { "wordAnchorTag", wordAnchorTag },
            };
        }

        /// <summary>
        /// Reports duplicates through duplicateCount instead of throwing, so callers can inspect a
        /// document that the mutating calls would refuse.
        /// </summary>
        public object VerifyCitationAnchor(Dictionary<string, object> parameters)
        {
            string wordAnchorTag = RequiredCitationAnchorTag(parameters);
            Word.Document document = RequireDocument();
            List<Word.ContentControl> matches = CitationControlsByTag(document, wordAnchorTag);
            CitationNoteAnchor noteMatch = CitationNoteAnchorByTag(document, wordAnchorTag);
            return new Dictionary<string, object>
            {
                { "found", matches.Count == 1 || noteMatch != null },
                { "duplicateCount", Math.Max(0, matches.Count + (noteMatch == null ? 0 : 1) - 1) },
                { "wordAnchorTag", wordAnchorTag },
            };
        }

        /// <summary>
        /// Inline controls match when the selection lies wholly inside them in the same story.
        /// Controls in notes match when the selection touches their reference mark. Bookmarked
        /// notes are then tried the same way. The first hit wins.
        /// </summary>
        public object ReadSelectedAnchorTag()
        {
            Word.Range selection = RequireSelectionRange();
            Word.Document document = RequireDocument();
            foreach (Word.ContentControl control in AllCitationContentControls(document))
            {
                if (!IsCitationAnchorTag(control.Tag))
                {
                    continue;
                }
                Word.Range controlRange = control.Range;
                if (selection.StoryType == controlRange.StoryType &&
                    selection.Start >= controlRange.Start &&
                    selection.End <= controlRange.End)
                {
                    return new Dictionary<string, object>
                    {
                        { "found", true },
                        { "wordAnchorTag", control.Tag },
                    };
                }
                Word.Range reference = ReferenceRangeForControl(document, control);
                // RangesOverlap uses inclusive ends, so a cursor placed just after a reference
                // mark still selects that citation.
                if (reference != null &&
                    selection.StoryType == reference.StoryType &&
                    selection.Start <= reference.End &&
                    selection.End >= reference.Start)
                {
                    return new Dictionary<string, object>
                    {
                        { "found", true },
                        { "wordAnchorTag", control.Tag },
                    };
                }
            }
            // CitationBookmarkTags can return one tag several times. Each repeat resolves to the
            // same note, so the first match is what counts.
            foreach (KeyValuePair<int, string> item in CitationBookmarkTags(document))
            {
                CitationNoteAnchor note = CitationNoteAnchorByTag(document, item.Value);
                Word.Range reference = note == null ? null : note.Reference;
                if (reference != null &&
                    selection.StoryType == reference.StoryType &&
                    selection.Start <= reference.End &&
                    selection.End >= reference.Start)
                {
                    return new Dictionary<string, object>
                    {
                        { "found", true },
                        { "wordAnchorTag", item.Value },
                    };
                }
            }
            return new Dictionary<string, object>
            {
                { "found", false },
                { "wordAnchorTag", string.Empty },
            };
        }

        public object SupportsWordNotes()
        {
            return new Dictionary<string, object>
            {
                { "supported", true },
                { "footnotes", true },
                { "endnotes", true },
            };
        }

        public object DetectCitationRenderMode(Dictionary<string, object> parameters)
        {
            string wordAnchorTag = RequiredCitationAnchorTag(parameters);
            Word.Document document = RequireDocument();
            List<Word.ContentControl> matches = CitationControlsByTag(document, wordAnchorTag);
            CitationNoteAnchor noteMatch = CitationNoteAnchorByTag(document, wordAnchorTag);
            if (matches.Count + (noteMatch == null ? 0 : 1) > 1)
            {
                throw new InvalidOperationException("Duplicate Word citation anchors were detected.");
            }
            return new Dictionary<string, object>
            {
                { "found", matches.Count == 1 || noteMatch != null },
                { "wordAnchorTag", wordAnchorTag },
                {
                    "renderMode",
                    matches.Count == 1
                        ? RenderModeForControl(matches[0])
                        : noteMatch == null
                            ? string.Empty
                            : noteMatch.RenderMode
                },
            };
        }

        public object ReadDocumentLibraryBinding()
        {
            Word.Document document;
            if (!TryGetActiveDocument(out document))
            {
                return new Dictionary<string, object>
                {
                    { "found", false },
                    { "hasDocument", false },
                };
            }
            // Missing variables read back as empty strings. found depends only on the project id,
            // so a binding with a session id but no project id reads as not found.
            string projectId = ReadDocumentVariable(
                document,
                DocumentLibraryProjectVariable);
            string documentSessionId = ReadDocumentVariable(
                document,
                DocumentLibrarySessionVariable);
            return new Dictionary<string, object>
            {
                { "found", projectId != string.Empty },
                { "projectId", projectId },
                { "documentSessionId", documentSessionId },
            };
        }

        public object SaveDocumentLibraryBinding(Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            Word.Document document = RequireWritableDocument();
            // projectId is limited to 500 characters and documentSessionId to 180. Both are
            // required, and both must be present before either variable is written.
            string projectId = RequiredString(parameters, "projectId", null, 500);
            string documentSessionId = RequiredString(
                parameters,
                "documentSessionId",
                null,
                180);
            WriteDocumentVariable(document, DocumentLibraryProjectVariable, projectId);
            WriteDocumentVariable(document, DocumentLibrarySessionVariable, documentSessionId);
            // documentSaved reports Word's Saved flag after the write. Changing a variable
            // normally marks the document dirty, so this tells the caller that a save is still
            // pending.
            return new Dictionary<string, object>
            {
                { "saved", true },
                { "projectId", projectId },
                { "documentSessionId", documentSessionId },
                { "documentSaved", document.Saved },
            };
        }

        public object ReadDocumentIdentityV2()
        {
            Word.Document document;
            if (!TryGetActiveDocument(out document))
            {
                return new Dictionary<string, object>
                {
                    { "found", false },
                    { "hasDocument", false },
                };
            }

            string managedDocumentId = ReadDocumentVariable(
                document,
                DocumentIdentityManagedIdVariable);
            // An empty managed document id alone decides that no identity exists. The other five
            // variables are only read when it is set.
            if (managedDocumentId == string.Empty)
            {
                return new Dictionary<string, object>
                {
                    { "found", false },
                };
            }

            return new Dictionary<string, object>
            {
                { "found", true },
                { "schema_version", 2 },
                { "managed_document_id", managedDocumentId },
                {
                    "managed_document_branch_id",
                    ReadDocumentVariable(document, DocumentIdentityBranchIdVariable)
                },
                {
                    "word_session_id",
                    ReadDocumentVariable(document, DocumentIdentityWordSessionIdVariable)
                },
                {
                    "version_id",
                    ReadDocumentVariable(document, DocumentIdentityVersionIdVariable)
                },
                {
                    "registry_revision_id",
                    ReadDocumentVariable(
                        document,
                        DocumentIdentityRegistryRevisionIdVariable)
                },
                {
                    "binding_digest",
                    ReadDocumentVariable(document, DocumentIdentityBindingDigestVariable)
                },
            };
        }

        public object SaveWordDocument()
        {
            EnsureCoreWriteEnabled();
            Word.Document document = RequireWritableDocument();
            // An empty Path means the document has never been saved to disk. Save would then open
            // a dialog, so the call reports that user action is required instead.
            if (string.IsNullOrWhiteSpace(document.Path))
            {
                return new Dictionary<string, object>
                {
                    { "saveResult", "user_action_required" },
                };
            }
            try
            {
                document.Save();
                // Save can return without throwing and still leave the document dirty. The Saved
                // flag is read afterwards to decide between saved and failed.
                return new Dictionary<string, object>
                {
                    { "saveResult", document.Saved ? "saved" : "failed" },
                };
            }
            catch
            {
                return new Dictionary<string, object>
                {
                    { "saveResult", "failed" },
                };
            }
        }

        /// <summary>
        /// Writes the identity variables without saving. documentSaved tells the caller whether a
        /// save is still needed to make them durable.
        /// </summary>
        public object WriteDocumentIdentityV2UploadMarker(
            Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            Word.Document document = RequireWritableDocument();
            Dictionary<string, object> identity = RequiredDictionary(
                parameters,
                "identity");
            WriteDocumentIdentityV2(document, identity);
            return new Dictionary<string, object>
            {
                { "written", true },
                { "documentSaved", document.Saved },
            };
        }

        /// <summary>
        /// Writes the identity and then tries to save. The returned state separates a never-saved
        /// document, a successful save and a retryable failure, and the identity given is always
        /// echoed back.
        /// </summary>
        public object PersistDocumentIdentityV2(
            Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            Word.Document document = RequireWritableDocument();
            Dictionary<string, object> identity = RequiredDictionary(
                parameters,
                "identity");
            WriteDocumentIdentityV2(document, identity);
            if (string.IsNullOrWhiteSpace(document.Path))
            {
                return new Dictionary<string, object>
                {
                    { "state", "document_save_required" },
                    { "save_result", "user_action_required" },
                    { "identity", identity },
                };
            }
            try
            {
                document.Save();
                string state = document.Saved
                    ? "document_saved"
                    : "save_failed_retryable";
                return new Dictionary<string, object>
                {
                    { "state", state },
                    { "save_result", document.Saved ? "saved" : "failed" },
                    { "identity", identity },
                };
            }
            catch
            {
                return new Dictionary<string, object>
                {
                    { "state", "save_failed_retryable" },
                    { "save_result", "failed" },
                    { "identity", identity },
                };
            }
        }

        /// <summary>
        /// Refuses an unsaved document so the bytes read from disk match what Word is showing.
        /// Returns the file as base64 with its length and a lowercase hex SHA-256 with no
        /// separators, 64 characters long.
        /// </summary>
        public object ReadCompressedDocumentFile()
        {
            Word.Document document = RequireDocument();
            if (!document.Saved)
            {
                throw new InvalidOperationException(
                    "Save the Word document before creating a managed backup.");
            }
            string path = document.FullName;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new InvalidOperationException(
                    "The current Word document does not have a readable DOCX file.");
            }
            // Word keeps the open document's file with write access, so it is read with ReadWrite
            // sharing; File.ReadAllBytes would fail with a sharing violation.
            byte[] bytes;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                bytes = memory.ToArray();
            }
            string sha256;
            using (SHA256 hash = SHA256.Create())
            {
                sha256 = BitConverter
                    .ToString(hash.ComputeHash(bytes))
                    .Replace("-", string.Empty)
                    .ToLowerInvariant();
            }
            return new Dictionary<string, object>
            {
                { "base64", Convert.ToBase64String(bytes) },
                { "sha256", sha256 },
                { "size", bytes.Length },
            };
        }

        public object ReadCitationRenderModeSetting()
        {
            Word.Document document;
            if (!TryGetActiveDocument(out document))
            {
                return new Dictionary<string, object>
                {
                    { "value", "inline" },
                    { "hasDocument", false },
                };
            }
            // Anything other than "footnote" or "endnote", including a missing variable, reads
            // back as "inline".
            string value = ReadDocumentVariable(document, CitationRenderModeVariable);
            if (value != "footnote" && value != "endnote")
            {
                value = "inline";
            }
            return new Dictionary<string, object>
            {
                { "value", value },
            };
        }

        public object SaveCitationRenderModeSetting(Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            Word.Document document = RequireWritableDocument();
            // Only the three known modes are stored, so the read side's fallback to inline is only
            // ever reached for missing or foreign values.
            string value = RequiredString(parameters, "value", null, 40);
            if (value != "inline" && value != "footnote" && value != "endnote")
            {
                throw new InvalidOperationException("Unsupported citation render mode setting.");
            }
            WriteDocumentVariable(document, CitationRenderModeVariable, value);
            return new Dictionary<string, object>
            {
                { "saved", true },
                { "value", value },
                { "documentSaved", document.Saved },
            };
        }

        public object ReadCitationNoteGroupingSetting()
        {
            Word.Document document;
            if (!TryGetActiveDocument(out document))
            {
                return new Dictionary<string, object>
                {
                    { "value", "separate" },
                    { "hasDocument", false },
                };
            }
            string value = ReadDocumentVariable(
                document,
                CitationNoteGroupingVariable);
            // Missing or unknown values are a legacy document with no explicit
            // choice. Preserve the existing one-note-per-citation layout rather
            // than silently changing saved citations when that document opens.
            if (value != "merged")
            {
                value = "separate";
            }
            return new Dictionary<string, object>
            {
                { "value", value },
            };
        }

        public object SaveCitationNoteGroupingSetting(
            Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            Word.Document document = RequireWritableDocument();
            // Only "separate" and "merged" can be written. The reader maps every other stored
            // value to "separate".
            string value = RequiredString(parameters, "value", null, 40);
            if (value != "separate" && value != "merged")
            {
                throw new InvalidOperationException(
                    "Unsupported citation note grouping setting.");
            }
            WriteDocumentVariable(
                document,
                CitationNoteGroupingVariable,
                value);
            return new Dictionary<string, object>
            {
                { "saved", true },
                { "value", value },
                { "documentSaved", document.Saved },
            };
        }

        /// <summary>
        /// Unlike the other readers, this throws when no document is open. A missing journal reads
        /// as an empty string.
        /// </summary>
        public object ReadCitationRecoveryJournal()
        {
            Word.Document document = RequireDocument();
            return new Dictionary<string, object>
            {
                { "value", ReadDocumentVariable(document, CitationRecoveryJournalVariable) },
            };
        }

        public object SaveCitationRecoveryJournal(Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            Word.Document document = RequireWritableDocument();
            // The journal is optional, up to 32,000 characters, and is stored as given. An empty
            // value overwrites any earlier journal with an empty string.
            string value = OptionalString(parameters, "value", 32000);
            WriteDocumentVariable(document, CitationRecoveryJournalVariable, value);
            return new Dictionary<string, object>
            {
                { "saved", true },
                { "documentSaved", document.Saved },
            };
        }

        public object ReadDocumentRegistrySnapshot()
        {
            Word.Document document;
            if (!TryGetActiveDocument(out document))
            {
                return new Dictionary<string, object>
                {
                    { "found", false },
                    { "hasDocument", false },
                };
            }
            // Returns an empty string when no registry part exists. Malformed or oversized parts
            // throw from ReadDocumentRegistrySnapshotJson rather than reading as absent.
            string snapshotJson = ReadDocumentRegistrySnapshotJson(document);
            return new Dictionary<string, object>
            {
                { "found", snapshotJson != string.Empty },
                { "snapshotJson", snapshotJson },
            };
        }

        public object SaveDocumentRegistrySnapshot(Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            Word.Document document = RequireWritableDocument();
            string snapshotJson = RequiredString(
                parameters,
                "snapshotJson",
                null,
                6 * 1024 * 1024);
            // RequiredString caps the length in characters. This second check enforces the byte
            // limit, because multibyte UTF-8 text can pass the character cap and still exceed 5
            // MiB.
            if (Encoding.UTF8.GetByteCount(snapshotJson) > DocumentRegistrySnapshotMaxBytes)
            {
                throw new InvalidOperationException(
                    "The IxreLin document registry snapshot is too large.");
            }
            string snapshotXml = BuildDocumentRegistrySnapshotXml(snapshotJson);
            // SelectByNamespace finds every part under the registry namespace. Office collections
            // are 1-based, so the single match is matches[1].
            Office.CustomXMLParts matches = document.CustomXMLParts
                .SelectByNamespace(DocumentRegistryXmlNamespace);
            if (matches.Count > 1)
            {
                throw new InvalidOperationException(
                    "The DOCX contains multiple IxreLin registry snapshots.");
            }
            Office.CustomXMLPart existing = matches.Count == 1 ? matches[1] : null;
            // Add the complete replacement before deleting the old part. A
            // mid-operation Word failure then leaves the old validated snapshot
            // intact instead of erasing the document's only registry part.
            document.CustomXMLParts.Add(snapshotXml, Type.Missing);
            existing?.Delete();
            return new Dictionary<string, object>
            {
                { "saved", true },
                { "documentSaved", document.Saved },
            };
        }

        /// <summary>
        /// Rewrites the text of many existing anchors in one call, each in its current placement
        /// mode. Tags with no anchor are counted as missing rather than failing; duplicates or
        /// missing text throw.
        /// </summary>
        public object SyncCitationControls(Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            Word.Document document = RequireWritableDocument();
            string markerFormat = OptionalString(parameters, "markerFormat", 40);
            if (markerFormat != string.Empty &&
                markerFormat != "normal" &&
                markerFormat != "superscript")
            {
                throw new InvalidOperationException(
                    "Unsupported inline citation marker format.");
            }
            object[] anchors = RequiredObjectArray(parameters, "anchors");
            int updated = 0;
            int missing = 0;
            foreach (object item in anchors)
            {
                // Each anchor must be a dictionary. Anything else aborts the loop with an
                // exception, and anchors already processed keep their new text.
                Dictionary<string, object> anchor = item as Dictionary<string, object>;
                if (anchor == null)
                {
                    throw new InvalidOperationException(
                        "Citation synchronization received an invalid anchor.");
                }
                string wordAnchorTag = RequiredCitationAnchorTag(anchor);
                string renderedCitationText = OptionalString(
                    anchor,
                    "renderedCitationText",
                    4000);
                // Both camelCase and snake_case keys are accepted for the two text fields, with
                // the camelCase key tried first.
                if (string.IsNullOrEmpty(renderedCitationText))
                {
                    renderedCitationText = OptionalString(
                        anchor,
                        "rendered_citation_text",
                        4000);
                }
                string renderedFootnoteText = OptionalString(
                    anchor,
                    "renderedFootnoteText",
                    20000);
                if (string.IsNullOrEmpty(renderedFootnoteText))
                {
                    renderedFootnoteText = OptionalString(
                        anchor,
                        "rendered_footnote_text",
                        20000);
                }
                string citationFieldData = OptionalCitationFieldData(anchor);
                List<Word.ContentControl> matches = CitationControlsByTag(
                    document,
                    wordAnchorTag);
                CitationNoteAnchor noteMatch = CitationNoteAnchorByTag(
                    document,
                    wordAnchorTag);
                if (matches.Count + (noteMatch == null ? 0 : 1) > 1)
                {
                    throw new InvalidOperationException(
                        "Duplicate Word citation anchors were detected; no synchronization was performed.");
                }
                if (matches.Count == 0 && noteMatch == null)
                {
                    missing += 1;
                    continue;
                }

                // The render mode comes from where the anchor actually sits, not from the request,
                // so synchronization never moves a citation between body and notes.
                Word.Range range = matches.Count == 1
                    ? matches[0].Range
                    : noteMatch.Body;
                string renderMode = matches.Count == 1
                    ? RenderModeForControl(matches[0])
                    : noteMatch.RenderMode;
                string displayText = renderMode == "inline"
                    ? renderedCitationText
                    : string.IsNullOrEmpty(renderedFootnoteText)
                        ? renderedCitationText
                        : renderedFootnoteText;
                if (string.IsNullOrEmpty(displayText))
                {
                    throw new InvalidOperationException(
                        "Citation synchronization is missing rendered text.");
                }
                if (noteMatch != null)
                {
                    WriteCitationNoteBody(
                        document,
                        noteMatch,
                        wordAnchorTag,
                        displayText,
                        citationFieldData);
                }
                else
                {
                    WriteCitationFieldOrText(
                        range,
                        displayText,
                        citationFieldData);
                    if (renderMode == "inline")
                    {
                        ApplyMarkerFormat(matches[0].Range, markerFormat);
                    }
                }
                updated += 1;
            }
            return new Dictionary<string, object>
            {
                { "updated", updated },
                { "missing", missing },
            };
        }

        /// <summary>
        /// Notes are selected by their reference mark in the body. An inline control has no
        /// reference, so its own range is selected. The selection is the only thing changed, so
        /// core write is not required.
        /// </summary>
        public object SelectCitationAnchor(Dictionary<string, object> parameters)
        {
            string wordAnchorTag = RequiredCitationAnchorTag(parameters);
            Word.Document document = RequireDocument();
            List<Word.ContentControl> matches = CitationControlsByTag(document, wordAnchorTag);
            CitationNoteAnchor noteMatch = CitationNoteAnchorByTag(document, wordAnchorTag);
            if (matches.Count + (noteMatch == null ? 0 : 1) > 1)
            {
                throw new InvalidOperationException("Duplicate Word citation anchors were detected.");
            }
            if (matches.Count == 0 && noteMatch == null)
            {
                return new Dictionary<string, object>
                {
                    { "selected", false },
                    { "wordAnchorTag", wordAnchorTag },
                };
            }
            Word.Range reference = noteMatch != null
                ? noteMatch.Reference
                : ReferenceRangeForControl(document, matches[0]);
            if (reference != null)
            {
                reference.Select();
            }
            else
            {
                (noteMatch == null ? matches[0].Range : noteMatch.Body).Select();
            }
            return new Dictionary<string, object>
            {
                { "selected", true },
                { "wordAnchorTag", wordAnchorTag },
            };
        }

        /// <summary>
        /// Moves one citation between inline, footnote and endnote placement while keeping its tag.
        /// Each branch creates the new form before removing the old one, or restores the old form
        /// on failure, so a failure leaves the document with the original anchor.
        /// </summary>
        public object ConvertCitationAnchor(Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            Word.Document document = RequireWritableDocument();
            string wordAnchorTag = RequiredCitationAnchorTag(parameters);
            string targetRenderMode = RequiredString(parameters, "targetRenderMode", null, 40);
            if (
                targetRenderMode != "inline" &&
                targetRenderMode != "footnote" &&
                targetRenderMode != "endnote")
            {
                throw new InvalidOperationException("Unsupported target citation render mode.");
            }
            string renderedCitationText = OptionalString(
                parameters,
                "renderedCitationText",
                4000);
            string renderedFootnoteText = OptionalString(
                parameters,
                "renderedFootnoteText",
                20000);
            string citationFieldData = OptionalCitationFieldData(parameters);
            // The display text is validated before the document is searched, so a missing text
            // fails with no side effects.
            string displayText = targetRenderMode == "inline"
                ? renderedCitationText
                : string.IsNullOrEmpty(renderedFootnoteText)
                    ? renderedCitationText
                    : renderedFootnoteText;
            if (string.IsNullOrEmpty(displayText))
            {
                throw new InvalidOperationException("Missing converted citation text.");
            }
            string markerFormat = OptionalString(parameters, "markerFormat", 40);

            List<Word.ContentControl> matches = CitationControlsByTag(document, wordAnchorTag);
            CitationNoteAnchor noteMatch = CitationNoteAnchorByTag(document, wordAnchorTag);
            // Conversion needs exactly one anchor. Zero anchors and duplicate anchors are rejected
            // alike.
            if (matches.Count + (noteMatch == null ? 0 : 1) != 1)
            {
                throw new InvalidOperationException("Conversion requires exactly one existing Word citation anchor.");
            }
            Word.ContentControl existing = matches.Count == 1 ? matches[0] : null;
            string sourceRenderMode = existing != null
                ? RenderModeForControl(existing)
                : noteMatch.RenderMode;
            // For an inline control this is the control start. For a control inside a note, or for
            // a note anchor, it is the reference mark's start in the body.
            int insertionPosition = existing != null
                ? DocumentPositionForControl(document, existing)
                : noteMatch.Reference.Start;

            // When the source and target modes match, the text is rewritten in place and converted
            // is reported false.
            if (sourceRenderMode == targetRenderMode)
            {
                Word.Range range = existing != null ? existing.Range : noteMatch.Body;
                if (noteMatch != null)
                {
                    WriteCitationNoteBody(
                        document,
                        noteMatch,
                        wordAnchorTag,
                        displayText,
                        citationFieldData);
                }
                else
                {
                    WriteCitationFieldOrText(range, displayText, citationFieldData);
                    if (targetRenderMode == "inline")
                    {
                        ApplyMarkerFormat(existing.Range, markerFormat);
                    }
                }
            }
            else if (sourceRenderMode == "inline")
            {
                // A locked control would refuse the deletion below, so conversion stops before
                // anything is changed.
                if (existing.LockContents || existing.LockContentControl)
                {
                    throw new InvalidOperationException("The citation content control is locked; no conversion was performed.");
                }
                // A duplicate of the range is taken before the control is removed. Delete(false)
                // removes only the control wrapper and leaves its text in the document.
                Word.Range deletedRange = existing.Range.Duplicate;
                existing.Delete(false);

                // The inline control can include a trailing paragraph mark from a
                // final body paragraph; only the visible text is kept.
                string originalTextWithBoundary = deletedRange.Text ?? string.Empty;
                // Cell and paragraph end characters are trimmed. For example, "[4]\r" has a
                // visible length of 3, and the range is cut to those three characters.
                int visibleLength = originalTextWithBoundary
                    .TrimEnd('\r', '\a')
                    .Length;
                string visibleText = originalTextWithBoundary.Substring(0, visibleLength);
                deletedRange.End = deletedRange.Start + visibleLength;
                insertionPosition = deletedRange.Start;
                try
                {
                    // Fields are removed from the last index down so the 1-based indices of the
                    // ones still to delete do not shift. Each field is unlocked first, because
                    // WriteLockedAddinField locks it.
                    for (int index = deletedRange.Fields.Count; index >= 1; index -= 1)
                    {
                        Word.Field field = deletedRange.Fields[index];
                        field.Locked = false;
                        field.Delete();
                    }
                    // Clearing the text leaves a collapsed range at insertionPosition, which is
                    // where the note's reference mark is then placed.
                    deletedRange.Text = string.Empty;
                    InsertNoteAtPosition(
                        document,
                        insertionPosition,
                        displayText,
                        wordAnchorTag,
                        targetRenderMode,
                        citationFieldData);
                }
                catch
                {
                    // Restore the visible inline citation and its anchor if note
                    // insertion or field writing fails.
                    Word.Range rollbackRange = document.Range(insertionPosition, insertionPosition);
                    rollbackRange.Text = visibleText;
                    rollbackRange.SetRange(
                        insertionPosition,
                        insertionPosition + visibleText.Length);
                    WrapInlineCitationRange(
                        document,
                        rollbackRange,
                        wordAnchorTag,
                        markerFormat,
                        citationFieldData);
                    throw;
                }
            }
            else if (targetRenderMode == "inline")
            {
                // The inline control is created before the note is removed, so for a moment the
                // tag exists twice. The catch below undoes the new control if removing the note
                // fails.
                Word.ContentControl inserted = InsertInlineAtPosition(
                    document,
                    insertionPosition,
                    displayText,
                    wordAnchorTag,
                    markerFormat,
                    citationFieldData);
                try
                {
                    DeleteCitationNoteBookmark(document, wordAnchorTag);
                    noteMatch.Delete();
                }
                catch
                {
                    // Restore the original note rather than risking two anchors
                    // with the same tag if bookmark cleanup fails.
                    inserted.Delete(true);
                    CreateCitationNoteBookmark(document, noteMatch.Reference, wordAnchorTag);
                    throw;
                }
            }
            else
            {
                // Endnote→footnote or footnote→endnote. The target note is
                // inserted before the source note is deleted.
                DeleteCitationNoteBookmark(document, wordAnchorTag);
                // The source note's bookmark is removed first because CreateCitationNoteBookmark,
                // called through InsertNoteAtPosition, refuses a name that already exists. The new
                // note needs the same bookmark name.
                CitationNoteAnchor createdNote = null;
                try
                {
                    createdNote = InsertNoteAtPosition(
                        document,
                        insertionPosition,
                        displayText,
                        wordAnchorTag,
                        targetRenderMode,
                        citationFieldData);
                    noteMatch.Delete();
                }
                catch
                {
                    if (createdNote != null)
                    {
                        try
                        {
                            DeleteCitationNoteBookmark(document, wordAnchorTag);
                            createdNote.Delete();
                        }
                        catch
                        {
                            // The original note bookmark below is still the best
                            // recovery handle. Cleanup failure must not mask the
                            // original Word failure.
                        }
                    }
                    // The original bookmark is restored only if the created note's bookmark is not
                    // still present, because CreateCitationNoteBookmark throws on an existing
                    // name.
                    if (!CitationBookmarkExists(
                        document,
                        CitationNoteBookmarkName(wordAnchorTag)))
                    {
                        CreateCitationNoteBookmark(
                            document,
                            noteMatch.Reference,
                            wordAnchorTag);
                    }
                    throw;
                }
            }
            // insertionPosition reports where the reference mark or control ended up. For an
            // inline source it is the start of the removed text.
            return new Dictionary<string, object>
            {
                { "converted", sourceRenderMode != targetRenderMode },
                { "sourceRenderMode", sourceRenderMode },
                { "targetRenderMode", targetRenderMode },
                { "wordAnchorTag", wordAnchorTag },
                { "insertionPosition", insertionPosition },
            };
        }

        public object FindBibliographyBlock()
        {
            // Every content control whose tag equals BibliographyTag counts. Controls inside
            // footnotes and endnotes are not searched.
            List<Word.ContentControl> matches = ContentControlsByExactTag(RequireDocument(), BibliographyTag);
            return new Dictionary<string, object>
            {
                { "found", matches.Count > 0 },
                { "blockId", BibliographyTag },
                { "duplicateCount", Math.Max(0, matches.Count - 1) },
            };
        }

        /// <summary>
        /// Writes the bibliography text into the first tagged block, or into a new block at a
        /// collapsed cursor on an empty paragraph. It then applies layout and emphasis and deletes
        /// any extra tagged blocks.
        /// </summary>
        public object CreateOrReplaceBibliographyBlock(Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            Word.Document document = RequireWritableDocument();
            string bibliographyBlockText = RequiredString(
                parameters,
                "bibliographyBlockText",
                "text",
                200000);
            List<Word.ContentControl> matches = ContentControlsByExactTag(document, BibliographyTag);
            List<BibliographyEntryFormat> bibliographyEntryFormats = OptionalBibliographyEntryFormats(parameters);
            BibliographyLayout bibliographyLayout = OptionalBibliographyLayout(parameters);
            // Runs of line breaks collapse to a single \r, Word's paragraph separator, so blank
            // lines disappear. For example, "Refs\r\n\r\nA" becomes "Refs\rA". Second-field
            // alignment then inserts tabs.
            string normalizedBibliography = AlignBibliographySecondFields(
                Regex.Replace(bibliographyBlockText.Trim(), "(?:\\r?\\n)+", "\r"),
                bibliographyLayout);
            Word.ContentControl target;
            bool created = matches.Count == 0;
            if (created)
            {
                Word.Range selection = RequireSelectionRange();
                // A first creation needs a collapsed cursor in a blank paragraph. Both checks
                // throw before a content control is added.
                if (selection.Start != selection.End)
                {
                    throw new InvalidOperationException("首次生成参考文献表时，请取消正文选区并将光标放在空白段落中。");
                }
                if (NormalizeText(selection.Paragraphs[1].Range.Text).Trim() != string.Empty)
                {
                    throw new InvalidOperationException("首次生成参考文献表时，请将光标放在目标位置的空白段落中。");
                }
                Word.Range insertionRange = document.Range(selection.Start, selection.Start);
                target = document.ContentControls.Add(Word.WdContentControlType.wdContentControlRichText, insertionRange);
                target.Tag = BibliographyTag;
                target.Title = "IxreLin References";
                target.Appearance = Word.WdContentControlAppearance.wdContentControlBoundingBox;
            }
            else
            {
                target = matches[0];
            }
            // Setting the text replaces the whole block, so the formatting from earlier runs is
            // discarded before FormatBibliography and the emphasis pass reapply it.
            target.Range.Text = normalizedBibliography;
            FormatBibliography(target.Range, bibliographyLayout);
            ApplyBibliographyCslEmphasis(target.Range, bibliographyEntryFormats);

            // Remove any duplicate bibliography blocks left in the document.
            int duplicateBlocksRemoved = 0;
            // Index 0 is the block that was just written. Every later match is deleted with its
            // contents, after the new text is already in place.
            for (int index = 1; index < matches.Count; index += 1)
            {
                matches[index].Delete(true);
                duplicateBlocksRemoved += 1;
            }
            return new Dictionary<string, object>
            {
                { "created", created },
                { "updated", !created },
                { "duplicateBlocksRemoved", duplicateBlocksRemoved },
                { "blockId", BibliographyTag },
            };
        }

        public object DeleteBibliographyBlock()
        {
            EnsureCoreWriteEnabled();
            List<Word.ContentControl> matches = ContentControlsByExactTag(RequireWritableDocument(), BibliographyTag);
            foreach (Word.ContentControl match in matches)
            {
                match.Delete(true);
            }
            return new Dictionary<string, object>
            {
                { "deleted", matches.Count > 0 },
                { "deletedCount", matches.Count },
                { "blockId", BibliographyTag },
            };
        }

        /// <summary>
        /// Only content controls are scanned; note bookmarks and note fields are not. Anchors must
        /// all share one session, and no anchors gives found false with an empty id.
        /// </summary>
        public object ReadDocumentSessionIdFromAnchors()
        {
            Word.Document document = RequireDocument();
            var sessions = new HashSet<string>(StringComparer.Ordinal);
            foreach (Word.ContentControl control in AllCitationContentControls(document))
            {
                string sessionId = SessionIdFromCitationAnchorTag(control.Tag);
                if (!string.IsNullOrEmpty(sessionId))
                {
                    sessions.Add(sessionId);
                }
            }
            if (sessions.Count > 1)
            {
                throw new InvalidOperationException("The document contains IxreLin anchors from multiple sessions.");
            }
            string documentSessionId = string.Empty;
            // The set holds at most one element at this point, so the loop simply takes that
            // element when it exists.
            foreach (string sessionId in sessions)
            {
                documentSessionId = sessionId;
            }
            return new Dictionary<string, object>
            {
                { "found", documentSessionId != string.Empty },
                { "documentSessionId", documentSessionId },
            };
        }

        public string NewAnchorClientId()
        {
            // Produces "vsto_" followed by 32 lowercase hex digits, the "N" format of a new GUID.
            return "vsto_" + Guid.NewGuid().ToString("N");
        }

        private bool TryGetActiveDocument(out Word.Document document)
        {
            document = null;
            // ActiveDocument is only read when a document is open, because reading it with none
            // open raises a COM error.
            if (application.Documents.Count == 0)
            {
                return false;
            }
            document = application.ActiveDocument;
            return document != null;
        }

        private Word.Document RequireDocument()
        {
            Word.Document document;
            if (!TryGetActiveDocument(out document))
            {
                throw new InvalidOperationException("No active Word document is available.");
            }
            return document;
        }

        /// <summary>
        /// Rejects read-only files and any protection type, so later edits fail here with a clear
        /// message instead of inside Word.
        /// </summary>
        private Word.Document RequireWritableDocument()
        {
            Word.Document document = RequireDocument();
            if (document.ReadOnly)
            {
                throw new InvalidOperationException("The active Word document is read-only.");
            }
            if (document.ProtectionType != Word.WdProtectionType.wdNoProtection)
            {
                throw new InvalidOperationException("The active Word document is protected.");
            }
            return document;
        }

        private Word.Range RequireSelectionRange()
        {
            Word.Selection selection = application.Selection;
            if (selection == null || selection.Range == null)
            {
                throw new InvalidOperationException("No active Word selection is available.");
            }
            return selection.Range;
        }

        private void EnsureCoreWriteEnabled()
        {
            if (!coreWriteEnabled)
            {
                throw new InvalidOperationException("IxreLin VSTO core write is disabled.");
            }
        }

        /// <summary>
        /// Returns the JSON text held in the single registry part, or an empty string when there is
        /// none. Extra parts, oversized XML, a wrong root or empty content throw rather than
        /// returning partial data.
        /// </summary>
        private static string ReadDocumentRegistrySnapshotJson(Word.Document document)
        {
            Office.CustomXMLParts matches = document.CustomXMLParts
                .SelectByNamespace(DocumentRegistryXmlNamespace);
            if (matches.Count > 1)
            {
                throw new InvalidOperationException(
                    "The DOCX contains multiple IxreLin registry snapshots.");
            }
            if (matches.Count == 0)
            {
                return string.Empty;
            }
            string xml = matches[1].XML;
            // The XML limit is twice the JSON limit, leaving room for the root element and for
            // escaping such as & becoming &amp;.
            if (Encoding.UTF8.GetByteCount(xml) > DocumentRegistrySnapshotMaxBytes * 2)
            {
                throw new InvalidOperationException(
                    "The IxreLin document registry snapshot XML is too large.");
            }
            // A null XmlResolver stops the parser from fetching external entities or DTDs while it
            // loads the part.
            var xmlDocument = new XmlDocument { XmlResolver = null };
            xmlDocument.LoadXml(xml);
            XmlElement root = xmlDocument.DocumentElement;
            if (root == null ||
                root.LocalName != DocumentRegistryXmlRoot ||
                root.NamespaceURI != DocumentRegistryXmlNamespace)
            {
                throw new InvalidOperationException(
                    "The IxreLin document registry snapshot XML is not recognized.");
            }
            // InnerText undoes the XML escaping, giving back the exact JSON string that
            // BuildDocumentRegistrySnapshotXml stored.
            string snapshotJson = root.InnerText ?? string.Empty;
            if (snapshotJson == string.Empty ||
                Encoding.UTF8.GetByteCount(snapshotJson) >
                    DocumentRegistrySnapshotMaxBytes)
            {
                throw new InvalidOperationException(
                    "The IxreLin document registry snapshot is invalid.");
            }
            return snapshotJson;
        }

        /// <summary>
        /// The JSON becomes the escaped text of a single namespaced root element.
        /// ReadDocumentRegistrySnapshotJson checks the namespace and local name and ignores the
        /// prefix.
        /// </summary>
        private static string BuildDocumentRegistrySnapshotXml(string snapshotJson)
        {
            var xmlDocument = new XmlDocument();
            XmlElement root = xmlDocument.CreateElement(
                "ixrelin",
                DocumentRegistryXmlRoot,
                DocumentRegistryXmlNamespace);
            root.InnerText = snapshotJson;
            xmlDocument.AppendChild(root);
            return xmlDocument.OuterXml;
        }

        private static string RequiredCitationAnchorTag(Dictionary<string, object> parameters)
        {
            // The legacy key "anchorId" is accepted when wordAnchorTag is blank. Tags longer than
            // 180 characters fail on length before the pattern is checked.
            string wordAnchorTag = RequiredString(parameters, "wordAnchorTag", "anchorId", 180);
            if (!IsCitationAnchorTag(wordAnchorTag))
            {
                throw new InvalidOperationException("The Word anchor tag is not a valid IxreLin citation anchor.");
            }
            return wordAnchorTag;
        }

        private static string RequiredString(
            Dictionary<string, object> parameters,
            string name,
            string fallbackName = null,
            int maxLength = 1000)
        {
            // The fallback is tried only when the primary value is empty after trimming. The error
            // always names the primary key.
            string value = OptionalString(parameters, name, maxLength);
            if (string.IsNullOrEmpty(value) && !string.IsNullOrWhiteSpace(fallbackName))
            {
                value = OptionalString(parameters, fallbackName, maxLength);
            }
            if (string.IsNullOrEmpty(value))
            {
                throw new InvalidOperationException("Missing required bridge parameter: " + name);
            }
            return value;
        }

        private static string OptionalString(Dictionary<string, object> parameters, string name, int maxLength)
        {
            object value;
            if (parameters == null || !parameters.TryGetValue(name, out value) || value == null)
            {
                return string.Empty;
            }
            // Non-string values such as numbers are converted and then trimmed. The length limit
            // applies to the trimmed text, so surrounding spaces never count toward it.
            string text = (Convert.ToString(value) ?? string.Empty).Trim();
            if (text.Length > maxLength)
            {
                throw new InvalidOperationException("Bridge parameter is too long: " + name);
            }
            return text;
        }

        private static string OptionalCitationFieldData(Dictionary<string, object> parameters)
        {
            // Empty means no payload. A non-empty value must match the citation pattern exactly,
            // with no whitespace around it, since OptionalString has already trimmed it.
            string value = OptionalString(parameters, "citationFieldData", 180000);
            if (!string.IsNullOrEmpty(value) && !CitationFieldDataPattern.IsMatch(value))
            {
                throw new InvalidOperationException(
                    "The IxreLin citation field payload is invalid.");
            }
            return value;
        }

        /// <summary>
        /// Without a payload the range simply receives plain text. With one, the text becomes the
        /// locked field's visible result. Either way the previous content of the range is replaced.
        /// </summary>
        private static void WriteCitationFieldOrText(
            Word.Range range,
            string text,
            string citationFieldData)
        {
            string visibleText = text ?? string.Empty;
            if (citationFieldData == string.Empty)
            {
                range.Text = visibleText;
                return;
            }
            if (!CitationFieldDataPattern.IsMatch(citationFieldData))
            {
                throw new InvalidOperationException(
                    "The IxreLin citation field payload is invalid.");
            }
            WriteLockedAddinField(range, visibleText, citationFieldData);
        }

        private static void WriteLockedAddinField(
            Word.Range range,
            string visibleText,
            string fieldData)
        {
            // A QUOTE field with a fixed dummy result is created first so that Word builds a real
            // field with a result range. Its code is then replaced with the ADDIN payload.
            Word.Field field = range.Fields.Add(
                range,
                Word.WdFieldType.wdFieldQuote,
                "\"x\"",
                false);
            // Updating makes Word produce the result range, so it exists before the visible
            // citation text is written into it.
            field.Update();
            field.Result.Text = visibleText;
            field.Code.Text = " ADDIN " + fieldData + " ";
            field.ShowCodes = false;
            // Locking stops Word from recalculating the field and overwriting the citation text
            // placed in its result.
            field.Locked = true;
        }

        /// <summary>
        /// Returns the first field whose code, with an optional leading ADDIN removed, is a
        /// citation payload, normalized back to "ADDIN " plus the payload. Identity fields and
        /// unrelated fields yield an empty string.
        /// </summary>
        private static string IxreLinCitationFieldCode(Word.Range range)
        {
            foreach (Word.Field field in range.Fields)
            {
                string code = NormalizeText(field.Code.Text).Trim();
                if (code.StartsWith("ADDIN ", StringComparison.OrdinalIgnoreCase))
                {
                    code = code.Substring("ADDIN ".Length).Trim();
                }
                if (CitationFieldDataPattern.IsMatch(code))
                {
                    return "ADDIN " + code;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Scans every field in the range and returns the first tag recovered from a citation or
        /// note identity payload. An empty string means no field carried a usable tag.
        /// </summary>
        private static string CitationAnchorTagFromFieldCode(Word.Range range)
        {
            foreach (Word.Field field in range.Fields)
            {
                string code = NormalizeText(field.Code.Text).Trim();
                if (code.StartsWith("ADDIN ", StringComparison.OrdinalIgnoreCase))
                {
                    code = code.Substring("ADDIN ".Length).Trim();
                }
                string anchor = CitationAnchorTagFromFieldData(code);
                if (anchor != string.Empty)
                {
                    return anchor;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Decodes a base64url JSON payload and returns its word_anchor_tag. The schema must match
        /// the keyword, schema_version must be 1, and the tag's own session must equal
        /// source_document_session_id. Any decoding or parse failure yields an empty string instead
        /// of an exception.
        /// </summary>
        private static string CitationAnchorTagFromFieldData(string code)
        {
            string schema;
            if (CitationFieldDataPattern.IsMatch(code))
            {
                schema = "ixrelin-citation-v1";
            }
            else if (CitationNoteIdentityFieldDataPattern.IsMatch(code))
            {
                schema = "ixrelin-note-identity-v1";
            }
            else
            {
                return string.Empty;
            }
            int colon = code.IndexOf(':');
            if (colon < 0 || colon == code.Length - 1)
            {
                return string.Empty;
            }
            // The base64url alphabet is mapped back to the standard one, and then padding is
            // restored. For example, a 10-character body gets (4 − 10 % 4) % 4 = 2 "=" signs, and
            // a 12-character body gets none.
            string base64 = code.Substring(colon + 1)
                .Replace('-', '+')
                .Replace('_', '/');
            base64 += new string(
                '=',
                (4 - (base64.Length % 4)) % 4);
            try
            {
                byte[] bytes = Convert.FromBase64String(base64);
                // Decoded payloads above 128 KiB are ignored, even though the encoded field text
                // may be up to 180,000 characters.
                if (bytes.Length > 131072)
                {
                    return string.Empty;
                }
                // This UTF-8 decoder throws on invalid byte sequences instead of substituting
                // replacement characters; the catch below turns that into an empty result.
                string json = new UTF8Encoding(false, true).GetString(bytes);
                var serializer = new JavaScriptSerializer { MaxJsonLength = 180000 };
                var payload = serializer.Deserialize<Dictionary<string, object>>(json);
                object payloadSchema;
                object schemaVersion;
                if (payload == null ||
                    !string.Equals(
                        Convert.ToString(payload.TryGetValue("schema", out payloadSchema)
                            ? payloadSchema
                            : null),
                        schema,
                        StringComparison.Ordinal) ||
                    !payload.TryGetValue("schema_version", out schemaVersion) ||
                    !string.Equals(Convert.ToString(schemaVersion), "1", StringComparison.Ordinal))
                {
                    return string.Empty;
                }
                object payloadAnchorTag;
                string wordAnchorTag = Convert.ToString(payload.TryGetValue(
                    "word_anchor_tag",
                    out payloadAnchorTag)
                        ? payloadAnchorTag
                        : null) ?? string.Empty;
                object payloadSessionId;
                string sessionId = Convert.ToString(payload.TryGetValue(
                    "source_document_session_id",
                    out payloadSessionId)
                        ? payloadSessionId
                        : null) ?? string.Empty;
                // A tag counts only if it is well formed and its session part matches the
                // payload's session. A payload copied from another session's anchor is therefore
                // not treated as this tag.
                return IsCitationAnchorTag(wordAnchorTag) &&
                    string.Equals(
                        sessionId,
                        SessionIdFromCitationAnchorTag(wordAnchorTag),
                        StringComparison.Ordinal)
                    ? wordAnchorTag
                    : string.Empty;
            }
            catch (FormatException)
            {
                return string.Empty;
            }
            catch (DecoderFallbackException)
            {
                return string.Empty;
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
            catch (InvalidOperationException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Accepts only a JSON object already deserialized into a dictionary. Missing, null and
        /// other types all raise the same error.
        /// </summary>
        private static Dictionary<string, object> RequiredDictionary(
            Dictionary<string, object> parameters,
            string name)
        {
            object value;
            Dictionary<string, object> result;
            if (
                parameters == null ||
                !parameters.TryGetValue(name, out value) ||
                (result = value as Dictionary<string, object>) == null)
            {
                throw new InvalidOperationException(
                    "Missing required bridge object parameter: " + name);
            }
            return result;
        }

        private static void WriteDocumentIdentityV2(
            Word.Document document,
            Dictionary<string, object> identity)
        {
            // The digest is checked before any variable is written, so a bad one leaves the
            // identity as it was. It is lowercased before the check, so uppercase hex is accepted
            // and always stored in lowercase. It must be exactly 64 hex digits, a hex SHA-256.
            string bindingDigest = RequiredString(identity, "binding_digest", null, 64)
                .ToLowerInvariant();
            if (!Regex.IsMatch(bindingDigest, "^[0-9a-f]{64}$"))
            {
                throw new InvalidOperationException(
                    "The Word V2 identity binding digest is invalid.");
            }
            WriteDocumentVariable(
                document,
                DocumentIdentityManagedIdVariable,
                RequiredString(identity, "managed_document_id", null, 180));
            WriteDocumentVariable(
                document,
                DocumentIdentityBranchIdVariable,
                RequiredString(identity, "managed_document_branch_id", null, 180));
            WriteDocumentVariable(
                document,
                DocumentIdentityWordSessionIdVariable,
                RequiredString(identity, "word_session_id", null, 180));
            WriteDocumentVariable(
                document,
                DocumentIdentityVersionIdVariable,
                RequiredString(identity, "version_id", null, 180));
            WriteDocumentVariable(
                document,
                DocumentIdentityRegistryRevisionIdVariable,
                RequiredString(identity, "registry_revision_id", null, 180));
            WriteDocumentVariable(
                document,
                DocumentIdentityBindingDigestVariable,
                bindingDigest);
        }

        /// <summary>
        /// Returns null when the key is absent, so callers can fall back with ??. Values that
        /// cannot convert, or that are negative, throw. For example, the string "12" gives 12,
        /// while "abc" or -1 raise an error.
        /// </summary>
        private static int? OptionalNonnegativeInt(Dictionary<string, object> parameters, string name)
        {
            object raw;
            if (parameters == null || !parameters.TryGetValue(name, out raw) || raw == null)
            {
                return null;
            }
            int value;
            try
            {
                value = Convert.ToInt32(raw);
            }
            catch (Exception)
            {
                throw new InvalidOperationException("Bridge parameter is not an integer: " + name);
            }
            if (value < 0)
            {
                throw new InvalidOperationException("Bridge parameter must be nonnegative: " + name);
            }
            return value;
        }

        /// <summary>
        /// The prefix check is a fast filter before the regex. Both must pass, and null or
        /// whitespace input is rejected first.
        /// </summary>
        private static bool IsCitationAnchorTag(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                value.StartsWith(CitationAnchorPrefix, StringComparison.Ordinal) &&
                CitationAnchorTagPattern.IsMatch(value);
        }

        private static string SessionIdFromCitationAnchorTag(string value)
        {
            if (!IsCitationAnchorTag(value))
            {
                return string.Empty;
            }
            // LastIndexOf finds the final ":anchor_". For example,
            // "citation-agent:worddoc_ab12:anchor_7" yields "worddoc_ab12", the text between the
            // prefix and that separator.
            int separator = value.LastIndexOf(":anchor_", StringComparison.Ordinal);
            return separator <= CitationAnchorPrefix.Length
                ? string.Empty
                : value.Substring(
                    CitationAnchorPrefix.Length,
                    separator - CitationAnchorPrefix.Length);
        }

        /// <summary>
        /// Returns every citation control whose tag equals the given tag exactly, across the body
        /// and all footnotes and endnotes. Callers treat a count above one as a duplicate.
        /// </summary>
        private static List<Word.ContentControl> CitationControlsByTag(Word.Document document, string wordAnchorTag)
        {
            var result = new List<Word.ContentControl>();
            foreach (Word.ContentControl control in AllCitationContentControls(document))
            {
                if (string.Equals(control.Tag, wordAnchorTag, StringComparison.Ordinal))
                {
                    result.Add(control);
                }
            }
            return result;
        }

        /// <summary>
        /// Controls inside footnote and endnote bodies are collected from each note's range,
        /// alongside the document's content controls, so a citation wrapped inside a note is found
        /// too.
        /// </summary>
        private static List<Word.ContentControl> AllCitationContentControls(Word.Document document)
        {
            var controls = new List<Word.ContentControl>();
            foreach (Word.ContentControl control in document.ContentControls)
            {
                if (IsCitationAnchorTag(control.Tag))
                {
                    controls.Add(control);
                }
            }
            foreach (Word.Footnote footnote in document.Footnotes)
            {
                foreach (Word.ContentControl control in footnote.Range.ContentControls)
                {
                    if (IsCitationAnchorTag(control.Tag))
                    {
                        controls.Add(control);
                    }
                }
            }
            foreach (Word.Endnote endnote in document.Endnotes)
            {
                foreach (Word.ContentControl control in endnote.Range.ContentControls)
                {
                    if (IsCitationAnchorTag(control.Tag))
                    {
                        controls.Add(control);
                    }
                }
            }
            return controls;
        }

        /// <summary>
        /// The placement mode of a control is inferred only from the story it sits in. Every story
        /// other than footnotes and endnotes counts as inline.
        /// </summary>
        private static string RenderModeForControl(Word.ContentControl control)
        {
            switch (control.Range.StoryType)
            {
                case Word.WdStoryType.wdFootnotesStory:
                    return "footnote";
                case Word.WdStoryType.wdEndnotesStory:
                    return "endnote";
                default:
                    return "inline";
            }
        }

        private static int SelectionInsertionPosition(
            Word.Document document,
            Word.Range selection)
        {
            Word.Range content = document.Content;
            // The last usable position is one before the end of the content, which keeps insertion
            // in front of the final paragraph mark. For example, with content 0..100 a selection
            // ending at 100 gives 99.
            int lastInsertionPosition = Math.Max(content.Start, content.End - 1);
            return Math.Min(
                Math.Max(selection.End, content.Start),
                lastInsertionPosition);
        }

        private static Word.ContentControl InsertInlineAtPosition(
            Word.Document document,
            int position,
            string text,
            string wordAnchorTag,
            string markerFormat,
            string citationFieldData = "")
        {
            Word.Range content = document.Content;
            int lastInsertionPosition = Math.Max(content.Start, content.End - 1);
            // The requested position is clamped into the body again, so a stale or oversized
            // insertionPosition lands at the nearest valid spot instead of failing.
            int insertionPosition = Math.Min(
                Math.Max(position, content.Start),
                lastInsertionPosition);
            Word.Range insertionRange = document.Range(insertionPosition, insertionPosition);
            insertionRange.Text = text;
            // SetRange fixes the range to exactly the inserted characters. For example, "[3]"
            // inserted at 40 covers 40..43 before it is wrapped in a control.
            insertionRange.SetRange(insertionPosition, insertionPosition + text.Length);
            return WrapInlineCitationRange(
                document,
                insertionRange,
                wordAnchorTag,
                markerFormat,
                citationFieldData);
        }

        private static Word.ContentControl WrapInlineCitationRange(
            Word.Document document,
            Word.Range insertedRange,
            string wordAnchorTag,
            string markerFormat,
            string citationFieldData = "")
        {
            // Formatting is applied before wrapping and again afterwards, because replacing the
            // control's contents with a field creates new text that would otherwise miss the
            // superscript setting.
            ApplyMarkerFormat(insertedRange, markerFormat);
            Word.ContentControl control = document.ContentControls.Add(
                Word.WdContentControlType.wdContentControlRichText,
                insertedRange);
            control.Tag = wordAnchorTag;
            control.Title = "IxreLin Citation Anchor";
            control.Appearance = Word.WdContentControlAppearance.wdContentControlBoundingBox;
            if (citationFieldData != string.Empty)
            {
                // The control's current text becomes the field's visible result, so the characters
                // shown stay the same while the payload is attached.
                WriteCitationFieldOrText(
                    control.Range,
                    insertedRange.Text,
                    citationFieldData);
            }
            ApplyMarkerFormat(control.Range, markerFormat);
            return control;
        }

        /// <summary>
        /// Creates a footnote or endnote at the clamped position with the given text. It then
        /// attaches the hidden bookmark and the identity or citation field through
        /// WriteCitationNoteBody. If that write fails, the new note and its bookmark are removed
        /// and the original exception is rethrown.
        /// </summary>
        private static CitationNoteAnchor InsertNoteAtPosition(
            Word.Document document,
            int position,
            string text,
            string wordAnchorTag,
            string renderMode,
            string citationFieldData = "")
        {
            Word.Range content = document.Content;
            int lastInsertionPosition = Math.Max(content.Start, content.End - 1);
            int insertionPosition = Math.Min(
                Math.Max(position, content.Start),
                lastInsertionPosition);
            Word.Range insertionRange = document.Range(insertionPosition, insertionPosition);
            if (renderMode == "footnote")
            {
                Word.Footnote footnote = null;
                try
                {
                    // Passing Type.Missing as the reference lets Word use its automatic note
                    // number, and the text becomes the initial body.
                    footnote = document.Footnotes.Add(insertionRange, Type.Missing, text);
                    WriteCitationNoteBody(
                        document,
                        new CitationNoteAnchor(footnote),
                        wordAnchorTag,
                        text,
                        citationFieldData);
                    // A fresh wrapper is returned around the same Word note; the wrapper holds no
                    // state beyond the note and its mode.
                    return new CitationNoteAnchor(footnote);
                }
                catch
                {
                    // Do not leave a partially initialized reference visible in
                    // Word if the hidden IxreLin anchor or identity cannot be
                    // established. The caller can then report failure cleanly.
                    if (footnote != null)
                    {
                        try
                        {
                            DeleteCitationNoteBookmark(document, wordAnchorTag);
                            footnote.Delete();
                        }
                        catch
                        {
                            // Preserve the original Word failure.
                        }
                    }
                    throw;
                }
            }
            else
            {
                Word.Endnote endnote = null;
                try
                {
                    endnote = document.Endnotes.Add(insertionRange, Type.Missing, text);
                    WriteCitationNoteBody(
                        document,
                        new CitationNoteAnchor(endnote),
                        wordAnchorTag,
                        text,
                        citationFieldData);
                    return new CitationNoteAnchor(endnote);
                }
                catch
                {
                    // See the footnote branch for the rationale.
                    if (endnote != null)
                    {
                        try
                        {
                            DeleteCitationNoteBookmark(document, wordAnchorTag);
                            endnote.Delete();
                        }
                        catch
                        {
                            // Preserve the original Word failure.
                        }
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Derives the bookmark name for a note tag. Sessions that fit use "_caf_" + session + "_"
        /// + number, for example "citation-agent:s1:anchor_3" gives "_caf_s1_3". Sessions with a
        /// hyphen or a leading digit get an empty name, which CreateCitationNoteBookmark rejects.
        /// </summary>
        private static string CitationNoteBookmarkName(string wordAnchorTag)
        {
            Match match = Regex.Match(
                wordAnchorTag ?? string.Empty,
                "^citation-agent:([A-Za-z][A-Za-z0-9_]*):anchor_([0-9]+)$",
                RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                return string.Empty;
            }
            string bookmarkName = CitationNoteBookmarkPrefix +
                match.Groups[1].Value + "_" + match.Groups[2].Value;
            if (bookmarkName.Length <= 40)
            {
                return bookmarkName;
            }
            // Word caps bookmark names at 40 characters. A worddoc_ session
            // identifier of 32 hex characters is reversibly packed to base32;
            // other session identifiers that do not fit get no bookmark name.
            Match session = Regex.Match(
                match.Groups[1].Value,
                "^worddoc_([0-9a-f]{32})$");
            if (!session.Success)
            {
                return string.Empty;
            }
            // Worked size: 32 hex digits are 16 bytes, or 128 bits, which become 25 base32
            // characters plus one more holding the last 3 bits. "_c_" + 26 characters + "_" is 30
            // characters, leaving room for an anchor number of up to 10 digits.
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            var packed = new StringBuilder();
            int buffer = 0;
            int bits = 0;
            string hex = session.Groups[1].Value;
            for (int index = 0; index < hex.Length; index += 2)
            {
                buffer = (buffer << 8) | Convert.ToInt32(
                    hex.Substring(index, 2),
                    16);
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    packed.Append(alphabet[(buffer >> bits) & 31]);
                }
                // Only the bits not yet emitted are kept in the buffer, so it never holds more
                // than 12 bits and cannot overflow.
                buffer &= (1 << bits) - 1;
            }
            if (bits > 0)
            {
                // The last 3 leftover bits are shifted into the high end of a final character, and
                // its low 2 bits are zero. The decoder checks that zero to reject non-canonical
                // names.
                packed.Append(alphabet[(buffer << (5 - bits)) & 31]);
            }
            bookmarkName = "_c_" +
                packed.ToString() + "_" + match.Groups[2].Value;
            return bookmarkName.Length <= 40 ? bookmarkName : string.Empty;
        }

        private static string CitationNoteBodyMarker(string wordAnchorTag)
        {
            return CitationNoteBodyMarkerPrefix +
                (wordAnchorTag ?? string.Empty) + "\u2063";
        }

        /// <summary>
        /// Builds the payload that marks a note as belonging to a tag when no citation payload is
        /// supplied. CitationAnchorTagFromFieldData reads it back with the identity schema.
        /// </summary>
        private static string CitationNoteIdentityFieldData(string wordAnchorTag)
        {
            if (!IsCitationAnchorTag(wordAnchorTag))
            {
                throw new InvalidOperationException(
                    "The Word citation anchor tag is invalid.");
            }
            // The JSON is assembled by concatenation. This is sound because a validated tag and
            // its session contain only letters, digits, "_", "-" and ":", none of which need
            // escaping in JSON.
            string json = "{\"schema\":\"ixrelin-note-identity-v1\"," +
                "\"schema_version\":1,\"word_anchor_tag\":\"" +
                wordAnchorTag + "\",\"source_document_session_id\":\"" +
                SessionIdFromCitationAnchorTag(wordAnchorTag) + "\"}";
            byte[] bytes = new UTF8Encoding(false)
                .GetBytes(json);
            // Trimming the padding and swapping "+" and "/" for "-" and "_" produces exactly the
            // alphabet that CitationNoteIdentityFieldDataPattern accepts.
            string base64 = Convert.ToBase64String(bytes)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
            return "IXRELIN_NOTE_ID v1:" + base64;
        }

        /// <summary>
        /// Gives a note the recovery handles for its tag: a bookmark on the reference mark if one
        /// is missing, and a locked field holding the citation payload or else an identity payload.
        /// Either payload carries the tag, so CitationNoteAnchorByField can find the note even
        /// without the bookmark.
        /// </summary>
        private static void WriteCitationNoteBody(
            Word.Document document,
            CitationNoteAnchor note,
            string wordAnchorTag,
            string text,
            string citationFieldData = "")
        {
            string bookmarkName = CitationNoteBookmarkName(wordAnchorTag);
            // The bookmark is created only when absent, since CreateCitationNoteBookmark throws on
            // an existing name. A tag with no valid bookmark name makes this throw before the body
            // text is changed.
            if (!CitationBookmarkExists(document, bookmarkName))
            {
                CreateCitationNoteBookmark(document, note.Reference, wordAnchorTag);
            }
            Word.Range body = note.Body;
            body.Text = text ?? string.Empty;
            Word.Range fieldRange = body.Duplicate;
            // The field is written over the whole body, which is unhidden first so the visible
            // citation text shows in the note.
            fieldRange.Font.Hidden = 0;
            if (citationFieldData != string.Empty)
            {
                WriteCitationFieldOrText(
                    fieldRange,
                    text ?? string.Empty,
                    citationFieldData);
                return;
            }
            WriteLockedAddinField(
                fieldRange,
                text ?? string.Empty,
                CitationNoteIdentityFieldData(wordAnchorTag));
        }

        /// <summary>
        /// Reverses CitationNoteBookmarkName. Packed "_c_" names decode back to a worddoc_ session,
        /// and "_caf_" names are split into session and number. Any other bookmark name yields an
        /// empty string.
        /// </summary>
        private static string CitationAnchorTagFromBookmarkName(string bookmarkName)
        {
            Match packed = Regex.Match(
                bookmarkName ?? string.Empty,
                "^_c_([A-Z2-7]{26})_([0-9]{1,10})$",
                RegexOptions.CultureInvariant);
            if (packed.Success)
            {
                const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
                var hex = new StringBuilder();
                int buffer = 0;
                int bits = 0;
                foreach (char character in packed.Groups[1].Value)
                {
                    // Each base32 character adds 5 bits, and a hex byte is emitted whenever 8 are
                    // available. 26 characters give 130 bits, which is 16 bytes with 2 bits left
                    // over.
                    buffer = (buffer << 5) | alphabet.IndexOf(character);
                    bits += 5;
                    if (bits >= 8)
                    {
                        bits -= 8;
                        hex.Append(((buffer >> bits) & 255).ToString("x2"));
                    }
                    buffer &= (1 << bits) - 1;
                }
                string candidate = "citation-agent:worddoc_" +
                    hex.ToString() + ":anchor_" +
                    packed.Groups[2].Value;
                // The leftover bits must be zero, and re-encoding must reproduce the same name.
                // Only names produced by CitationNoteBookmarkName map back to a tag.
                return buffer == 0 &&
                    CitationNoteBookmarkName(candidate) == bookmarkName
                        ? candidate
                        : string.Empty;
            }
            // The session group must start with a letter and contain no hyphen, so the tag rebuilt
            // here always has a session that CitationNoteBookmarkName accepts.
            Match full = Regex.Match(
                bookmarkName ?? string.Empty,
                "^_caf_([A-Za-z][A-Za-z0-9_]*)_([0-9]+)$",
                RegexOptions.CultureInvariant);
            return full.Success
                ? CitationAnchorPrefix +
                    full.Groups[1].Value + ":anchor_" +
                    full.Groups[2].Value
                : string.Empty;
        }

        private static bool CitationBookmarkExists(
            Word.Document document,
            string bookmarkName)
        {
            // An empty name counts as not existing, so callers that fail to derive a name go on to
            // CreateCitationNoteBookmark, which then rejects it.
            return bookmarkName != string.Empty &&
                document.Bookmarks.Exists(bookmarkName);
        }

        /// <summary>
        /// Attaches the bookmark to the note's reference mark in the body. It fails on an
        /// underivable name or an existing bookmark, and checks afterwards that Word really created
        /// it.
        /// </summary>
        private static void CreateCitationNoteBookmark(
            Word.Document document,
            Word.Range reference,
            string wordAnchorTag)
        {
            string bookmarkName = CitationNoteBookmarkName(wordAnchorTag);
            if (bookmarkName == string.Empty)
            {
                throw new InvalidOperationException("The Word note bookmark name is invalid.");
            }
            if (CitationBookmarkExists(document, bookmarkName))
            {
                throw new InvalidOperationException("The Word note bookmark is already attached to a citation.");
            }
            document.Bookmarks.Add(bookmarkName, reference);
            if (!CitationBookmarkExists(document, bookmarkName))
            {
                throw new InvalidOperationException("The Word note bookmark could not be created.");
            }
        }

        /// <summary>
        /// Finds the note that carries the tag: first the note whose reference mark holds the
        /// tag's hidden bookmark, then the note whose body field carries the tag, then the note
        /// whose body holds the tag's marker. Null means no note carries it.
        /// </summary>
        private static CitationNoteAnchor CitationNoteAnchorByTag(
            Word.Document document,
            string wordAnchorTag)
        {
            string bookmarkName = CitationNoteBookmarkName(wordAnchorTag);
            if (CitationBookmarkExists(document, bookmarkName))
            {
                int bookmarkStart = document.Bookmarks[bookmarkName].Range.Start;
                foreach (Word.Footnote note in document.Footnotes)
                {
                    if (note.Reference.Start == bookmarkStart)
                    {
                        return new CitationNoteAnchor(note);
                    }
                }
                foreach (Word.Endnote note in document.Endnotes)
                {
                    if (note.Reference.Start == bookmarkStart)
                    {
                        return new CitationNoteAnchor(note);
                    }
                }
            }
            return CitationNoteAnchorByField(document, wordAnchorTag) ??
                CitationNoteAnchorByBodyMarker(document, wordAnchorTag);
        }

        /// <summary>
        /// Removes the tag's hidden bookmark when it exists, so that CreateCitationNoteBookmark
        /// can attach the name again.
        /// </summary>
        private static void DeleteCitationNoteBookmark(
            Word.Document document,
            string wordAnchorTag)
        {
            string bookmarkName = CitationNoteBookmarkName(wordAnchorTag);
            if (CitationBookmarkExists(document, bookmarkName))
            {
                document.Bookmarks[bookmarkName].Delete();
            }
        }

        /// <summary>
        /// Finds the single footnote or endnote whose body fields carry the tag in a citation or
        /// identity payload. Two matches across both collections throw instead of picking one.
        /// </summary>
        private static CitationNoteAnchor CitationNoteAnchorByField(
            Word.Document document,
            string wordAnchorTag)
        {
            CitationNoteAnchor found = null;
            foreach (Word.Footnote note in document.Footnotes)
            {
                if (string.Equals(
                    CitationAnchorTagFromFieldCode(note.Range),
                    wordAnchorTag,
                    StringComparison.Ordinal))
                {
                    if (found != null)
                    {
                        throw new InvalidOperationException(
                            "Duplicate IxreLin note field identity: " +
                            wordAnchorTag);
                    }
                    found = new CitationNoteAnchor(note);
                }
            }
            foreach (Word.Endnote note in document.Endnotes)
            {
                if (string.Equals(
                    CitationAnchorTagFromFieldCode(note.Range),
                    wordAnchorTag,
                    StringComparison.Ordinal))
                {
                    if (found != null)
                    {
                        throw new InvalidOperationException(
                            "Duplicate IxreLin note field identity: " +
                            wordAnchorTag);
                    }
                    found = new CitationNoteAnchor(note);
                }
            }
            return found;
        }

        /// <summary>
        /// Returns the first footnote, then the first endnote, whose body text contains the full
        /// marker for this tag. Unlike the field lookup, it does not check for duplicates.
        /// </summary>
        private static CitationNoteAnchor CitationNoteAnchorByBodyMarker(
            Word.Document document,
            string wordAnchorTag)
        {
            string marker = CitationNoteBodyMarker(wordAnchorTag);
            foreach (Word.Footnote note in document.Footnotes)
            {
                if ((note.Range.Text ?? string.Empty).Contains(marker))
                {
                    return new CitationNoteAnchor(note);
                }
            }
            foreach (Word.Endnote note in document.Endnotes)
            {
                if ((note.Range.Text ?? string.Empty).Contains(marker))
                {
                    return new CitationNoteAnchor(note);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the tag written between the marker prefix and the closing U+2063, or an empty
        /// string if the marker is absent, unterminated or holds an invalid tag.
        /// </summary>
        private static string CitationAnchorTagFromNoteBody(string bodyText)
        {
            string text = bodyText ?? string.Empty;
            int start = text.IndexOf(
                CitationNoteBodyMarkerPrefix,
                StringComparison.Ordinal);
            if (start < 0)
            {
                return string.Empty;
            }
            start += CitationNoteBodyMarkerPrefix.Length;
            int separator = text.IndexOf('\u2063', start);
            if (separator < start)
            {
                return string.Empty;
            }
            string candidate = text.Substring(start, separator - start);
            return IsCitationAnchorTag(candidate) ? candidate : string.Empty;
        }

        /// <summary>
        /// Strips the marker only when the body starts with it. For example, the marker followed by
        /// "Smith 2020" yields "Smith 2020", while a body without a leading marker is returned
        /// unchanged.
        /// </summary>
        private static string VisibleCitationNoteText(string bodyText)
        {
            string text = bodyText ?? string.Empty;
            if (!text.StartsWith(CitationNoteBodyMarkerPrefix, StringComparison.Ordinal))
            {
                return text;
            }
            int separator = text.IndexOf('\u2063', CitationNoteBodyMarkerPrefix.Length);
            return separator < 0 ? text : text.Substring(separator + 1);
        }

        /// <summary>
        /// Gathers tag and position pairs from three sources: hidden bookmarks, note fields and
        /// note body markers. Note-based entries use the reference mark's start, so the positions
        /// are comparable with body offsets. One note can therefore appear up to three times.
        /// </summary>
        private static List<KeyValuePair<int, string>> CitationBookmarkTags(Word.Document document)
        {
            var result = new List<KeyValuePair<int, string>>();
            Word.Bookmarks bookmarks = document.Bookmarks;
            // Underscore bookmarks are hidden and Bookmarks does not enumerate them unless
            // ShowHidden is on. The previous setting is restored in finally, so the user's view
            // option survives errors.
            bool previousHidden = bookmarks.ShowHidden;
            try
            {
                bookmarks.ShowHidden = true;
                foreach (Word.Bookmark bookmark in bookmarks)
                {
                    string wordAnchorTag = CitationAnchorTagFromBookmarkName(
                        bookmark.Name);
                    if (wordAnchorTag != string.Empty)
                    {
                        result.Add(new KeyValuePair<int, string>(
                            bookmark.Range.Start,
                            wordAnchorTag));
                    }
                }
            }
            finally
            {
                bookmarks.ShowHidden = previousHidden;
            }
            foreach (Word.Footnote note in document.Footnotes)
            {
                string fieldAnchor = CitationAnchorTagFromFieldCode(note.Range);
                if (fieldAnchor != string.Empty)
                {
                    result.Add(new KeyValuePair<int, string>(
                        note.Reference.Start,
                        fieldAnchor));
                }
                string bodyAnchor = CitationAnchorTagFromNoteBody(note.Range.Text);
                if (bodyAnchor != string.Empty)
                {
                    result.Add(new KeyValuePair<int, string>(
                        note.Reference.Start,
                        bodyAnchor));
                }
            }
            foreach (Word.Endnote note in document.Endnotes)
            {
                string fieldAnchor = CitationAnchorTagFromFieldCode(note.Range);
                if (fieldAnchor != string.Empty)
                {
                    result.Add(new KeyValuePair<int, string>(
                        note.Reference.Start,
                        fieldAnchor));
                }
                string bodyAnchor = CitationAnchorTagFromNoteBody(note.Range.Text);
                if (bodyAnchor != string.Empty)
                {
                    result.Add(new KeyValuePair<int, string>(
                        note.Reference.Start,
                        bodyAnchor));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the body reference mark of the footnote or endnote whose range overlaps the
        /// control, or null for controls in any other story.
        /// </summary>
        private static Word.Range ReferenceRangeForControl(
            Word.Document document,
            Word.ContentControl control)
        {
            Word.Range range = control.Range;
            if (range.StoryType == Word.WdStoryType.wdFootnotesStory)
            {
                foreach (Word.Footnote footnote in document.Footnotes)
                {
                    if (RangesOverlap(range, footnote.Range))
                    {
                        return footnote.Reference;
                    }
                }
            }
            if (range.StoryType == Word.WdStoryType.wdEndnotesStory)
            {
                foreach (Word.Endnote endnote in document.Endnotes)
                {
                    if (RangesOverlap(range, endnote.Range))
                    {
                        return endnote.Reference;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A position for ordering and conversion: the reference mark's start for controls inside
        /// notes, and the control's own start otherwise.
        /// </summary>
        private static int DocumentPositionForControl(
            Word.Document document,
            Word.ContentControl control)
        {
            Word.Range reference = ReferenceRangeForControl(document, control);
            if (reference != null)
            {
                return reference.Start;
            }
            return control.Range.Start;
        }

        /// <summary>
        /// A control inside a note is removed by deleting the note that holds it, reference mark
        /// included. Any other control is deleted together with its contents.
        /// </summary>
        private static void DeleteManagedAnchor(
            Word.Document document,
            Word.ContentControl control)
        {
            Word.Range range = control.Range;
            if (range.StoryType == Word.WdStoryType.wdFootnotesStory)
            {
                foreach (Word.Footnote footnote in document.Footnotes)
                {
                    if (RangesOverlap(range, footnote.Range))
                    {
                        footnote.Delete();
                        return;
                    }
                }
            }
            if (range.StoryType == Word.WdStoryType.wdEndnotesStory)
            {
                foreach (Word.Endnote endnote in document.Endnotes)
                {
                    if (RangesOverlap(range, endnote.Range))
                    {
                        endnote.Delete();
                        return;
                    }
                }
            }
            control.Delete(true);
        }

        /// <summary>
        /// Both ends are inclusive, so ranges that merely touch count as overlapping. For example,
        /// 10..20 and 20..30 overlap, while ranges in different stories never do.
        /// </summary>
        private static bool RangesOverlap(Word.Range left, Word.Range right)
        {
            return left.StoryType == right.StoryType &&
                left.Start <= right.End &&
                left.End >= right.Start;
        }

        /// <summary>
        /// Scans the Variables collection for an exact ordinal name match. Absent variables and
        /// null values both read as an empty string.
        /// </summary>
        private static string ReadDocumentVariable(Word.Document document, string name)
        {
            foreach (Word.Variable variable in document.Variables)
            {
                if (string.Equals(variable.Name, name, StringComparison.Ordinal))
                {
                    return variable.Value ?? string.Empty;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Updates the matching variable in place or adds a new one, storing null as an empty
        /// string, so each name appears at most once.
        /// </summary>
        private static void WriteDocumentVariable(Word.Document document, string name, string value)
        {
            foreach (Word.Variable variable in document.Variables)
            {
                if (string.Equals(variable.Name, name, StringComparison.Ordinal))
                {
                    variable.Value = value ?? string.Empty;
                    return;
                }
            }
            document.Variables.Add(name, value ?? string.Empty);
        }

        /// <summary>
        /// Only the document's ContentControls collection is scanned, and tags are compared exactly
        /// with ordinal comparison.
        /// </summary>
        private static List<Word.ContentControl> ContentControlsByExactTag(
            Word.Document document,
            string tag)
        {
            var result = new List<Word.ContentControl>();
            foreach (Word.ContentControl control in document.ContentControls)
            {
                if (string.Equals(control.Tag, tag, StringComparison.Ordinal))
                {
                    result.Add(control);
                }
            }
            return result;
        }

        private static object[] RequiredObjectArray(Dictionary<string, object> parameters, string name)
        {
            object raw;
            if (parameters == null || !parameters.TryGetValue(name, out raw) || raw == null)
            {
                throw new InvalidOperationException("Missing required bridge array parameter: " + name);
            }
            // JSON arrays can arrive as object[] or as ArrayList, depending on how they were
            // deserialized, so both forms are accepted and copied into an array.
            object[] array = raw as object[];
            if (array != null)
            {
                return array;
            }
            ArrayList list = raw as ArrayList;
            if (list != null)
            {
                return list.ToArray();
            }
            throw new InvalidOperationException("Bridge parameter is not an array: " + name);
        }

        /// <summary>
        /// Turns the optional layout dictionary into point values. Without it, the defaults are a
        /// 21.3 pt hanging indent, a 12 pt line and no extra entry spacing.
        /// </summary>
        private static BibliographyLayout OptionalBibliographyLayout(
            Dictionary<string, object> parameters)
        {
            var result = new BibliographyLayout();
            object raw;
            if (
                parameters == null ||
                !parameters.TryGetValue("bibliographyLayout", out raw) ||
                !(raw is Dictionary<string, object> values))
            {
                return result;
            }
            bool hanging = values.TryGetValue("hanging_indent", out object hangingRaw) &&
                Convert.ToBoolean(hangingRaw);
            // Any non-blank second_field_align value turns alignment on. The actual text of the
            // value is not used.
            bool alignSecond = values.TryGetValue("second_field_align", out object alignRaw) &&
                !string.IsNullOrWhiteSpace(Convert.ToString(alignRaw));
            float lineRatio = SafeBibliographyNumber(
                values,
                "line_spacing",
                1F,
                0.5F,
                4F);
            float entrySpaceRatio = SafeBibliographyNumber(
                values,
                "entry_spacing",
                0F,
                0F,
                8F);
            // max_offset is clamped to 0..20 and rounded up. For example, 3.2 becomes 4.
            int maxOffset = (int)Math.Ceiling(
                SafeBibliographyNumber(values, "max_offset", 0F, 0F, 20F));
            // The indent widens to fit the first field plus one character. For example, max_offset
            // 5 gives (5 + 1) × 6 = 36 pt, while max_offset 2 gives 18 pt, so the 21.3 pt minimum
            // is used.
            float hangingIndent = alignSecond && maxOffset > 0
                ? Math.Max(
                    BibliographyHangingIndentPoints,
                    (maxOffset + 1) * BibliographyCharacterWidthPoints)
                : BibliographyHangingIndentPoints;
            result.AlignSecondField = alignSecond;
            result.MaxOffset = maxOffset;
            // Alignment forces a hanging indent even when hanging_indent is false, because the tab
            // stop at the indent is what aligns the second field.
            result.HangingIndentPoints = hanging || alignSecond
                ? hangingIndent
                : 0F;
            // Ratios scale the 12 pt base. For example, line_spacing 1.5 gives 18 pt, and
            // entry_spacing 0.5 adds 6 pt after each entry.
            result.LineSpacingPoints = BibliographyLineSpacingPoints * lineRatio;
            result.EntrySpaceAfterPoints = BibliographyLineSpacingPoints * entrySpaceRatio;
            return result;
        }

        private static string AlignBibliographySecondFields(
            string text,
            BibliographyLayout layout)
        {
            if (layout == null || !layout.AlignSecondField || layout.MaxOffset <= 0)
            {
                return text;
            }
            // Empty pieces are dropped, so blank paragraphs cannot shift the alignment of later
            // entries.
            string[] paragraphs = text.Split(
                new[] { '\r' },
                StringSplitOptions.RemoveEmptyEntries);
            // The loop starts at 1 because paragraph 0 is the heading, which FormatBibliography
            // also leaves unindented.
            for (int index = 1; index < paragraphs.Length; index += 1)
            {
                string paragraph = paragraphs[index].Trim();
                if (paragraph.Contains("\t"))
                {
                    paragraphs[index] = paragraph;
                    continue;
                }
                // The entry is split after MaxOffset characters and a tab is put between the two
                // parts. For example, "[12] Smith" with MaxOffset 4 becomes "[12]\tSmith". Entries
                // that already contain a tab, or that would leave an empty side, are kept as they
                // are apart from trimming.
                int splitIndex = Math.Min(layout.MaxOffset, paragraph.Length);
                string firstField = paragraph.Substring(
                    0,
                    splitIndex).TrimEnd();
                string remainder = paragraph.Substring(splitIndex).TrimStart();
                paragraphs[index] = firstField.Length > 0 && remainder.Length > 0
                    ? firstField + "\t" + remainder
                    : paragraph;
            }
            return string.Join("\r", paragraphs);
        }

        /// <summary>
        /// Reads a number with the invariant culture and clamps it into [minimum, maximum]. Absent,
        /// null, NaN, infinite and unparseable values give the fallback.
        /// </summary>
        private static float SafeBibliographyNumber(
            Dictionary<string, object> values,
            string key,
            float fallback,
            float minimum,
            float maximum)
        {
            if (!values.TryGetValue(key, out object raw) || raw == null)
            {
                return fallback;
            }
            try
            {
                float parsed = Convert.ToSingle(raw, CultureInfo.InvariantCulture);
                return float.IsNaN(parsed) || float.IsInfinity(parsed)
                    ? fallback
                    : Math.Max(minimum, Math.Min(maximum, parsed));
            }
            catch (FormatException)
            {
                return fallback;
            }
            catch (InvalidCastException)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Paragraph 0 is treated as the heading: bold, no indent, fixed 12 pt lines. Later
        /// paragraphs get the hanging indent, the layout's spacing, and a plain font reset so the
        /// emphasis passes start from no styling.
        /// </summary>
        private static void FormatBibliography(
            Word.Range range,
            BibliographyLayout layout)
        {
            int paragraphIndex = 0;
            foreach (Word.Paragraph paragraph in range.Paragraphs)
            {
                paragraph.Alignment = Word.WdParagraphAlignment.wdAlignParagraphLeft;
                paragraph.SpaceBefore = 0;
                paragraph.SpaceAfter = paragraphIndex == 0 ? 0F : layout.EntrySpaceAfterPoints;
                paragraph.LineSpacing = paragraphIndex == 0
                    ? BibliographyLineSpacingPoints
                    : layout.LineSpacingPoints;
                if (paragraphIndex == 0)
                {
                    paragraph.LeftIndent = 0;
                    paragraph.FirstLineIndent = 0;
                    paragraph.Range.Font.Bold = 1;
                }
                else
                {
                    paragraph.LeftIndent = layout.HangingIndentPoints;
                    paragraph.FirstLineIndent = -layout.HangingIndentPoints;
                    if (layout.AlignSecondField && layout.MaxOffset > 0)
                    {
                        // Existing tab stops are cleared so that the one stop at the hanging
                        // indent is the first one the inserted tab reaches.
                        paragraph.TabStops.ClearAll();
                        paragraph.TabStops.Add(
                            layout.HangingIndentPoints,
                            Word.WdTabAlignment.wdAlignTabLeft,
                            Word.WdTabLeader.wdTabLeaderSpaces);
                    }
                    paragraph.Range.Font.Bold = 0;
                    paragraph.Range.Font.Italic = 0;
                    paragraph.Range.Font.Underline = Word.WdUnderline.wdUnderlineNone;
                    paragraph.Range.Font.Superscript = 0;
                    paragraph.Range.Font.Subscript = 0;
                    paragraph.Range.Font.SmallCaps = 0;
                }
                paragraphIndex += 1;
            }
        }

        private static List<BibliographyEntryFormat> OptionalBibliographyEntryFormats(
            Dictionary<string, object> parameters)
        {
            var result = new List<BibliographyEntryFormat>();
            object raw;
            if (parameters == null || !parameters.TryGetValue("bibliographyEntryFormats", out raw) || raw == null)
            {
                return result;
            }
            // Arrays can arrive as object[] or as ArrayList. Any other type for the whole list is
            // treated as no formats.
            object[] values = raw as object[] ?? (raw as ArrayList)?.ToArray();
            if (values == null)
            {
                return result;
            }
            foreach (object value in values)
            {
                // An entry is added even when the item is not a dictionary, so that formats[i]
                // keeps lining up with bibliography paragraph i + 1.
                var entry = new BibliographyEntryFormat();
                if (value is Dictionary<string, object> map)
                {
                    AddBibliographyFragments(map, "italic_fragments", entry.ItalicFragments);
                    AddBibliographyFragments(map, "bold_fragments", entry.BoldFragments);
                    AddBibliographyFragments(map, "underline_fragments", entry.UnderlineFragments);
                    AddBibliographyFragments(map, "superscript_fragments", entry.SuperscriptFragments);
                    AddBibliographyFragments(map, "subscript_fragments", entry.SubscriptFragments);
                    AddBibliographyFragments(map, "small_caps_fragments", entry.SmallCapsFragments);
                    AddBibliographyFormatSpans(map, entry.FormatSpans);
                }
                result.Add(entry);
            }
            return result;
        }

        /// <summary>
        /// Appends non-empty fragments of up to 180 characters, skipping repeats. Order is kept
        /// because each fragment is applied to its first match only.
        /// </summary>
        private static void AddBibliographyFragments(
            Dictionary<string, object> values,
            string key,
            List<string> target)
        {
            object raw;
            if (!values.TryGetValue(key, out raw) || raw == null)
            {
                return;
            }
            object[] fragments = raw as object[] ?? (raw as ArrayList)?.ToArray();
            if (fragments == null)
            {
                return;
            }
            foreach (object value in fragments)
            {
                string fragment = Convert.ToString(value) ?? string.Empty;
                if (fragment.Length > 0 && fragment.Length <= 180 && !target.Contains(fragment))
                {
                    target.Add(fragment);
                }
            }
        }

        /// <summary>
        /// formats[i] styles paragraph i + 1, since paragraph 0 is the heading. Extra formats or
        /// extra paragraphs are ignored.
        /// </summary>
        private static void ApplyBibliographyCslEmphasis(
            Word.Range range,
            List<BibliographyEntryFormat> formats)
        {
            if (formats == null || formats.Count == 0)
            {
                return;
            }
            int paragraphIndex = 0;
            foreach (Word.Paragraph paragraph in range.Paragraphs)
            {
                if (paragraphIndex > 0 && paragraphIndex - 1 < formats.Count)
                {
                    BibliographyEntryFormat format = formats[paragraphIndex - 1];
                    // When an entry has positional spans, they replace the fragment lists
                    // completely, and no fragment styling is applied to that paragraph.
                    if (format.FormatSpans.Count > 0)
                    {
                        foreach (BibliographyFormatSpan span in format.FormatSpans)
                        {
                            ApplyBibliographySpan(paragraph.Range, span);
                        }
                        paragraphIndex += 1;
                        continue;
                    }
                    ApplyBibliographyFragments(
                        paragraph.Range,
                        format.ItalicFragments,
                        BibliographyFragmentStyle.Italic);
                    ApplyBibliographyFragments(
                        paragraph.Range,
                        format.BoldFragments,
                        BibliographyFragmentStyle.Bold);
                    ApplyBibliographyFragments(
                        paragraph.Range,
                        format.UnderlineFragments,
                        BibliographyFragmentStyle.Underline);
                    ApplyBibliographyFragments(
                        paragraph.Range,
                        format.SuperscriptFragments,
                        BibliographyFragmentStyle.Superscript);
                    ApplyBibliographyFragments(
                        paragraph.Range,
                        format.SubscriptFragments,
                        BibliographyFragmentStyle.Subscript);
                    ApplyBibliographyFragments(
                        paragraph.Range,
                        format.SmallCapsFragments,
                        BibliographyFragmentStyle.SmallCaps);
                }
                paragraphIndex += 1;
            }
        }

        /// <summary>
        /// Builds spans with text, a zero-based occurrence and recognised format names. Spans with
        /// no usable format, or whose occurrence cannot be converted, are dropped.
        /// </summary>
        private static void AddBibliographyFormatSpans(
            Dictionary<string, object> values,
            List<BibliographyFormatSpan> target)
        {
            object raw;
            if (!values.TryGetValue("format_spans", out raw) || raw == null)
            {
                return;
            }
            object[] spans = raw as object[] ?? (raw as ArrayList)?.ToArray();
            if (spans == null)
            {
                return;
            }
            foreach (object value in spans)
            {
                if (!(value is Dictionary<string, object> map))
                {
                    continue;
                }
                string text = OptionalString(map, "text", 180);
                if (text.Length == 0 || text.Length > 180)
                {
                    continue;
                }
                int occurrence = 0;
                if (map.TryGetValue("occurrence", out object occurrenceRaw))
                {
                    try
                    {
                        // Negative occurrences are raised to 0, meaning the first match.
                        occurrence = Math.Max(0, Convert.ToInt32(occurrenceRaw));
                    }
                    catch (FormatException)
                    {
                        continue;
                    }
                    catch (InvalidCastException)
                    {
                        continue;
                    }
                }
                var span = new BibliographyFormatSpan
                {
                    Text = text,
                    Occurrence = occurrence,
                };
                if (map.TryGetValue("formats", out object rawFormats) &&
                    rawFormats != null)
                {
                    object[] formats = rawFormats as object[] ??
                        (rawFormats as ArrayList)?.ToArray();
                    if (formats != null)
                    {
                        foreach (object formatValue in formats)
                        {
                            string format = Convert.ToString(formatValue) ?? string.Empty;
                            if (format == "italic" || format == "bold" || format == "underline" ||
                                format == "superscript" || format == "subscript" ||
                                format == "small_caps")
                            {
                                span.Formats.Add(format);
                            }
                        }
                    }
                }
                if (span.Formats.Count > 0)
                {
                    target.Add(span);
                }
            }
        }

        /// <summary>
        /// Finds the occurrence-th match of the span text within one paragraph and applies every
        /// listed format to it. Any Word failure is swallowed, so a span that is not found leaves
        /// the paragraph as it is.
        /// </summary>
        private static void ApplyBibliographySpan(
            Word.Range paragraphRange,
            BibliographyFormatSpan span)
        {
            try
            {
                Word.Range search = paragraphRange.Duplicate;
                // The search stops before the paragraph mark so a match cannot run into the next
                // entry.
                int paragraphMarkOffset = Math.Max(
                    search.Start,
                    search.End - 1);
                search.End = paragraphMarkOffset;
                for (int occurrence = 0; occurrence <= span.Occurrence; occurrence += 1)
                {
                    Word.Find find = search.Find;
                    find.ClearFormatting();
                    find.Text = span.Text;
                    find.Forward = true;
                    find.Wrap = Word.WdFindWrap.wdFindStop;
                    find.Format = false;
                    object findText = Type.Missing;
                    object matchCase = Type.Missing;
                    object matchWholeWord = Type.Missing;
                    object matchWildcards = Type.Missing;
                    object matchSoundsLike = Type.Missing;
                    object matchAllWordForms = Type.Missing;
                    object forward = Type.Missing;
                    object wrap = Type.Missing;
                    object format = Type.Missing;
                    object replaceWith = Type.Missing;
                    object replace = Type.Missing;
                    object matchKashida = Type.Missing;
                    object matchDiacritics = Type.Missing;
                    object matchAlefHamza = Type.Missing;
                    object matchControl = Type.Missing;
                    // Every argument is Type.Missing, so Execute uses the Text, Forward, Wrap and
                    // Format properties set on the Find object just above. On success Word moves
                    // the search range onto the matched text.
                    if (!find.Execute(
                        ref findText,
                        ref matchCase,
                        ref matchWholeWord,
                        ref matchWildcards,
                        ref matchSoundsLike,
                        ref matchAllWordForms,
                        ref forward,
                        ref wrap,
                        ref format,
                        ref replaceWith,
                        ref replace,
                        ref matchKashida,
                        ref matchDiacritics,
                        ref matchAlefHamza,
                        ref matchControl))
                    {
                        return;
                    }
                    // To reach the next occurrence, the range is reset from the end of the current
                    // match to the paragraph end. For example, occurrence 1 searches again after
                    // the first match.
                    if (occurrence < span.Occurrence)
                    {
                        search.SetRange(search.End, paragraphMarkOffset);
                    }
                }
                if (span.Formats.Contains("italic"))
                {
                    search.Font.Italic = 1;
                }
                if (span.Formats.Contains("bold"))
                {
                    search.Font.Bold = 1;
                }
                if (span.Formats.Contains("underline"))
                {
                    search.Font.Underline = Word.WdUnderline.wdUnderlineSingle;
                }
                if (span.Formats.Contains("superscript"))
                {
                    search.Font.Superscript = 1;
                }
                if (span.Formats.Contains("subscript"))
                {
                    search.Font.Subscript = 1;
                }
                if (span.Formats.Contains("small_caps"))
                {
                    search.Font.SmallCaps = 1;
                }
            }
            catch
            {
                // A missing or cross-paragraph source substring must not hide a
                // valid bibliography update. The cleaned text remains applied.
            }
        }

        /// <summary>
        /// Wraps either a footnote or an endnote; exactly one of the two is set, depending on the
        /// constructor used. Body and Reference pick whichever is present.
        /// </summary>
        private sealed class CitationNoteAnchor
        {
            public CitationNoteAnchor(Word.Footnote footnote)
            {
                Footnote = footnote;
                RenderMode = "footnote";
            }

            public CitationNoteAnchor(Word.Endnote endnote)
            {
                Endnote = endnote;
                RenderMode = "endnote";
            }

            public Word.Footnote Footnote { get; private set; }

            public Word.Endnote Endnote { get; private set; }

            public string RenderMode { get; private set; }

            public Word.Range Body
            {
                get { return Footnote == null ? Endnote.Range : Footnote.Range; }
            }

            public Word.Range Reference
            {
                get { return Footnote == null ? Endnote.Reference : Footnote.Reference; }
            }

            public void Delete()
            {
                if (Footnote != null)
                {
                    Footnote.Delete();
                    return;
                }
                Endnote.Delete();
            }
        }

        /// <summary>
        /// Holds the resolved bibliography layout. The initializers supply the defaults that apply
        /// when no layout dictionary is passed.
        /// </summary>
        private sealed class BibliographyLayout
        {
            internal float EntrySpaceAfterPoints { get; set; }

            internal bool AlignSecondField { get; set; }

            internal int MaxOffset { get; set; }

            internal float HangingIndentPoints { get; set; } = BibliographyHangingIndentPoints;

            internal float LineSpacingPoints { get; set; } = BibliographyLineSpacingPoints;
        }

        /// <summary>
        /// Holds one bibliography entry's emphasis instructions: fragment lists per style, plus
        /// positional spans that take precedence when present.
        /// </summary>
        private sealed class BibliographyEntryFormat
        {
            internal List<string> ItalicFragments { get; } = new List<string>();

            internal List<string> BoldFragments { get; } = new List<string>();
            internal List<string> UnderlineFragments { get; } = new List<string>();
            internal List<string> SuperscriptFragments { get; } = new List<string>();
            internal List<string> SubscriptFragments { get; } = new List<string>();
            internal List<string> SmallCapsFragments { get; } = new List<string>();
            internal List<BibliographyFormatSpan> FormatSpans { get; } = new List<BibliographyFormatSpan>();
        }

        /// <summary>
        /// One positional span: its text, which match in the paragraph to style (zero-based), and
        /// the set of format names to apply.
        /// </summary>
        private sealed class BibliographyFormatSpan
        {
            internal string Text { get; set; } = string.Empty;

            internal int Occurrence { get; set; }

            internal HashSet<string> Formats { get; } = new HashSet<string>(StringComparer.Ordinal);
        }

        private enum BibliographyFragmentStyle { Italic, Bold, Underline, Superscript, Subscript, SmallCaps }

        /// <summary>
        /// Applies one style to the first match of each fragment inside the paragraph, excluding
        /// the paragraph mark. Fragments that are not found are skipped, and Word errors are
        /// swallowed per fragment.
        /// </summary>
        private static void ApplyBibliographyFragments(
            Word.Range paragraphRange,
            List<string> fragments,
            BibliographyFragmentStyle style)
        {
            foreach (string fragment in fragments)
            {
                try
                {
                    Word.Range search = paragraphRange.Duplicate;
                    search.End = Math.Max(search.Start, search.End - 1);
                    Word.Find find = search.Find;
                    find.ClearFormatting();
                    find.Text = fragment;
                    find.Forward = true;
                    find.Wrap = Word.WdFindWrap.wdFindStop;
                    find.Format = false;
                    object findText = Type.Missing;
                    object matchCase = Type.Missing;
                    object matchWholeWord = Type.Missing;
                    object matchWildcards = Type.Missing;
                    object matchSoundsLike = Type.Missing;
                    object matchAllWordForms = Type.Missing;
                    object forward = Type.Missing;
                    object wrap = Type.Missing;
                    object format = Type.Missing;
                    object replaceWith = Type.Missing;
                    object replace = Type.Missing;
                    object matchKashida = Type.Missing;
                    object matchDiacritics = Type.Missing;
                    object matchAlefHamza = Type.Missing;
                    object matchControl = Type.Missing;
                    if (!find.Execute(
                        ref findText,
                        ref matchCase,
                        ref matchWholeWord,
                        ref matchWildcards,
                        ref matchSoundsLike,
                        ref matchAllWordForms,
                        ref forward,
                        ref wrap,
                        ref format,
                        ref replaceWith,
                        ref replace,
                        ref matchKashida,
                        ref matchDiacritics,
                        ref matchAlefHamza,
                        ref matchControl))
                    {
                        continue;
                    }
                    switch (style)
                    {
                        case BibliographyFragmentStyle.Italic:
                            search.Font.Italic = 1;
                            break;
                        case BibliographyFragmentStyle.Bold:
                            search.Font.Bold = 1;
                            break;
                        case BibliographyFragmentStyle.Underline:
                            search.Font.Underline = Word.WdUnderline.wdUnderlineSingle;
                            break;
                        case BibliographyFragmentStyle.Superscript:
                            search.Font.Superscript = 1;
                            break;
                        case BibliographyFragmentStyle.Subscript:
                            search.Font.Subscript = 1;
                            break;
                        case BibliographyFragmentStyle.SmallCaps:
                            search.Font.SmallCaps = 1;
                            break;
                    }
                }
                catch
                {
                    // A missing fragment must not hide a valid bibliography rewrite.
                }
            }
        }

        private static void ApplyMarkerFormat(Word.Range range, string markerFormat)
        {
            // Word uses -1 for true in font properties. Anything other than "superscript",
            // including an empty format, clears superscript.
            int superscript = markerFormat == "superscript" ? -1 : 0;
            range.Font.Hidden = 0;
            range.Font.Superscript = superscript;
            // Field results are formatted as well, because a locked ADDIN field's result carries
            // its own font settings that the outer range setting may not reach.
            foreach (Word.Field field in range.Fields)
            {
                field.Result.Font.Hidden = 0;
                field.Result.Font.Superscript = superscript;
            }
        }

        private static string NormalizeText(string value)
        {
            // Word ends table cells with "\r\a". For example, "Cell\r\a" becomes "Cell" and
            // "A\r\aB" becomes "A\rB", so cell markers never reach callers.
            return (value ?? string.Empty).Replace("\r\a", "\r").TrimEnd('\r', '\a');
        }

        /// <summary>
        /// Lists every paragraph in document order with its text, style name and heading level.
        /// This is the per-paragraph data that ReadSelection and ReadDocumentContext return.
        /// </summary>
        private static Dictionary<string, object> BuildDocumentContext(Word.Document document)
        {
            var paragraphs = new List<object>();
            foreach (Word.Paragraph paragraph in document.Paragraphs)
            {
                Word.Range range = paragraph.Range;
                string style = (range.get_Style() as Word.Style)?.NameLocal ?? string.Empty;
                int outlineLevel = Convert.ToInt32(paragraph.OutlineLevel);
                // Outline levels 1 to 9 are headings, and Word uses level 10 for body text, so
                // only levels 1 to 9 get a heading_level.
                bool isHeading = outlineLevel >= 1 && outlineLevel <= 9;
                paragraphs.Add(new Dictionary<string, object>
                {
                    { "text", NormalizeText(range.Text) },
                    { "style", style },
                    { "style_builtin", style },
                    { "is_heading", isHeading },
                    { "heading_level", isHeading ? (object)outlineLevel : null },
                });
            }
            return new Dictionary<string, object>
            {
                { "paragraphs", paragraphs },
            };
        }

        /// <summary>
        /// Returns the zero-based position of the paragraph that starts at paragraphStart, or that
        /// contains the whole span. It returns -1 when none does, for example for a paragraph in a
        /// footnote or text box.
        /// </summary>
        private static int FindParagraphIndex(
            Word.Document document,
            int paragraphStart,
            int paragraphEnd)
        {
            int index = 0;
            foreach (Word.Paragraph paragraph in document.Paragraphs)
            {
                Word.Range range = paragraph.Range;
                if (range.Start == paragraphStart ||
                    (paragraphStart >= range.Start && paragraphEnd <= range.End))
                {
                    return index;
                }
                index += 1;
            }
            return -1;
        }
    }
}
