/*
 * STAND-IN for Word's Range, Font, Find, Paragraph and Style (Microsoft.Office.Interop.Word): a range is
 * (story, start, end) and follows edits as Document.Replace moves it. Not Word.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Word
{
    public class Range
    {
        internal readonly Story Story;
        internal readonly Range Owner;

        internal Range(Story story, int start, int end, Range owner = null)
        {
            Story = story;
            Owner = owner;
            Move(start, end);
            story.Document.Track(this);
        }

        private int end;

        public int Start { get; private set; }

        public int End
        {
            get { return end; }
            set { Move(Start, value); }
        }

        public WdStoryType StoryType => Story.Type;

        public string Text
        {
            get { return Story.Text.ToString(Start, End - Start); }
            set { Story.Document.Replace(Story, Start, End, value, this); }
        }

        public Range Duplicate => new Range(Story, Start, End);

        public Font Font => new Font(this);

        public Find Find => new Find(this);

        public Fields Fields => new Fields(this);

        public ContentControls ContentControls => new ContentControls(Story.Document, Story.Document.Controls.Where(control => control.Anchor.Story == Story
            && control.Anchor.Start >= Start && control.Anchor.End <= End));

        /// <summary>The paragraphs that the range touches, from the one holding its start.</summary>
        public Paragraphs Paragraphs
        {
            get
            {
                var paragraphs = new List<Paragraph>();
                int position = Story.ParagraphStart(Start);
                do
                {
                    int end = Story.ParagraphEnd(position);
                    paragraphs.Add(new Paragraph(new Range(Story, position, end)));
                    position = end;
                }
                while (position < End && position < Story.Length);
                return new Paragraphs(paragraphs);
            }
        }

        public object get_Style()
        {
            return new Style(Story.ParagraphMark(Start).Style);
        }

        public void SetRange(int start, int end)
        {
            Move(start, end);
        }

        public void Select()
        {
            Story.Document.SelectionAnchor.Move(Start, End);
        }

        internal void Move(int start, int end)
        {
            Start = Math.Max(0, Math.Min(start, Story.Length));
            this.end = Math.Max(Start, Math.Min(end, Story.Length));
        }
    }

    /// <summary>Character formatting of a range; a mixed range reads as 9999999.</summary>
    public class Font
    {
        private const int Undefined = 9999999;
        private readonly Range range;

        internal Font(Range range)
        {
            this.range = range;
        }

        public int Hidden { get { return Read(f => f.Hidden); } set { Write(f => f.Hidden = value != 0); } }
        public int Bold { get { return Read(f => f.Bold); } set { Write(f => f.Bold = value != 0); } }
        public int Italic { get { return Read(f => f.Italic); } set { Write(f => f.Italic = value != 0); } }
        public int Superscript { get { return Read(f => f.Superscript); } set { Write(f => f.Superscript = value != 0); } }
        public int Subscript { get { return Read(f => f.Subscript); } set { Write(f => f.Subscript = value != 0); } }
        public int SmallCaps { get { return Read(f => f.SmallCaps); } set { Write(f => f.SmallCaps = value != 0); } }

        public WdUnderline Underline
        {
            get
            {
                var values = Formats().Select(f => f.Underline).Distinct().ToList();
                return values.Count == 1 ? values[0] : (WdUnderline)Undefined;
            }
            set { Write(f => f.Underline = value); }
        }

        private IEnumerable<Format> Formats()
        {
            List<Format> formats = range.Story.Formats;
            if (range.Start == range.End)
            {
                return formats.Skip(Math.Max(0, Math.Min(range.Start, formats.Count - 1))).Take(1);
            }
            return formats.Skip(range.Start).Take(range.End - range.Start);
        }

        private int Read(Func<Format, bool> property)
        {
            var values = Formats().Select(property).Distinct().ToList();
            return values.Count != 1 ? Undefined : values[0] ? -1 : 0;
        }

        private void Write(Action<Format> change)
        {
            foreach (Format format in range.Story.Formats.Skip(range.Start).Take(range.End - range.Start))
            {
                change(format);
            }
            range.Story.Document.Changed();
        }
    }

    /// <summary>Finds Text inside its range, ignoring case as Word's default does, and moves the range onto the match.</summary>
    public class Find
    {
        private readonly Range range;

        internal Find(Range range)
        {
            this.range = range;
        }

        public string Text { get; set; }
        public bool Forward { get; set; }
        public WdFindWrap Wrap { get; set; }
        public bool Format { get; set; }

        /// <summary>
        /// Empty in this stub; Word clears the formatting criteria of the search.
        /// </summary>
        public void ClearFormatting()
        {
        }

        /// <summary>
        /// Only findText, or Text when findText is not a string, is used; matchCase,
        /// matchWholeWord, wildcards, forward, wrap, format and replace are ignored and the search
        /// always ignores case, while Word applies all of them and can replace the match.
        /// </summary>
        public bool Execute(
            ref object findText, ref object matchCase, ref object matchWholeWord, ref object matchWildcards,
            ref object matchSoundsLike, ref object matchAllWordForms, ref object forward, ref object wrap,
            ref object format, ref object replaceWith, ref object replace, ref object matchKashida,
            ref object matchDiacritics, ref object matchAlefHamza, ref object matchControl)
        {
            string text = findText is string given ? given : Text;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            int index = range.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return false;
            }
            range.SetRange(range.Start + index, range.Start + index + text.Length);
            return true;
        }
    }

    public class Paragraphs : IEnumerable
    {
        private readonly List<Paragraph> paragraphs;

        internal Paragraphs(List<Paragraph> paragraphs)
        {
            this.paragraphs = paragraphs;
        }

        public int Count => paragraphs.Count;

        public Paragraph this[int index] => paragraphs[index - 1];

        public IEnumerator GetEnumerator() => paragraphs.GetEnumerator();
    }

    /// <summary>Paragraph settings live on the paragraph's mark, its last character.</summary>
    public class Paragraph
    {
        internal Paragraph(Range range)
        {
            Range = range;
        }

        public Range Range { get; }

        private Format Mark => Range.Story.Formats[Math.Max(0, Range.End - 1)];

        public WdParagraphAlignment Alignment { get { return Mark.Alignment; } set { Set(m => m.Alignment = value); } }
        public float SpaceBefore { get { return Mark.SpaceBefore; } set { Set(m => m.SpaceBefore = value); } }
        public float SpaceAfter { get { return Mark.SpaceAfter; } set { Set(m => m.SpaceAfter = value); } }
        public float LineSpacing { get { return Mark.LineSpacing; } set { Set(m => m.LineSpacing = value); } }
        public float LeftIndent { get { return Mark.LeftIndent; } set { Set(m => m.LeftIndent = value); } }
        public float FirstLineIndent { get { return Mark.FirstLineIndent; } set { Set(m => m.FirstLineIndent = value); } }
        public WdOutlineLevel OutlineLevel => Mark.OutlineLevel;
        public TabStops TabStops => new TabStops(this);

        internal void Set(Action<Format> change)
        {
            change(Mark);
            Range.Story.Document.Changed();
        }

        internal List<KeyValuePair<float, WdTabAlignment>> Tabs => Mark.TabStops;
    }

    public class TabStops
    {
        private readonly Paragraph paragraph;

        internal TabStops(Paragraph paragraph)
        {
            this.paragraph = paragraph;
        }

        public int Count => paragraph.Tabs.Count;

        public void ClearAll()
        {
            paragraph.Set(mark => mark.TabStops = new List<KeyValuePair<float, WdTabAlignment>>());
        }

        public void Add(float position, object alignment, object leader)
        {
            // The leader argument is ignored here; Word draws the given leader up to the tab stop.
            paragraph.Set(mark => mark.TabStops.Add(new KeyValuePair<float, WdTabAlignment>(position, (WdTabAlignment)alignment)));
        }
    }

    public class Style
    {
        internal Style(string nameLocal)
        {
            NameLocal = nameLocal;
        }

        public string NameLocal { get; }
    }
}
