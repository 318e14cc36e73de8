/*
 * Owns the list of spawned blocks and runs the tower's per-frame bookkeeping. Blocks join through
 * BlockSpawned. BlockLanded records Fresh and sends stone shocks through the top of the tower.
 * Each Update judges settling blocks that have been still long enough, watches stable ones for
 * being knocked loose, then recomputes heights, freezes deep foundation blocks and samples height
 * to detect collapses. Judge raises BlockStable with a PlacementInfo, and ScoreSystem turns that
 * into points.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StackUp
{
    /// Keeps track of every block, decides when a placement has settled, and measures
    /// the tower. Judges honestly — a block that slid off gets no stable bonus.
    public class TowerManager : MonoBehaviour
    {
        public static TowerManager I;

        List<Block> blocks = new List<Block>();
        /// <summary>
        /// Reused buffer for GetContacts; at most 32 contacts are read per query.
        /// </summary>
        readonly ContactPoint2D[] contactBuf = new ContactPoint2D[32];
        /// <summary>
        /// Samples of time and StableHeight, taken about every 0.2 s and kept for 1.2 s, for
        /// collapse detection.
        /// </summary>
        readonly List<(float t, float h)> history = new List<(float, float)>();

        public IReadOnlyList<Block> AllBlocks => blocks;

        public Block Fresh { get; private set; }
        public float Height { get; private set; }
        public float StableHeight { get; private set; }
        public int StableCount { get; private set; }

        [Tooltip("Y of the top surface of the ground platform (0 if the ground collider's top is at y = 0).")]
        public float groundTop = 0f;

        /// <summary>Where the tower's top is right now — base for the next placement.</summary>
        public float TowerTop => groundTop + Height;

        float historyTimer;
        float collapseCooldown;

        void Awake() => I = this;
        void OnDestroy() { if (I == this) I = null; }

        void OnEnable()
        {
            GameEvents.BlockSpawned += OnSpawned;
            GameEvents.BlockLanded += OnLanded;
        }
        void OnDisable()
        {
            GameEvents.BlockSpawned -= OnSpawned;
            GameEvents.BlockLanded -= OnLanded;
        }

        /// <summary>
        /// Blocks are only added here; destroyed ones are dropped by the null purge in Update.
        /// </summary>
        void OnSpawned(Block b) => blocks.Add(b);

        public void ClearAll()
        {
            // Destroys every block's GameObject, then empties the list and the height history.
            foreach (var b in blocks) if (b != null) Destroy(b.gameObject);
            blocks.Clear();
            Fresh = null;
            Height = StableHeight = 0f;
            StableCount = 0;
            history.Clear();
        }

        void OnLanded(Block b, float impact)
        {
            Fresh = b;
            var c = GameConfig.I;
            if (b.kind.mat == Mat.Stone)
            {
                // A stone hit the tower — everything up top feels it. On tofu it shakes
                // far less: the tofu ate the energy.
                bool onTofu = b.LandedOn != null && b.LandedOn.kind.mat == Mat.Tofu;
                // With stoneShock 0.5 and impact 20, the impact clamps to 12 for a shock of 6; on
                // tofu with cushion 0.3 it becomes 1.8. The sign is random.
                float shock = c.stoneShock * Mathf.Clamp(impact, 0f, 12f) * (onTofu ? c.tofuCushion : 1f);
                ShakeTop(shock * (UnityEngine.Random.value < 0.5f ? -1f : 1f), b);

                if (c.stonePopsCloud && b.LandedOn != null && b.LandedOn.kind.mat == Mat.Cloud)
                    b.LandedOn.Pop();
            }
        }

        /// The block that just landed is left out.
        void ShakeTop(float impulse, Block except)
        {
            float top = TowerTop;
            foreach (var b in blocks)
            {
                if (b == null || b == except || b.IsDying) continue;
                if (b.state != BlockState.Stable && b.state != BlockState.Settling) continue;
                if (b.IsFrozen || b.Bottom < top - GameConfig.I.swayPushZone) continue;
                // Each block gets a quarter of the shock times its mass, using the same top-zone
                // filter as sway pushes.
                b.Body.AddForce(new Vector2(impulse * b.Body.mass * 0.25f, 0f), ForceMode2D.Impulse);
            }
        }

        void Update()
        {
            var c = GameConfig.I;

            // Purge ghosts.
            blocks.RemoveAll(b => b == null);

            for (int i = 0; i < blocks.Count; i++)
            {
                var b = blocks[i];
                if (b.IsDying) continue;

                // A settling block is judged only once it has stayed still for settleWindow.
                if (b.state == BlockState.Settling && b.StillTime >= c.settleWindow)
                {
                    Judge(b);
                }
                else if (b.state == BlockState.Stable)
                {
                    CheckDislodged(b);
                }
            }

            RecomputeHeights();
            FreezeFoundation();
            WatchForCollapse();
        }

        void FreezeFoundation()
        {
            var c = GameConfig.I;
            if (c.foundationDepth <= 0f) return;
            // With StableHeight 20 and foundationDepth 6, stable blocks whose top is under
            // groundTop + 14 and still for over 0.5 s are frozen.
            float cutoff = groundTop + StableHeight - c.foundationDepth;
            foreach (var b in blocks)
            {
                if (b == null || b.IsDying || b.state != BlockState.Stable || b.IsFrozen) continue;
                if (b.Top < cutoff && b.StillTime > 0.5f) b.Freeze();
            }
        }

        void RecomputeHeights()
        {
            // Starting at zero means an empty tower reports zero and blocks below ground never
            // lower the heights.
            float top = 0f, stableTop = 0f; int n = 0;
            foreach (var b in blocks)
            {
                // Blocks still carried or falling do not count toward height; settling ones count
                // for Height but not StableHeight.
                if (b == null || b.IsDying || b.state == BlockState.Carried || b.state == BlockState.Falling)
                    continue;
                float h = b.Top - groundTop;
                if (h > top) top = h;
                if (b.state == BlockState.Stable)
                {
                    n++;
                    if (h > stableTop) stableTop = h;
                }
            }
            Height = top;
            StableHeight = stableTop;
            StableCount = n;
        }

        void Judge(Block b)
        {
            var c = GameConfig.I;
            var info = new PlacementInfo();
            // With no tower yet at release, landing anywhere still counts as on the tower.
            info.onTower = b.TowerTopAtRelease - groundTop < 0.5f ||
                           b.Bottom >= b.TowerTopAtRelease - c.onTowerSlack;
            info.tilt = b.Tilt;
            info.overlap = MeasureOverlap(b);
            // Each grade needs the one before it: clean needs on-tower and enough overlap; perfect
            // adds more overlap, low tilt and calm at landing.
            info.clean = info.onTower && info.overlap >= c.cleanOverlap;
            info.perfect = info.clean
                        && info.overlap >= c.perfectOverlap
                        && info.tilt <= c.perfectAngle
                        && b.CalmAtLanding;
            // Quick drop needs a clean placement released within quickDropWindow of spawning.
            info.quickDrop = info.clean && (b.ReleaseTime - b.SpawnTime) <= c.quickDropWindow;

            if (info.onTower)
            {
                b.state = BlockState.Stable;
                // The stable pose becomes the reference CheckDislodged measures against.
                b.StablePosition = b.Body.position;
                b.StableAngle = b.Body.rotation;
            }
            else
            {
                b.state = BlockState.Rubble;
                b.RubbleSince = Time.time;
            }
            // Heights are recomputed before the event so listeners reading StableHeight already
            // count this block.
            RecomputeHeights();
            GameEvents.RaiseBlockStable(b, info);
        }

        /// <summary>
        /// How much of the lower block's top the new one actually rests on, as 0-1.
        /// If no footing contact is found, a fair overlap is assumed.
        /// </summary>
        float MeasureOverlap(Block b)
        {
            // Contacts more than 0.2 above the block's bottom are treated as side grazes.
            float top = b.Bottom;
            Vector2 foot = b.BottomFootprintX();

            int count = b.Body.GetContacts(contactBuf);
            float min = float.MaxValue, max = float.MinValue;
            int used = 0;
            for (int i = 0; i < count; i++)
            {
                var p = contactBuf[i].point;
                if (p.y > top + 0.2f) continue; // a side graze, not a footing
                min = Mathf.Min(min, p.x);
                max = Mathf.Max(max, p.x);
                used++;
            }

            if (used == 0) return 0.7f; // no footing contacts — assume decent

            float width = Mathf.Max(0.01f, foot.y - foot.x);
            // Contacts spanning x 1.0 to 1.6 on a footprint from 0.8 to 2.0 give 0.6/1.2 = 0.5; a
            // single contact counts as a 0.1 span.
            return Mathf.Clamp01(Mathf.Max(max - min, 0.1f) / width);
        }

        void CheckDislodged(Block b)
        {
            var c = GameConfig.I;
            // While still for over 0.5 s the reference pose is refreshed, so slow settling is not
            // treated as a dislodge.
            if (b.IsStill)
            {
                if (b.StillTime > 0.5f)
                {
                    b.StablePosition = b.Body.position;
                    b.StableAngle = b.Body.rotation;
                }
                return;
            }

            float drift = (b.Body.position - b.StablePosition).magnitude;
            float turned = Mathf.Abs(Mathf.DeltaAngle(b.Body.rotation, b.StableAngle));
            // DeltaAngle handles wrap-around, so 359° against 1° counts as 2° turned.
            if (drift > c.dislodgeDistance || turned > c.dislodgeAngle)
            {
                b.state = BlockState.Rubble;
                b.RubbleSince = Time.time;
                GameEvents.RaiseBlockDislodged(b);
            }
        }

        void WatchForCollapse()
        {
            var c = GameConfig.I;
            collapseCooldown -= Time.deltaTime;
            historyTimer += Time.deltaTime;
            // History is sampled every 0.2 s, but the cooldown above counts down every frame.
            if (historyTimer < 0.2f) return;
            historyTimer = 0f;

            history.Add((Time.time, StableHeight));
            history.RemoveAll(e => Time.time - e.t > 1.2f);

            float peak = 0f;
            foreach (var e in history) peak = Mathf.Max(peak, e.h);

            // With a 12 m peak in the last 1.2 s, 8 m now and collapseDrop 3, a 4 m collapse is
            // raised; the 5 s cooldown blocks repeats.
            if (collapseCooldown <= 0f && (peak - StableHeight) >= c.collapseDrop)
            {
                collapseCooldown = 5f;
                GameEvents.RaiseCollapse(peak - StableHeight);
            }
        }
    }
}
