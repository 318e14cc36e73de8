/*
 * Shows one saved run as a header of totals, a scrolling window of per-block rows and a detail
 * line for the selected block. The rows are a fixed pool built once from rowsRoot's height on the
 * first Show. Scroll moves the selection and shifts the window start so the selection stays
 * visible. Redraw then binds each pooled row to the log entry at first plus its slot, hides the
 * slots past the log's end, rewrites the detail text and sizes the scroll knob. log, first,
 * selected and visible are the state every redraw reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StackUp
{
    /// <summary>
    /// the block-by-block breakdown of one saved run. the rows are built in code under
    /// rowsRoot; each row is: [highlight][block icon][quality icon][one line of text].
    /// </summary>
    public class RunInfoPanel : MonoBehaviour
    {
        public TMP_Text headerText;
        public TMP_Text detailText;
        /// <summary>
        /// the pool size is taken from this rect's height on the first Show, so the rect needs its
        /// layout size by then.
        /// </summary>
        [Tooltip("An empty object under the summary that marks the area for the rows (top-left anchored, about 620 wide).")]
        public RectTransform rowsRoot;
        public int rowHeight = 54;
        public int fontSize = 22;
        public TMP_FontAsset font;
        /// <summary>
        /// a block icon's size is its grid cells times this; a 3 by 1 shape gives 33 by 11.
        /// </summary>
        public float cellPixels = 11f;
        public Color inkColor = new Color(0.082f, 0.082f, 0.082f, 1f);
        /// <summary>
        /// indexed by Quality's integer value; a missing or null entry hides the icon.
        /// </summary>
        public Sprite[] qualityIcons = new Sprite[4];
        /// <summary>
        /// when unset, Redraw uses BlockSpawner.I's library.
        /// </summary>
        public BlockLibrary library;
        public Sprite rowSelect;
        public RectTransform scrollTrack;
        public RectTransform scrollKnob;

        readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// starts empty, so Count and Selected work before any Show.
        /// </summary>
        List<PlacementEntry> log = new List<PlacementEntry>();
        TowerRecord record;
        /// <summary>
        /// number of pooled rows.
        /// </summary>
        int visible;
        /// <summary>
        /// log index shown in the top row.
        /// </summary>
        int first;
        /// <summary>
        /// log index of the highlighted row; Scroll keeps it between first and first + visible - 1.
        /// </summary>
        int selected;

        public int SelectedIndex => selected;
        public int Count => log.Count;

        class Row
        {
            public RectTransform rt;
            public Image highlight;
            public Image blockIcon;
            public Image qualityIcon;
            public TMP_Text text;
        }

        /// <summary>
        /// any value not listed, out-of-range integers included, reads "calm day".
        /// </summary>
        public static string ModifierName(int modifier)
        {
            switch ((RunModifier)modifier)
            {
                case RunModifier.BreezyDay: return "breezy day";
                case RunModifier.SlipperyDay: return "slippery day";
                case RunModifier.StickyDay: return "sticky day";
                default: return "calm day";
            }
        }

        void EnsureRows()
        {
            // the pool is built only once, so a later change in rowsRoot's size does not change
            // the row count.
            if (rowsRoot == null || rows.Count > 0) return;
            // a height of 300 with rowHeight 54 gives floor(5.55) = 5 rows, and at least 1 in any
            // case.
            visible = Mathf.Max(1, Mathf.FloorToInt(rowsRoot.rect.height / rowHeight));
            float width = rowsRoot.rect.width;
            for (int r = 0; r < visible; r++)
            {
                // anchored and pivoted top-left, so row r sits r * rowHeight below the top.
                var root = NewRect("row_" + r, rowsRoot, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1));
                root.sizeDelta = new Vector2(width, rowHeight);
                root.anchoredPosition = new Vector2(0, -r * rowHeight);

                // stretched over the whole row, behind the icons and text.
                var hi = NewRect("highlight", root, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f));
                hi.offsetMin = hi.offsetMax = Vector2.zero;
                var himg = hi.gameObject.AddComponent<Image>();
                himg.sprite = rowSelect;
                himg.enabled = false;
                himg.raycastTarget = false;

                // the icons sit 88 and 142 units in from the left, in the gap between the number
                // column at 10px and the quality word at 164px.
                var bi = NewRect("block", root, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(0.5f, 0.5f));
                bi.anchoredPosition = new Vector2(88, 0);
                var bimg = bi.gameObject.AddComponent<Image>();
                bimg.raycastTarget = false;

                var qi = NewRect("quality", root, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(0.5f, 0.5f));
                qi.anchoredPosition = new Vector2(142, 0);
                qi.sizeDelta = new Vector2(28, 28);
                var qimg = qi.gameObject.AddComponent<Image>();
                qimg.raycastTarget = false;

                // the text fills the row, and its columns come from the pos tags written in
                // Redraw.
                var txtRect = NewRect("text", root, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f));
                txtRect.offsetMin = Vector2.zero;
                txtRect.offsetMax = Vector2.zero;
                var t = txtRect.gameObject.AddComponent<TextMeshProUGUI>();
                if (font != null) t.font = font;
                t.fontSize = fontSize;
                t.color = inkColor;
                t.alignment = TextAlignmentOptions.MidlineLeft;
                t.raycastTarget = false;
                // on top of the highlight, whose fill would otherwise hide it
                txtRect.SetAsLastSibling();

                rows.Add(new Row { rt = root, highlight = himg, blockIcon = bimg, qualityIcon = qimg, text = t });
            }
        }

        static RectTransform NewRect(string name, Transform parent, Vector2 aMin, Vector2 aMax, Vector2 pivot)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var r = (RectTransform)go.transform;
            // false keeps the local anchors and offsets set below, instead of a world position.
            r.SetParent(parent, false);
            r.anchorMin = aMin;
            r.anchorMax = aMax;
            r.pivot = pivot;
            return r;
        }

        public void Show(TowerRecord rec)
        {
            EnsureRows();
            record = rec;
            // a null record shows an empty log and an empty header.
            log = rec != null ? rec.Log() : new List<PlacementEntry>();
            selected = 0;
            first = 0;
            if (headerText != null) headerText.text = rec != null ? Header(rec) : "";
            Redraw();
        }

        public void Scroll(int delta)
        {
            if (log.Count == 0) return;
            // for 12 entries, 5 visible and selected 4, scrolling by +1 gives selected 5, which is
            // at least first + visible, so first becomes 1.
            selected = Mathf.Clamp(selected + delta, 0, log.Count - 1);
            if (selected < first) first = selected;
            if (selected >= first + visible) first = selected - visible + 1;
            Redraw();
        }

        public PlacementEntry Selected =>
            log.Count > 0 ? log[Mathf.Clamp(selected, 0, log.Count - 1)] : null;

        string Header(TowerRecord r)
        {
            var sb = new StringBuilder();
            sb.Append("score  ").Append(r.score)
                .Append("<pos=50%>height  ").Append(Mathf.FloorToInt(r.height)).Append(" m\n");
            sb.Append("blocks  ").Append(r.blocks)
                .Append("<pos=50%>perfect  ").Append(r.perfects).Append('\n');
            sb.Append("best combo  x").Append(r.bestCombo)
                .Append("<pos=50%>collapses  ").Append(r.collapses);
            // the metres lost are shown only when there was a collapse.
            if (r.collapses > 0) sb.Append("  (-").Append(Mathf.RoundToInt(r.collapseMetres)).Append(" m)");
            sb.Append('\n');
            sb.Append("quick drops  ").Append(r.quickDrops)
                .Append("<pos=50%>misses  ").Append(r.misses).Append('\n');
            sb.Append("breaths  ").Append(r.breaths)
                .Append("<pos=50%>undos  ").Append(r.undos).Append('\n');
            sb.Append("inspections  ").Append(r.passed).Append(" pass  ").Append(r.noted).Append(" noted  ").Append(r.failed).Append(" failed\n");
            sb.Append("run time  ").Append(TimerSystem.Format(r.seconds))
                .Append("<pos=50%>").Append(ModifierName(r.modifier)).Append('\n');
            // tallies placements per material by integer value; materials with a count of zero are
            // left out of the line.
            var counts = new int[5];
            foreach (var e in log) counts[(int)e.mat]++;
            sb.Append("materials ");
            for (int m = 0; m < 5; m++)
                if (counts[m] > 0) sb.Append("  ").Append(Shapes.Name((Mat)m)).Append(' ').Append(counts[m]);
            return sb.ToString();
        }

        static string QualityWord(PlacementEntry e)
        {
            switch (e.quality)
            {
                case Quality.Perfect: return "perfect";
                case Quality.Clean: return "clean";
                case Quality.Loose: return "loose";
                default: return "miss";
            }
        }

        void Redraw()
        {
            if (rows.Count == 0) return;
            // the panel's own library takes precedence over the spawner's.
            var lib = library != null ? library : (BlockSpawner.I != null ? BlockSpawner.I.library : null);
            for (int r = 0; r < rows.Count; r++)
            {
                var row = rows[r];
                int i = first + r;
                // slots past the log's end are hidden; with 3 entries and 5 slots, slots 3 and 4
                // are hidden.
                if (i >= log.Count)
                {
                    row.rt.gameObject.SetActive(false);
                    continue;
                }
                row.rt.gameObject.SetActive(true);
                var e = log[i];
                var spr = lib != null ? lib.First(e.shape, e.mat) : null;
                // a shape with no sprite in its material falls back to the plain one.
                if (spr == null && lib != null) spr = lib.First(e.shape, Mat.Plain);
                row.blockIcon.sprite = spr;
                row.blockIcon.enabled = spr != null;
                var grid = Shapes.GridSize(e.shape);
                row.blockIcon.rectTransform.sizeDelta = new Vector2(grid.x, grid.y) * cellPixels;
                // each turn is a quarter rotation about z.
                row.blockIcon.rectTransform.localRotation = Quaternion.Euler(0f, 0f, e.turns * 90f);

                int qi = (int)e.quality;
                var qs = qi >= 0 && qualityIcons != null && qi < qualityIcons.Length ? qualityIcons[qi] : null;
                row.qualityIcon.sprite = qs;
                row.qualityIcon.enabled = qs != null;

                var sb = new StringBuilder();
                // fallen blocks get a half-alpha tag that dims the whole line.
                if (!e.standing) sb.Append("<alpha=#80>");
                // fixed pixel tab stops line the columns up across rows; the number is 1-based.
                sb.Append("<pos=10px>").Append(i + 1);
                sb.Append("<pos=164px>").Append(QualityWord(e));
                sb.Append("<pos=266px>");
                // a miss shows no points; the multiplier appears only above 1, with one decimal in
                // the invariant culture, so 1.5 shows "x1.5".
                if (e.quality != Quality.Miss) sb.Append('+').Append(e.points)
                    .Append(e.mult > 1f ? "  x" + e.mult.ToString("0.0", CultureInfo.InvariantCulture) : "");
                sb.Append("<pos=382px>").Append(Mathf.FloorToInt(e.heightAfter)).Append(" m");
                sb.Append("<pos=452px>").Append(TimerSystem.Format(e.time));
                sb.Append("<pos=524px>");
                if (e.quick) sb.Append("quick ");
                if (e.gust) sb.Append("gust ");
                if (!e.standing) sb.Append("fell");
                row.text.text = sb.ToString();

                // only the selected slot lights, and only when a highlight sprite is set.
                row.highlight.enabled = i == selected && rowSelect != null;
            }

            var cur = Selected;
            if (detailText != null)
            {
                if (cur == null) detailText.text = "";
                else
                {
                    var sb = new StringBuilder();
                    // numbered 1-based to match the row numbers.
                    sb.Append("block ").Append(selected + 1).Append(":  ")
                        .Append(Shapes.Name(cur.mat)).Append(' ').Append(Shapes.Name(cur.shape))
                        .Append(", turned ").Append(cur.turns).Append("x\n");
                    sb.Append("landed ").Append(cur.overlap).Append("% supported, ")
                        .Append(cur.tilt).Append(" deg off, combo ").Append(cur.comboAfter);
                    detailText.text = sb.ToString();
                }
            }
            UpdateScroll();
        }

        /// <summary>a track with a knob whose height and position follow the window, hidden when nothing scrolls.</summary>
        void UpdateScroll()
        {
            if (scrollTrack == null || scrollKnob == null) return;
            // at least 1, so the division below never has a zero count.
            int total = Mathf.Max(1, log.Count);
            float trackH = scrollTrack.rect.height;
            // the knob is sized in proportion to the visible share, from 36 up to the track
            // height; a 300 track showing 5 of 20 gives 75.
            float knobH = Mathf.Clamp(trackH * visible / total, 36f, trackH);
            float slide = Mathf.Max(0f, trackH - knobH);
            // share of the scroll range used; first 15 of 20 with 5 visible gives 15 / 15 = 1,
            // putting the knob at the far end, 225 down.
            float frac = total <= visible ? 0f : (float)first / (total - visible);
            scrollKnob.sizeDelta = new Vector2(scrollKnob.sizeDelta.x, knobH);
            scrollKnob.anchoredPosition = new Vector2(scrollKnob.anchoredPosition.x, -slide * frac);
            // hidden when every entry fits.
            scrollKnob.gameObject.SetActive(total > visible);
        }
    }
}
