/*
 * Turns game events into points, a combo multiplier and run statistics. A settled block that is on
 * the tower earns base points, which the multiplier scales if the placement was clean, plus points
 * for new stable height and timer seconds. Unclean, off-tower and collapse events reset the combo.
 * Inspections add points and time. Handlers subscribe while the component is enabled and read
 * tuning from GameConfig.I, so the config must exist before any event arrives. Each change to
 * score or combo is broadcast through GameEvents for listeners.
 */
using UnityEngine;

namespace StackUp
{
    public class ScoreSystem : MonoBehaviour
    {
        /// <summary>
        /// Singleton set in Awake; OnDestroy clears it only if it still points at this instance, so
        /// a newer instance is not wiped.
        /// </summary>
        public static ScoreSystem I;

        public int Score { get; private set; }
        public int Combo { get; private set; }
        public float Multiplier { get; private set; } = 1f;
        public int BlocksPlaced { get; private set; }
        public int Perfects { get; private set; }
        public int BestCombo { get; private set; }
        public int InspectionsPassed { get; private set; }
        public int InspectionsNoted { get; private set; }
        public int InspectionsFailed { get; private set; }

        /// <summary>
        /// Highest stable height already paid for, so a tower that drops and regrows is not paid
        /// twice for the same metres.
        /// </summary>
        float scoredHeight;
        /// <summary>
        /// How many heightBonusEvery milestones have already been rewarded with time.
        /// </summary>
        int milestonesPaid;

        void Awake() => I = this;
        void OnDestroy() { if (I == this) I = null; }

        void OnEnable()
        {
            GameEvents.BlockStable += OnStable;
            GameEvents.InspectionDone += OnInspection;
            GameEvents.Collapse += OnCollapse;
        }
        void OnDisable()
        {
            GameEvents.BlockStable -= OnStable;
            GameEvents.InspectionDone -= OnInspection;
            GameEvents.Collapse -= OnCollapse;
        }

        public void ResetScore()
        {
            Score = 0; Combo = 0; Multiplier = 1f;
            scoredHeight = 0f; milestonesPaid = 0;
            BlocksPlaced = Perfects = BestCombo = InspectionsPassed = InspectionsNoted = InspectionsFailed = 0;
            // Broadcasting zeros lets listeners reset their display without polling.
            GameEvents.RaiseScoreChanged(0, 0);
            GameEvents.RaiseComboChanged(0, 1f);
        }

        void Add(int pts)
        {
            // Zero gains raise no event, so listeners see only real changes.
            if (pts == 0) return;
            Score += pts;
            GameEvents.RaiseScoreChanged(Score, pts);
        }

        void SetCombo(int c)
        {
            var steps = GameConfig.I.comboSteps;
            Combo = Mathf.Max(0, c);
            // The index is clamped to the last step; with four steps, combos of 3, 7 or 20 all use
            // steps[3].
            Multiplier = steps[Mathf.Min(Combo, steps.Length - 1)];
            if (Combo > BestCombo) BestCombo = Combo;
            GameEvents.RaiseComboChanged(Combo, Multiplier);
        }

        void OnCollapse(float metres)
        {
            // A collapse breaks the run, but the number stays on the board.
            if (Combo > 0) SetCombo(0);
        }

        void OnStable(Block b, PlacementInfo p)
        {
            var c = GameConfig.I;
            if (!p.onTower)
            {
                if (Combo > 0) SetCombo(0);
                return;
            }

            BlocksPlaced++;
            // Captured before SetCombo at the end, so this block is scored at the multiplier
            // earned by earlier clean placements.
            float mult = Multiplier;
            int gain = p.perfect ? c.perfectPoints : c.blockPoints;
            if (p.quickDrop) { gain += c.quickDropPoints; GameEvents.RaiseQuickDrop("quick"); }
            // Only clean placements get the multiplier; with blockPoints 10, quickDropPoints 5 and
            // multiplier 2, a clean quick drop scores 30.
            Add(Mathf.RoundToInt(gain * (p.clean ? mult : 1f)));

            // Height — only the part never paid before counts.
            float h = TowerManager.I != null ? TowerManager.I.StableHeight : 0f;
            if (h > scoredHeight)
            {
                // With 3.2 m already paid, a new stable height of 4.0 m and 10 points per metre,
                // this adds 8 points.
                Add(Mathf.RoundToInt((h - scoredHeight) * c.heightPointsPerMetre));
                scoredHeight = h;
            }
            if (c.heightBonusEvery > 0f && TimerSystem.I != null)
            {
                // With heightBonusEvery 5 and h 12, earned is 2; the loop pays each milestone
                // once, even when several are crossed by one block.
                int earned = Mathf.FloorToInt(h / c.heightBonusEvery);
                while (milestonesPaid < earned)
                {
                    milestonesPaid++;
                    TimerSystem.I.Add(c.heightBonusSeconds, "plus5_h");
                }
            }

            float bonus = p.perfect ? c.perfectBonus : c.stableBonus;
            // comboBonus depends on the multiplier held before this block, not on the combo it is
            // about to reach.
            if (p.clean && mult >= 2f) bonus += c.comboBonus;
            if (TimerSystem.I != null) TimerSystem.I.Add(bonus, KeyFor(bonus));
            if (p.perfect)
            {
                Perfects++;
                if (GustSystem.I != null) GustSystem.I.Refill(1);
            }

            // The combo grows only after scoring, so a clean block never boosts itself.
            if (p.clean) SetCombo(Combo + 1);
            else if (Combo > 0) SetCombo(0);
        }

        void OnInspection(InspectionResult r, float height)
        {
            var c = GameConfig.I;
            switch (r)
            {
                case InspectionResult.Passed:
                    InspectionsPassed++;
                    Add(c.inspectionPassPoints);
                    if (TimerSystem.I != null) TimerSystem.I.Add(c.inspectionPassBonus, "plus5");
                    break;
                case InspectionResult.Noted:
                    InspectionsNoted++;
                    Add(c.inspectionNotedPoints);
                    if (TimerSystem.I != null) TimerSystem.I.Add(c.inspectionNotedBonus, "plus2");
                    break;
                // Failed results, and any other value, give no points or time.
                default:
                    InspectionsFailed++;
                    break;
            }
        }

        /// <summary>
        /// Maps bonus seconds to a popup key by threshold: 1.7 gives "plus1_5" and 0.5 gives
        /// "plus1".
        /// </summary>
        static string KeyFor(float s)
        {
            if (s >= 5f) return "plus5";
            if (s >= 2f) return "plus2";
            if (s >= 1.5f) return "plus1_5";
            return "plus1";
        }
    }
}
