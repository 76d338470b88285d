/*
 * STAND-IN for Microsoft Word (Microsoft.Office.Interop.Word), which can't be had here. It is an
 * in-memory document with only the members the add-in calls: a main story and the footnote and
 * endnote stories, ranges that follow edits, content controls, fields, notes, bookmarks,
 * variables, custom XML parts and formatting. It is not Word and renders nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using OfficeCore = Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public enum WdStoryType { wdMainTextStory = 1, wdFootnotesStory = 2, wdEndnotesStory = 3 }
    public enum WdContentControlType { wdContentControlRichText = 0 }
    public enum WdContentControlAppearance { wdContentControlBoundingBox = 0 }
    public enum WdFieldType { wdFieldQuote = 35 }
    public enum WdProtectionType { wdNoProtection = -1 }
    public enum WdParagraphAlignment { wdAlignParagraphLeft = 0 }
    public enum WdTabAlignment { wdAlignTabLeft = 0 }
    public enum WdTabLeader { wdTabLeaderSpaces = 0 }
    public enum WdUnderline { wdUnderlineNone = 0, wdUnderlineSingle = 1 }
    public enum WdFindWrap { wdFindStop = 0 }
    public enum WdOutlineLevel { wdOutlineLevelBodyText = 10 }

    public class Application
    {
        public Application()
        {
            Documents = new Documents(this);
        }

        /// <summary>
        /// Always "16.0" here, whereas Word reports the version that is installed.
        /// </summary>
        public string Version => "16.0";

        public Documents Documents { get; }

        /// <summary>
        /// With no document open this gives null, and so does Selection, whereas Word throws a
        /// COMException for both.
        /// </summary>
        public Document ActiveDocument => Documents.Count == 0 ? null : Documents.Active;

        public Selection Selection => ActiveDocument?.Selection;
    }

    public class Documents
    {
        private readonly List<Document> documents = new List<Document>();
        private readonly Application application;
        internal Document Active;

        internal Documents(Application application)
        {
            this.application = application;
        }

        public int Count => documents.Count;

        /// <summary>A new, never-saved document holding one empty paragraph.</summary>
        public Document Add()
        {
            return Activate(new Document("Document" + (documents.Count + 1), null, new[] { string.Empty }));
        }

        /// <summary>Opens a UTF-8 text file, a line a paragraph.</summary>
        public Document Open(string fileName)
        {
            string fullName = System.IO.Path.GetFullPath(fileName);
            string text = File.ReadAllText(fullName, Encoding.UTF8).Replace("\r\n", "\n");
            text = text.EndsWith("\n", StringComparison.Ordinal) ? text.Substring(0, text.Length - 1) : text;
            var document = new Document(System.IO.Path.GetFileName(fullName), fullName, text.Split('\n'));
            document.ReadOnly = (File.GetAttributes(fullName) & FileAttributes.ReadOnly) != 0;
            return Activate(document);
        }

        private Document Activate(Document document)
        {
            documents.Add(document);
            Active = document;
            return document;
        }
    }

    public class Document
    {
        internal readonly Story Main;
        internal readonly Story FootnoteStory;
        internal readonly Story EndnoteStory;
        internal readonly List<ContentControl> Controls = new List<ContentControl>();
        internal readonly List<Field> AllFields = new List<Field>();
        internal readonly List<Note> Notes = new List<Note>();
        internal readonly List<Bookmark> AllBookmarks = new List<Bookmark>();
        internal readonly List<Variable> AllVariables = new List<Variable>();
        private readonly List<WeakReference<Range>> tracked = new List<WeakReference<Range>>();
        private readonly Range selection;

        internal Document(string name, string fullName, string[] paragraphs)
        {
            Main = new Story(this, WdStoryType.wdMainTextStory, string.Join("\r", paragraphs) + "\r");
            FootnoteStory = new Story(this, WdStoryType.wdFootnotesStory, string.Empty);
            EndnoteStory = new Story(this, WdStoryType.wdEndnotesStory, string.Empty);
            Name = name;
            FullName = fullName ?? name;
            Path = fullName == null ? string.Empty : System.IO.Path.GetDirectoryName(fullName);
            Bookmarks = new Bookmarks(this);
            Variables = new Variables(this);
            // The collection starts empty here, but Word's documents already hold built-in parts
            // such as the document properties, so Count and the 1-based indexes differ from
            // Word's.
            CustomXMLParts = new OfficeCore.CustomXMLParts(new List<OfficeCore.CustomXMLPart>(), Changed);
            // The cursor starts collapsed at the end of the last paragraph, before its mark.
            selection = new Range(Main, Main.Length - 1, Main.Length - 1);
            Saved = true;
        }

        public string Name { get; }
        public string FullName { get; }
        public string Path { get; }
        public bool ReadOnly { get; internal set; }
        public bool Saved { get; set; }
        /// <summary>
        /// Always no protection in this stub, whereas Word reports the document's actual
        /// protection.
        /// </summary>
        public WdProtectionType ProtectionType => WdProtectionType.wdNoProtection;
        public Bookmarks Bookmarks { get; }
        public Variables Variables { get; }
        public OfficeCore.CustomXMLParts CustomXMLParts { get; }
        public Range Content => new Range(Main, 0, Main.Length);
        public Paragraphs Paragraphs => Content.Paragraphs;
        public ContentControls ContentControls => new ContentControls(this, Controls.Where(control => control.Anchor.Story == Main));
        public Footnotes Footnotes => new Footnotes(this);
        public Endnotes Endnotes => new Endnotes(this);
        internal Selection Selection => new Selection(this);
        internal Range SelectionAnchor => selection;

        public Range Range(int start, int end)
        {
            return new Range(Main, start, end);
        }

        /// <summary>Writes the main text to FullName, a paragraph a line.</summary>
        public void Save()
        {
            // Only the main story's characters are written, so notes, formatting, content
            // controls, variables and custom XML parts are lost once the file is reopened, whereas
            // Word keeps them all in the file.
            if (string.IsNullOrEmpty(Path))
            {
                throw new InvalidOperationException("The document has never been saved; Word would ask for a file name.");
            }
            File.WriteAllText(FullName, Main.Text.ToString().Replace("\r", "\n"), new UTF8Encoding(false));
            Saved = true;
        }

        internal void Changed()
        {
            Saved = false;
        }

        internal void Track(Range range)
        {
            tracked.Add(new WeakReference<Range>(range));
        }

        /// <summary>
        /// Replaces story[start, end) with text the way Word edits do: ranges after the edit shift,
        /// a range at the edited spot follows it, and fields, controls and notes whose whole text
        /// is replaced go with it. The setter ends up covering the new text, and its owner (the
        /// content control, note or field result it came from) grows around it.
        /// </summary>
        internal void Replace(Story story, int start, int end, string text, Range setter)
        {
            start = Math.Max(0, Math.Min(start, story.Length));
            end = Math.Max(start, Math.Min(end, story.Length));
            Range owner = setter?.Owner;
            if (start < end)
            {
                AllFields.RemoveAll(field => field.ResultAnchor.Story == story && field.ResultAnchor != owner
                    && start <= field.ResultAnchor.Start && field.ResultAnchor.End <= end);
                Controls.RemoveAll(control => control.Anchor.Story == story && control.Anchor != owner
                    && start <= control.Anchor.Start && control.Anchor.End <= end
                    && (start < control.Anchor.Start || control.Anchor.End < end));
                foreach (Note note in Notes.Where(note => note.ReferenceAnchor.Story == story
                    && start <= note.ReferenceAnchor.Start && note.ReferenceAnchor.End <= end).ToList())
                {
                    note.RemoveBody();
                }
            }
            story.Edit(start, end, text ?? string.Empty);
            int length = (text ?? string.Empty).Length;
            foreach (WeakReference<Range> reference in tracked.ToList())
            {
                if (!reference.TryGetTarget(out Range range))
                {
                    tracked.Remove(reference);
                    continue;
                }
                if (range.Story != story || range == setter)
                {
                    continue;
                }
                bool inside = range == owner;
                bool collapsed = range.Start == range.End;
                int newStart = Map(range.Start, start, end, length, !inside, false);
                int newEnd = Map(range.End, start, end, length, inside || collapsed, true);
                range.Move(newStart, Math.Max(newStart, newEnd));
            }
            setter?.Move(start, start + length);
            Changed();
        }

        private static int Map(int position, int start, int end, int length, bool followInsertion, bool isEnd)
        {
            if (position < start)
            {
                return position;
            }
            if (position > end || (position == end && (start < end || followInsertion)))
            {
                return position + length - (end - start);
            }
            if (position == start)
            {
                return start;
            }
            return isEnd ? start + length : start;
        }
    }

    /// <summary>One story's characters, each with its own formatting.</summary>
    internal sealed class Story
    {
        internal readonly Document Document;
        internal readonly WdStoryType Type;
        internal readonly StringBuilder Text;
        internal readonly List<Format> Formats;

        internal Story(Document document, WdStoryType type, string text)
        {
            Document = document;
            Type = type;
            Text = new StringBuilder(text);
            Formats = text.Select(character => new Format()).ToList();
        }

        internal int Length => Text.Length;

        internal void Edit(int start, int end, string text)
        {
            // New characters take the formatting of the character before them, and the
            // paragraph settings of the paragraph they land in.
            Format model = Formats.Count == 0 ? new Format() : Formats[Math.Max(0, Math.Min(start > 0 ? start - 1 : 0, Formats.Count - 1))];
            Format mark = ParagraphMark(start);
            Text.Remove(start, end - start).Insert(start, text);
            Formats.RemoveRange(start, end - start);
            Formats.InsertRange(start, text.Select(character => model.Clone(mark)));
        }

        internal Format ParagraphMark(int position)
        {
            for (int index = Math.Max(0, position); index < Text.Length; index += 1)
            {
                if (Text[index] == '\r')
                {
                    return Formats[index];
                }
            }
            return Formats.Count == 0 ? new Format() : Formats[Formats.Count - 1];
        }

        internal int ParagraphStart(int position)
        {
            int index = Math.Min(position, Text.Length) - 1;
            while (index >= 0 && Text[index] != '\r')
            {
                index -= 1;
            }
            return index + 1;
        }

        internal int ParagraphEnd(int position)
        {
            int index = Math.Max(0, position);
            while (index < Text.Length && Text[index] != '\r')
            {
                index += 1;
            }
            return Math.Min(Text.Length, index + 1);
        }
    }

    internal sealed class Format
    {
        internal bool Hidden, Bold, Italic, Superscript, Subscript, SmallCaps;
        internal WdUnderline Underline;
        internal WdParagraphAlignment Alignment;
        internal float SpaceBefore, SpaceAfter, LeftIndent, FirstLineIndent;
        internal float LineSpacing = 12F;
        internal List<KeyValuePair<float, WdTabAlignment>> TabStops = new List<KeyValuePair<float, WdTabAlignment>>();
        internal string Style = "Normal";
        internal WdOutlineLevel OutlineLevel = WdOutlineLevel.wdOutlineLevelBodyText;

        internal Format Clone(Format paragraph)
        {
            var copy = (Format)MemberwiseClone();
            copy.Alignment = paragraph.Alignment;
            copy.SpaceBefore = paragraph.SpaceBefore;
            copy.SpaceAfter = paragraph.SpaceAfter;
            copy.LeftIndent = paragraph.LeftIndent;
            copy.FirstLineIndent = paragraph.FirstLineIndent;
            copy.LineSpacing = paragraph.LineSpacing;
            copy.TabStops = new List<KeyValuePair<float, WdTabAlignment>>(paragraph.TabStops);
            copy.Style = paragraph.Style;
            copy.OutlineLevel = paragraph.OutlineLevel;
            return copy;
        }
    }

    public class Selection
    {
        private readonly Document document;

        internal Selection(Document document)
        {
            this.document = document;
        }

        public Range Range => document.SelectionAnchor.Duplicate;
    }
}
