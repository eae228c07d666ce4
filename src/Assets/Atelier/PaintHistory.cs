using System;
using System.Collections.Generic;
using UnityEngine;

namespace PuppetAtelier
{
    /// <summary>
    /// Undo and redo of the paint, one step per operation (a stroke, a fill, a
    /// reset, a base colour). A stroke keeps the cells it touched, before and
    /// after, in a tile atlas; a whole-canvas operation keeps the other image.
    /// </summary>
    public sealed class PaintHistory : IDisposable
    {
        const int Cell = 32;

        sealed class Step
        {
            public RenderTexture image;// whole canvas: the image on the other side of the step
            public RenderTexture tiles;// cells: the befores, then the afters
            public RectInt[] cells;
            public Color before, after;

            public long Bytes => Size(image) + Size(tiles);
        }

        readonly PaintCanvas canvas;
        readonly long budget;
        readonly List<Step> undo = new List<Step>();
        readonly List<Step> redo = new List<Step>();
        readonly List<RectInt> touched = new List<RectInt>();
        readonly HashSet<long> touchedKeys = new HashSet<long>();
        bool whole;
        Color colorBefore;

        public PaintHistory(PaintCanvas canvas, long budget)
        {
            this.canvas = canvas;
            this.budget = budget;
        }

        /// <summary>The canvas as it was when the pending operation began.</summary>
        public RenderTexture Snapshot { get; private set; }
        public bool Pending { get; private set; }
        public int UndoCount => undo.Count;
        public int RedoCount => redo.Count;

        public long AllocatedBytes
        {
            get
            {
                var bytes = Size(Snapshot);
                foreach (var step in undo) bytes += step.Bytes;
                foreach (var step in redo) bytes += step.Bytes;
                return bytes;
            }
        }

        static long Size(RenderTexture rt) => rt == null ? 0 : 4L * rt.width * rt.height;// ARGB32

        public void Begin()
        {
            if (Pending) return;
            if (Snapshot == null)
            {
                Snapshot = PaintCanvas.Make(canvas.Resolution, RenderTextureFormat.ARGB32);
                Snapshot.filterMode = FilterMode.Bilinear;// it may be swapped in as the live texture
            }
            canvas.Copy(canvas.Texture, Snapshot);
            colorBefore = canvas.BaseColor;
            whole = true;
            touched.Clear();
            touchedKeys.Clear();
            Pending = true;
        }

        /// <summary>Opens a step for a base colour change alone.</summary>
        public void RecordColor()
        {
            Begin();
            TouchNone();
        }

        /// <summary>The pending step keeps only the cells touched from now on, instead of the whole canvas.</summary>
        public void TouchNone()
        {
            whole = false;
        }

        public void Touch(RectInt cell)
        {
            if (touchedKeys.Add(((long)cell.x << 32) | (uint)cell.y)) touched.Add(cell);
        }

        public void End()
        {
            if (!Pending) return;
            Pending = false;
            var step = new Step { before = colorBefore, after = canvas.BaseColor };
            // Past half the canvas, two tiles a cell cost more than the image before.
            if (whole || 2L * touched.Count * Cell * Cell >= (long)canvas.Resolution * canvas.Resolution)
            {
                // The snapshot holds the image before; a swap is the undo.
                step.image = Snapshot;
                Snapshot = null;
            }
            else if (touched.Count > 0)
            {
                step.cells = touched.ToArray();
                var side = Mathf.CeilToInt(Mathf.Sqrt(2 * touched.Count));
                step.tiles = PaintCanvas.Make(side * Cell, RenderTextureFormat.ARGB32);
                for (var i = 0; i < step.cells.Length; i++)
                {
                    Move(Snapshot, step.cells[i], step.tiles, Slot(i, side), false);
                    Move(canvas.Texture, step.cells[i], step.tiles, Slot(step.cells.Length + i, side), false);
                }
            }
            else if (step.before == step.after) return;
            Drop(redo, redo.Count);
            undo.Add(step);
            // The oldest steps go first.
            var drop = 0;
            for (var bytes = AllocatedBytes; bytes > budget && drop < undo.Count; drop++) bytes -= undo[drop].Bytes;
            Drop(undo, drop);
        }

        public void Cancel()
        {
            if (!Pending) return;
            Pending = false;
            if (whole) canvas.Copy(Snapshot, canvas.Texture);
            else foreach (var cell in touched) Move(Snapshot, cell, canvas.Texture, cell, false);
            canvas.BaseColor = colorBefore;
            canvas.ApplyDisplay();
        }

        public void Undo() => Apply(undo, redo, true);

        public void Redo() => Apply(redo, undo, false);

        void Apply(List<Step> from, List<Step> to, bool back)
        {
            if (Pending) canvas.EndOperation();
            if (from.Count == 0) return;
            var step = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            to.Add(step);
            if (step.image != null) step.image = canvas.Swap(step.image);
            else if (step.cells != null)
            {
                var side = step.tiles.width / Cell;
                for (var i = 0; i < step.cells.Length; i++)
                    Move(step.tiles, step.cells[i], canvas.Texture, Slot(back ? i : step.cells.Length + i, side), true);
            }
            canvas.BaseColor = back ? step.before : step.after;
            canvas.MarkChanged();
        }

        static RectInt Slot(int index, int side) => new RectInt(index % side * Cell, index / side * Cell, Cell, Cell);

        // Copies one cell between the canvas and a tile; the cell is clipped to the canvas.
        void Move(RenderTexture source, RectInt cell, RenderTexture target, RectInt slot, bool fromTile)
        {
            var width = Mathf.Min(cell.width, canvas.Resolution - cell.x);
            var height = Mathf.Min(cell.height, canvas.Resolution - cell.y);
            if (width <= 0 || height <= 0) return;
            if (fromTile) canvas.Copy(source, slot.x, slot.y, width, height, target, cell.x, cell.y);
            else canvas.Copy(source, cell.x, cell.y, width, height, target, slot.x, slot.y);
        }

        static void Drop(List<Step> steps, int count)
        {
            for (var i = 0; i < count; i++)
            {
                PaintCanvas.Release(steps[i].image);
                PaintCanvas.Release(steps[i].tiles);
            }
            steps.RemoveRange(0, count);
        }

        public void Clear()
        {
            Pending = false;
            Drop(undo, undo.Count);
            Drop(redo, redo.Count);
            PaintCanvas.Release(Snapshot);
            Snapshot = null;
        }

        public void Dispose() => Clear();
    }
}
