/*
 * Draws a scrolling list of tower records into a frame and marks the active tab, the selected row
 * and the best tower. Show is the single entry point. It builds the row objects on its first call,
 * recolours the tabs, fills the empty and summary texts, works out which slice of the records fits
 * the rows, and writes each row as tab-stopped rich text. Later calls reuse the rows and only
 * rewrite their text and highlight. The scroll offset lives in a field, so it carries over from
 * one Show call to the next.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace StackUp
{
    /// <summary>The left half of the tower viewer: play / daily tabs, a scrolling list, and a line about the highlighted tower. Rows are stacked anchored from the top so that any frame size works.</summary>
    public class TowerListPanel : MonoBehaviour
    {
        [Tooltip("An empty object inside the frame that marks the area for the rows (top-left anchored).")]
        public RectTransform rowsRoot;
        public TMP_FontAsset font;
        public int rowHeight = 56;
        public int fontSize = 28;
        public Sprite rowSelect;           // the strip behind the chosen row
        public Color inkColor = new Color(0.082f, 0.082f, 0.082f, 1f);
        public Color dimColor = new Color(0.35f, 0.35f, 0.35f, 1f);

        [Header("Other texts and pictures in the frame")]
        public TMP_Text tabPlay;
        public TMP_Text tabDaily;
        public RectTransform tabUnderline;
        public TMP_Text emptyText;
        public TMP_Text summaryText;
        public TMP_Text headerText;

        class Row
        {
            public RectTransform rt;
            public Image highlight;
            public TMP_Text text;
        }
        /// <summary>
        /// Built once by EnsureRows and reused by every Show; their count equals visible.
        /// </summary>
        readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Number of rows that fit the frame; it stays zero until the first Show.
        /// </summary>
        int visible;
        /// <summary>
        /// Index of the record drawn in the top row, kept between calls so the list scrolls only
        /// when the selection leaves the window.
        /// </summary>
        int first;

        public int VisibleRows { get { return visible; } }

        /// <summary>
        /// Creates the row objects once, on the first call that has a rowsRoot. The count comes
        /// from the frame's height at that moment, so a later resize neither adds nor removes rows.
        /// A 300-high area with 56-high rows gives floor(5.36) = 5 rows, and an area shorter than
        /// one row still gets one.
        /// </summary>
        void EnsureRows()
        {
            if (rowsRoot == null || rows.Count > 0) return;
            visible = Mathf.Max(1, Mathf.FloorToInt(rowsRoot.rect.height / rowHeight));
            float w = rowsRoot.rect.width;
            for (int i = 0; i < visible; i++)
            {
                var go = new GameObject("row_" + i, typeof(RectTransform));
                var rt = (RectTransform)go.transform;
                rt.SetParent(rowsRoot, false);
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.sizeDelta = new Vector2(w, rowHeight);
                // Each row hangs from the top-left corner, i rows down, so with the default height
                // row 2 sits at y = -112.
                rt.anchoredPosition = new Vector2(0f, -i * rowHeight);

                var hi = new GameObject("highlight", typeof(RectTransform), typeof(Image));
                var hr = (RectTransform)hi.transform;
                hr.SetParent(rt, false);
                hr.anchorMin = Vector2.zero; hr.anchorMax = Vector2.one; hr.offsetMin = hr.offsetMax = Vector2.zero;
                var img = hi.GetComponent<Image>();
                img.sprite = rowSelect;
                // Hidden until Show picks this row as the selection; like the text below, it
                // ignores raycasts.
                img.enabled = false;
                img.raycastTarget = false;

                var textGo = new GameObject("text", typeof(RectTransform));
                var textRt = (RectTransform)textGo.transform;
                textRt.SetParent(rt, false);
                textRt.anchorMin = Vector2.zero; textRt.anchorMax = Vector2.one;
                // Text is inset 16 from the row's left edge and 8 from its right edge.
                textRt.offsetMin = new Vector2(16f, 0f); textRt.offsetMax = new Vector2(-8f, 0f);
                var txt = textGo.AddComponent<TextMeshProUGUI>();
                if (font != null) txt.font = font;
                txt.fontSize = fontSize;
                txt.color = inkColor;
                txt.alignment = TextAlignmentOptions.Left;
                txt.raycastTarget = false;

                rows.Add(new Row { rt = rt, highlight = img, text = txt });
            }
        }

        /// <summary>
        /// Null comes back as an empty string, and any string shorter than 16 characters comes back
        /// unchanged. Otherwise play rows keep the six characters from index 5 plus the five from
        /// index 11, and daily rows keep only the five from index 11.
        /// </summary>
        static string Short(string date, bool daily)
        {
            if (string.IsNullOrEmpty(date) || date.Length < 16) return date ?? "";
            if (!daily) return date.Substring(5, 6) + date.Substring(11, 5);       // "05-12 14:07"
            return date.Substring(11, 5);
        }

        public void Show(List<TowerRecord> records, int selected, bool daily)
        {
            // Rows must exist before the loop below; with no rowsRoot there are none, and only the
            // other texts are updated.
            EnsureRows();
            if (tabPlay != null) tabPlay.color = daily ? dimColor : inkColor;
            if (tabDaily != null) tabDaily.color = daily ? inkColor : dimColor;
            if (tabUnderline != null)
            {
                // The underline moves only sideways, to sit under the active tab, and keeps its
                // own height.
                var t = daily ? tabDaily : tabPlay;
                if (t != null)
                {
                    var pos = tabUnderline.position;
                    pos.x = t.transform.position.x;
                    tabUnderline.position = pos;
                }
            }

            bool any = records != null && records.Count > 0;
            if (emptyText != null)
            {
                emptyText.gameObject.SetActive(!any);
                if (!any)
                    emptyText.text = daily
                        ? "no daily tower yet today.\nfinish a daily run to build one."
                        : "no towers yet.\nfinish a run and it shows up here.";
            }
            if (summaryText != null)
                summaryText.text = any ? Summary(records[Mathf.Clamp(selected, 0, records.Count - 1)]) : "";

            // Scrolls only as far as needed to keep the selection in view: with 5 rows, first 0
            // and selected 7, first becomes 3 and the rows show records 3 to 7.
            if (selected < first) first = selected;
            if (selected >= first + visible) first = selected - visible + 1;
            // Then limits first so the window never runs past the end: with 10 records and 5 rows
            // it is at most 5, and with fewer records than rows it is 0.
            first = Mathf.Max(0, Mathf.Min(first, Mathf.Max(0, (records != null ? records.Count : 0) - visible)));
            int best = records != null ? TowerArchive.BestIndex(records) : -1;

            for (int i = 0; i < rows.Count; i++)
            {
                int idx = first + i;
                var row = rows[i];
                // Rows past the last record are blanked, so leftovers from a longer list
                // disappear.
                if (records == null || idx >= records.Count)
                {
                    row.text.text = "";
                    row.highlight.enabled = false;
                    continue;
                }
                var r = records[idx];
                var sb = new StringBuilder();
                // The <pos=N%> tags put each column at a fixed fraction of the row's width, and
                // the header below uses the same stops so the titles line up. Numbers are
                // one-based with two digits, so record 0 shows as 01.
                sb.Append((idx + 1).ToString("00")).Append("<pos=12%>")
                  .Append(string.IsNullOrEmpty(r.initials) ? "---" : r.initials).Append("<pos=28%>")
                  .Append(r.score).Append("<pos=50%>")
                  .Append(Mathf.FloorToInt(r.height)).Append(" m").Append("<pos=68%>")
                  .Append(Short(r.date, daily));
                // The record at the index TowerArchive.BestIndex returns gets a bold star in the
                // last column.
                if (idx == best) sb.Append("<pos=94%><b>*</b>");
                row.text.text = sb.ToString();
                // A highlight shows only on the selected record, and only when a rowSelect sprite
                // is set.
                row.highlight.enabled = (idx == selected) && rowSelect != null;
            }

            if (headerText != null) headerText.text = "#<pos=12%>by<pos=28%>score<pos=50%>height<pos=68%>when<pos=94%>*";
        }

        /// <summary>
        /// Builds three lines for the highlighted tower: block and perfect counts, best combo and
        /// collapses, then the modifier name and the run time as formatted by TimerSystem.
        /// </summary>
        static string Summary(TowerRecord r)
        {
            var sb = new StringBuilder();
            sb.Append("blocks  ").Append(r.blocks).Append("   perfect  ").Append(r.perfects).Append('\n');
            sb.Append("best combo  x").Append(r.bestCombo).Append("   collapses  ").Append(r.collapses).Append('\n');
            sb.Append(RunInfoPanel.ModifierName(r.modifier)).Append("   ").Append(TimerSystem.Format(r.seconds));
            return sb.ToString();
        }
    }
}
