/*
 * Keeps a separate undo list and redo stack for each page, capped at Capacity undo entries per
 * page. Entries store before/after pixel snapshots, pen colour changes, or an ink move. Undo takes
 * the newest entry, applies it backwards and pushes it onto redo, and Redo does the reverse.
 * Applying an ink move calls Project.MoveInk and then renumbers the stored pixels and pens of
 * every entry on every page with the returned map, so older snapshots match the new ink order.
 * Changed is raised after every push, undo, redo and clear.
 */
using System.Linq;
using TitanPaint.Core.Hardware;

namespace TitanPaint.Core.Projects;

/// <summary>
/// The timeline of edits (undo/redo), one per page.
///
/// An ink move changes what the stored pixels and pens mean on every page, so after
/// one the entries of every page are renumbered to the new ink order.
/// </summary>
public sealed class ProjectHistory
{
    private readonly History[] pages;

    /// <summary>
    /// With a capacity of 0 every push is dropped at once, yet it still clears redo.
    /// </summary>
    public ProjectHistory(int capacity = 100)
    {
        Capacity = capacity;
        pages = Enumerable.Range(0, Project.PageCount).Select(_ => new History()).ToArray();
    }

    public int Capacity { get; }

    public event EventHandler? Changed;

    public bool CanUndo(int page) => pages[page].Undo.Count > 0;

    public bool CanRedo(int page) => pages[page].Redo.Count > 0;

    public void RecordPageEdit(int page, byte[] before, byte[] after)
    {
        // Identical snapshots record nothing and leave the redo stack intact.
        if (before.AsSpan().SequenceEqual(after)) return;
        Push(page, new PixelsEntry(before, after));
    }

    public void RecordColours(
        int page,
        IReadOnlyList<(int, HardwareColor, HardwareColor)> pens,
        byte[]? pixelsBefore = null,
        byte[]? pixelsAfter = null)
    {
        List<(int, HardwareColor, HardwareColor)> changed = pens.Where(p => p.Item2 != p.Item3).ToList();
        // Pixel snapshots count only when both are given and differ, so a single snapshot is
        // discarded.
        bool pixelsChanged = pixelsBefore != null && pixelsAfter != null
            && !pixelsBefore.AsSpan().SequenceEqual(pixelsAfter);

        if (changed.Count == 0 && !pixelsChanged) return;

        Push(page, new ColoursEntry(
            changed,
            pixelsChanged ? pixelsBefore : null,
            pixelsChanged ? pixelsAfter : null));
    }

    public void RecordInkMove(int page, int from, int to)
    {
        // The move is stored on one page's timeline only, although it renumbers entries on all
        // pages.
        if (from != to)
            Push(page, new InkMoveEntry(from, to));
    }

    /// <summary>Renumbers the inks stored in every entry of every page.</summary>
    public void Renumber(ReadOnlySpan<byte> map)
    {
        byte[] array = map.ToArray();
        foreach (History history in pages)
            foreach (Entry entry in history.Undo.Concat(history.Redo))
                entry.Renumber(array);
    }

    /// <summary>
    /// Returns null when there is nothing to undo. Otherwise it returns the ink map for an ink move
    /// and an empty array for other entries.
    /// </summary>
    public byte[]? Undo(Project project, int? page = null)
    {
        int index = page ?? project.ActivePageIndex;
        History history = pages[index];

        // Undo is a linked list because Push drops the oldest entry from the front while Undo
        // takes from the back.
        LinkedListNode<Entry>? node = history.Undo.Last;
        if (node == null) return null;

        history.Undo.RemoveLast();
        // The entry is off both lists while it is applied, so an ink move's Renumber pass skips
        // it.
        byte[] result = node.Value.Apply(project, this, true, index);
        history.Redo.Push(node.Value);
        Changed?.Invoke(this, EventArgs.Empty);
        return result;
    }

    public byte[]? Redo(Project project, int? page = null)
    {
        int index = page ?? project.ActivePageIndex;
        History history = pages[index];

        if (history.Redo.Count == 0) return null;

        Entry entry = history.Redo.Pop();
        byte[] result = entry.Apply(project, this, false, index);
        history.Undo.AddLast(entry);
        Changed?.Invoke(this, EventArgs.Empty);
        return result;
    }

