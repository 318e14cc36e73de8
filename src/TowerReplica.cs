using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace StackUp
{
    /// <summary>Rebuilds a saved tower as real blocks for the tower viewer. <see cref="Build"/> lays it from a
    /// TowerRecord with every block standing still; <see cref="Knock"/> sets the block she crashes into moving,
    /// with the blocks above it, so a clean flight leaves the tower untouched.</summary>
    public class TowerReplica : MonoBehaviour
    {
        [Tooltip("The Block prefab. Leave empty to use the one on the BlockSpawner.")] public Block blockPrefab;
        [Tooltip("The block library. Leave empty to use the one on the BlockSpawner.")] public BlockLibrary library;

        readonly List<Block> built = new List<Block>();
        readonly Dictionary<int, Block> byLog = new Dictionary<int, Block>();
        TowerRecord lastRecord;

        /// <summary>True once any block has been knocked loose.</summary>
        public bool Disturbed { get; private set; }

        public float Height { get; private set; }
        public float MinX { get; private set; }
        public float MaxX { get; private set; }
        public float CentreX => (MinX + MaxX) * 0.5f;
        public bool HasTower => built.Count > 0;
        public int Count => built.Count;

        /// <summary>Removes every block. Used when leaving the viewer, and by <see cref="Build"/> before
        /// laying a new tower so two saved towers never overlap.</summary>
        public void Clear()
        {
            // Stops any pulse still running so it can't write to a block that is about to be
            // destroyed.
            StopAllCoroutines();
            foreach (var b in built)
            {
                if (b != null) Destroy(b.gameObject);
            }
            built.Clear();
            byLog.Clear();
            Height = 0f;
            // With no tower the camera and flier still get a 4-unit-wide span around x = 0, so
            // CentreX reads 0 rather than a value from an empty list.
            MinX = -2f;
            MaxX = 2f;
            Disturbed = false;
        }

        /// <summary>Lays the last built tower again, fresh.</summary>
        public void Rebuild()
        {
            if (lastRecord == null) return;
            // Build calls Clear, which leaves lastRecord alone, so the record survives a rebuild.
            Build(lastRecord);
        }

        /// <summary>Sets the hit block moving with the push and lets the still blocks above it, within reach,
        /// come down with it. Anything else stays still.</summary>
        /// <returns>How many blocks were set moving.</returns>
        public int Knock(Block hit, Vector2 push)
        {
            if (hit == null) return 0;
            // Falls back to 1.6 when there is no config; a configured value is held to 1 to 3 so
            // knocked blocks never float or slam down.
            float g = GameConfig.I != null ? Mathf.Clamp(GameConfig.I.dropGravity, 1f, 3f) : 1.6f;
            Vector2 from = hit.transform.position;
            int moved = 0;
            foreach (var b in built)
            {
                // A block already moving has been knocked before and is left to the physics, so
                // knocking twice never resets its velocity.
                if (b == null || b.Body.bodyType == RigidbodyType2D.Dynamic) continue;
                Vector2 p = b.transform.position;
                bool fromHit = b == hit;
                // The half-unit slack lets blocks resting beside the hit one at nearly the same
                // height fall with it.
                bool above = p.y >= from.y - 0.5f;
                // Only blocks at or above the hit, within 7 units across, come loose; the hit
                // block itself always does.
                if (!fromHit && (!above || Mathf.Abs(p.x - from.x) > 7f)) continue;
                b.Body.bodyType = RigidbodyType2D.Dynamic;
                b.Body.gravityScale = g;
                // The blocks above get a quarter of the push, so they slump after the hit block
                // rather than fly off with it.
                b.Body.linearVelocity = fromHit ? push : push * 0.25f;
                // Spins the hit block 90 degrees a second against the push direction; a straight
                // up or down push (x = 0) spins it as if pushed right.
                b.Body.angularVelocity = fromHit ? -Mathf.Sign(push.x == 0f ? 1f : push.x) * 90f : 0f;
                moved++;
            }
            if (moved > 0) Disturbed = true;
            return moved;
        }

        Sprite SpriteFor(StandingBlock sb, BlockLibrary lib)
        {
            // With no library the block gets no sprite and is still built.
            if (lib == null) return null;
            var entry = lib.Find(sb.shape, sb.mat);
            if (entry != null && entry.variants != null && entry.variants.Length > 0)
                return entry.variants[Mathf.Clamp(sb.variant, 0, entry.variants.Length - 1)];
            // An unknown material falls back to the plain one for the same shape.
            return lib.First(sb.shape, Mat.Plain);
        }

        /// <summary>Rebuilds a recorded tower. Blocks are static — standing as they were saved — until
        /// <see cref="Knock"/> sets them moving. Lays it on the current ground line.</summary>
        public void Build(TowerRecord rec)
        {
            Clear();
            // Kept even when null, so Rebuild after an empty build lays nothing.
            lastRecord = rec;
            if (rec == null) return;

            // Each field falls back to the BlockSpawner's one, so the viewer works with nothing
            // assigned.
            Block proto = blockPrefab != null ? blockPrefab
                        : BlockSpawner.I != null ? BlockSpawner.I.blockPrefab : null;
            BlockLibrary lib = library != null ? library
                             : BlockSpawner.I != null ? BlockSpawner.I.library : null;
            if (proto == null)
            {
                Debug.LogWarning("[StackUp] TowerReplica needs the Block prefab (assign it, or wire BlockSpawner.blockPrefab).");
                return;
            }

            float ground = TowerManager.I != null ? TowerManager.I.groundTop : 0f;
            float height = 0f;
            // Start inverted so the first block sets both edges.
            float minX = float.MaxValue;
            float maxX = float.MinValue;

            foreach (var sb in rec.Blocks())
            {
                Block b = Instantiate(proto, transform);
                b.name = "replica_" + Shapes.Name(sb.shape) + "_" + Shapes.Name(sb.mat);
                b.Init(new BlockKind(sb.shape, sb.mat), SpriteFor(sb, lib));
                b.enabled = false;                       // no tracking/labels — it's scenery
                b.Body.bodyType = RigidbodyType2D.Static;
                foreach (var c in b.Colliders)
                {
                    if (c != null) c.isTrigger = false;  // solid, so the block she hits can stop her
                }
                // Saved y is measured from the ground line, so the tower stands on the current
                // ground even if it has moved since the save.
                b.transform.SetPositionAndRotation(new Vector3(sb.x, ground + sb.y, 0f), Quaternion.Euler(0, 0, sb.rot));

                var wb = b.WorldBounds;
                // Measured from the rotated world bounds after placing, so a tilted block's real
                // top counts.
                height = Mathf.Max(height, wb.max.y - ground);
                minX = Mathf.Min(minX, wb.min.x);
                maxX = Mathf.Max(maxX, wb.max.x);

                built.Add(b);
                // Only blocks with a log index (0 or more) can be found by Find or Pulse; a
                // repeated index keeps the last block.
                if (sb.logIndex >= 0) byLog[sb.logIndex] = b;
            }

            // Never lower than the saved height, so framing matches the save even if the laid
            // blocks measure shorter.
            Height = Mathf.Max(height, rec.height);
            if (built.Count > 0)
            {
                MinX = minX;
                MaxX = maxX;
            }
            else
            {
                MinX = -2f;
                MaxX = 2f;
            }
        }

        /// <summary>The rebuilt block for a log entry, or null.</summary>
        public Block Find(int logIndex)
        {
            // A destroyed block reads as null here, so callers need check only for null.
            return byLog.TryGetValue(logIndex, out var b) && b != null ? b : null;
        }

        /// <summary>Makes a block pulse and glow for a moment so it stands out.</summary>
        public Block Pulse(int logIndex)
        {
            var b = Find(logIndex);
            if (b != null) StartCoroutine(PulseRoutine(b));
            return b;
        }

        IEnumerator PulseRoutine(Block b)
        {
            var vis = b.visual;
            if (vis == null) yield break;
            // Returns to the block's fitted scale, not whatever scale the pulse left, so a cut-off
            // pulse can't leave it enlarged.
            Vector3 baseScale = b.FitScale;
            Color glow = new Color(1f, 0.82f, 0.3f, 1f);
            const float dur = 1.4f;
            float t = 0f;
            while (t < dur && b != null && vis != null)
            {
                // Unscaled time keeps the pulse running while the game is paused.
                t += Time.unscaledDeltaTime;
                // Three half-waves of pulse over 1.4 s, fading linearly; at t = 0.7 s k =
                // |sin(1.5π)| × 0.5 = 0.5.
                float k = Mathf.Abs(Mathf.Sin(t / dur * Mathf.PI * 3f)) * (1f - t / dur);
                vis.transform.localScale = baseScale * (1f + 0.12f * k);
                vis.color = Color.Lerp(Color.white, glow, k);
                yield return null;
            }
            if (b != null && vis != null)
            {
                vis.transform.localScale = baseScale;
                vis.color = Color.white;
            }
        }
    }
}
