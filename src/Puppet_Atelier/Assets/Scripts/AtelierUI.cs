/*
 * Sorting helpers, a recursive layout check and layout data types for the atelier UI.
 * CompareNewestFirst and CompareText are comparison functions for sorts. CollectLayoutProblems
 * walks a visual tree depth first. It carries each parent's position relative to root and whether
 * a ScrollView encloses it, and appends readable messages to the list the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    public sealed partial class AtelierUI : MonoBehaviour
    {
        // Newest change first; creations changed at the same moment keep a stable order by id.
        internal static int CompareNewestFirst(StoredCreation a, StoredCreation b)
        {
            // The arguments are swapped so later timestamps sort first, which is chronological
            // only if modifiedUtc strings sort lexically; a tie falls back to ascending id.
            var order = string.CompareOrdinal(b.metadata.modifiedUtc, a.metadata.modifiedUtc);
            return order == 0 ? string.CompareOrdinal(a.metadata.id, b.metadata.id) : order;
        }

        /// <summary>
        /// Null is treated as empty, so null and "" compare equal.
        /// </summary>
        internal static int CompareText(string a, string b)
            => string.Compare(a ?? "", b ?? "", StringComparison.CurrentCultureIgnoreCase);

        // Walks the visible tree and reports touch targets smaller than a fingertip, text below the
        // minimum size, and anything outside the safe area that does not scroll.
        void CollectLayoutProblems(VisualElement element, Vector2 origin, bool scrolled, bool targets, Rect area, List<string> problems)
        {
            var style = element.resolvedStyle;
            // Hidden, undisplayed or nearly transparent elements end the walk here, so none of
            // their descendants are checked either.
            if (style.display == DisplayStyle.None || style.visibility == Visibility.Hidden || style.opacity < 0.01f) return;
            // Non-pickable elements carrying any PointerPieces class are skipped together with
            // their whole subtree.
            if (element.pickingMode == PickingMode.Ignore && PointerPieces.Any(element.ClassListContains)) return;

            // layout.position is relative to the parent, so adding the parent's accumulated origin
            // gives a position in root space.
            var rect = new Rect(origin + element.layout.position, element.layout.size);
            var classes = string.Join(".", element.GetClasses());
            var name = !string.IsNullOrEmpty(element.name) ? element.name : classes.Length > 0 ? classes : element.GetType().Name;
            var target = element.pickingMode == PickingMode.Position
                && (element is Button || element is TextField || element is ToySlider
                    || element.ClassListContains("sv-field") || element.ClassListContains("hue-strip"));

            // Only pickable buttons, text fields, sliders and the two picker classes count; a
            // 40x60 button is reported as "name is 40x60".
            if (targets && target && (rect.width < 43.5f || rect.height < 43.5f))
                problems.Add(string.Format("{0} is {1:0}x{2:0}", name, rect.width, rect.height));

            // Buttons and icon-classed elements are exempt; text at 12.9 units is reported, at 13
            // it is not.
            if (targets && element is TextElement text && !(element is Button) && !element.ClassListContains("icon")
                && !string.IsNullOrEmpty(text.text) && style.fontSize < 12.95f)
                problems.Add(string.Format("\"{0}\" is {1:0.#} units", text.text, style.fontSize));

            var veil = element.ClassListContains("tour-veil") || element.ClassListContains("launch-veil");
            // Overhangs within half a unit are tolerated. Root, veils and anything inside a
            // ScrollView are exempt, and this check runs even when targets is false.
            if (!scrolled && element != root && !veil
                && (rect.xMin < area.xMin - 0.5f || rect.yMin < area.yMin - 0.5f
                    || rect.xMax > area.xMax + 0.5f || rect.yMax > area.yMax + 0.5f))
                problems.Add(string.Format("{0} leaves the safe area at {1}", name, rect));

            // Once set, the scrolled flag stays true for the whole subtree.
            var inScroll = scrolled || element is ScrollView;
            for (var i = 0; i < element.hierarchy.childCount; i++)
                CollectLayoutProblems(element.hierarchy[i], element == root ? Vector2.zero : rect.position, inScroll, targets, area, problems);
        }

        public sealed class KeepGroup
        {
            public VisualElement container;
            public int columns = 1;
            internal readonly List<VisualElement> boxes = new List<VisualElement>();
            internal readonly List<float> widths = new List<float>();
            internal float width, containerWidth;
        }

        private sealed class Kept
        {
            public Label label, probe;
            public VisualElement box;
            public KeepGroup group;

            public int steps, lines, shave;
            public int seen;
            public string text, shown;
            public float grown, limit;

            public bool iconOnly, wrapped, mayWrap;
            public Action missed;
        }

        public readonly struct LayoutTier
        {
            public readonly bool compact, phone;
            public readonly float scale;
            public LayoutTier(bool compact, bool phone, float scale)
            {
                this.compact = compact;
                this.phone = phone;
                this.scale = scale;
            }
        }
    }
}
