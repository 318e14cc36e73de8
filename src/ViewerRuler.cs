using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StackUp
{
    // A metre scale drawn at the left of the viewing area, with a line and label at the tower top and
    // one flag per inspection mark. Ticks scroll with the camera; the tick step grows with the visible
    // height so the row count stays small.
    public class ViewerRuler : MonoBehaviour
    {
        public Camera cam;
        [Tooltip("A full-screen stretched object under the viewer panel, pivot 0.5 / 0.5. The ruler is built inside it.")]
        public RectTransform root;
        public TMP_FontAsset font;
        public TMP_FontAsset topFont;
        public Sprite tickMinor;
        public Sprite tickMajor;
        public Sprite topLine;

        // Horizontal inset of the ruler from the left edge of the root.
        public float leftX = 90f;
        public int labelSize = 26;
        public int topLabelSize = 44;
        public Color ink = new Color(0.082f, 0.082f, 0.082f, 1f);

        const int MaxTicks = 40;        // hard ceiling if cameraSize is ever tuned down a lot

        // Candidate tick steps in metres; the first one giving at most 14 rows over the view is used.
        static readonly float[] steps = { 1f, 2f, 5f, 10f, 25f, 50f, 100f, 250f };

        readonly List<Tick> ticks = new List<Tick>();
        RectTransform topRt;
        TMP_Text topText;
        bool on;
        float towerH, towerMinX;

        // Inspection flags, one per mark, placed at the mark's height.
        public Sprite flagPass, flagNoted, flagFail;
        readonly List<RectTransform> flagRects = new List<RectTransform>();
        readonly List<float> flagHeights = new List<float>();

        public void Show(float towerHeight, float towerLeftWorldX, List<InspectionMark> marks)
        {
            if (root == null) return;
            towerH = towerHeight;
            towerMinX = towerLeftWorldX;
            on = true;
            root.gameObject.SetActive(true);
            BuildTop();
            BuildFlags(marks);
            // Floor, not round: 9.8 m of tower reads 9 m.
            if (topText != null) topText.text = Mathf.FloorToInt(towerH) + " m";
        }

        public void Hide()
        {
            on = false;
            if (root != null) root.gameObject.SetActive(false);
        }

        // ---------------------------------------------------------------------
        RectTransform MakeRect(string name, Transform parent, Vector2 pivot)
        {
            var rt = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            rt.SetParent(parent, false);
            var mid = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = mid;
            rt.pivot = pivot;
            return rt;
        }

        TMP_Text MakeLabel(RectTransform parent, int size, TMP_FontAsset f, TextAlignmentOptions align)
        {
            var rt = MakeRect("label", parent, new Vector2(0f, 0.5f));
            var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            if (f != null) t.font = f;
            t.fontSize = size;
            t.color = ink;
            t.alignment = align;
            t.raycastTarget = false;
            rt.sizeDelta = new Vector2(220f, size * 1.4f);
            return t;
        }

        void BuildTop()
        {
            // The top line and its label are built once and reused across Show/Hide calls.
            if (topRt != null) return;
            topRt = MakeRect("top_line", root, new Vector2(0f, 0.5f));
            var img = topRt.gameObject.AddComponent<Image>();
            img.sprite = topLine;
            img.raycastTarget = false;
            img.enabled = topLine != null;
            topText = MakeLabel(topRt, topLabelSize, topFont != null ? topFont : font, TextAlignmentOptions.BottomLeft);
            // The height label sits just above the line.
            topText.rectTransform.pivot = new Vector2(0f, 0f);
            topText.rectTransform.anchorMin = topText.rectTransform.anchorMax = new Vector2(0f, 0f);
            topText.rectTransform.anchoredPosition = new Vector2(8f, 6f);
            topText.rectTransform.sizeDelta = new Vector2(300f, topLabelSize * 1.4f);
        }

        void BuildFlags(List<InspectionMark> marks)
        {
            // Flags are rebuilt on each Show, so old ones are destroyed first to avoid piling up
            // across calls.
            foreach (var r in flagRects) if (r != null) Destroy(r.gameObject);
            flagRects.Clear();
            flagHeights.Clear();
            if (marks == null) return;
            foreach (var m in marks)
            {
                var sprite = m.result == InspectionResult.Passed ? flagPass
                           : m.result == InspectionResult.Noted ? flagNoted : flagFail;
                // A mark whose sprite is unset gets no flag, and its height is skipped too,
                // keeping flagRects and flagHeights index-aligned.
                if (sprite == null) continue;
                var rt = MakeRect("flag", root, new Vector2(0f, 0f));
                var img = rt.gameObject.AddComponent<Image>();
                img.sprite = sprite;
                img.raycastTarget = false;
                rt.sizeDelta = sprite.rect.size * 0.5f;
                flagRects.Add(rt);
                flagHeights.Add(m.height);
            }
        }

        class Tick { public RectTransform rt; public Image img; public TMP_Text label; public int k = -1; public float step = -1f; }

        Tick MakeTick()
        {
            var t = new Tick();
            t.rt = MakeRect("tick", root, new Vector2(0f, 0.5f));
            t.img = t.rt.gameObject.AddComponent<Image>();
            t.img.raycastTarget = false;
            t.label = MakeLabel(t.rt, labelSize, font, TextAlignmentOptions.MidlineLeft);
            return t;
        }

        // Canvas-local offset of the root's (pivot-0.5) point. ScreenSpaceOverlay, so no camera is
        // passed for the screen-to-local conversion.
        Vector2 AnchorLocal => new Vector2((0.5f - root.pivot.x) * root.rect.width,
                                           (0.5f - root.pivot.y) * root.rect.height);

        Vector2 ToCanvas(Vector3 world)
        {
            var s = cam.WorldToScreenPoint(world);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(root, new Vector2(s.x, s.y), null, out var l);
            // The root-local point is shifted by the root's pivot offset so positions match
            // anchoredPosition under the mid anchors MakeRect sets; the null camera assumes a
            // ScreenSpaceOverlay canvas.
            return l - AnchorLocal;
        }

        static float PickStep(float viewHeight)
        {
            // Example: a view 30 m tall gives 30/1 and 30/2 over 14, so step 5 yields 6 rows.
            foreach (var s in steps) if (viewHeight / s <= 14f) return s;
            return steps[steps.Length - 1];
        }

        void LateUpdate()
        {
            if (!on || cam == null || root == null) return;
            float groundTop = TowerManager.I != null ? TowerManager.I.groundTop : 0f;
            float half = cam.orthographicSize;
            float step = PickStep(half * 2f);
            float camY = cam.transform.position.y;
            float fromH = camY - half - groundTop;
            float toH = camY + half - groundTop;
            // Row indices start at ground level, so nothing is drawn below zero metres even when
            // the camera shows ground and below.
            int k0 = Mathf.Max(0, Mathf.FloorToInt(fromH / step));
            // Rounding toH up adds one row past the top edge so a tick never pops in at the
            // border; k1 is kept at least k0 so the row count is never below one.
            int k1 = Mathf.Max(k0, Mathf.CeilToInt(toH / step));
            // Example: view height 20 gives step 2, then 10 rows plus one, so 11 rows; the
            // MaxTicks cap only matters if cameraSize gets very small against the step table.
            int visN = Mathf.Min(k1 - k0 + 1, MaxTicks);
            // Every tick gets a label when only a few are visible; otherwise only the major ones.
            bool labelAll = visN <= 10;

            // x is the ruler's left inset in anchoredPosition space, shared by ticks, the top line
            // and flags.
            float x = -root.rect.width * root.pivot.x + leftX - AnchorLocal.x;
            while (ticks.Count < visN) ticks.Add(MakeTick());
            for (int i = 0; i < ticks.Count; i++)
            {
                var t = ticks[i];
                if (i >= visN) { if (t.rt.gameObject.activeSelf) t.rt.gameObject.SetActive(false); continue; }
                if (!t.rt.gameObject.activeSelf) t.rt.gameObject.SetActive(true);
                int k = k0 + i;
                // Major means every fifth multiple of the step, e.g. with step 2 the 0, 10 and 20
                // m rows.
                bool major = k % 5 == 0;
                bool label = major || labelAll;
                // Sprite, size and label text are rebuilt only when this slot's row index or step
                // changes or its label must show or hide, so a steady camera costs only the position
                // update.
                if (t.k != k || t.step != step || t.label.gameObject.activeSelf != label)
                {
                    t.k = k;
                    t.step = step;
                    var s = major ? tickMajor : tickMinor;
                    t.img.sprite = s;
                    t.img.enabled = s != null;
                    // A Unity Image with Sprite=None draws a 100x100 white quad: never ship sprite-less.
                    t.rt.sizeDelta = s != null ? s.rect.size * 0.5f : new Vector2(30f, 4f);
                    t.label.gameObject.SetActive(label);
                    // k * step is a whole number for all steps, so rounding only removes float
                    // noise.
                    if (label) t.label.text = Mathf.RoundToInt(k * step) + " m";
                    t.label.rectTransform.anchorMin = t.label.rectTransform.anchorMax = new Vector2(1f, 0.5f);
                    t.label.rectTransform.anchoredPosition = new Vector2(10f, 0f);  // label 10 px right of the tick
                }
                float py = ToCanvas(new Vector3(0f, groundTop + k * step, 0f)).y;
                t.rt.anchoredPosition = new Vector2(x, py);
            }

            // The top line tracks the tower top and reaches over to the tower's left edge.
            if (topRt != null)
            {
                var p = ToCanvas(new Vector3(towerMinX, groundTop + towerH, 0f));
                // Line width runs from the ruler to 12 px short of the tower's left edge, with 40
                // px minimum so the line stays visible when the tower is at or left of the ruler.
                float w = Mathf.Max(40f, p.x - 12f - x);
                topRt.anchoredPosition = new Vector2(x, p.y);
                topRt.sizeDelta = new Vector2(w, topLine != null ? topLine.rect.height * 0.5f : 8f);
            }
            for (int f = 0; f < flagRects.Count; f++)
            {
                float py = ToCanvas(new Vector3(0f, groundTop + flagHeights[f], 0f)).y;
                flagRects[f].anchoredPosition = new Vector2(x + 150f, py);
            }
        }
    }
}
