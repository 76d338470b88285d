/*
 * Serves a bridge that reads from and writes to the active Word document through the interop
 * object model. Read calls return selection, paragraph, document, setting and anchor snapshots as
 * anonymous objects, dictionaries or lists. Every public method that changes the document first
 * passes EnsureCoreWriteEnabled and then RequireWritableDocument. Citation anchors carry tags of
 * the form citation-agent:<session>:anchor_<n>. Inline anchors live in tagged rich-text content
 * controls. Footnote and endnote anchors are tracked through a hidden bookmark on the note
 * reference, a locked ADDIN field in the note body, or a marker string in the body. Settings,
 * identity values and a registry snapshot are stored in document variables or a single custom XML
 * part, and parameters arrive as string-keyed dictionaries checked by the Required/Optional
 * helpers, which throw InvalidOperationException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Web.Script.Serialization;
using Office = Microsoft.Office.Core;
using Word = Microsoft.Office.Interop.Word;
using IxreLin.WordHost.Bridge;

namespace IxreLin.WordAddin.Beta.UI
{
    internal sealed partial class WordReadOnlyContext : IWordCoreWriteContext, IWordReadOnlyContext
    {
        /// <summary>
        /// Every anchor tag must begin with this prefix. SessionIdFromCitationAnchorTag returns the
        /// text between it and the last ":anchor_".
        /// </summary>
        private const string CitationAnchorPrefix = "citation-agent:";
        /// <summary>
        /// Prefix of the long note bookmark name. The leading underscore makes the bookmark a
        /// hidden Word bookmark, which is why CitationBookmarkTags switches ShowHidden on before it
        /// enumerates bookmarks.
        /// </summary>
        private const string CitationNoteBookmarkPrefix = "_caf_";
        /// <summary>
        /// Starts with U+2063 and, in CitationNoteBodyMarker, is closed by a second U+2063.
        /// CitationAnchorTagFromNoteBody reads the tag between the two, and VisibleCitationNoteText
        /// strips the marker from the start of a note body.
        /// </summary>
        private const string CitationNoteBodyMarkerPrefix = "\u2063citation-agent-footnote:";
        /// <summary>
        /// Exact tag of the bibliography content control. It can never pass IsCitationAnchorTag,
        /// because that pattern requires an ":anchor_&lt;digits&gt;" suffix, so the citation
        /// lookups never see the bibliography block.
        /// </summary>
        private const string BibliographyTag = "citation-agent:references";
        /// <summary>
        /// Names of the document variables that hold the library project id and the session id,
        /// read and written as a pair.
        /// </summary>
        private const string DocumentLibraryProjectVariable = "IxreLinLibraryProjectV1";
        private const string DocumentLibrarySessionVariable = "IxreLinLibrarySessionV1";
        /// <summary>
        /// Document variable holding the default render mode. Any stored value other than footnote
        /// or endnote reads back as inline.
        /// </summary>
        private const string CitationRenderModeVariable = "IxreLinCitationRenderModeV1";
        /// <summary>
        /// Document variable holding the note grouping setting. Any stored value other than merged
        /// reads back as separate.
        /// </summary>
        private const string CitationNoteGroupingVariable = "IxreLinCitationNoteGroupingV1";
        /// <summary>
        /// Document variable holding the recovery journal, an opaque string of up to 32000
        /// characters.
        /// </summary>
        private const string CitationRecoveryJournalVariable = "IxreLinCitationRecoveryV1";
        /// <summary>
        /// The registry snapshot is the one custom XML part in this namespace. Both the reader and
        /// the writer throw when they find more than one such part.
        /// </summary>
        private const string DocumentRegistryXmlNamespace = "urn:ixrelin:document-registry:v1";
        private const string DocumentRegistryXmlRoot = "registry";
        /// <summary>
        /// 5 MiB cap on the UTF-8 byte count of the snapshot JSON, checked on save and again on
        /// read. The surrounding XML may be up to 10 MiB when read.
        /// </summary>
        private const int DocumentRegistrySnapshotMaxBytes = 5 * 1024 * 1024;
        /// <summary>
        /// The six identity V2 variables below are written together by WriteDocumentIdentityV2.
        /// ReadDocumentIdentityV2 treats an empty managed id as "no identity".
        /// </summary>
        private const string DocumentIdentityManagedIdVariable = "IxreLinManagedDocumentIdV2";
        private const string DocumentIdentityBranchIdVariable = "IxreLinManagedDocumentBranchIdV2";
        private const string DocumentIdentityWordSessionIdVariable = "IxreLinManagedWordSessionIdV2";
        private const string DocumentIdentityVersionIdVariable = "IxreLinManagedVersionIdV2";
        private const string DocumentIdentityRegistryRevisionIdVariable = "IxreLinManagedRegistryRevisionIdV2";
        private const string DocumentIdentityBindingDigestVariable = "IxreLinManagedBindingDigestV2";
        /// <summary>
        /// Entry paragraphs after the first get a 21.3 pt left indent and a -21.3 pt first-line
        /// indent, which makes a hanging indent. Every bibliography paragraph gets a LineSpacing of
        /// 12.
        /// </summary>
        private const float BibliographyHangingIndentPoints = 21.3F;
        private const float BibliographyLineSpacingPoints = 12F;
        /// <summary>
        /// A citation payload is the literal IXRELIN_CITATION, whitespace, then "v1:" and base64url
        /// characters with no padding, for example "IXRELIN_CITATION v1:eyJh". Anything else is
        /// rejected before it reaches a field.
        /// </summary>
        private static readonly Regex CitationFieldDataPattern =
            new Regex("^IXRELIN_CITATION\\s+v1:[A-Za-z0-9_-]+$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Same shape, for the note identity payload built by CitationNoteIdentityFieldData.
        /// </summary>
        private static readonly Regex CitationNoteIdentityFieldDataPattern =
            new Regex("^IXRELIN_NOTE_ID\\s+v1:[A-Za-z0-9_-]+$", RegexOptions.CultureInvariant);
        /// <summary>
        /// A session part of 1 to 120 characters from letters, digits, '_' and '-', then ":anchor_"
        /// and one or more digits, for example "citation-agent:doc1:anchor_7". The session part
        /// cannot contain ':', so the last ":anchor_" always marks where the session ends.
        /// </summary>
        private static readonly Regex CitationAnchorTagPattern =
            new Regex("^citation-agent:[A-Za-z0-9_-]{1,120}:anchor_[0-9]+$", RegexOptions.CultureInvariant);

        /// <summary>
        /// The Word application every call reads its documents and selection from. The constructor
        /// rejects null.
        /// </summary>
        private readonly Word.Application application;
        /// <summary>
        /// When false, EnsureCoreWriteEnabled makes every mutating call throw before it touches the
        /// document.
        /// </summary>
        private readonly bool coreWriteEnabled;

        /// <summary>
        /// Write access is off unless the caller passes true.
        /// </summary>
        public WordReadOnlyContext(Word.Application application, bool coreWriteEnabled = false)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            this.coreWriteEnabled = coreWriteEnabled;
        }

        /// <summary>
        /// Handshake description of the host. The hostVersion and hasDocument values are read live
        /// from Word on each call.
        /// </summary>
        public object Ready()
        {
            // connectionMode and bridgeStarted are both derived from the same flag: core write
            // gives "core_write_beta" with bridgeStarted false, and read-only gives the opposite.
            return new
            {
                hostAppName = "Microsoft Word",
                hostVersion = application.Version,
                activationProtocol = BridgeContract.Name,
                connectionMode = coreWriteEnabled ? "core_write_beta" : "read_only",
                bridgeStarted = !coreWriteEnabled,
                wordAutomationCoreWriteEnabled = coreWriteEnabled,
                hasDocument = TryGetActiveDocument(out _)
            };
        }

        /// <summary>
        /// Returns the selection, its first paragraph and a full paragraph listing of the active
        /// document. Its cost grows with the paragraph count because BuildDocumentContext walks
        /// every paragraph.
        /// </summary>
        public object ReadSelection()
        {
            var selection = application.Selection;
            if (selection == null || selection.Range == null)
            {
                throw new InvalidOperationException("No active Word selection is available.");
            }

            var selectionRange = selection.Range;
            // Paragraphs is a 1-based COM collection, so [1] is the first paragraph the selection
            // touches. For a selection that spans several paragraphs, only the first one is
            // reported.
            var paragraphRange = selectionRange.Paragraphs[1].Range;
            var document = RequireDocument();
            var documentContext = BuildDocumentContext(document);
            // Gives a 0-based index into document.Paragraphs, or -1 when no paragraph there
            // matches the given start and end.
            var paragraphIndex = FindParagraphIndex(document, paragraphRange.Start, paragraphRange.End);

            return new
            {
                selectedText = NormalizeText(selectionRange.Text),
                sourceText = NormalizeText(selectionRange.Text),
                currentParagraphText = NormalizeText(paragraphRange.Text),
                currentParagraphIndex = paragraphIndex,
                documentContext,
                selectionStart = selectionRange.Start,
                selectionEnd = selectionRange.End,
                storyType = selectionRange.StoryType.ToString(),
                isCollapsed = selectionRange.Start == selectionRange.End
            };
        }

        /// <summary>
        /// Throws when Word has no selection. Otherwise it returns the selection text without
        /// trailing paragraph or cell marks.
        /// </summary>
        public string ReadSelectionText()
        {
            return NormalizeText(RequireSelectionRange().Text);
        }

        /// <summary>
        /// Lighter than ReadSelection: no paragraph lookup and no document walk. It also works
        /// without reaching RequireDocument.
        /// </summary>
        public object ReadSelectionSnapshot()
        {
            var range = RequireSelectionRange();
            return new
            {
                selectedText = NormalizeText(range.Text),
                sourceText = NormalizeText(range.Text),
                selectionStart = range.Start,
                selectionEnd = range.End,
                storyType = range.StoryType.ToString(),
                isCollapsed = range.Start == range.End
            };
        }

        /// <summary>
        /// The reported start and end are the paragraph's bounds, not the selection's, even though
        /// the keys are named selectionStart and selectionEnd.
        /// </summary>
        public object ReadCurrentParagraph()
        {
            var selectionRange = RequireSelectionRange();
            var paragraphRange = selectionRange.Paragraphs[1].Range;
            var document = RequireDocument();
            var paragraphIndex = FindParagraphIndex(document, paragraphRange.Start, paragraphRange.End);
            return new
            {
                currentParagraphText = NormalizeText(paragraphRange.Text),
                currentParagraphIndex = paragraphIndex,
                selectionStart = paragraphRange.Start,
                selectionEnd = paragraphRange.End,
                storyType = paragraphRange.StoryType.ToString()
            };
        }

        /// <summary>
        /// With no open document it returns only hasDocument false. Otherwise it returns the
        /// paragraph listing plus file and selection details.
        /// </summary>
        public object ReadDocumentContext()
        {
            if (!TryGetActiveDocument(out var document))
            {
                return new { hasDocument = false };
            }

            // A selection is still required once a document exists. If Word reports no selection,
            // this throws instead of returning partial context.
            var selectionRange = RequireSelectionRange();
            var context = BuildDocumentContext(document);
            context["hasDocument"] = true;
            context["name"] = document.Name;
            context["path"] = document.Path;
            context["readOnly"] = document.ReadOnly;
            context["saved"] = document.Saved;
            context["paragraphCount"] = document.Paragraphs.Count;
            context["selectionStart"] = selectionRange.Start;
            context["selectionEnd"] = selectionRange.End;
            context["storyType"] = selectionRange.StoryType.ToString();
            return context;
        }

        /// <summary>
        /// Creates or rewrites a single citation anchor. A tag that already exists is rewritten in
        /// place, provided its placement mode matches. A new tag is inserted as an inline content
        /// control or as a footnote or endnote at a main-body position. Any duplicate anchor makes
        /// the call throw before anything is written.
        /// </summary>
        public object InsertCitationText(Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            var document = RequireWritableDocument();
            // "renderedCitationText" is preferred. The older "text" key is read only when the
            // first key is missing or blank after trimming.
            var renderedCitationText = OptionalString(parameters, "renderedCitationText", 4000);
            if (renderedCitationText == string.Empty)
            {
                renderedCitationText = OptionalString(parameters, "text", 4000);
            }
            var renderedFootnoteText = OptionalString(parameters, "renderedFootnoteText", 20000);
            // Optional. When present it must match CitationFieldDataPattern, and it is then
            // written as a locked ADDIN field around the visible text.
            var citationFieldData = OptionalCitationFieldData(parameters);
            var citationAnchorTag = RequiredCitationAnchorTag(parameters);
            var markerFormat = OptionalString(parameters, "markerFormat", 40);
            var renderMode = OptionalString(parameters, "renderMode", 40);
            // A missing or blank renderMode means inline.
            if (renderMode == string.Empty)
            {
                renderMode = "inline";
            }

            if (renderMode != "inline" && renderMode != "footnote" && renderMode != "endnote")
            {
                throw new InvalidOperationException("Unsupported citation render mode.");
            }
            // An empty markerFormat is allowed. ApplyMarkerFormat treats it like "normal" and
            // clears superscript.
            if (markerFormat != string.Empty && markerFormat != "normal" && markerFormat != "superscript")
            {
                throw new InvalidOperationException("Unsupported inline citation marker format.");
            }

            // Inline uses only the citation text. Notes prefer the footnote text and fall back to
            // the citation text. For example, renderMode "endnote" with an empty
            // renderedFootnoteText and renderedCitationText "[4]" inserts "[4]".
            var insertionText = renderMode == "inline"
                ? renderedCitationText
                : renderedFootnoteText != string.Empty ? renderedFootnoteText : renderedCitationText;
            if (insertionText == string.Empty)
            {
                throw new InvalidOperationException("Missing rendered citation text.");
            }

            // The note lookup is counted as one when it returns a note. So one content control
            // plus one note with the same tag totals 2, and the call throws without writing.
            var existingControls = CitationControlsByTag(document, citationAnchorTag);
            var existingNoteAnchor = CitationNoteAnchorByTag(document, citationAnchorTag);
            if (existingControls.Count + (existingNoteAnchor == null ? 0 : 1) > 1)
            {
                throw new InvalidOperationException("Duplicate Word citation anchors were detected; no mutation was performed.");
            }

            // The existing inline or in-note control is overwritten in place. Its mode comes from
            // the story it sits in, so a footnote control asked to become inline throws, and
            // ConvertCitationAnchor must be called first.
            if (existingControls.Count == 1)
            {
                if (!string.Equals(RenderModeForControl(existingControls[0]), renderMode, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("The existing Word anchor uses a different placement mode; run conversion first.");
                }

                // Replaces the control's contents with plain text, or with a locked ADDIN field
                // when a payload was given.
                WriteCitationFieldOrText(existingControls[0].Range, insertionText, citationFieldData);
                if (renderMode == "inline")
                {
                    // Marker formatting applies only to inline text. Note bodies keep their own
                    // formatting.
                    ApplyMarkerFormat(existingControls[0].Range, markerFormat);
                }
                return new Dictionary<string, object>
                {
                    ["inserted"] = false,
                    ["replaced"] = true,
                    ["wordAnchorTag"] = citationAnchorTag,
                    ["renderedCitationText"] = insertionText,
                    ["renderMode"] = renderMode
                };
            }

            // A note found through bookmark, field or marker has its body rewritten.
            // WriteCitationNoteBody also restores the reference bookmark if it is missing.
            if (existingNoteAnchor != null)
            {
                if (!string.Equals(existingNoteAnchor.RenderMode, renderMode, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("The existing Word anchor uses a different placement mode; run conversion first.");
                }

                WriteCitationNoteBody(document, existingNoteAnchor, citationAnchorTag, insertionText, citationFieldData);
                return new Dictionary<string, object>
                {
                    ["inserted"] = false,
                    ["replaced"] = true,
                    ["wordAnchorTag"] = citationAnchorTag,
                    ["renderedCitationText"] = insertionText,
                    ["renderMode"] = renderMode
                };
            }

            // From here on the tag is new. The selection must be in the main text story even when
            // an explicit insertionPosition is given, because the story check always reads the
            // selection.
            var selection = RequireSelectionRange();
            if (selection.StoryType != Word.WdStoryType.wdMainTextStory)
            {
                throw new InvalidOperationException("IxreLin core write currently supports the main document body only.");
            }

            // An explicit nonnegative insertionPosition wins. Otherwise the selection end is
            // clamped into the body, before the final paragraph mark.
            var requestedInsertionPosition = OptionalNonnegativeInt(parameters, "insertionPosition");
            var insertionPosition = requestedInsertionPosition ?? SelectionInsertionPosition(document, selection);
            if (renderMode == "footnote" || renderMode == "endnote")
            {
                // The note is created at the clamped position. Its body receives the bookmark and
                // field, and a failure removes the half-built note before rethrowing.
                InsertNoteAtPosition(document, insertionPosition, insertionText, citationAnchorTag, renderMode, citationFieldData);
                return new Dictionary<string, object>
                {
                    ["inserted"] = true,
                    ["replaced"] = false,
                    ["wordAnchorTag"] = citationAnchorTag,
                    ["renderedCitationText"] = insertionText,
                    ["renderMode"] = renderMode
                };
            }

            // The text is typed at the position and then wrapped in a content control tagged with
            // the anchor.
            InsertInlineAtPosition(
                document,
                insertionPosition,
                insertionText,
                citationAnchorTag,
                markerFormat,
                citationFieldData);

            return new Dictionary<string, object>
            {
                ["inserted"] = true,
                ["replaced"] = false,
                ["wordAnchorTag"] = citationAnchorTag,
                ["renderedCitationText"] = insertionText,
                ["renderMode"] = renderMode
            };
        }

        /// <summary>
        /// Looks up a single tag across content controls and notes. Because duplicates throw,
        /// duplicateCount in a successful result is always 0.
        /// </summary>
        public object FindAnchor(Dictionary<string, object> parameters)
        {
            var tag = RequiredCitationAnchorTag(parameters);
            var document = RequireDocument();
            var matches = CitationControlsByTag(document, tag);
            var noteMatch = CitationNoteAnchorByTag(document, tag);
            if (matches.Count + (noteMatch == null ? 0 : 1) > 1)
            {
                throw new InvalidOperationException("Duplicate Word citation anchors were detected.");
            }
            // For a note, the text is the body with any leading marker removed, then normalized.
            return new Dictionary<string, object>
            {
                ["found"] = matches.Count == 1 || noteMatch != null,
                ["wordAnchorTag"] = tag,
                ["duplicateCount"] = Math.Max(0, matches.Count + (noteMatch == null ? 0 : 1) - 1),
                ["text"] = matches.Count == 1
                    ? NormalizeText(matches[0].Range.Text)
                    : noteMatch == null ? string.Empty : NormalizeText(VisibleCitationNoteText(noteMatch.Body.Text))
            };
        }

        /// <summary>
        /// Returns every distinct anchor tag in document order. Content-control anchors are keyed
        /// by their own start, or by their note reference start when they sit inside a note. Note
        /// anchors come from bookmarks, note fields and body markers. The parameters argument is
        /// not read.
        /// </summary>
        public object ListAnchors(Dictionary<string, object> parameters)
        {
            var document = RequireDocument();
            var hidden = new List<KeyValuePair<int, string>>();
            foreach (Word.ContentControl control in AllCitationContentControls(document))
            {
                var tag = control.Tag ?? string.Empty;
                if (IsCitationAnchorTag(tag))
                {
                    hidden.Add(new KeyValuePair<int, string>(DocumentPositionForControl(document, control), tag));
                }
            }
            // A single note can add up to three entries: its bookmark, its field tag and its body
            // marker. The de-duplication below collapses these.
            hidden.AddRange(CitationBookmarkTags(document));
            // Orders the entries by character position. Bookmark positions and note reference
            // starts are both main-body offsets, so inline and note anchors interleave correctly.
            hidden.Sort(delegate(KeyValuePair<int, string> left, KeyValuePair<int, string> right)
            {
                return left.Key.CompareTo(right.Key);
            });
            var anchors = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Keeps only the first occurrence of each tag after sorting, so each tag appears once,
            // at its earliest position.
            foreach (var item in hidden)
            {
                if (seen.Add(item.Value))
                {
                    anchors.Add(item.Value);
                }
            }
            return anchors;
        }

        /// <summary>
        /// Lists the citation ADDIN payloads of uniquely resolved anchors in document order. Tags
        /// with zero or multiple matches are skipped, and so are anchors with no citation payload;
        /// a note that holds only the identity field is skipped too. The ordinal is the position in
        /// the returned list, so it runs 0, 1, 2 with no gaps.
        /// </summary>
        public object ReadCitationFields(Dictionary<string, object> parameters)
        {
            var document = RequireDocument();
            var fields = new List<Dictionary<string, object>>();
            // ListAnchors returns a List<string>, so the null fallback only guards the cast.
            foreach (var anchorId in ListAnchors(parameters) as List<string> ?? new List<string>())
            {
                var controls = CitationControlsByTag(document, anchorId);
                var noteAnchor = CitationNoteAnchorByTag(document, anchorId);
                if (controls.Count + (noteAnchor == null ? 0 : 1) != 1) continue;
                var renderMode = controls.Count == 1 ? "inline" : noteAnchor.RenderMode;
                // The result is "ADDIN " followed by the payload, or empty when no field matches
                // CitationFieldDataPattern.
                var code = IxreLinCitationFieldCode(controls.Count == 1 ? controls[0].Range : noteAnchor.Body);
                if (code == string.Empty) continue;
                fields.Add(new Dictionary<string, object>
                {
                    ["ordinal"] = fields.Count,
                    ["word_anchor_tag"] = anchorId,
                    ["render_mode"] = renderMode,
                    ["host_kind"] = renderMode == "inline" ? "inline_content_control" : renderMode + "_bookmark",
                    ["field_code"] = code,
                    ["visible_text"] = controls.Count == 1
                        ? NormalizeText(controls[0].Range.Text)
                        : NormalizeText(VisibleCitationNoteText(noteAnchor.Body.Text)),
                });
            }
            return fields;
        }

        /// <summary>
        /// Removes one anchor and its visible content. It is idempotent: a missing tag returns
        /// alreadyAbsent true instead of throwing. Duplicates throw before anything is deleted.
        /// </summary>
        public object DeleteAnchor(Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            var document = RequireWritableDocument();
            var tag = RequiredCitationAnchorTag(parameters);
            var controls = CitationControlsByTag(document, tag);
            var noteAnchor = CitationNoteAnchorByTag(document, tag);
            if (controls.Count + (noteAnchor == null ? 0 : 1) > 1)
            {
                throw new InvalidOperationException("Duplicate Word citation anchors were detected; no mutation was performed.");
            }
            if (controls.Count == 0 && noteAnchor == null)
            {
                return new Dictionary<string, object>
                {
                    ["deleted"] = false,
                    ["alreadyAbsent"] = true,
                    ["wordAnchorTag"] = tag
                };
            }

            if (noteAnchor != null)
            {
                // The hidden bookmark on the reference is removed first, then the note with its
                // reference mark and body.
                DeleteCitationNoteBookmark(document, tag);
                noteAnchor.Delete();
            }
            else
            {
                // A control inside a footnote or endnote removes the whole note. A body control is
                // deleted together with its text.
                DeleteManagedAnchor(document, controls[0]);
            }
            return new Dictionary<string, object>
            {
                ["deleted"] = true,
                ["alreadyAbsent"] = false,
                ["wordAnchorTag"] = tag
            };
        }

        /// <summary>
        /// A non-throwing check that reports duplicates instead. found is true only for exactly one
        /// control or a note. For example, two controls and no note give found false with
        /// duplicateCount 1.
        /// </summary>
        public object VerifyCitationAnchor(Dictionary<string, object> parameters)
        {
            var tag = RequiredCitationAnchorTag(parameters);
            var document = RequireDocument();
            var controls = CitationControlsByTag(document, tag);
            var noteAnchor = CitationNoteAnchorByTag(document, tag);
            return new Dictionary<string, object>
            {
                ["found"] = controls.Count == 1 || noteAnchor != null,
                ["duplicateCount"] = Math.Max(0, controls.Count + (noteAnchor == null ? 0 : 1) - 1),
                ["wordAnchorTag"] = tag
            };
        }

        /// <summary>
        /// Finds the anchor under the cursor. It checks, in order: a content control that contains
        /// the selection; the reference mark of a note that holds a citation control; and the
        /// reference mark of a note known from bookmarks, fields or markers. The first hit wins.
        /// </summary>
        public object ReadSelectedAnchorTag()
        {
            var selection = RequireSelectionRange();
            var document = RequireDocument();
            foreach (Word.ContentControl control in AllCitationContentControls(document))
            {
                if (!IsCitationAnchorTag(control.Tag))
                {
                    continue;
                }

                var controlRange = control.Range;
                // Containment is inclusive at both ends, so a cursor at either edge of the control
                // counts as inside.
                if (selection.StoryType == controlRange.StoryType
                    && selection.Start >= controlRange.Start
                    && selection.End <= controlRange.End)
                {
                    return new Dictionary<string, object>
                    {
                        ["found"] = true,
                        ["wordAnchorTag"] = control.Tag
                    };
                }

                // Non-null only for controls inside a footnote or endnote. It lets a cursor on the
                // reference mark in the body find a control that lives in the note story.
                var attached = ReferenceRangeForControl(document, control);
                if (attached != null
                    && selection.StoryType == attached.StoryType
                    && selection.Start <= attached.End
                    && selection.End >= attached.Start)
                {
                    return new Dictionary<string, object>
                    {
                        ["found"] = true,
                        ["wordAnchorTag"] = control.Tag
                    };
                }
            }

            foreach (var hiddenAnchor in CitationBookmarkTags(document))
            {
                // A tag can appear up to three times in this list. Repeats only redo the same
                // lookup and reach the same result.
                var noteAnchor = CitationNoteAnchorByTag(document, hiddenAnchor.Value);
                var attached = noteAnchor == null ? null : noteAnchor.Reference;
                if (attached != null
                    && selection.StoryType == attached.StoryType
                    && selection.Start <= attached.End
                    && selection.End >= attached.Start)
                {
                    return new Dictionary<string, object>
                    {
                        ["found"] = true,
                        ["wordAnchorTag"] = hiddenAnchor.Value
                    };
                }
            }

            return new Dictionary<string, object>
            {
                ["found"] = false,
                ["wordAnchorTag"] = string.Empty
            };
        }

        /// <summary>
        /// A fixed answer: footnotes and endnotes are always reported as supported.
        /// </summary>
        public object SupportsWordNotes()
        {
            return new Dictionary<string, object>
            {
                ["supported"] = true,
                ["footnotes"] = true,
                ["endnotes"] = true
            };
        }

        /// <summary>
        /// Reports where a single tag lives. Inline content controls report the story they sit in,
        /// so a control inside a footnote reports "footnote". Duplicates throw, and an unknown tag
        /// gives found false with an empty renderMode.
        /// </summary>
        public object DetectCitationRenderMode(Dictionary<string, object> parameters)
        {
            var tag = RequiredCitationAnchorTag(parameters);
            var document = RequireDocument();
            var controls = CitationControlsByTag(document, tag);
            var noteAnchor = CitationNoteAnchorByTag(document, tag);
            if (controls.Count + (noteAnchor == null ? 0 : 1) > 1)
            {
                throw new InvalidOperationException("Duplicate Word citation anchors were detected.");
            }

            return new Dictionary<string, object>
            {
                ["found"] = controls.Count == 1 || noteAnchor != null,
                ["wordAnchorTag"] = tag,
                ["renderMode"] = controls.Count == 1
                    ? RenderModeForControl(controls[0])
                    : noteAnchor == null ? string.Empty : noteAnchor.RenderMode
            };
        }

        /// <summary>
        /// found depends only on the project id. The session id is returned as stored, and is empty
        /// when unset.
        /// </summary>
        public object ReadDocumentLibraryBinding()
        {
            if (!TryGetActiveDocument(out var document))
            {
                return new Dictionary<string, object> { ["found"] = false, ["hasDocument"] = false };
            }
            var projectId = ReadDocumentVariable(document, DocumentLibraryProjectVariable);
            var sessionId = ReadDocumentVariable(document, DocumentLibrarySessionVariable);
            return new Dictionary<string, object>
            {
                ["found"] = projectId != string.Empty,
                ["projectId"] = projectId,
                ["documentSessionId"] = sessionId
            };
        }

        /// <summary>
        /// Both values must be non-blank after trimming, with caps of 500 and 180 characters.
        /// documentSaved reports Word's Saved flag after the variables are written.
        /// </summary>
        public object SaveDocumentLibraryBinding(Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            var document = RequireWritableDocument();
            var projectId = RequiredString(parameters, "projectId", null, 500);
            var sessionId = RequiredString(parameters, "documentSessionId", null, 180);
            WriteDocumentVariable(document, DocumentLibraryProjectVariable, projectId);
            WriteDocumentVariable(document, DocumentLibrarySessionVariable, sessionId);
            return new Dictionary<string, object>
            {
                ["saved"] = true,
                ["projectId"] = projectId,
                ["documentSessionId"] = sessionId,
                ["documentSaved"] = document.Saved
            };
        }

        /// <summary>
        /// Reports found only when the managed id variable is non-empty. Each other field is read
        /// separately and comes back as an empty string when unset.
        /// </summary>
        public object ReadDocumentIdentityV2()
        {
            if (!TryGetActiveDocument(out var document))
            {
                return new Dictionary<string, object> { ["found"] = false, ["hasDocument"] = false };
            }
            var managedId = ReadDocumentVariable(document, DocumentIdentityManagedIdVariable);
            if (managedId == string.Empty)
            {
                return new Dictionary<string, object> { ["found"] = false };
            }
            return new Dictionary<string, object>
            {
                ["found"] = true,
                ["schema_version"] = 2,
                ["managed_document_id"] = managedId,
                ["managed_document_branch_id"] = ReadDocumentVariable(document, DocumentIdentityBranchIdVariable),
                ["word_session_id"] = ReadDocumentVariable(document, DocumentIdentityWordSessionIdVariable),
                ["version_id"] = ReadDocumentVariable(document, DocumentIdentityVersionIdVariable),
                ["registry_revision_id"] = ReadDocumentVariable(document, DocumentIdentityRegistryRevisionIdVariable),
                ["binding_digest"] = ReadDocumentVariable(document, DocumentIdentityBindingDigestVariable)
            };
        }

        /// <summary>
        /// A document with no path has never been saved to disk, so it returns user_action_required
        /// instead of calling Save. Any exception from Save is turned into "failed".
        /// </summary>
        public object SaveWordDocument()
        {
            EnsureCoreWriteEnabled();
            var document = RequireWritableDocument();
            if (string.IsNullOrWhiteSpace(document.Path))
            {
                return new Dictionary<string, object> { ["saveResult"] = "user_action_required" };
            }
            try
            {
                document.Save();
                return new Dictionary<string, object>
                {
                    ["saveResult"] = document.Saved ? "saved" : "failed"
                };
            }
            catch
            {
                return new Dictionary<string, object> { ["saveResult"] = "failed" };
            }
        }

        /// <summary>
        /// Writes the identity variables without saving. The caller sees the unsaved state through
        /// documentSaved.
        /// </summary>
        public object WriteDocumentIdentityV2UploadMarker(Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            var document = RequireWritableDocument();
            var identity = RequiredDictionary(parameters, "identity");
            WriteDocumentIdentityV2(document, identity);
            return new Dictionary<string, object>
            {
                ["written"] = true,
                ["documentSaved"] = document.Saved
            };
        }

        /// <summary>
        /// Writes the identity variables and then tries to save. The variables are written in every
        /// case, so even a save_failed_retryable or document_save_required result leaves them in
        /// the open document. The identity dictionary is echoed back unchanged.
        /// </summary>
        public object PersistDocumentIdentityV2(Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            var document = RequireWritableDocument();
            var identity = RequiredDictionary(parameters, "identity");
            WriteDocumentIdentityV2(document, identity);
            if (string.IsNullOrWhiteSpace(document.Path))
            {
                return new Dictionary<string, object>
                {
                    ["state"] = "document_save_required",
                    ["save_result"] = "user_action_required",
                    ["identity"] = identity
                };
            }
            try
            {
                document.Save();
                var state = document.Saved ? "document_saved" : "save_failed_retryable";
                return new Dictionary<string, object>
                {
                    ["state"] = state,
                    ["save_result"] = document.Saved ? "saved" : "failed",
                    ["identity"] = identity
                };
            }
            catch
            {
                return new Dictionary<string, object>
                {
                    ["state"] = "save_failed_retryable",
                    ["save_result"] = "failed",
                    ["identity"] = identity
                };
            }
        }

        /// <summary>
        /// Returns the on-disk file bytes as base64, with their SHA-256 and length. The document
        /// must report Saved so the file matches what is open, and the path must point to an
        /// existing file.
        /// </summary>
        public object ReadCompressedDocumentFile()
        {
            var document = RequireDocument();
            if (!document.Saved)
            {
                throw new InvalidOperationException(
                    "Save the Word document before creating a managed backup.");
            }
            var documentPath = document.FullName;
            if (string.IsNullOrWhiteSpace(documentPath) || !File.Exists(documentPath))
            {
                throw new InvalidOperationException(
                    "The current Word document does not have a readable DOCX file.");
            }
            byte[] bytes;
            // FileShare.ReadWrite lets the file be opened while Word keeps it open with its own
            // sharing mode.
            using (var stream = new FileStream(documentPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                bytes = memory.ToArray();
            }
            string sha256;
            using (var hash = SHA256.Create())
            {
                // BitConverter gives "AB-CD-…". Removing the dashes and lowering the case yields
                // 64 lowercase hex characters.
                sha256 = BitConverter.ToString(hash.ComputeHash(bytes))
                    .Replace("-", string.Empty).ToLowerInvariant();
            }
            return new Dictionary<string, object>
            {
                ["base64"] = Convert.ToBase64String(bytes),
                ["sha256"] = sha256,
                ["size"] = bytes.Length
            };
        }

        /// <summary>
        /// Without a document it returns inline plus hasDocument false. An unset or unknown stored
        /// value also reads as inline.
        /// </summary>
        public object ReadCitationRenderModeSetting()
        {
            if (!TryGetActiveDocument(out var document))
            {
                return new Dictionary<string, object> { ["value"] = "inline", ["hasDocument"] = false };
            }
            var value = ReadDocumentVariable(document, CitationRenderModeVariable);
            if (value != "footnote" && value != "endnote")
            {
                value = "inline";
            }
            return new Dictionary<string, object> { ["value"] = value };
        }

        /// <summary>
        /// Only inline, footnote and endnote are stored. The value is trimmed and capped at 40
        /// characters before the check.
        /// </summary>
        public object SaveCitationRenderModeSetting(Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            var document = RequireWritableDocument();
            var value = RequiredString(parameters, "value", null, 40);
            if (value != "inline" && value != "footnote" && value != "endnote")
            {
                throw new InvalidOperationException("Unsupported citation render mode setting.");
            }
            WriteDocumentVariable(document, CitationRenderModeVariable, value);
            return new Dictionary<string, object>
            {
                ["saved"] = true,
                ["value"] = value,
                ["documentSaved"] = document.Saved
            };
        }

        /// <summary>
        /// Without a document, or with any stored value other than "merged", it reads as separate.
        /// </summary>
        public object ReadCitationNoteGroupingSetting()
        {
            if (!TryGetActiveDocument(out var document))
            {
                return new Dictionary<string, object> { ["value"] = "separate", ["hasDocument"] = false };
            }
            var value = ReadDocumentVariable(document, CitationNoteGroupingVariable);
            if (value != "merged") value = "separate";
            return new Dictionary<string, object> { ["value"] = value };
        }

        /// <summary>
        /// Only separate and merged are accepted. Other values throw before the variable is
        /// touched.
        /// </summary>
        public object SaveCitationNoteGroupingSetting(Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            var document = RequireWritableDocument();
            var value = RequiredString(parameters, "value", null, 40);
            if (value != "separate" && value != "merged")
            {
                throw new InvalidOperationException("Unsupported citation note grouping setting.");
            }
            WriteDocumentVariable(document, CitationNoteGroupingVariable, value);
            return new Dictionary<string, object>
            {
                ["saved"] = true,
                ["value"] = value,
                ["documentSaved"] = document.Saved
            };
        }

        /// <summary>
        /// Unlike the other setting readers, this one throws when no document is open. An unset
        /// journal comes back as an empty string.
        /// </summary>
        public object ReadCitationRecoveryJournal()
        {
            var document = RequireDocument();
            return new Dictionary<string, object>
            {
                ["value"] = ReadDocumentVariable(document, CitationRecoveryJournalVariable)
            };
        }

        /// <summary>
        /// The value is optional, so a missing or blank value writes an empty string. Values over
        /// 32000 characters throw.
        /// </summary>
        public object SaveCitationRecoveryJournal(Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            var document = RequireWritableDocument();
            var value = OptionalString(parameters, "value", 32000);
            WriteDocumentVariable(document, CitationRecoveryJournalVariable, value);
            return new Dictionary<string, object>
            {
                ["saved"] = true,
                ["documentSaved"] = document.Saved
            };
        }

        /// <summary>
        /// found is false when no registry part exists. Malformed or duplicate parts make
        /// ReadDocumentRegistrySnapshotJson throw instead.
        /// </summary>
        public object ReadDocumentRegistrySnapshot()
        {
            if (!TryGetActiveDocument(out var document))
            {
                return new Dictionary<string, object> { ["found"] = false, ["hasDocument"] = false };
            }
            var snapshotJson = ReadDocumentRegistrySnapshotJson(document);
            return new Dictionary<string, object>
            {
                ["found"] = snapshotJson != string.Empty,
                ["snapshotJson"] = snapshotJson
            };
        }

        /// <summary>
        /// Replaces the registry snapshot part. The text is first capped at 6 Mi characters and
        /// trimmed, then capped at 5 MiB of UTF-8. For example, 2,000,000 CJK characters pass the
        /// first check but encode to 6,000,000 bytes and fail the second.
        /// </summary>
        public object SaveDocumentRegistrySnapshot(Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            var document = RequireWritableDocument();
            var snapshotJson = RequiredString(
                parameters, "snapshotJson", null, 6 * 1024 * 1024);
            if (Encoding.UTF8.GetByteCount(snapshotJson) > DocumentRegistrySnapshotMaxBytes)
            {
                throw new InvalidOperationException(
                    "The IxreLin document registry snapshot is too large.");
            }
            var xml = BuildDocumentRegistrySnapshotXml(snapshotJson);
            // Duplicate parts are rejected before anything changes, so the document is never left
            // with three parts.
            var existingParts = document.CustomXMLParts.SelectByNamespace(
                DocumentRegistryXmlNamespace);
            if (existingParts.Count > 1)
            {
                throw new InvalidOperationException(
                    "The DOCX contains multiple IxreLin registry snapshots.");
            }
            // CustomXMLParts is 1-based. The new part is added before the old one is deleted, so a
            // failed Add leaves the previous snapshot in place.
            var oldPart = existingParts.Count == 1 ? existingParts[1] : null;
            document.CustomXMLParts.Add(xml);
            if (oldPart != null)
            {
                oldPart.Delete();
            }
            return new Dictionary<string, object>
            {
                ["saved"] = true,
                ["documentSaved"] = document.Saved
            };
        }

        /// <summary>
        /// Rewrites the visible text of many existing anchors in one call. Tags not found in the
        /// document are counted as missing, not treated as errors. Each anchor keeps its current
        /// placement mode: a control's story decides inline or note text. The duplicate check and
        /// the missing-text check run per anchor as it is reached.
        /// </summary>
        public object SyncCitationControls(Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            var document = RequireWritableDocument();
            var markerFormat = OptionalString(parameters, "markerFormat", 40);
            if (markerFormat != string.Empty
                && markerFormat != "normal"
                && markerFormat != "superscript")
            {
                throw new InvalidOperationException("Unsupported inline citation marker format.");
            }
            // Accepts either object[] or ArrayList. Anything else, or a missing key, throws.
            var anchors = RequiredObjectArray(parameters, "anchors");
            var updated = 0;
            var missing = 0;
            foreach (var anchor in anchors)
            {
                // Each element must be a Dictionary<string, object>. Any other element throws.
                var values = anchor as Dictionary<string, object>;
                if (values == null)
                {
                    throw new InvalidOperationException("Citation synchronization received an invalid anchor.");
                }
                var tag = RequiredCitationAnchorTag(values);
                // camelCase keys are read first and snake_case keys are the fallback, for both
                // text fields.
                var renderedCitationText = OptionalString(values, "renderedCitationText", 4000);
                if (renderedCitationText == string.Empty)
                {
                    renderedCitationText = OptionalString(values, "rendered_citation_text", 4000);
                }
                var renderedFootnoteText = OptionalString(values, "renderedFootnoteText", 20000);
                if (renderedFootnoteText == string.Empty)
                {
                    renderedFootnoteText = OptionalString(values, "rendered_footnote_text", 20000);
                }
                var citationFieldData = OptionalCitationFieldData(values);
                var controls = CitationControlsByTag(document, tag);
                var noteAnchor = CitationNoteAnchorByTag(document, tag);
                if (controls.Count + (noteAnchor == null ? 0 : 1) > 1)
                {
                    throw new InvalidOperationException("Duplicate Word citation anchors were detected; no synchronization was performed.");
                }
                if (controls.Count == 0 && noteAnchor == null)
                {
                    missing++;
                    continue;
                }
                var updateRange = controls.Count == 1
                    ? controls[0].Range
                    : noteAnchor.Body;
                var renderMode = controls.Count == 1
                    ? RenderModeForControl(controls[0])
                    : noteAnchor.RenderMode;
                // Same choice as in InsertCitationText. For example, a footnote anchor with only
                // renderedCitationText "[2]" gets "[2]".
                var text = renderMode == "inline"
                    ? renderedCitationText
                    : renderedFootnoteText != string.Empty ? renderedFootnoteText : renderedCitationText;
                if (text == string.Empty)
                {
                    throw new InvalidOperationException("Citation synchronization is missing rendered text.");
                }
                // Note anchors take the note body path, which also restores a missing reference
                // bookmark.
                if (noteAnchor != null)
                {
                    WriteCitationNoteBody(document, noteAnchor, tag, text, citationFieldData);
                }
                else
                {
                    WriteCitationFieldOrText(updateRange, text, citationFieldData);
                    if (renderMode == "inline")
                    {
                        // Marker formatting is reapplied after the rewrite because the new text or
                        // field replaces the old runs.
                        ApplyMarkerFormat(controls[0].Range, markerFormat);
                    }
                }
                updated++;
            }
            return new Dictionary<string, object> { ["updated"] = updated, ["missing"] = missing };
        }

        /// <summary>
        /// Moves the Word selection to an anchor. Where a reference mark exists (note anchors, or
        /// controls inside a note), the mark in the body is selected so the cursor lands at the
        /// citation. Otherwise the control or body range is selected. A missing tag returns
        /// selected false.
        /// </summary>
        public object SelectCitationAnchor(Dictionary<string, object> parameters)
        {
            var tag = RequiredCitationAnchorTag(parameters);
            var document = RequireDocument();
            var controls = CitationControlsByTag(document, tag);
            var noteAnchor = CitationNoteAnchorByTag(document, tag);
            if (controls.Count + (noteAnchor == null ? 0 : 1) > 1)
            {
                throw new InvalidOperationException("Duplicate Word citation anchors were detected.");
            }
            if (controls.Count == 0 && noteAnchor == null)
            {
                return new Dictionary<string, object> { ["selected"] = false, ["wordAnchorTag"] = tag };
            }
            // For a body control, ReferenceRangeForControl returns null, and the code falls
            // through to selecting the control range.
            var reference = noteAnchor != null
                ? noteAnchor.Reference
                : ReferenceRangeForControl(document, controls[0]);
            if (reference != null)
            {
                reference.Select();
            }
            else
            {
                (noteAnchor == null ? controls[0].Range : noteAnchor.Body).Select();
            }
            return new Dictionary<string, object> { ["selected"] = true, ["wordAnchorTag"] = tag };
        }

        /// <summary>
        /// Moves an anchor between inline, footnote and endnote placement while keeping its tag and
        /// position. There are four cases: same mode (rewrite in place), inline to note, note to
        /// inline, and note to other note. Each cross-mode branch tries to restore the original
        /// anchor when a step fails, then rethrows.
        /// </summary>
        public object ConvertCitationAnchor(Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            var document = RequireWritableDocument();
            var tag = RequiredCitationAnchorTag(parameters);
            var renderMode = RequiredString(parameters, "targetRenderMode", null, 40);
            if (renderMode != "inline" && renderMode != "footnote" && renderMode != "endnote")
            {
                throw new InvalidOperationException("Unsupported target citation render mode.");
            }
            var renderedCitationText = OptionalString(parameters, "renderedCitationText", 4000);
            var renderedFootnoteText = OptionalString(parameters, "renderedFootnoteText", 20000);
            var citationFieldData = OptionalCitationFieldData(parameters);
            // Same text choice as elsewhere, made before any lookup, so empty text throws before
            // the document is touched.
            var text = renderMode == "inline"
                ? renderedCitationText
                : renderedFootnoteText != string.Empty ? renderedFootnoteText : renderedCitationText;
            if (text == string.Empty)
            {
                throw new InvalidOperationException("Missing converted citation text.");
            }
            var markerFormat = OptionalString(parameters, "markerFormat", 40);
            var controls = CitationControlsByTag(document, tag);
            var noteAnchor = CitationNoteAnchorByTag(document, tag);
            // Exactly one match is required. A missing tag or a duplicate both throw.
            if (controls.Count + (noteAnchor == null ? 0 : 1) != 1)
            {
                throw new InvalidOperationException("Conversion requires exactly one existing Word citation anchor.");
            }
            var existingControl = controls.Count == 1 ? controls[0] : null;
            var currentMode = existingControl != null
                ? RenderModeForControl(existingControl)
                : noteAnchor.RenderMode;
            // The position is the control's start in the body, or the start of the reference mark
            // in the body for anything in a note. The new anchor is created there.
            var insertionPosition = existingControl != null
                ? DocumentPositionForControl(document, existingControl)
                : noteAnchor.Reference.Start;
            if (currentMode == renderMode)
            {
                var updateRange = existingControl != null ? existingControl.Range : noteAnchor.Body;
                if (noteAnchor != null)
                {
                    WriteCitationNoteBody(document, noteAnchor, tag, text, citationFieldData);
                }
                else
                {
                    WriteCitationFieldOrText(updateRange, text, citationFieldData);
                    if (renderMode == "inline")
                    {
                        ApplyMarkerFormat(existingControl.Range, markerFormat);
                    }
                }
            }
            else if (currentMode == "inline")
            {
                // A locked control would refuse deletion or editing, so this is checked before any
                // change.
                if (existingControl.LockContents || existingControl.LockContentControl)
                {
                    throw new InvalidOperationException("The citation content control is locked; no conversion was performed.");
                }
                // The duplicated range outlives the control. Delete(false) removes only the
                // control and keeps its text in the body.
                var oldRange = existingControl.Range.Duplicate;
                existingControl.Delete(false);
                var oldText = oldRange.Text ?? string.Empty;
                // Trailing paragraph and cell marks are excluded from the text that is kept. For
                // example, "(Smith 2020)\r" keeps 12 characters, and the range end moves to match.
                var visibleLength = oldText.TrimEnd('\r', '\a').Length;
                oldText = oldText.Substring(0, visibleLength);
                oldRange.End = oldRange.Start + visibleLength;
                insertionPosition = oldRange.Start;
                try
                {
                    // Fields are deleted from last to first so the remaining 1-based indices stay
                    // valid. Each field is unlocked before it is deleted.
                    for (var fieldIndex = oldRange.Fields.Count; fieldIndex >= 1; fieldIndex--)
                    {
                        var field = oldRange.Fields[fieldIndex];
                        field.Locked = false;
                        field.Delete();
                    }
                    oldRange.Text = string.Empty;
                    // The note is created where the inline text started, so its reference mark
                    // takes the old citation's place.
                    InsertNoteAtPosition(
                        document,
                        insertionPosition,
                        text,
                        tag,
                        renderMode,
                        citationFieldData);
                }
                catch
                {
                    // Recovery puts the saved text back at the original offset and wraps it again
                    // with the same tag and marker format.
                    var oldDocumentRange = document.Range(insertionPosition, insertionPosition);
                    oldDocumentRange.Text = oldText;
                    oldDocumentRange.SetRange(insertionPosition, insertionPosition + oldText.Length);
                    WrapInlineCitationRange(document, oldDocumentRange, tag, markerFormat, citationFieldData);
                    throw;
                }
            }
            else if (renderMode == "inline")
            {
                // The inline control is created first and the note removed afterwards, so the tag
                // always has at least one anchor while this runs.
                var inlineControl = InsertInlineAtPosition(
                    document,
                    insertionPosition,
                    text,
                    tag,
                    markerFormat,
                    citationFieldData);
                try
                {
                    DeleteCitationNoteBookmark(document, tag);
                    noteAnchor.Delete();
                }
                catch
                {
                    // On failure the new inline control and its text are removed, and the bookmark
                    // is put back on the note's reference, which still exists.
                    inlineControl.Delete(true);
                    CreateCitationNoteBookmark(document, noteAnchor.Reference, tag);
                    throw;
                }
            }
            else
            {
                // The old bookmark is removed first because CreateCitationNoteBookmark throws if
                // the name already exists, and the new note reuses the same name.
                DeleteCitationNoteBookmark(document, tag);
                CitationNoteAnchor insertedNote = null;
                try
                {
                    insertedNote = InsertNoteAtPosition(
                        document,
                        insertionPosition,
                        text,
                        tag,
                        renderMode,
                        citationFieldData);
                    noteAnchor.Delete();
                }
                catch
                {
                    if (insertedNote != null)
                    {
                        try
                        {
                            DeleteCitationNoteBookmark(document, tag);
                            insertedNote.Delete();
                        }
                        catch
                        {
                        }
                    }
                    // The old note's bookmark is restored only if nothing holds that name, which
                    // avoids the "already attached" exception during recovery.
                    if (!CitationBookmarkExists(document, CitationNoteBookmarkName(tag)))
                    {
                        CreateCitationNoteBookmark(document, noteAnchor.Reference, tag);
                    }
                    throw;
                }
            }
            // converted is false in the same-mode case. insertionPosition reports the start of the
            // old inline text or reference mark.
            return new Dictionary<string, object>
            {
                ["converted"] = currentMode != renderMode,
                ["sourceRenderMode"] = currentMode,
                ["targetRenderMode"] = renderMode,
                ["wordAnchorTag"] = tag,
                ["insertionPosition"] = insertionPosition
            };
        }

        /// <summary>
        /// Looks only at content controls in the document collection. duplicateCount is the number
        /// of extra blocks beyond the first.
        /// </summary>
        public object FindBibliographyBlock()
        {
            var matches = ContentControlsByExactTag(RequireDocument(), BibliographyTag);
            return new Dictionary<string, object>
            {
                ["found"] = matches.Count > 0,
                ["blockId"] = BibliographyTag,
                ["duplicateCount"] = Math.Max(0, matches.Count - 1)
            };
        }

        /// <summary>
        /// Writes the bibliography into its tagged content control, creating the control at the
        /// cursor when none exists. The first paragraph of the text is formatted as a bold heading
        /// and later paragraphs as hanging-indent entries. Any extra blocks with the same tag are
        /// deleted afterwards.
        /// </summary>
        public object CreateOrReplaceBibliographyBlock(Dictionary<string, object> parameters)
        {
            EnsureCoreWriteEnabled();
            var document = RequireWritableDocument();
            var text = RequiredString(parameters, "bibliographyBlockText", "text", 200000).Trim();
            // Collapses any run of line breaks into one paragraph mark. For example, "A\r\n\r\nB"
            // becomes "A\rB", so blank lines never produce empty entries.
            text = Regex.Replace(text, "(?:\\r?\\n)+", "\r");
            var matches = ContentControlsByExactTag(document, BibliographyTag);
            var entryFormats = OptionalBibliographyEntryFormats(parameters);
            Word.ContentControl control;
            var created = matches.Count == 0;
            if (created)
            {
                var selection = RequireSelectionRange();
                // On first creation the cursor must be collapsed and its paragraph must be empty
                // after normalizing and trimming. The two messages are user-facing text shown in
                // the host.
                if (selection.Start != selection.End)
                {
                    throw new InvalidOperationException("首次生成参考文献表时，请取消正文选区并将光标放在空白段落中。");
                }
                if (NormalizeText(selection.Paragraphs[1].Range.Text).Trim() != string.Empty)
                {
                    throw new InvalidOperationException("首次生成参考文献表时，请将光标放在目标位置的空白段落中。");
                }
                // The control is added on a collapsed range at the cursor, so it starts empty
                // inside the blank paragraph.
                var insertionRange = document.Range(selection.Start, selection.Start);
                var type = Word.WdContentControlType.wdContentControlRichText;
                control = document.ContentControls.Add(type, insertionRange);
                control.Tag = BibliographyTag;
                control.Title = "IxreLin References";
                control.Appearance = Word.WdContentControlAppearance.wdContentControlBoundingBox;
            }
            else
            {
                // The first matching block is kept and rewritten. The remaining ones are removed
                // after the write below.
                control = matches[0];
            }

            // Assigning Range.Text replaces all content. Each "\r" in the text becomes a paragraph
            // inside the control.
            control.Range.Text = text;
            // Formatting runs before emphasis because FormatBibliography clears bold and italic on
            // entry paragraphs. Applied later, the emphasis survives.
            FormatBibliography(control.Range);
            ApplyBibliographyCslEmphasis(control.Range, entryFormats);
            var removed = 0;
            for (var index = 1; index < matches.Count; index++)
            {
                matches[index].Delete(true);
                removed++;
            }

            return new Dictionary<string, object>
            {
                ["created"] = created,
                ["updated"] = !created,
                ["duplicateBlocksRemoved"] = removed,
                ["blockId"] = BibliographyTag
            };
        }

        /// <summary>
        /// Removes every block with the bibliography tag, together with its contents. Zero matches
        /// is not an error.
        /// </summary>
        public object DeleteBibliographyBlock()
        {
            EnsureCoreWriteEnabled();
            var matches = ContentControlsByExactTag(RequireWritableDocument(), BibliographyTag);
            foreach (var control in matches)
            {
                control.Delete(true);
            }

            return new Dictionary<string, object>
            {
                ["deleted"] = matches.Count > 0,
                ["deletedCount"] = matches.Count,
                ["blockId"] = BibliographyTag
            };
        }

        /// <summary>
        /// Derives the session id from citation content-control tags only; note bookmarks and
        /// fields are not read here. Tags from two or more sessions throw. With none, found is
        /// false and the id is empty.
        /// </summary>
        public object ReadDocumentSessionIdFromAnchors()
        {
            var document = RequireDocument();
            var sessionIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (Word.ContentControl control in AllCitationContentControls(document))
            {
                var sessionId = SessionIdFromCitationAnchorTag(control.Tag);
                if (sessionId != string.Empty)
                {
                    sessionIds.Add(sessionId);
                }
            }
            if (sessionIds.Count > 1)
            {
                throw new InvalidOperationException("The document contains IxreLin anchors from multiple sessions.");
            }
            var found = string.Empty;
            // The set holds at most one value at this point, so the loop only takes it out.
            foreach (var sessionId in sessionIds)
            {
                found = sessionId;
            }
            return new Dictionary<string, object>
            {
                ["found"] = found != string.Empty,
                ["documentSessionId"] = found
            };
        }

        /// <summary>
        /// Returns "vsto_" followed by 32 lowercase hex digits with no dashes.
        /// </summary>
        public string NewAnchorClientId()
        {
            return "vsto_" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Returns false with a null document when Word has no documents open. The count is checked
        /// first because reading ActiveDocument with no open document raises a COM error in Word.
        /// </summary>
        private bool TryGetActiveDocument(out Word.Document document)
        {
            document = null;
            if (application.Documents.Count == 0)
            {
                return false;
            }

            document = application.ActiveDocument;
            return document != null;
        }

        private Word.Document RequireDocument()
        {
            if (!TryGetActiveDocument(out var document))
            {
                throw new InvalidOperationException("No active Word document is available.");
            }

            return document;
        }

        /// <summary>
        /// Rejects read-only documents and every protection type other than none, including forms
        /// and comment-only protection.
        /// </summary>
        private Word.Document RequireWritableDocument()
        {
            var document = RequireDocument();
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

        /// <summary>
        /// Shared guard for callers that need a selection range. It throws
        /// InvalidOperationException instead of returning null.
        /// </summary>
        private Word.Range RequireSelectionRange()
        {
            var selection = application.Selection;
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
        /// Returns the snapshot JSON stored in the single registry XML part, or an empty string
        /// when there is none. More than one part, XML over 10 MiB, a wrong root name or namespace,
        /// or empty or oversized content all throw.
        /// </summary>
        private static string ReadDocumentRegistrySnapshotJson(Word.Document document)
        {
            var parts = document.CustomXMLParts.SelectByNamespace(DocumentRegistryXmlNamespace);
            if (parts.Count > 1)
            {
                throw new InvalidOperationException(
                    "The DOCX contains multiple IxreLin registry snapshots.");
            }
            if (parts.Count == 0)
            {
                return string.Empty;
            }
            var xml = parts[1].XML;
            if (Encoding.UTF8.GetByteCount(xml) > 10 * 1024 * 1024)
            {
                throw new InvalidOperationException(
                    "The IxreLin document registry snapshot XML is too large.");
            }
            // XmlResolver is set to null so no external resources are resolved while the part is
            // parsed.
            var xmlDocument = new XmlDocument { XmlResolver = null };
            xmlDocument.LoadXml(xml);
            var root = xmlDocument.DocumentElement;
            if (root == null
                || root.LocalName != DocumentRegistryXmlRoot
                || root.NamespaceURI != DocumentRegistryXmlNamespace)
            {
                throw new InvalidOperationException(
                    "The IxreLin document registry snapshot XML is not recognized.");
            }
            // InnerText concatenates all text under the root, which undoes the escaping applied
            // when BuildDocumentRegistrySnapshotXml set InnerText.
            var snapshot = root.InnerText ?? string.Empty;
            if (snapshot == string.Empty
                || Encoding.UTF8.GetByteCount(snapshot) > DocumentRegistrySnapshotMaxBytes)
            {
                throw new InvalidOperationException(
                    "The IxreLin document registry snapshot is invalid.");
            }
            return snapshot;
        }

        /// <summary>
        /// Wraps the JSON as the text of a single namespaced root element. Setting InnerText
        /// escapes characters such as '&lt;' and '&amp;', so any JSON string produces well-formed
        /// XML.
        /// </summary>
        private static string BuildDocumentRegistrySnapshotXml(string snapshotJson)
        {
            var document = new XmlDocument();
            var root = document.CreateElement(
                "ixrelin", DocumentRegistryXmlRoot, DocumentRegistryXmlNamespace);
            root.InnerText = snapshotJson;
            document.AppendChild(root);
            return document.OuterXml;
        }

        /// <summary>
        /// Reads "wordAnchorTag", falling back to "anchorId", capped at 180 characters. The value
        /// must then match the anchor tag pattern or the call throws.
        /// </summary>
        private static string RequiredCitationAnchorTag(Dictionary<string, object> parameters)
        {
            var tag = RequiredString(parameters, "wordAnchorTag", "anchorId", 180);
            if (!IsCitationAnchorTag(tag))
            {
                throw new InvalidOperationException("The Word anchor tag is not a valid IxreLin citation anchor.");
            }

            return tag;
        }

        /// <summary>
        /// The fallback key is tried only when the primary key gives an empty string. The error
        /// message always names the primary key.
        /// </summary>
        private static string RequiredString(
            Dictionary<string, object> parameters,
            string name,
            string fallbackName = null,
            int maxLength = 1000)
        {
            var value = OptionalString(parameters, name, maxLength);
            if (value == string.Empty && !string.IsNullOrWhiteSpace(fallbackName))
            {
                value = OptionalString(parameters, fallbackName, maxLength);
            }
            if (value == string.Empty)
            {
                throw new InvalidOperationException("Missing required bridge parameter: " + name);
            }
            return value;
        }

        /// <summary>
        /// Missing keys and null values give an empty string. Values are converted with
        /// Convert.ToString and trimmed before the length check, so " abc " becomes "abc" and
        /// counts as 3.
        /// </summary>
        private static string OptionalString(Dictionary<string, object> parameters, string name, int maxLength)
        {
            if (parameters == null || !parameters.TryGetValue(name, out var value) || value == null)
            {
                return string.Empty;
            }

            var text = Convert.ToString(value)?.Trim() ?? string.Empty;
            if (text.Length > maxLength)
            {
                throw new InvalidOperationException("Bridge parameter is too long: " + name);
            }

            return text;
        }

        /// <summary>
        /// An empty value means no payload. A non-empty value must match the citation pattern
        /// exactly.
        /// </summary>
        private static string OptionalCitationFieldData(Dictionary<string, object> parameters)
        {
            var value = OptionalString(parameters, "citationFieldData", 180000);
            if (value != string.Empty && !CitationFieldDataPattern.IsMatch(value))
            {
                throw new InvalidOperationException("The IxreLin citation field payload is invalid.");
            }
            return value;
        }

        /// <summary>
        /// With no payload the range text is replaced as plain text. With a payload, the pattern is
        /// checked again here because this helper is also reached from WrapInlineCitationRange.
        /// </summary>
        private static void WriteCitationFieldOrText(
            Word.Range range,
            string text,
            string citationFieldData)
        {
            var visiblePart = text ?? string.Empty;
            if (citationFieldData == string.Empty)
            {
                range.Text = visiblePart;
                return;
            }
            if (!CitationFieldDataPattern.IsMatch(citationFieldData))
            {
                throw new InvalidOperationException("The IxreLin citation field payload is invalid.");
            }
            WriteLockedAddinField(range, visiblePart, citationFieldData);
        }

        /// <summary>
        /// Builds a locked field whose result shows the citation text and whose code holds the
        /// payload. A QUOTE field is created over the range and updated so it has a result range.
        /// Then the result text and the code are replaced. Locking comes last so later field
        /// updates leave the written result alone.
        /// </summary>
        private static void WriteLockedAddinField(
            Word.Range range,
            string visibleText,
            string fieldData)
        {
            var field = range.Fields.Add(range, Word.WdFieldType.wdFieldQuote, "\"x\"", false);
            field.Update();
            field.Result.Text = visibleText;
            field.Code.Text = " ADDIN " + fieldData + " ";
            field.ShowCodes = false;
            field.Locked = true;
        }

        /// <summary>
        /// Returns "ADDIN &lt;payload&gt;" for the first field in the range whose code, with any
        /// ADDIN prefix removed, matches the citation payload pattern. Note identity fields never
        /// match.
        /// </summary>
        private static string IxreLinCitationFieldCode(Word.Range range)
        {
            foreach (Word.Field field in range.Fields)
            {
                var code = NormalizeText(field.Code.Text).Trim();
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
        /// Returns the tag from the first field whose payload decodes to a valid, self-consistent
        /// tag. Both citation and note identity payloads are accepted.
        /// </summary>
        private static string CitationAnchorTagFromFieldCode(Word.Range range)
        {
            foreach (Word.Field field in range.Fields)
            {
                var code = NormalizeText(field.Code.Text).Trim();
                if (code.StartsWith("ADDIN ", StringComparison.OrdinalIgnoreCase))
                {
                    code = code.Substring("ADDIN ".Length).Trim();
                }
                var tag = CitationAnchorTagFromFieldData(code);
                if (tag != string.Empty)
                {
                    return tag;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Decodes a payload to its anchor tag. The schema name expected inside the JSON is chosen
        /// by which pattern matched. The JSON must also have schema_version "1", a valid
        /// word_anchor_tag, and a source_document_session_id equal to the session in that tag. Any
        /// failure returns an empty string.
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
            var separator = code.IndexOf(':');
            if (separator < 0 || separator == code.Length - 1)
            {
                return string.Empty;
            }
            // Turns base64url into standard base64 and pads it to a multiple of 4. For example, 22
            // characters get (4 - 22 % 4) % 4 = 2 '=' signs, and 24 characters get none.
            var base64Url = code.Substring(separator + 1).Replace('-', '+').Replace('_', '/');
            base64Url += new string('=', (4 - (base64Url.Length % 4)) % 4);
            try
            {
                var bytes = Convert.FromBase64String(base64Url);
                // Decoded payloads over 131072 bytes are ignored, not parsed.
                if (bytes.Length > 131072)
                {
                    return string.Empty;
                }
                // The second constructor argument makes invalid UTF-8 throw
                // DecoderFallbackException, which is caught below, instead of silently
                // substituting characters.
                var json = new UTF8Encoding(false, true).GetString(bytes);
                var values = new JavaScriptSerializer { MaxJsonLength = 180000 }
                    .Deserialize<Dictionary<string, object>>(json);
                // Convert.ToString(1) is "1", so a JSON number 1 and a JSON string "1" both pass
                // the version check.
                if (values == null
                    || !string.Equals(Convert.ToString(values.TryGetValue("schema", out var schemaValue) ? schemaValue : null), schema, StringComparison.Ordinal)
                    || !values.TryGetValue("schema_version", out var version)
                    || !string.Equals(Convert.ToString(version), "1", StringComparison.Ordinal))
                {
                    return string.Empty;
                }
                var tag = Convert.ToString(values.TryGetValue("word_anchor_tag", out var tagValue) ? tagValue : null) ?? string.Empty;
                var sessionId = Convert.ToString(values.TryGetValue("source_document_session_id", out var sessionValue) ? sessionValue : null) ?? string.Empty;
                return IsCitationAnchorTag(tag)
                    && string.Equals(sessionId, SessionIdFromCitationAnchorTag(tag), StringComparison.Ordinal)
                    ? tag
                    : string.Empty;
            }
            catch (FormatException)
            {
                return string.Empty;
            }
            catch (System.Text.DecoderFallbackException)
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
        /// The value must already be a Dictionary&lt;string, object&gt;, the form JSON objects
        /// arrive in. A missing or differently typed value throws.
        /// </summary>
        private static Dictionary<string, object> RequiredDictionary(
            Dictionary<string, object> parameters,
            string name)
        {
            if (parameters != null
                && parameters.TryGetValue(name, out var value)
                && value is Dictionary<string, object> dictionary)
            {
                return dictionary;
            }
            throw new InvalidOperationException(
                "Missing required bridge object parameter: " + name);
        }

        /// <summary>
        /// Stores a V2 identity in document variables. The binding digest is lowercased and must be
        /// exactly 64 hex characters, which is checked before any variable is written. Every id is
        /// required and capped at 180 characters.
        /// </summary>
        private static void WriteDocumentIdentityV2(
            Word.Document document,
            Dictionary<string, object> identity)
        {
            var digest = RequiredString(identity, "binding_digest", null, 64).ToLowerInvariant();
            if (!Regex.IsMatch(digest, "^[0-9a-f]{64}$"))
            {
                throw new InvalidOperationException(
                    "The Word V2 identity binding digest is invalid.");
            }
            WriteDocumentVariable(document, DocumentIdentityManagedIdVariable,
                RequiredString(identity, "managed_document_id", null, 180));
            WriteDocumentVariable(document, DocumentIdentityBranchIdVariable,
                RequiredString(identity, "managed_document_branch_id", null, 180));
            WriteDocumentVariable(document, DocumentIdentityWordSessionIdVariable,
                RequiredString(identity, "word_session_id", null, 180));
            WriteDocumentVariable(document, DocumentIdentityVersionIdVariable,
                RequiredString(identity, "version_id", null, 180));
            WriteDocumentVariable(document, DocumentIdentityRegistryRevisionIdVariable,
                RequiredString(identity, "registry_revision_id", null, 180));
            WriteDocumentVariable(document, DocumentIdentityBindingDigestVariable, digest);
        }

        /// <summary>
        /// A missing key or null value gives null. Otherwise Convert.ToInt32 accepts numbers and
        /// numeric strings, for example "12" gives 12 and 2.5 rounds to 2. Failed conversions and
        /// negative results throw InvalidOperationException.
        /// </summary>
        private static int? OptionalNonnegativeInt(Dictionary<string, object> parameters, string name)
        {
            if (parameters == null || !parameters.TryGetValue(name, out var value) || value == null)
            {
                return null;
            }
            int number;
            try
            {
                number = Convert.ToInt32(value);
            }
            catch (Exception)
            {
                throw new InvalidOperationException("Bridge parameter is not an integer: " + name);
            }
            if (number < 0)
            {
                throw new InvalidOperationException("Bridge parameter must be nonnegative: " + name);
            }
            return number;
        }

        private static bool IsCitationAnchorTag(string value)
        {
            return !string.IsNullOrWhiteSpace(value)
                && value.StartsWith(CitationAnchorPrefix, StringComparison.Ordinal)
                && CitationAnchorTagPattern.IsMatch(value);
        }

        /// <summary>
        /// Returns the session part of a valid tag, for example "doc1" from
        /// "citation-agent:doc1:anchor_7". Invalid tags give an empty string.
        /// </summary>
        private static string SessionIdFromCitationAnchorTag(string value)
        {
            if (!IsCitationAnchorTag(value))
            {
                return string.Empty;
            }
            var suffixIndex = value.LastIndexOf(":anchor_", StringComparison.Ordinal);
            if (suffixIndex <= CitationAnchorPrefix.Length)
            {
                return string.Empty;
            }
            return value.Substring(CitationAnchorPrefix.Length, suffixIndex - CitationAnchorPrefix.Length);
        }

        /// <summary>
        /// Ordinal, case-sensitive match among citation controls in the body, footnotes and
        /// endnotes. More than one result means duplicates.
        /// </summary>
        private static List<Word.ContentControl> CitationControlsByTag(Word.Document document, string wordAnchorTag)
        {
            var matches = new List<Word.ContentControl>();
            foreach (Word.ContentControl control in AllCitationContentControls(document))
            {
                if (string.Equals(control.Tag, wordAnchorTag, StringComparison.Ordinal))
                {
                    matches.Add(control);
                }
            }
            return matches;
        }

        /// <summary>
        /// Gathers citation-tagged controls from the document collection and then from each
        /// footnote and endnote range. Controls outside these three sources are not searched.
        /// </summary>
        private static List<Word.ContentControl> AllCitationContentControls(Word.Document document)
        {
            var matches = new List<Word.ContentControl>();
            foreach (Word.ContentControl control in document.ContentControls)
            {
                if (IsCitationAnchorTag(control.Tag))
                {
                    matches.Add(control);
                }
            }
            foreach (Word.Footnote footnote in document.Footnotes)
            {
                foreach (Word.ContentControl control in footnote.Range.ContentControls)
                {
                    if (IsCitationAnchorTag(control.Tag))
                    {
                        matches.Add(control);
                    }
                }
            }
            foreach (Word.Endnote endnote in document.Endnotes)
            {
                foreach (Word.ContentControl control in endnote.Range.ContentControls)
                {
                    if (IsCitationAnchorTag(control.Tag))
                    {
                        matches.Add(control);
                    }
                }
            }
            return matches;
        }

        /// <summary>
        /// The mode comes only from the control's story: footnote story, endnote story, or inline
        /// for anything else.
        /// </summary>
        private static string RenderModeForControl(Word.ContentControl control)
        {
            var storyType = control.Range.StoryType;
            if (storyType == Word.WdStoryType.wdFootnotesStory)
            {
                return "footnote";
            }

            if (storyType == Word.WdStoryType.wdEndnotesStory)
            {
                return "endnote";
            }

            return "inline";
        }

        /// <summary>
        /// Clamps the selection end into [content start, content end − 1]. For a body spanning
        /// 0–500 with the cursor at 500, the result is 499, just before the final paragraph mark.
        /// </summary>
        private static int SelectionInsertionPosition(Word.Document document, Word.Range selection)
        {
            var content = document.Content;
            var documentEnd = Math.Max(content.Start, content.End - 1);
            return Math.Min(Math.Max(selection.End, content.Start), documentEnd);
        }

        /// <summary>
        /// Types the text at a clamped position, then extends the range over the inserted
        /// characters. For example, position 40 and text "[3]" give range 40–43. The range is then
        /// wrapped as a tagged control.
        /// </summary>
        private static Word.ContentControl InsertInlineAtPosition(
            Word.Document document,
            int position,
            string text,
            string wordAnchorTag,
            string markerFormat,
            string citationFieldData = "")
        {
            var content = document.Content;
            var documentEnd = Math.Max(content.Start, content.End - 1);
            var insertionPosition = Math.Min(Math.Max(position, content.Start), documentEnd);
            var insertRange = document.Range(insertionPosition, insertionPosition);
            insertRange.Text = text;
            insertRange.SetRange(insertionPosition, insertionPosition + text.Length);
            return WrapInlineCitationRange(
                document, insertRange, wordAnchorTag, markerFormat, citationFieldData);
        }

        private static Word.ContentControl WrapInlineCitationRange(
            Word.Document document,
            Word.Range insertedRange,
            string wordAnchorTag,
            string markerFormat,
            string citationFieldData = "")
        {
            // Formatting is applied once to the plain range and again after the control and field
            // are created, because the field rewrite replaces the runs.
            ApplyMarkerFormat(insertedRange, markerFormat);

            // The inline visible text occupies the wrapped range. The Word
            // ContentControl boundaries are the durable IxreLin identity.
            var control = document.ContentControls.Add(
                Word.WdContentControlType.wdContentControlRichText,
                insertedRange);
            control.Tag = wordAnchorTag;
            control.Title = "IxreLin Citation Anchor";
            control.Appearance = Word.WdContentControlAppearance.wdContentControlBoundingBox;
            if (citationFieldData != string.Empty)
            {
                // The visible text is taken from the range itself, so the field shows exactly what
                // was typed.
                WriteCitationFieldOrText(control.Range, insertedRange.Text, citationFieldData);
            }
            ApplyMarkerFormat(control.Range, markerFormat);
            return control;
        }

        /// <summary>
        /// Creates a footnote, or an endnote for any other mode, with the given text at a clamped
        /// body position. It then lets WriteCitationNoteBody add the reference bookmark and the
        /// locked field. If that fails, the bookmark and note are removed before rethrowing, so no
        /// untagged note is left behind.
        /// </summary>
        private static CitationNoteAnchor InsertNoteAtPosition(
            Word.Document document,
            int position,
            string text,
            string wordAnchorTag,
            string renderMode,
            string citationFieldData = "")
        {
            var content = document.Content;
            var documentEnd = Math.Max(content.Start, content.End - 1);
            var insertionPosition = Math.Min(Math.Max(position, content.Start), documentEnd);
            var referenceRange = document.Range(insertionPosition, insertionPosition);
            if (renderMode == "footnote")
            {
                Word.Footnote footnote = null;
                try
                {
                    footnote = document.Footnotes.Add(referenceRange, Type.Missing, text);
                    WriteCitationNoteBody(
                        document, new CitationNoteAnchor(footnote), wordAnchorTag, text, citationFieldData);
                    return new CitationNoteAnchor(footnote);
                }
                catch
                {
                    if (footnote != null)
                    {
                        try
                        {
                            DeleteCitationNoteBookmark(document, wordAnchorTag);
                            footnote.Delete();
                        }
                        catch
                        {
                        }
                    }
                    throw;
                }
            }

            Word.Endnote endnote = null;
            try
            {
                endnote = document.Endnotes.Add(referenceRange, Type.Missing, text);
                WriteCitationNoteBody(
                    document, new CitationNoteAnchor(endnote), wordAnchorTag, text, citationFieldData);
                return new CitationNoteAnchor(endnote);
            }
            catch
            {
                if (endnote != null)
                {
                    try
                    {
                        DeleteCitationNoteBookmark(document, wordAnchorTag);
                        endnote.Delete();
                    }
                    catch
                    {
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Maps an anchor tag to a Word bookmark name of at most 40 characters, or to an empty
        /// string when no name fits. The long form is "_caf_&lt;session&gt;_&lt;n&gt;", for example
        /// "_caf_doc1_5" for "citation-agent:doc1:anchor_5". Sessions containing '-' or starting
        /// with a non-letter get no name.
        /// </summary>
        private static string CitationNoteBookmarkName(string wordAnchorTag)
        {
            var match = Regex.Match(
                wordAnchorTag ?? string.Empty,
                "^citation-agent:([A-Za-z][A-Za-z0-9_]*):anchor_([0-9]+)$",
                RegexOptions.CultureInvariant);
            if (!match.Success) return string.Empty;
            var full = CitationNoteBookmarkPrefix + match.Groups[1].Value + "_" + match.Groups[2].Value;
            if (full.Length <= 40) return full;
            // The compact form applies only to sessions "worddoc_" followed by 32 lowercase hex
            // digits. Other long sessions get no name.
            var match32 = Regex.Match(
                match.Groups[1].Value,
                "^worddoc_([0-9a-f]{32})$");
            if (!match32.Success) return string.Empty;
            // Word bookmarks cap at 40 chars. _c_ (3) + base32(26) + _(1) + max 10-digit number exactly fits.
            var doc = new StringBuilder();
            var bits = 0;
            var value = 0;
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            var hex = match32.Groups[1].Value;
            // Packs each hex byte into a bit buffer and emits one base32 character per 5 bits. 16
            // bytes are 128 bits, giving 25 full characters plus one padded character from the
            // last 3 bits, 26 in all.
            for (var offset = 0; offset < hex.Length; offset += 2)
            {
                value = (value << 8) | Convert.ToInt32(hex.Substring(offset, 2), 16);
                bits += 8;
                while (bits >= 5) { bits -= 5; doc.Append(alphabet[(value >> bits) & 31]); }
                value &= (1 << bits) - 1;
            }
            // The last 3 leftover bits are shifted left by 2 to fill a whole character.
            // CitationAnchorTagFromBookmarkName requires those 2 filler bits to be zero.
            if (bits > 0) doc.Append(alphabet[(value << (5 - bits)) & 31]);
            var compact = "_c_" + doc + "_" + match.Groups[2].Value;
            return compact.Length <= 40 ? compact : string.Empty;
        }

        /// <summary>
        /// Wraps the tag between the marker prefix and a closing U+2063, for example
        /// "&lt;prefix&gt;citation-agent:doc1:anchor_7&lt;U+2063&gt;".
        /// </summary>
        private static string CitationNoteBodyMarker(string wordAnchorTag)
        {
            return CitationNoteBodyMarkerPrefix + (wordAnchorTag ?? string.Empty) + "\u2063";
        }

        /// <summary>
        /// Builds the note identity payload. A JSON object names the schema, version 1, the tag and
        /// its session, and is encoded as unpadded base64url. The tag is validated first, and its
        /// allowed characters need no JSON escaping, so plain concatenation gives valid JSON.
        /// </summary>
        private static string CitationNoteIdentityFieldData(string wordAnchorTag)
        {
            if (!IsCitationAnchorTag(wordAnchorTag))
            {
                throw new InvalidOperationException("The Word citation anchor tag is invalid.");
            }

            var json = "{\"schema\":\"ixrelin-note-identity-v1\",\"schema_version\":1,\"word_anchor_tag\":\"" +
                wordAnchorTag + "\",\"source_document_session_id\":\"" +
                SessionIdFromCitationAnchorTag(wordAnchorTag) + "\"}";
            var encoded = Convert.ToBase64String(new UTF8Encoding(false).GetBytes(json))
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
            return "IXRELIN_NOTE_ID v1:" + encoded;
        }

        /// <summary>
        /// Makes a note body hold the text inside a locked ADDIN field. It uses the citation
        /// payload when one is given and the note identity payload otherwise, so every written note
        /// carries a field from which CitationAnchorTagFromFieldCode can recover the tag. The
        /// reference bookmark is created first if missing. A tag with no valid bookmark name makes
        /// CreateCitationNoteBookmark throw.
        /// </summary>
        private static void WriteCitationNoteBody(
            Word.Document document,
            CitationNoteAnchor note,
            string wordAnchorTag,
            string text,
            string citationFieldData = "")
        {
            var bookmarkName = CitationNoteBookmarkName(wordAnchorTag);
            if (!CitationBookmarkExists(document, bookmarkName))
            {
                CreateCitationNoteBookmark(document, note.Reference, wordAnchorTag);
            }
            var body = note.Body;
            body.Text = text ?? string.Empty;
            var visibleRange = body.Duplicate;
            // Clears Hidden on the whole body so the citation text shows even if earlier content
            // was hidden.
            visibleRange.Font.Hidden = 0;
            if (citationFieldData != string.Empty)
            {
                WriteCitationFieldOrText(visibleRange, text ?? string.Empty, citationFieldData);
            }
            else
            {
                WriteLockedAddinField(
                    visibleRange,
                    text ?? string.Empty,
                    CitationNoteIdentityFieldData(wordAnchorTag));
            }
        }

        /// <summary>
        /// Reverses CitationNoteBookmarkName. A compact name "_c_&lt;26 base32&gt;_&lt;n&gt;" is
        /// decoded back to "worddoc_&lt;32 hex&gt;". It is accepted only if the filler bits are
        /// zero and re-encoding gives the same name. A "_caf_&lt;session&gt;_&lt;n&gt;" name is
        /// rebuilt directly. Other names give an empty string.
        /// </summary>
        private static string CitationAnchorTagFromBookmarkName(string bookmarkName)
        {
            var newMatch = Regex.Match(
                bookmarkName ?? string.Empty,
                "^_c_([A-Z2-7]{26})_([0-9]{1,10})$",
                RegexOptions.CultureInvariant);
            if (newMatch.Success)
            {
                var encoded = new StringBuilder();
                var valueBits = 0;
                var bitCount = 0;
                const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
                foreach (var character in newMatch.Groups[1].Value)
                {
                    // Each character adds 5 bits and a byte is emitted once 8 are buffered. 26
                    // characters give 130 bits, that is 16 bytes with 2 bits left over.
                    valueBits = (valueBits << 5) | alphabet.IndexOf(character);
                    bitCount += 5;
                    if (bitCount >= 8)
                    {
                        bitCount -= 8;
                        encoded.Append(((valueBits >> bitCount) & 0xFF).ToString("x2"));
                    }
                    valueBits &= (1 << bitCount) - 1;
                }
                var full = "citation-agent:worddoc_" + encoded + ":anchor_" + newMatch.Groups[2].Value;
                return valueBits == 0 && CitationNoteBookmarkName(full) == bookmarkName
                    ? full : string.Empty;
            }
            var match = Regex.Match(
                bookmarkName ?? string.Empty,
                "^_caf_([A-Za-z][A-Za-z0-9_]*)_([0-9]+)$",
                RegexOptions.CultureInvariant);
            return match.Success
                ? CitationAnchorPrefix + match.Groups[1].Value + ":anchor_" + match.Groups[2].Value
                : string.Empty;
        }

        /// <summary>
        /// An empty name short-circuits to false, so Bookmarks.Exists is never asked about an empty
        /// string.
        /// </summary>
        private static bool CitationBookmarkExists(Word.Document document, string bookmarkName)
        {
            return bookmarkName != string.Empty
                && document.Bookmarks.Exists(bookmarkName);
        }

        /// <summary>
        /// Adds the tag's bookmark on the note reference. It throws if the name cannot be formed,
        /// if the name is already taken, or if Word did not keep the bookmark after Add.
        /// </summary>
        private static void CreateCitationNoteBookmark(
            Word.Document document,
            Word.Range reference,
            string wordAnchorTag)
        {
            var bookmarkName = CitationNoteBookmarkName(wordAnchorTag);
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
        /// Scans every footnote and then every endnote for a field carrying this tag. A second hit
        /// throws, so the result is one note or null.
        /// </summary>
        private static CitationNoteAnchor CitationNoteAnchorByField(Word.Document document, string wordAnchorTag)
        {
            CitationNoteAnchor match = null;
            foreach (Word.Footnote footnote in document.Footnotes)
            {
                if (string.Equals(
                    CitationAnchorTagFromFieldCode(footnote.Range),
                    wordAnchorTag,
                    StringComparison.Ordinal))
                {
                    if (match != null)
                    {
                        throw new InvalidOperationException(
                            "Duplicate IxreLin note field identity: " + wordAnchorTag);
                    }
                    match = new CitationNoteAnchor(footnote);
                }
            }
            foreach (Word.Endnote endnote in document.Endnotes)
            {
                if (string.Equals(
                    CitationAnchorTagFromFieldCode(endnote.Range),
                    wordAnchorTag,
                    StringComparison.Ordinal))
                {
                    if (match != null)
                    {
                        throw new InvalidOperationException(
                            "Duplicate IxreLin note field identity: " + wordAnchorTag);
                    }
                    match = new CitationNoteAnchor(endnote);
                }
            }
            return match;
        }

        /// <summary>
        /// Returns the first footnote or endnote whose text contains the full marker for this tag.
        /// Unlike the field lookup, it does not check for a second match.
        /// </summary>
        private static CitationNoteAnchor CitationNoteAnchorByBodyMarker(
            Word.Document document,
            string wordAnchorTag)
        {
            var marker = CitationNoteBodyMarker(wordAnchorTag);
            foreach (Word.Footnote footnote in document.Footnotes)
            {
                if ((footnote.Range.Text ?? string.Empty).Contains(marker))
                {
                    return new CitationNoteAnchor(footnote);
                }
            }
            foreach (Word.Endnote endnote in document.Endnotes)
            {
                if ((endnote.Range.Text ?? string.Empty).Contains(marker))
                {
                    return new CitationNoteAnchor(endnote);
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the marker anywhere in the body and returns the tag between the prefix and the
        /// next U+2063. A missing terminator or an invalid tag gives an empty string.
        /// </summary>
        private static string CitationAnchorTagFromNoteBody(string bodyText)
        {
            var text = bodyText ?? string.Empty;
            var start = text.IndexOf(CitationNoteBodyMarkerPrefix, StringComparison.Ordinal);
            if (start < 0)
            {
                return string.Empty;
            }
            start += CitationNoteBodyMarkerPrefix.Length;
            var end = text.IndexOf('\u2063', start);
            if (end < start)
            {
                return string.Empty;
            }
            var tag = text.Substring(start, end - start);
            if (!IsCitationAnchorTag(tag))
            {
                return string.Empty;
            }
            return tag;
        }

        /// <summary>
        /// Strips the marker only when the body starts with it. Otherwise the text is returned
        /// unchanged.
        /// </summary>
        private static string VisibleCitationNoteText(string bodyText)
        {
            var text = bodyText ?? string.Empty;
            if (!text.StartsWith(CitationNoteBodyMarkerPrefix, StringComparison.Ordinal))
            {
                return text;
            }
            var end = text.IndexOf('\u2063', CitationNoteBodyMarkerPrefix.Length);
            return end < 0 ? text : text.Substring(end + 1);
        }

        /// <summary>
        /// Collects (position, tag) pairs for note anchors. Bookmarks are keyed by their range
        /// start. Note fields and body markers are keyed by the note's reference start, so one note
        /// can yield several pairs with the same tag.
        /// </summary>
        private static List<KeyValuePair<int, string>> CitationBookmarkTags(Word.Document document)
        {
            var matches = new List<KeyValuePair<int, string>>();
            var bookmarks = document.Bookmarks;
            var wasHidden = bookmarks.ShowHidden;
            try
            {
                // Hidden bookmarks, whose names start with '_', are listed only while ShowHidden
                // is true. The previous setting is restored in finally.
                bookmarks.ShowHidden = true;
                foreach (Word.Bookmark bookmark in bookmarks)
                {
                    var wordAnchorTag = CitationAnchorTagFromBookmarkName(bookmark.Name);
                    if (wordAnchorTag != string.Empty)
                    {
                        matches.Add(new KeyValuePair<int, string>(bookmark.Range.Start, wordAnchorTag));
                    }
                }
            }
            finally
            {
                bookmarks.ShowHidden = wasHidden;
            }

            foreach (Word.Footnote footnote in document.Footnotes)
            {
                var fieldTag = CitationAnchorTagFromFieldCode(footnote.Range);
                if (fieldTag != string.Empty)
                {
                    matches.Add(new KeyValuePair<int, string>(footnote.Reference.Start, fieldTag));
                }
                var bodyTag = CitationAnchorTagFromNoteBody(footnote.Range.Text);
                if (bodyTag != string.Empty)
                {
                    matches.Add(new KeyValuePair<int, string>(footnote.Reference.Start, bodyTag));
                }
            }
            foreach (Word.Endnote endnote in document.Endnotes)
            {
                var fieldTag = CitationAnchorTagFromFieldCode(endnote.Range);
                if (fieldTag != string.Empty)
                {
                    matches.Add(new KeyValuePair<int, string>(endnote.Reference.Start, fieldTag));
                }
                var bodyTag = CitationAnchorTagFromNoteBody(endnote.Range.Text);
                if (bodyTag != string.Empty)
                {
                    matches.Add(new KeyValuePair<int, string>(endnote.Reference.Start, bodyTag));
                }
            }
            return matches;
        }

        /// <summary>
        /// For a control in a footnote or endnote, returns the reference mark in the body of the
        /// note whose range overlaps it. It returns null for body controls and for notes it cannot
        /// match.
        /// </summary>
        private static Word.Range ReferenceRangeForControl(Word.Document document, Word.ContentControl control)
        {
            var controlRange = control.Range;
            if (controlRange.StoryType == Word.WdStoryType.wdFootnotesStory)
            {
                foreach (Word.Footnote footnote in document.Footnotes)
                {
                    if (RangesOverlap(controlRange, footnote.Range))
                    {
                        return footnote.Reference;
                    }
                }
            }

            if (controlRange.StoryType == Word.WdStoryType.wdEndnotesStory)
            {
                foreach (Word.Endnote endnote in document.Endnotes)
                {
                    if (RangesOverlap(controlRange, endnote.Range))
                    {
                        return endnote.Reference;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gives a body position for sorting and insertion: the note reference start for in-note
        /// controls, otherwise the control's own start.
        /// </summary>
        private static int DocumentPositionForControl(Word.Document document, Word.ContentControl control)
        {
            var reference = ReferenceRangeForControl(document, control);
            return reference == null ? control.Range.Start : reference.Start;
        }

        /// <summary>
        /// Deleting an in-note anchor removes its whole footnote or endnote, including the
        /// reference mark. A body anchor is removed as the control together with its contents.
        /// </summary>
        private static void DeleteManagedAnchor(Word.Document document, Word.ContentControl control)
        {
            var controlRange = control.Range;
            if (controlRange.StoryType == Word.WdStoryType.wdFootnotesStory)
            {
                foreach (Word.Footnote footnote in document.Footnotes)
                {
                    if (RangesOverlap(controlRange, footnote.Range))
                    {
                        footnote.Delete();
                        return;
                    }
                }
            }

            if (controlRange.StoryType == Word.WdStoryType.wdEndnotesStory)
            {
                foreach (Word.Endnote endnote in document.Endnotes)
                {
                    if (RangesOverlap(controlRange, endnote.Range))
                    {
                        endnote.Delete();
                        return;
                    }
                }
            }

            control.Delete(true);
        }

        /// <summary>
        /// Requires the same story, and treats touching ranges as overlapping. For example, 10–20
        /// and 20–30 overlap.
        /// </summary>
        private static bool RangesOverlap(Word.Range left, Word.Range right)
        {
            return left.StoryType == right.StoryType
                && left.Start <= right.End
                && left.End >= right.Start;
        }

        /// <summary>
        /// Linear, case-sensitive scan by name. A missing variable reads as an empty string.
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
        /// Updates an existing variable in place and adds one only when none matches, so a name is
        /// never added twice. null is stored as an empty string.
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
        /// Searches only the document's content control collection, not the note stories.
        /// </summary>
        private static List<Word.ContentControl> ContentControlsByExactTag(Word.Document document, string tag)
        {
            var matches = new List<Word.ContentControl>();
            foreach (Word.ContentControl control in document.ContentControls)
            {
                if (string.Equals(control.Tag, tag, StringComparison.Ordinal))
                {
                    matches.Add(control);
                }
            }
            return matches;
        }

        private static object[] RequiredObjectArray(
            Dictionary<string, object> parameters,
            string name)
        {
            if (parameters == null || !parameters.TryGetValue(name, out var value) || value == null)
            {
                throw new InvalidOperationException("Missing required bridge array parameter: " + name);
            }
            if (value is object[] array)
            {
                return array;
            }
            if (value is ArrayList list)
            {
                return list.ToArray();
            }
            throw new InvalidOperationException("Bridge parameter is not an array: " + name);
        }

        /// <summary>
        /// Formats every paragraph of the range. The first paragraph becomes a bold heading with no
        /// indent. Each later one gets a hanging indent with bold and italic cleared, so CSL
        /// emphasis applied afterwards starts from plain text.
        /// </summary>
        private static void FormatBibliography(Word.Range range)
        {
            var index = 0;
            foreach (Word.Paragraph paragraph in range.Paragraphs)
            {
                paragraph.Alignment = Word.WdParagraphAlignment.wdAlignParagraphLeft;
                paragraph.SpaceBefore = 0;
                paragraph.SpaceAfter = 0;
                paragraph.LineSpacing = BibliographyLineSpacingPoints;
                if (index == 0)
                {
                    paragraph.LeftIndent = 0;
                    paragraph.FirstLineIndent = 0;
                    paragraph.Range.Font.Bold = 1;
                }
                else
                {
                    paragraph.LeftIndent = BibliographyHangingIndentPoints;
                    paragraph.FirstLineIndent = -BibliographyHangingIndentPoints;
                    paragraph.Range.Font.Bold = 0;
                    paragraph.Range.Font.Italic = 0;
                }
                index++;
            }
        }

        /// <summary>
        /// Builds one format per array element, in order. Non-dictionary elements still add an
        /// empty format, so format k keeps lining up with entry k. A missing or non-array value
        /// gives an empty list.
        /// </summary>
        private static List<BibliographyEntryFormat> OptionalBibliographyEntryFormats(
            Dictionary<string, object> parameters)
        {
            var result = new List<BibliographyEntryFormat>();
            if (parameters == null
                || !parameters.TryGetValue("bibliographyEntryFormats", out var raw)
                || raw == null)
            {
                return result;
            }
            var values = raw as object[] ?? (raw as ArrayList)?.ToArray();
            if (values == null)
            {
                return result;
            }
            foreach (var value in values)
            {
                var format = new BibliographyEntryFormat();
                if (value is Dictionary<string, object> dictionary)
                {
                    AddBibliographyFragments(dictionary, "italic_fragments", format.ItalicFragments);
                    AddBibliographyFragments(dictionary, "bold_fragments", format.BoldFragments);
                }
                result.Add(format);
            }
            return result;
        }

        /// <summary>
        /// Adds fragments of 1 to 180 characters to the target, skipping exact duplicates.
        /// Fragments are not trimmed.
        /// </summary>
        private static void AddBibliographyFragments(
            Dictionary<string, object> values,
            string key,
            List<string> target)
        {
            if (!values.TryGetValue(key, out var raw) || raw == null)
            {
                return;
            }
            var items = raw as object[] ?? (raw as ArrayList)?.ToArray();
            if (items == null)
            {
                return;
            }
            foreach (var item in items)
            {
                var fragment = Convert.ToString(item) ?? string.Empty;
                if (fragment.Length > 0 && fragment.Length <= 180 && !target.Contains(fragment))
                {
                    target.Add(fragment);
                }
            }
        }

        /// <summary>
        /// Paragraph 0 is the heading and is skipped. Paragraph k takes formats[k − 1]. For
        /// example, a heading plus two entries with one format styles only the first entry.
        /// </summary>
        private static void ApplyBibliographyCslEmphasis(
            Word.Range range,
            List<BibliographyEntryFormat> formats)
        {
            if (formats == null || formats.Count == 0)
            {
                return;
            }
            var paragraphIndex = 0;
            foreach (Word.Paragraph paragraph in range.Paragraphs)
            {
                if (paragraphIndex > 0 && paragraphIndex - 1 < formats.Count)
                {
                    ApplyBibliographyFragments(paragraph.Range,
                        formats[paragraphIndex - 1].ItalicFragments, true);
                    ApplyBibliographyFragments(paragraph.Range,
                        formats[paragraphIndex - 1].BoldFragments, false);
                }
                paragraphIndex++;
            }
        }

        /// <summary>
        /// Emphasizes the first occurrence of each fragment within the paragraph. Passing
        /// Type.Missing to Execute leaves the Find properties set above in effect. On success Find
        /// narrows the duplicated range to the match, so only the matched text gets italic or bold.
        /// </summary>
        private static void ApplyBibliographyFragments(
            Word.Range paragraphRange,
            List<string> fragments,
            bool italic)
        {
            foreach (var fragment in fragments)
            {
                try
                {
                    var paragraph = paragraphRange.Duplicate;
                    // Paragraph ranges include Word's terminal paragraph mark;
                    // exclude it from the search range.
                    paragraph.End = Math.Max(paragraph.Start, paragraph.End - 1);
                    var find = paragraph.Find;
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
                    if (italic)
                    {
                        paragraph.Font.Italic = 1;
                    }
                    else
                    {
                        paragraph.Font.Bold = 1;
                    }
                }
                catch
                {
                    // Keep the bibliography usable when Word cannot locate a
                    // harmless display fragment (for example, after revisions).
                }
            }
        }

        /// <summary>
        /// -1 is Word's true value for font flags. Any markerFormat other than "superscript", empty
        /// included, clears superscript. Field results are formatted separately because they carry
        /// their own font.
        /// </summary>
        private static void ApplyMarkerFormat(Word.Range range, string markerFormat)
        {
            var superscript = markerFormat == "superscript" ? -1 : 0;
            range.Font.Hidden = 0;
            range.Font.Superscript = superscript;
            foreach (Word.Field field in range.Fields)
            {
                field.Result.Font.Hidden = 0;
                field.Result.Font.Superscript = superscript;
            }
        }

        /// <summary>
        /// Turns each table cell end "\r\a" into "\r" and trims trailing marks. For example,
        /// "Cell\r\a" becomes "Cell".
        /// </summary>
        private static string NormalizeText(string value)
        {
            return (value ?? string.Empty).Replace("\r\a", "\r").TrimEnd('\r', '\a');
        }

        /// <summary>
        /// Lists every paragraph with its text, local style name and heading level. Outline levels
        /// 1 to 9 count as headings. Body text falls outside that range, so it gets is_heading
        /// false and a null heading_level.
        /// </summary>
        private static Dictionary<string, object> BuildDocumentContext(Word.Document document)
        {
            var paragraphs = new List<object>();
            foreach (Word.Paragraph paragraph in document.Paragraphs)
            {
                var paragraphRange = paragraph.Range;
                // A style that is not a Style object gives an empty name. style_builtin repeats
                // the local name.
                var styleRaw = (paragraphRange.Style as Word.Style)?.NameLocal ?? string.Empty;
                var outlineLevelValue = Convert.ToInt32(paragraph.OutlineLevel);
                var isHeading = outlineLevelValue >= 1 && outlineLevelValue <= 9;

                paragraphs.Add(new Dictionary<string, object>
                {
                    ["text"] = NormalizeText(paragraphRange.Text),
                    ["style"] = styleRaw,
                    ["style_builtin"] = styleRaw,
                    ["is_heading"] = isHeading,
                    ["heading_level"] = isHeading
                        ? (object)outlineLevelValue
                        : null
                });
            }

            return new Dictionary<string, object>
            {
                ["paragraphs"] = paragraphs
            };
        }

        /// <summary>
        /// Returns the 0-based index of the first paragraph that starts at the given offset or
        /// fully contains the given span, or -1 when none does. It walks every paragraph.
        /// </summary>
        private static int FindParagraphIndex(Word.Document document, int paragraphStart, int paragraphEnd)
        {
            var index = 0;
            foreach (Word.Paragraph paragraph in document.Paragraphs)
            {
                var range = paragraph.Range;
                if (range.Start == paragraphStart
                    || (paragraphStart >= range.Start && paragraphEnd <= range.End))
                {
                    return index;
                }

                index++;
            }

            return -1;
        }

        /// <summary>
        /// Wraps exactly one footnote or endnote. Each constructor sets only its own note, so Body,
        /// Reference and Delete switch on whether Footnote is null.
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

            public Word.Footnote Footnote { get; }
            public Word.Endnote Endnote { get; }
            public string RenderMode { get; }
            public Word.Range Body
            {
                get
                {
                    return Footnote == null ? Endnote.Range : Footnote.Range;
                }
            }

            public Word.Range Reference
            {
                get
                {
                    return Footnote == null ? Endnote.Reference : Footnote.Reference;
                }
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
        /// Per-entry emphasis lists built by OptionalBibliographyEntryFormats and applied by
        /// ApplyBibliographyCslEmphasis. Both lists start empty.
        /// </summary>
        private sealed class BibliographyEntryFormat
        {
            internal List<string> ItalicFragments { get; } = new List<string>();
            internal List<string> BoldFragments { get; } = new List<string>();
        }
    }
}
