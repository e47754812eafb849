/*
 * Tracked changes, kept only for the main text in this stub, whereas Word also records revisions
 * in other stories such as footnotes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OfficeHost
{
    /// <summary>A tracked change: an insertion (1) or deletion (2) over a live range of the main text.</summary>
    public sealed class WordRevision
    {
        private readonly WordDocument _document;

        internal WordRevision(WordDocument document, int type, WordRange range)
        {
            _document = document;
            Type = type;
            Range = range;
        }

        public int Type { get; }

        public WordRange Range { get; }

        /// <summary>
        /// The login name again, whereas Word takes a revision's author from its UserName setting.
        /// </summary>
        public string Author { get; } = Environment.UserName;

        public DateTime Date { get; } = DateTime.Now;

        public int Index => _document.RevisionList.IndexOf(this) + 1;

        /// <summary>Accepting a deletion removes its text; accepting an insertion keeps it.</summary>
        public void Accept() => _document.Settle(this, Type == 2);

        /// <summary>Rejecting an insertion removes its text; rejecting a deletion keeps it.</summary>
        public void Reject() => _document.Settle(this, Type == 1);
    }

    public sealed class WordRevisions : OfficeCollection<WordRevision>
    {
        internal WordRevisions(IEnumerable<WordRevision> revisions)
        {
            Items.AddRange(revisions);
        }

        public void AcceptAll() => Items.ToList().ForEach(r => r.Accept());

        public void RejectAll() => Items.ToList().ForEach(r => r.Reject());
    }

    public sealed partial class WordDocument
    {
        internal readonly List<WordRevision> RevisionList = new List<WordRevision>();

        public WordRevisions Revisions => RevisionsIn(Content);

        internal WordRevisions RevisionsIn(WordRange range)
        {
            if (range.Story != Main)
                return new WordRevisions(Enumerable.Empty<WordRevision>());
            RevisionList.RemoveAll(r => r.Range.End <= r.Range.Start);
            return new WordRevisions(RevisionList.OrderBy(r => r.Range.Start)
                .Where(r => r.Range.Start < range.End && range.Start < r.Range.End || r.Range.Start == range.Start));
        }

        internal void AddRevision(int type, int start, int end) =>
            RevisionList.Add(new WordRevision(this, type, Main.Range(start, end)));

        internal void Settle(WordRevision revision, bool removeText)
        {
            RevisionList.Remove(revision);
            if (removeText)
                Main.Replace(revision.Range.Start, revision.Range.End, "", null);
            TableList.RemoveAll(t => !t.Alive);
        }

        /// <summary>The innermost table cell holding the range's start, or null.</summary>
        internal WordCell CellHolding(WordRange range)
        {
            if (range.Story != Main)
                return null;
            return TableList.Where(t => t.Alive).SelectMany(t => t.AllCells)
                .Where(c => c.Anchor.Start <= range.Start && range.Start < c.Anchor.End)
                .OrderByDescending(c => c.Anchor.Start).FirstOrDefault();
        }

        internal WordTables TablesIn(WordRange range) =>
            new WordTables(this, range.Story != Main ? Enumerable.Empty<WordTable>() : TableList.Where(t => t.Alive)
                .Where(t => t.Range.Start <= range.Start && range.Start < t.Range.End || range.Start <= t.Range.Start && t.Range.Start < range.End)
                .OrderBy(t => t.Range.Start));
    }
}