    public void Clear()
    {
        foreach (History history in pages)
        {
            history.Undo.Clear();
            history.Redo.Clear();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Push(int page, Entry entry)
    {
        History history = pages[page];
        history.Undo.AddLast(entry);
        // With capacity 100, the 101st push drops the oldest entry.
        while (history.Undo.Count > Capacity)
            history.Undo.RemoveFirst();
        // A new edit makes the redo entries unreachable.
        history.Redo.Clear();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Every stored byte is used as an index into map, so it must be below map's length.
    /// </summary>
    private static void RenumberPixels(byte[]? pixels, byte[] map)
    {
        if (pixels == null) return;
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = map[pixels[i]];
    }

    private sealed class History
    {
        public LinkedList<Entry> Undo { get; } = new();
        public Stack<Entry> Redo { get; } = new();
    }

    private abstract class Entry
    {
        public abstract byte[] Apply(Project project, ProjectHistory history, bool undo, int page);
        public abstract void Renumber(byte[] map);
    }

    private sealed class PixelsEntry : Entry
    {
        /// <summary>
        /// The snapshot arrays are kept by reference and rewritten in place by Renumber.
        /// </summary>
        private byte[] before;
        private byte[] after;

        public PixelsEntry(byte[] before, byte[] after)
        {
            this.before = before;
            this.after = after;
        }

        public override byte[] Apply(Project project, ProjectHistory history, bool undo, int page)
        {
            project.Pages[page].Image.Restore(undo ? before : after);
            return Array.Empty<byte>();
        }

        public override void Renumber(byte[] map)
        {
            RenumberPixels(before, map);
            RenumberPixels(after, map);
        }
    }

    private sealed class ColoursEntry : Entry
    {
        /// <summary>
        /// Each tuple holds the pen index, its colour before and its colour after.
        /// </summary>
        private List<(int, HardwareColor, HardwareColor)> pens;
        private byte[]? pixelsBefore;
        private byte[]? pixelsAfter;

        public ColoursEntry(List<(int, HardwareColor, HardwareColor)> pens, byte[]? before, byte[]? after)
        {
            this.pens = pens;
            pixelsBefore = before;
            pixelsAfter = after;
        }

        public override byte[] Apply(Project project, ProjectHistory history, bool undo, int page)
        {
            foreach ((int pen, HardwareColor before, HardwareColor after) in pens)
                project.Palette[pen] = undo ? before : after;

            if (pixelsBefore != null && pixelsAfter != null)
                project.Pages[page].Image.Restore(undo ? pixelsBefore : pixelsAfter);

            return Array.Empty<byte>();
        }

        public override void Renumber(byte[] map)
        {
            for (int i = 0; i < pens.Count; i++)
            {
                // Only pen indices below Palette.InkSlots are remapped; higher ones keep their
                // number.
                if (pens[i].Item1 < Palette.InkSlots)
                    pens[i] = (map[pens[i].Item1], pens[i].Item2, pens[i].Item3);
            }
            RenumberPixels(pixelsBefore, map);
            RenumberPixels(pixelsAfter, map);
        }
    }

    private sealed class InkMoveEntry : Entry
    {
        private int from;
        private int to;

        public InkMoveEntry(int from, int to)
        {
            this.from = from;
            this.to = to;
        }

        public override byte[] Apply(Project project, ProjectHistory history, bool undo, int page)
        {
            // With four slots, moving 0 to 2 yields map [2,0,1,3]. Undoing calls MoveInk(2, 0),
            // which yields [1,2,0,3] and sends every ink back to its old slot.
            byte[] map = undo ? project.MoveInk(to, from) : project.MoveInk(from, to);
            history.Renumber(map);
            return map;
        }

        /// <summary>
        /// The stored slot pair is left as is when other ink moves renumber the history.
        /// </summary>
        public override void Renumber(byte[] map)
        {
        }
    }
}
