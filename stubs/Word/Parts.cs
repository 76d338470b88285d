/*
 * STAND-IN for Word's content controls, fields, footnotes, endnotes, bookmarks and variables
 * (Microsoft.Office.Interop.Word). Each keeps its place through a range that follows edits. Not
 * Word.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Word
{
    public class ContentControls : IEnumerable
    {
        private readonly Document document;
        private readonly List<ContentControl> controls;

        internal ContentControls(Document document, IEnumerable<ContentControl> controls)
        {
            this.document = document;
            this.controls = controls.OrderBy(control => control.Anchor.Start).ToList();
        }

        public int Count => controls.Count;

        /// <summary>
        /// The type argument is ignored here, so every control is of the same kind; Word creates a
        /// control of the requested type.
        /// </summary>
        public ContentControl Add(WdContentControlType type, object range)
        {
            var target = (Range)range;
            var control = new ContentControl(document, new Range(target.Story, target.Start, target.End));
            document.Controls.Add(control);
            document.Changed();
            return control;
        }

        public IEnumerator GetEnumerator() => controls.GetEnumerator();
    }

    public class ContentControl
    {
        private readonly Document document;
        internal readonly Range Anchor;

        internal ContentControl(Document document, Range anchor)
        {
            this.document = document;
            Anchor = anchor;
        }

        public string Tag { get; set; }
        public string Title { get; set; }
        public WdContentControlAppearance Appearance { get; set; }
        public bool LockContents { get; set; }
        public bool LockContentControl { get; set; }
        public Range Range => new Range(Anchor.Story, Anchor.Start, Anchor.End, Anchor);

        /// <summary>Removes the control; its text goes too only when deleteContents is true.</summary>
        public void Delete(bool deleteContents = false)
        {
            document.Controls.Remove(this);
            if (deleteContents)
            {
                document.Replace(Anchor.Story, Anchor.Start, Anchor.End, string.Empty, null);
            }
            document.Changed();
        }
    }

    public class Fields : IEnumerable
    {
        private readonly List<Field> fields;

        internal Fields(Range range)
        {
            fields = range.Story.Document.AllFields
                .Where(field => field.ResultAnchor.Story == range.Story && field.ResultAnchor.Start >= range.Start && field.ResultAnchor.End <= range.End)
                .OrderBy(field => field.ResultAnchor.Start)
                .ToList();
        }

        public int Count => fields.Count;

        public Field this[int index] => fields[index - 1];

        /// <summary>Replaces the range with a new field whose result is computed from its code.</summary>
        public Field Add(Range range, object type, object text, object preserveFormatting)
        {
            // This stub builds only QUOTE fields and throws NotSupportedException for any other
            // type, and it also ignores preserveFormatting; Word inserts a field of any
            // WdFieldType.
            if (!Equals(type, WdFieldType.wdFieldQuote))
            {
                throw new NotSupportedException("The Word stand-in only builds QUOTE fields.");
            }
            Document document = range.Story.Document;
            var code = new Story(document, range.Story.Type, " QUOTE " + text + " ");
            string result = Field.Evaluate(code.Text.ToString()) ?? string.Empty;
            document.Replace(range.Story, range.Start, range.End, result, range);
            var field = new Field(document, new Range(range.Story, range.Start, range.Start + result.Length), code);
            document.AllFields.Add(field);
            return field;
        }

        public IEnumerator GetEnumerator() => fields.GetEnumerator();
    }

    public class Field
    {
        private readonly Document document;
        private readonly Story code;
        internal readonly Range ResultAnchor;

        internal Field(Document document, Range resultAnchor, Story code)
        {
            this.document = document;
            ResultAnchor = resultAnchor;
            this.code = code;
        }

        public bool Locked { get; set; }
        public bool ShowCodes { get; set; }
        public Range Result => new Range(ResultAnchor.Story, ResultAnchor.Start, ResultAnchor.End, ResultAnchor);
        public Range Code => new Range(code, 0, code.Length);

        /// <summary>Recomputes an unlocked QUOTE field's result from its code.</summary>
        public bool Update()
        {
            string result = Locked ? null : Evaluate(code.Text.ToString());
            if (result != null)
            {
                Result.Text = result;
            }
            return !Locked;
        }

        /// <summary>Removes the field with its result.</summary>
        public void Delete()
        {
            document.AllFields.Remove(this);
            document.Replace(ResultAnchor.Story, ResultAnchor.Start, ResultAnchor.End, string.Empty, null);
        }

        internal static string Evaluate(string code)
        {
            string text = code.Trim();
            if (!text.StartsWith("QUOTE", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            text = text.Substring("QUOTE".Length).Trim();
            return text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"' ? text.Substring(1, text.Length - 2) : text;
        }
    }

    /// <summary>A footnote or endnote: a reference mark in the body and a body in its note story.</summary>
    internal sealed class Note
    {
        private readonly Document document;
        internal readonly Story Story;
        internal readonly Range ReferenceAnchor;
        internal readonly Range BodyAnchor;

        private Note(Document document, Story story, Range reference, Range body)
        {
            this.document = document;
            Story = story;
            ReferenceAnchor = reference;
            BodyAnchor = body;
        }

        internal static Note Insert(Document document, Story story, Range at, string text)
        {
            int position = at.Start;
            document.Replace(document.Main, position, position, "\u0002", null);
            var reference = new Range(document.Main, position, position + 1);
            Note next = InBodyOrder(document, story).FirstOrDefault(note => note.ReferenceAnchor.Start > position);
            int bodyStart = next == null ? story.Length : next.BodyAnchor.Start;
            document.Replace(story, bodyStart, bodyStart, text + "\r", null);
            var note = new Note(document, story, reference, new Range(story, bodyStart, bodyStart + text.Length));
            document.Notes.Add(note);
            return note;
        }

        /// <summary>The notes of one story, listed in the order of their reference marks.</summary>
        internal static List<Note> InBodyOrder(Document document, Story story)
        {
            return document.Notes.Where(note => note.Story == story).OrderBy(note => note.ReferenceAnchor.Start).ToList();
        }

        internal Range Range => new Range(Story, BodyAnchor.Start, BodyAnchor.End, BodyAnchor);
        internal Range Reference => new Range(document.Main, ReferenceAnchor.Start, ReferenceAnchor.End, ReferenceAnchor);

        internal void RemoveBody()
        {
            document.Notes.Remove(this);
            document.Replace(Story, BodyAnchor.Start, Math.Min(Story.Length, BodyAnchor.End + 1), string.Empty, null);
        }

        internal void Delete()
        {
            RemoveBody();
            document.Replace(document.Main, ReferenceAnchor.Start, ReferenceAnchor.End, string.Empty, null);
        }
    }

    public class Footnotes : IEnumerable
    {
        private readonly Document document;

        internal Footnotes(Document document)
        {
            this.document = document;
        }

        /// <summary>
        /// The reference argument is ignored here and the mark is always the automatic one; Word
        /// uses a given reference as a custom mark.
        /// </summary>
        public Footnote Add(Range range, object reference, object text)
        {
            return new Footnote(Note.Insert(document, document.FootnoteStory, range, Convert.ToString(text)));
        }

        public IEnumerator GetEnumerator() => Note.InBodyOrder(document, document.FootnoteStory).Select(note => new Footnote(note)).GetEnumerator();
    }

    public class Footnote
    {
        private readonly Note note;

        internal Footnote(Note note)
        {
            this.note = note;
        }

        public Range Range => note.Range;
        public Range Reference => note.Reference;

        public void Delete() => note.Delete();
    }

    public class Endnotes : IEnumerable
    {
        private readonly Document document;

        internal Endnotes(Document document)
        {
            this.document = document;
        }

        public Endnote Add(Range range, object reference, object text)
        {
            // The reference argument is ignored here as well, unlike Word, which takes it as a
            // custom mark.
            return new Endnote(Note.Insert(document, document.EndnoteStory, range, Convert.ToString(text)));
        }

        public IEnumerator GetEnumerator() => Note.InBodyOrder(document, document.EndnoteStory).Select(note => new Endnote(note)).GetEnumerator();
    }

    public class Endnote
    {
        private readonly Note note;

        internal Endnote(Note note)
        {
            this.note = note;
        }

        public Range Range => note.Range;
        public Range Reference => note.Reference;

        public void Delete() => note.Delete();
    }

    /// <summary>Named ranges; names starting with "_" are hidden and listed only while ShowHidden is on.</summary>
    public class Bookmarks : IEnumerable
    {
        private readonly Document document;

        internal Bookmarks(Document document)
        {
            this.document = document;
        }

        public bool ShowHidden { get; set; }

        /// <summary>
        /// A name that is not found makes First throw InvalidOperationException in this stub,
        /// whereas Word raises a COM error.
        /// </summary>
        public Bookmark this[object name] => document.AllBookmarks
            .First(bookmark => string.Equals(bookmark.Name, Convert.ToString(name), StringComparison.OrdinalIgnoreCase));

        public bool Exists(string name)
        {
            return document.AllBookmarks.Any(bookmark => string.Equals(bookmark.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public Bookmark Add(string name, object range)
        {
            document.AllBookmarks.RemoveAll(bookmark => string.Equals(bookmark.Name, name, StringComparison.OrdinalIgnoreCase));
            var target = (Range)range;
            var added = new Bookmark(document, name, new Range(target.Story, target.Start, target.End));
            document.AllBookmarks.Add(added);
            document.Changed();
            return added;
        }

        public IEnumerator GetEnumerator() => document.AllBookmarks
            .Where(bookmark => ShowHidden || !bookmark.Name.StartsWith("_", StringComparison.Ordinal))
            .OrderBy(bookmark => bookmark.Name, StringComparer.OrdinalIgnoreCase).ToList().GetEnumerator();
    }

    public class Bookmark
    {
        private readonly Document document;
        private readonly Range anchor;

        internal Bookmark(Document document, string name, Range anchor)
        {
            this.document = document;
            Name = name;
            this.anchor = anchor;
        }

        public string Name { get; }
        public Range Range => new Range(anchor.Story, anchor.Start, anchor.End, anchor);

        public void Delete()
        {
            document.AllBookmarks.Remove(this);
            document.Changed();
        }
    }

    public class Variables : IEnumerable
    {
        private readonly Document document;

        internal Variables(Document document)
        {
            this.document = document;
        }

        public Variable Add(string name, object value)
        {
            var variable = new Variable(document, name) { Value = Convert.ToString(value) };
            document.AllVariables.Add(variable);
            return variable;
        }

        public IEnumerator GetEnumerator() => document.AllVariables.ToList().GetEnumerator();
    }

    public class Variable
    {
        private readonly Document document;
        private string value;

        internal Variable(Document document, string name)
        {
            this.document = document;
            Name = name;
        }

        public string Name { get; }

        public string Value
        {
            get { return value; }
            set { this.value = value; document.Changed(); }
        }
    }
}
