/*
 * Draws the gameplay HUD each frame from the timer, score, tower, sway, wind, spawner and
 * inspection systems. Event handlers only set state or spawn objects: a positive score delta sets
 * a punch value that Update decays, bonuses and quick drops spawn sprite popups, breath changes
 * swap pip sprites, and each finished inspection adds a marker. Update recomputes the meter scale
 * every frame and repositions every marker against it. A new run destroys the markers and refills
 * the pips.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StackUp
{
    /// <summary>Every number shown during gameplay. Pure output: it reads the
    /// systems and refreshes once per frame, nothing else depends on it.</summary>
    public class HUDController : MonoBehaviour
    {
        [Header("Text (Kimpo Bold for timer and score, Outfit for the rest)")]
        public TMP_Text timerText;
        public TMP_Text scoreText;
        public TMP_Text comboText;
        public TMP_Text heightNowText;
        public TMP_Text heightBestText;
        public TMP_Text modifierText;
        public TMP_Text nextCriterionText;

        [Header("Timer frame")]
        public Image timerFrame;
        public Sprite timerNormal, timerWarning;

        [Header("Height meter")]
        public RectTransform heightBar;   // the meter image/panel; markers ride on it
        public Image heightFill;            // a fill image is simple and crisp
        public RectTransform heightMarker;  // tiny tofu floating by the bar
        public RectTransform bestMarker;
        public RectTransform inspectionMarkerTemplate;

        // the meter grows with the tower
        public float minMeterMax = 200f;
        public float markerOffsetX = -80f;

        [Header("Sway and breath")]
        public Image swayFill;
        public Image[] breathPips; // 3 slots toward the 4th breath
        public Sprite pipFull, pipEmpty;

        [Header("Next boxes")]
        public BlockLibrary library;
        public Image[] nextImages;        // the next two blocks
        public float nextBoxSize = 110f;

        [Header("Wind")]
        public RectTransform windArrow;
        public CanvasGroup windGroup;

        [Header("Popups")]
        public RectTransform popupRoot;
        public Sprite plus1, plus1_5, plus2, plus5, quickPopup;

        [Header("Undo (optional)")]
        public TMP_Text undoText;

        [Header("Restart hint (optional)")]
        public TMP_Text restartText;

        /// <summary>
        /// Current top of the height meter in metres; Update recalculates it each frame and
        /// PositionOnBar divides by it.
        /// </summary>
        float meterMax = 200f;
        float swayShown;
        float scorePunch;
        /// <summary>
        /// markers and markerHeights are parallel lists: index i of both describes the same
        /// inspection marker, so they are added and cleared together.
        /// </summary>
        readonly List<RectTransform> markers = new List<RectTransform>();
        readonly List<float> markerHeights = new List<float>();

        void OnEnable()
        {
            GameEvents.ScoreChanged += OnScore;
            GameEvents.TimeBonus += OnTimeBonus;
            GameEvents.QuickDrop += OnQuick;
            GameEvents.BreathChanged += OnBreath;
            GameEvents.RunStarted += OnRunStarted;
            GameEvents.InspectionDone += OnInspectionDone;
        }
        void OnDisable()
        {
            GameEvents.ScoreChanged -= OnScore;
            GameEvents.TimeBonus -= OnTimeBonus;
            GameEvents.QuickDrop -= OnQuick;
            GameEvents.BreathChanged -= OnBreath;
            GameEvents.RunStarted -= OnRunStarted;
            GameEvents.InspectionDone -= OnInspectionDone;
        }

        void OnRunStarted(bool daily)
        {
            foreach (var m in markers)
                if (m != null) Destroy(m.gameObject);
            markers.Clear();
            markerHeights.Clear();
            if (modifierText != null && GameFlow.I != null)
                modifierText.text = SpawnTable.ModifierName(GameFlow.I.Modifier);
            OnBreath(GameConfig.I.breathCharges);
        }

        void OnScore(int total, int delta)
        {
            if (delta > 0) scorePunch = 1f;
        }

        void OnBreath(int charges)
        {
            if (breathPips == null) return;
            // Pips below the charge count show full and the rest show empty; with 2 charges and 3
            // pips, pips 0 and 1 are full.
            for (int i = 0; i < breathPips.Length; i++)
                if (breathPips[i] != null)
                    breathPips[i].sprite = i < charges ? pipFull : pipEmpty;
        }

        void OnQuick(string k)
        {
            SpawnPopup(quickPopup, new Vector2(0f, -40f));
        }
        void OnTimeBonus(float seconds, string key)
        {
            Vector2 off = Vector2.zero;
            // A key ending in "_h" is shown as the same popup 70 units lower; for example,
            // "plus2_h" becomes "plus2" at offset (0, -70). Any unmatched key falls back to the
            // plus1 sprite.
            if (key.EndsWith("_h")) { key = key.Substring(0, key.Length - 2); off = new Vector2(0f, -70f); }
            Sprite s = key == "plus5" ? plus5 : key == "plus2" ? plus2 : key == "plus1_5" ? plus1_5 : plus1;
            SpawnPopup(s, off);
        }

        void OnInspectionDone(InspectionResult r, float height)
        {
            if (inspectionMarkerTemplate == null || heightBar == null) return;
            var m = Instantiate(inspectionMarkerTemplate, heightBar);
            m.gameObject.SetActive(true);
            markers.Add(m);
            markerHeights.Add(height);
            PositionOnBar(m, height);
        }

        void SpawnPopup(Sprite sprite, Vector2 offset)
        {
            if (sprite == null || popupRoot == null) return;
            // Each popup is a new object with an image and a UIPopup component, parented without
            // keeping its world position so the offset is relative to popupRoot.
            var go = new GameObject("popup", typeof(RectTransform), typeof(Image), typeof(UIPopup));
            go.transform.SetParent(popupRoot, false);
            var rt = (RectTransform)go.transform;
            rt.anchoredPosition = offset;
            var img = go.GetComponent<Image>();
            img.sprite = sprite; img.SetNativeSize(); img.raycastTarget = false;
            rt.localScale = Vector3.one * 0.5f;
        }

        void PositionOnBar(RectTransform m, float height)
        {
            // Height becomes a 0..1 fraction of the meter and is placed that fraction up the bar
            // from its bottom centre; heights above meterMax stick to the top. For example, 150 m
            // on a 200 m meter with a 400-unit bar sits 300 units up.
            float n = Mathf.Clamp01(height / meterMax);
            m.anchorMin = m.anchorMax = new Vector2(0.5f, 0f);
            m.pivot = new Vector2(0.5f, 0.5f);
            m.anchoredPosition = new Vector2(markerOffsetX, n * heightBar.rect.height);
        }

        void Update()
        {
            var timer = TimerSystem.I;
            var score = ScoreSystem.I;
            var tower = TowerManager.I;
            if (timer == null || score == null || tower == null) return;

            if (restartText != null && GameFlow.I != null)
            {
                float p = GameFlow.I.RestartProgress;
                // Shows the whole seconds left on the restart hold, rounded up: with progress 0.4
                // and a 2 s hold, 1.2 s shows as 2. The text is empty while no restart is held.
                restartText.text = p > 0f ? "restarting in " + Mathf.CeilToInt((1f - p) * GameConfig.I.restartHoldTime) : "";
            }

            // timer (timer.low cue lives in the sound manager already)
            if (undoText != null && BlockSpawner.I != null)
                undoText.text = "undo x" + BlockSpawner.I.UndoLeft;
            timerText.text = TimerSystem.Format(timer.Remaining);
            bool low = timer.Running && timer.IsLow;
            if (timerFrame != null && timerNormal != null)
                timerFrame.sprite = low && timerWarning != null ? timerWarning : timerNormal;
            // While the timer is running and low, the text pulses by 5% at two cycles per second
            // on unscaled time.
            float pulse = low ? 1f + 0.05f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 4f) : 1f;
            timerText.transform.localScale = Vector3.one * pulse;

            // score (pops on change)
            scorePunch = Mathf.MoveTowards(scorePunch, 0f, Time.unscaledDeltaTime * 6f);
            scoreText.text = score.Score.ToString();
            // The punch decays at 6 per second, so a score gain swells the text to 115% and it
            // settles back in about a sixth of a second.
            scoreText.transform.localScale = Vector3.one * (1f + 0.15f * scorePunch);
            // Combo text appears only above a 1x multiplier, with at most one decimal: 1.5 shows
            // "combo x1.5" and 2 shows "combo x2".
            comboText.text = score.Multiplier > 1f ? "combo x" + score.Multiplier.ToString("0.#") : "";

            // height meter
            float best = Mathf.Max(SaveData.Load().bestHeight, tower.Height);
            // The meter tops out 20% above the best height, rounded up to a multiple of 50 and
            // never below minMeterMax. A best of 300 m gives 360, rounded to 400; a best of 130 m
            // gives 156, rounded to 200.
            meterMax = Mathf.Max(minMeterMax, Mathf.Ceil(best * 1.2f / 50f) * 50f);
            float h = tower.Height;
            heightFill.fillAmount = Mathf.Clamp01(h / meterMax);
            if (heightMarker != null) PositionOnBar(heightMarker, h);
            if (bestMarker != null) PositionOnBar(bestMarker, best);
            // Inspection markers follow the meter as it grows.
            for (int i = 0; i < markers.Count; i++) if (markers[i] != null) PositionOnBar(markers[i], markerHeights[i]);
            heightNowText.text = "now " + Mathf.FloorToInt(h) + " m";
            heightBestText.text = "best " + Mathf.FloorToInt(best) + " m";

            // next inspection highlight above the meter
            if (nextCriterionText != null && InspectionSystem.I != null)
                nextCriterionText.text = InspectionSystem.I.NextLabel();

            // sway + breath cues
            if (SwaySystem.I != null)
            {
                // The sway bar eases toward the system's value at 2.5 per second instead of
                // jumping.
                swayShown = Mathf.MoveTowards(swayShown, SwaySystem.I.Normalized, Time.unscaledDeltaTime * 2.5f);
                swayFill.fillAmount = swayShown;
            }

            UpdateNext();

            // wind arrow scales with strength
            if (windArrow != null && WindSystem.I != null)
            {
                float s = WindSystem.I.Strength;
                // Wind is fully visible from strength 0.25 upward and fades to nothing at zero.
                if (windGroup != null) windGroup.alpha = Mathf.Clamp01(s * 4f);
                // The x scale is Direction times a length running from 0.6 at zero strength to 1.2
                // at strength 1, so a negative direction flips the arrow.
                windArrow.localScale = new Vector3(WindSystem.I.Direction * Mathf.Lerp(0.6f, 1.2f, s), 1f, 1f);
            }
        }

        void UpdateNext()
        {
            var sp = BlockSpawner.I;
            if (sp == null || library == null || nextImages == null) return;
            for (int i = 0; i < nextImages.Length && i < 2; i++)
            {
                var kind = sp.PeekNext(i);
                var img = nextImages[i];
                var sprite = library.First(kind.shape, kind.mat);
                // Work happens only when the previewed sprite changes, so resizing is not repeated
                // every frame; a kind with no sprite hides its image.
                if (img.sprite != sprite)
                {
                    img.sprite = sprite;
                    // fit inside the fixed box
                    img.preserveAspect = true;
                    img.enabled = sprite != null;
                    if (sprite != null)
                    {
                        Vector2 s = sprite.rect.size;
                        // The longer side is fitted to nextBoxSize: a 220x110 sprite in a 110 box
                        // scales by 0.5 to 110x55.
                        float scale = nextBoxSize / Mathf.Max(s.x, s.y);
                        ((RectTransform)img.transform).sizeDelta = s * scale;
                    }
                }
            }
        }
    }
}
