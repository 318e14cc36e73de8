/*
 * Runs a tower inspection once a block settles on the tower and the stable height has reached
 * NextHeight. A coroutine pauses play, waits a bounded time for movement to stop, and grades the
 * stable blocks against every check whose unlock height is at or below the inspected height. It
 * then records the height, plants an optional flag, and moves NextHeight to the first interval
 * multiple above the judged height. The grade is the lowest quality among the active checks,
 * mapped to passed, noted or failed. ResetInspections sets the first target and clears the flags
 * and the record of inspected heights.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StackUp
{
    /// Periodic inspections. At each multiple of the interval the tower is
    /// judged against every check unlocked so far, and a flag is planted at
    /// the inspected height.
    public class InspectionSystem : MonoBehaviour
    {
        public static InspectionSystem I;

        [Header("Optional world flag planted at each inspected height")]
        public Sprite flagSprite;

        public bool Inspecting { get; private set; }
        public float NextHeight { get; private set; }
        public IReadOnlyList<float> DoneHeights => doneHeights;

        private readonly List<float> doneHeights = new List<float>();
        private readonly List<GameObject> flags = new List<GameObject>();
        public float flagX = -5.2f;
        public string flagSortingLayer = "Fx";

        // Height at which each check starts applying. A check stays in force
        // once unlocked.
        private static readonly float[] unlock = { 25f, 50f, 75f, 75f, 100f, 125f };

        // Short lowercase names for the "next:" line. Order matches the enum.
        private static readonly string[] labels =
        {
            "flat top", "wide stretch", "tight pack", "balanced", "slim stretch", "light load",
        };

        /// <summary>
        /// Returns the checks whose unlock height falls in the range from height minus the interval
        /// (exclusive) up to height (inclusive). With an interval of 25 and a height of 75, both 75
        /// entries qualify, giving tight pack and balanced. With a height of 150 the result is
        /// empty. Each array index is cast straight to Criterion, so the order of the array must
        /// match the enum.
        /// </summary>
        private static List<Criterion> NewCriteriaAt(float height)
        {
            List<Criterion> result = new List<Criterion>();
            for (int i = 0; i < unlock.Length; i++)
                if (unlock[i] <= height && unlock[i] >
                    height - GameConfig.I.inspectionEvery) result.Add((Criterion)i);
            return result;
        }

        /// <summary>
        /// Returns every check unlocked at or below height. Below 25 the list is empty, and
        /// Evaluate then passes any tower that has a stable block, because the grade stays at 1.
        /// </summary>
        private static List<Criterion> ActiveAt(float height)
        {
            List<Criterion> result = new List<Criterion>();
            for (int i = 0; i < unlock.Length; i++)
                if (unlock[i] <= height) result.Add((Criterion)i);
            return result;
        }

        private void Awake() { I = this; }
        private void OnDestroy() { if (I == this) I = null; }

        private void OnEnable() { GameEvents.BlockStable += OnStable; }
        private void OnDisable() { GameEvents.BlockStable -= OnStable; }

        /// <summary>
        /// Cancels any inspection still waiting and clears the in-progress flag, so a new run
        /// starts with no inspection pending.
        /// </summary>
        public void ResetInspections()
        {
            StopAllCoroutines();
            Inspecting = false;
            NextHeight = GameConfig.I.inspectionEvery;
            doneHeights.Clear();
            foreach (GameObject f in flags) if (f != null) Destroy(f);
            flags.Clear();
        }

        /// The checks that unlock at NextHeight, for the HUD. Only the new
        /// ones, not the whole active set.
        public string NextLabel()
        {
            // With the example interval of 25 and NextHeight at 75, this returns "next: tight pack
            // + balanced".
            List<Criterion> fresh = NewCriteriaAt(NextHeight);
            if (fresh.Count == 0) return "next: all checks";
            List<string> names = new List<string>();
            foreach (Criterion c in fresh) names.Add(labels[(int)c]);
            return "next: " + string.Join(" + ", names);
        }

        private void OnStable(Block b, PlacementInfo p)
        {
            // Placements off the tower and placements during an inspection are ignored, so only
            // one inspection runs at a time. If the tower jumps past several multiples, only
            // NextHeight is inspected.
            if (Inspecting || !p.onTower || TowerManager.I == null) return;
            if (TowerManager.I.StableHeight >= NextHeight)
                StartCoroutine(Inspect(NextHeight));
        }

        private System.Collections.IEnumerator Inspect(float height)
        {
            GameConfig cfg = GameConfig.I;
            Inspecting = true;
            List<Criterion> fresh = NewCriteriaAt(height);
            // Only the last newly unlocked check is named in the started event. At 75 that is
            // balanced.
            string freshLabel = fresh.Count > 0 ? labels[(int)fresh[fresh.Count - 1]] : "all checks";
            GameEvents.RaiseInspectionStarted(height, freshLabel);
            GameEvents.RaiseInspectionPause(true);

            // WaitForSeconds uses scaled time, so a changed time scale stretches or shortens this
            // pause.
            yield return new WaitForSeconds(cfg.inspectionPause);

            // Let whatever is still moving come to rest before judging.
            float waited = 0f;
            // The extra wait is capped. Once inspectionExtraMax runs out, judging goes ahead even
            // if blocks are still moving.
            while (waited < cfg.inspectionExtraMax && AnythingMoving())
            {
                waited += Time.deltaTime;
                yield return null;
            }

            // The stable height is read after the waits, so it can differ from the inspected
            // height.
            float judged = TowerManager.I.StableHeight;
            InspectionResult result = Evaluate(ActiveAt(height));
            doneHeights.Add(height);
            PlantFlag(height, result);

            // With an interval of 25 and a judged height of 63, floor(63/25) is 2, so the next
            // target is 75. If the tower shrank to 40 after an inspection at 50, the next target
            // is 50 again, and that height can be inspected twice.
            NextHeight = (Mathf.Floor(judged / cfg.inspectionEvery) + 1f) * cfg.inspectionEvery;
            Inspecting = false;
            GameEvents.RaiseInspectionDone(result, height);
            GameEvents.RaiseInspectionPause(false);
        }

        private bool AnythingMoving()
        {
            // A falling block always counts as moving. Rubble counts as settled even if it is not
            // still, and any other state must be still.
            foreach (Block b in TowerManager.I.AllBlocks)
            {
                // Carried blocks are ignored so a block in the player's hands never holds up the
                // inspection.
                if (b == null || b.IsDying || b.state == BlockState.Carried) continue;
                if (b.state == BlockState.Falling) return true;
                if (b.state != BlockState.Rubble && !b.IsStill) return true;
            }
            return false;
        }

        private void PlantFlag(float height, InspectionResult r)
        {
            // Without a sprite no flag is planted, although the height was already added to
            // doneHeights.
            if (flagSprite == null || TowerManager.I == null) return;
            GameObject f = new GameObject("inspection_flag_" + height);
            // The flag is placed at the ground top plus the inspected height, not the judged
            // height, at the fixed x of flagX.
            f.transform.position = new Vector3(flagX, TowerManager.I.groundTop + height, 0f);
            SpriteRenderer sr = f.AddComponent<SpriteRenderer>();
            sr.sprite = flagSprite;
            sr.sortingLayerName = flagSortingLayer;
            // Noted and failed flags are fainter than a passed one.
            sr.color = new Color(1f, 1f, 1f, r == InspectionResult.Passed ? 1f : r == InspectionResult.Noted ? 0.7f : 0.4f);
            flags.Add(f);
        }

        // ------------------------------------------------------------- judging

        private InspectionResult Evaluate(List<Criterion> active)
        {
            // Only stable blocks count.
            List<Block> stable = new List<Block>();
            // Only blocks in the Stable state count, so falling, carried, rubble and dying blocks
            // do not affect any grade.
            foreach (Block b in TowerManager.I.AllBlocks)
                if (b != null && !b.IsDying && b.state == BlockState.Stable) stable.Add(b);
            // An empty tower always fails.
            if (stable.Count == 0) return InspectionResult.Failed;

            // The result is the worst criterion in force, so all of them have
            // to be met for a pass.
            float grade = 1f;
            // Example: a flat top of 0.9 and a wide stretch of 0.6 give a grade of 0.6, which is
            // Noted.
            foreach (Criterion c in active)
                grade = Mathf.Min(grade, Quality(c, stable));

            if (grade >= 0.85f) return InspectionResult.Passed;
            if (grade >= 0.5f) return InspectionResult.Noted;
            return InspectionResult.Failed;
        }

        /// Blocks whose tops sit within `metres` of the tallest block.
        private static List<Block> Band(List<Block> stable, float metres)
        {
            // The tallest block always lands in its own band, so the band is never empty when
            // stable has blocks. Union depends on that.
            float top = float.MinValue;
            foreach (Block b in stable) top = Mathf.Max(top, b.Top);
            List<Block> band = new List<Block>();
            foreach (Block b in stable) if (b.Top >= top - metres) band.Add(b);
            return band;
        }

        private static Bounds Union(List<Block> blocks)
        {
            // Requires at least one block, because the first block's bounds are the seed.
            Bounds u = blocks[0].WorldBounds;
            for (int i = 1; i < blocks.Count; i++) u.Encapsulate(blocks[i].WorldBounds);
            return u;
        }

        private float Quality(Criterion c, List<Block> stable)
        {
            switch (c)
            {
                case Criterion.FlatTop:
                {
                    // Worst tilt among the blocks within 0.3 m of the top.
                    float max = float.MinValue;
                    // A worst tilt of 5 or less scores 1, 20 or more scores 0, and 12.5 scores
                    // 0.5. This band of 0.3 is built inline rather than through Band.
                    foreach (Block b in stable) max = Mathf.Max(max, b.Top);
                    float worst = 0f;
                    List<Block> band = new List<Block>();
                    foreach (Block b in stable)
                    {
                        if (b.Top < max - 0.3f) continue;
                        band.Add(b);
                        worst = Mathf.Max(worst, b.Tilt);
                    }
                    float q = 1f - Mathf.InverseLerp(5f, 20f, worst);
                    // A top narrower than a metre caps the grade.
                    Bounds fb = Union(band);
                    if (fb.size.x < 1f) q = Mathf.Min(q, 0.6f);
                    return q;
                }
                case Criterion.WideStretch:
                {
                    Bounds u = Union(Band(stable, 10f));
                    // The width of the top 10 m band divided by 4. A width of 2 scores 0.5, and 4
                    // or more scores 1.
                    return Mathf.Clamp01(u.size.x / 4f);
                }
                case Criterion.TightPack:
                {
                    List<Block> band = Band(stable, 8f);
                    Bounds u = Union(band);
                    float area = Mathf.Max(1f, u.size.x * u.size.y);
                    // Density is the block count times 4 over the band's bounding area, with the
                    // area floored at 1. Three blocks in a 4 by 5 box give 12/20 = 0.6, and (0.6 -
                    // 0.45)/0.25 = 0.6.
                    return Mathf.Clamp01((band.Count * 4f / area - 0.45f) / 0.25f);
                }
                case Criterion.Balanced:
                {
                    List<Block> band = Band(stable, 10f);
                    float sum = 0f, mass = 0f;
                    foreach (Block b in band)
                    {
                        sum += b.Body.position.x * b.Body.mass;
                        mass += b.Body.mass;
                    }
                    // The mass-weighted mean x of the band's bodies, measured as a distance from x
                    // = 0. An offset of 0.5 or less scores 1, 2 or more scores 0, and 1.25 scores
                    // 0.5. The mass floor avoids dividing by zero.
                    float offset = Mathf.Abs(sum / Mathf.Max(0.01f, mass));
                    return 1f - Mathf.InverseLerp(0.5f, 2f, offset);
                }
                case Criterion.SlimStretch:
                {
                    List<Block> band = Band(stable, 6f);
                    Bounds u = Union(band);
                    float w = u.size.x;
                    // A width of 4 or less scores 1, 7 or more scores 0, and 5.5 scores 0.5. This
                    // band is narrower than the one wide stretch uses.
                    return 1f - Mathf.InverseLerp(4f, 7f, w);
                }
                default:
                {
                    List<Block> band = Band(stable, 10f);
                    int stone = 0;
                    foreach (Block b in band) if (b.kind.mat == Mat.Stone) stone++;
                    // Zero or one stone block scores 1. Two stones score 0.6, which is Noted at
                    // best, and three or more score 0.2, which fails.
                    return stone <= 1 ? 1f : (stone == 2 ? 0.6f : 0.2f);
                }
            }
        }
    }
}
