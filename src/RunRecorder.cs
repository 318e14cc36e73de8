/*
 * Keeps a per-run log. RunStarted clears all state. Each stable-block event appends a placement
 * entry, whether the block settled on or off the tower. Gusts, undos, collapses, quick drops and
 * misses are counted, and inspection results are stored. Points and combo for new entries are
 * filled in during LateUpdate from the change in ScoreSystem's score. Commit snapshots the blocks
 * still standing, marks which logged placements survive, encodes everything into a TowerRecord,
 * archives it and keeps it as Last for SetInitials.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StackUp
{
    /// Records each placement and the run's conduct counters, and archives
    /// the finished run.
    public class RunRecorder : MonoBehaviour
    {
        public static RunRecorder I;

        /// Archived record of the run just finished, for the game-over panel.
        public TowerRecord Last { get; private set; }

        /// <summary>
        /// These two lists are parallel: the same index in log and logBlocks refers to the same
        /// placement. Commit depends on that pairing.
        /// </summary>
        private readonly List<PlacementEntry> log = new List<PlacementEntry>();
        private readonly List<Block> logBlocks = new List<Block>();
        /// <summary>
        /// Entries awaiting points, paired by index with the score that was current when each entry
        /// was logged.
        /// </summary>
        private readonly List<PlacementEntry> pending = new List<PlacementEntry>();
        private readonly List<int> pendingScoreBefore = new List<int>();
        private readonly List<InspectionMark> inspections = new List<InspectionMark>();
        private int breaths, undos, collapses, quickDrops, misses;
        private float collapseMetres, runStart;
        /// <summary>
        /// Score and multiplier as of the last LateUpdate. They serve as the baseline for entries
        /// logged in the next frame.
        /// </summary>
        private int prevScore;
        private float prevMult = 1f;

        private void Awake() { I = this; }
        private void OnDestroy() { if (I == this) I = null; }

        private void OnEnable()
        {
            GameEvents.RunStarted += OnRunStarted;
            GameEvents.BlockStable += OnStable;
            GameEvents.Gust += OnGust;
            GameEvents.Collapse += OnCollapse;
            GameEvents.InspectionDone += OnInspection;
            GameEvents.Undone += OnUndone;
        }

        private void OnDisable()
        {
            GameEvents.RunStarted -= OnRunStarted;
            GameEvents.BlockStable -= OnStable;
            GameEvents.Gust -= OnGust;
            GameEvents.Collapse -= OnCollapse;
            GameEvents.InspectionDone -= OnInspection;
            GameEvents.Undone -= OnUndone;
        }

        private void OnRunStarted(bool isDaily)
        {
            log.Clear();
            logBlocks.Clear();
            pending.Clear();
            pendingScoreBefore.Clear();
            inspections.Clear();
            breaths = undos = collapses = quickDrops = misses = 0;
            collapseMetres = 0f;
            runStart = Time.time;
            prevScore = 0;
            prevMult = 1f;
            Last = null;
        }

        // -------------------------------------------------------------- capture

        private void OnStable(Block b, PlacementInfo p)
        {
            // The turns value is normalised into 0 to 3, so -1 becomes 3 and 5 becomes 1. The
            // overlap becomes a whole percentage, so 0.734 becomes 73.
            PlacementEntry entry = new PlacementEntry
            {
                shape = b.kind.shape,
                mat = b.kind.mat,
                turns = ((b.QuarterTurns % 4) + 4) % 4,
                x = b.Body.position.x,
                heightAfter = TowerManager.I != null ? TowerManager.I.StableHeight : 0f,
                // A block that came to rest off the tower is a miss.
                quality = !p.onTower ? Quality.Miss : p.perfect ? Quality.Perfect : p.clean ? Quality.Clean : Quality.Loose,
                overlap = Mathf.RoundToInt(Mathf.Clamp01(p.overlap) * 100f),
                tilt = Mathf.RoundToInt(p.tilt),
                quick = p.quickDrop,
                gust = b.Gusted,
                // Only a clean landing keeps the multiplier already banked;
                // anything else is recorded at a flat x1.
                mult = p.clean ? prevMult : 1f,
                time = Mathf.RoundToInt(Time.time - runStart),
                standing = true,
            };
            // The same object goes into both log and pending. Because PlacementEntry is a class,
            // which the later pending[i].points assignment requires, the points filled in during
            // LateUpdate also appear in log.
            log.Add(entry);
            logBlocks.Add(b);
            pending.Add(entry);
            // Points are later taken as the score gain since the last LateUpdate. If two blocks
            // settle in one frame and the score goes from 100 to 160, both entries record 60.
            pendingScoreBefore.Add(prevScore);
            if (!p.onTower) misses++;
            if (p.quickDrop) quickDrops++;
        }

        /// <summary>
        /// Queued and immediate gusts both raise Gust, so each charge spent counts once.
        /// </summary>
        private void OnGust(GustKind kind, int dir, Block target) => breaths++;
        private void OnUndone() => undos++;

        private void OnCollapse(float metres)
        {
            collapses++;
            collapseMetres += metres;
        }

        private void OnInspection(InspectionResult r, float height) =>
            inspections.Add(new InspectionMark { height = height, result = r });

        // Points and combo are only known after ScoreSystem has paid out, so
        // pending entries are filled in here, after the frame's updates.
        private void LateUpdate()
        {
            ScoreSystem s = ScoreSystem.I;
            if (s == null) return;
            for (int i = 0; i < pending.Count; i++)
            {
                // Clamped at zero, so a score that fell since the baseline records no points
                // rather than negative ones.
                pending[i].points = Mathf.Max(0, s.Score - pendingScoreBefore[i]);
                pending[i].comboAfter = s.Combo;
            }
            pending.Clear();
            pendingScoreBefore.Clear();
            // This becomes the baseline for entries logged in the next frame.
            prevScore = s.Score;
            prevMult = s.Multiplier;
        }

        // ---------------------------------------------------------------- commit

        /// Builds the archive record for a finished run and saves it. Each
        /// logged block is marked by whether it is still standing now, not
        /// what was true at placement time.
        public TowerRecord Commit(RunResult r)
        {
            TowerManager tower = TowerManager.I;
            // Block heights are stored relative to the ground top, so a record does not depend on
            // where the ground sits.
            float basePos = tower != null ? tower.groundTop : 0f;
            BlockLibrary lib = BlockSpawner.I != null ? BlockSpawner.I.library : null;

            List<StandingBlock> standing = new List<StandingBlock>();
            if (tower != null)
            {
                foreach (Block b in tower.AllBlocks)
                {
                    // Only blocks in the Stable state at commit time are saved as standing.
                    if (b == null || b.IsDying || b.state != BlockState.Stable) continue;

                    int variant = 0;
                    if (lib != null && b.visual != null)
                    {
                        BlockLibrary.Entry e = lib.Find(b.kind.shape, b.kind.mat);
                        if (e != null && e.variants != null)
                            variant = Mathf.Max(0, System.Array.IndexOf(e.variants, b.visual.sprite));
                    }
                    Vector2 p = b.Body.position;
                    standing.Add(new StandingBlock
                    {
                        shape = b.kind.shape, mat = b.kind.mat, variant = variant,
                        x = p.x, y = p.y - basePos, rot = b.Body.rotation,
                        logIndex = logBlocks.IndexOf(b),
                    });
                }
            }
            // The standing flag is rewritten from each block's state now, so blocks later
            // destroyed or turned to rubble are marked as fallen.
            for (int i = 0; i < log.Count; i++)
            {
                Block b = logBlocks[i];
                log[i].standing = b != null && !b.IsDying && b.state == BlockState.Stable;
            }

            // The id comes from the local clock down to the millisecond, and the date is the same
            // moment to the minute.
            System.DateTime now = System.DateTime.Now;
            TowerRecord rec = new TowerRecord
            {
                id = now.ToString("yyyyMMddHHmmssfff"),
                date = now.ToString("yyyy-MM-dd HH:mm"),
                daily = r.daily,
                dailyKey = SaveData.TodayKey(),
                modifier = GameFlow.I != null ? (int)GameFlow.I.Modifier : 0,
                score = r.score,
                height = r.height,
                blocks = r.blocks,
                perfects = r.perfects,
                bestCombo = r.bestCombo,
                passed = r.passed, noted = r.noted, failed = r.failed,
                collapses = collapses, collapseMetres = collapseMetres,
                breaths = breaths, undos = undos, misses = misses,
                quickDrops = quickDrops,
                seconds = Mathf.RoundToInt(Time.time - runStart),
                blocksData = TowerCodec.EncodeBlocks(standing),
                logData = TowerCodec.EncodeLog(log),
                inspData = TowerCodec.EncodeInspections(inspections),
            };
            // The record is archived before it is returned, so the caller gets a record that is
            // already saved.
            TowerArchive.Add(rec);
            Last = rec;
            return rec;
        }

        /// Writes the entered initials onto the last record and keeps it in
        /// sync on disk.
        public void SetInitials(string initials)
        {
            // Does nothing before any Commit this run, because RunStarted sets Last to null.
            if (Last == null) return;
            Last.initials = initials;
            TowerArchive.SetInitials(Last.id, Last.daily, initials);
        }
    }
}
