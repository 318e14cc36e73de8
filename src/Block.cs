using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace StackUp
{
    /// Root rigidbody with one BoxCollider2D per cell, plus a child SpriteRenderer.
    [RequireComponent(typeof(Rigidbody2D))]
    public class Block : MonoBehaviour
    {
        [Tooltip("Child object with the SpriteRenderer. Created automatically if left empty.")]
        public SpriteRenderer visual;

        public BlockKind kind;
        public BlockState state;
        public bool frosted;

        private Rigidbody2D rb;
        private float freshStart;
        private float iceStill;
        private float landedAge;
        private bool dying;
        private bool cloudChecked;
        private bool lockWhenStable;
        private bool pendingGrip;
        private bool straightening;
        private float straightenTarget;
        private List<Vector2> cells;
        private ContactFilter2D castFilter;

        // The sprite is drawn slightly larger than the cell square so adjacent blocks
        // visually meet (there is no gap in the shared art). Set in FitVisual.
        public Vector3 FitScale { get; private set; } = Vector3.one;

        /// One logical, extra-transparent-free copy of sprite.bounds per distinct sprite,
        /// filled lazily by DrawnBounds(). Keyed by instance, so the worst case is one
        /// entry per distinct texture a BlockLibrary hands out.
        private static readonly Dictionary<Sprite, Bounds> drawnCache =
            new Dictionary<Sprite, Bounds>();

        public float SpawnTime { get; private set; }
        public float ReleaseTime { get; private set; }
        public float LandTime { get; private set; }
        public float StillTime { get; private set; }
        public float TowerTopAtRelease { get; set; }
        /// <summary>Whether the sway was calm at the moment of landing.</summary>
        public bool CalmAtLanding { get; private set; }
        /// <summary>What the block landed on (null = not a block).</summary>
        public Block LandedOn { get; private set; }

        /// <summary>Assigned by the tower when judgment passes.</summary>
        public Vector2 StablePosition { get; set; }
        public float StableAngle { get; set; }
        public int QuarterTurns { get; set; }   // 0..3, how many 90-degree steps to apply

        public bool Gusted { get; private set; }
        /// <summary>The wind brace currently holds it (angle pinned, collider unblockable).</summary>
        public bool Buffed { get; private set; }
        /// <summary>A gust landed while this block was being carried.</summary>
        public bool GustQueued { get; set; }
        /// <summary>-1 / +1. Which side the gust pushed.</summary>
        public int GustDir { get; set; }

        /// Set when a wobbling drop is caught off the stack.
        public float RubbleSince { get; set; }

        public Rigidbody2D Body => rb;
        public IReadOnlyList<BoxCollider2D> Colliders => cols;

        private void Awake()
        {
            rb = GetComponent<Rigidbody2D>();
            castFilter = default(ContactFilter2D);
            if (visual == null)
            {
                visual = GetComponentInChildren<SpriteRenderer>();
                if (visual == null)
                {
                    var go = new GameObject("Visual");
                    go.transform.SetParent(transform, false);
                    visual = go.AddComponent<SpriteRenderer>();
                }
            }
        }

        private void FitVisual()
        {
            FitScale = Vector3.one;
            var vt = visual.transform;
            vt.localPosition = Vector3.zero;
            vt.localScale = Vector3.one;
            var cfg = GameConfig.I;
            var sp = visual.sprite;
            // Fitting is opt-in and needs art and cells; on any early exit the visual stays at
            // unit scale and zero offset, which the lines above reset first.
            if (cfg == null || !cfg.fitSpriteToCells || sp == null || cells == null || cells.Count == 0) return;

            Vector2 min = new Vector2(float.MaxValue, float.MaxValue),
                    max = new Vector2(float.MinValue, float.MinValue);
            foreach (var c in cells)
            {
                // Cell centres are cell-unit offsets, so each cell spans half a unit each way; an
                // O piece with centres at (±0.5, ±0.5) gives min (-1,-1) and max (1,1).
                min = Vector2.Min(min, c - new Vector2(0.5f, 0.5f));
                max = Vector2.Max(max, c + new Vector2(0.5f, 0.5f));
            }
            // The inset trims every side, so an inset of 0.02 on a 2x2 cluster leaves a target of
            // 1.96 x 1.96.
            float inset = cfg.spriteFitInset;
            min += new Vector2(inset, inset);
            max -= new Vector2(inset, inset);
            var targetSize = max - min;
            var targetCentre = (min + max) * 0.5f;

            // Bound the ART, not the SpriteRenderer. Upscaled pixel art is padded up to
            // the next power of two, and that padding is transparent. Sizing from
            // renderer.bounds would shrink the visible subject by the pad fraction in
            // both axes and leave a gap above each cell.
            var drawn = DrawnBounds(sp, cfg.spriteAlphaCut);
            // Below this the alpha cut found almost nothing, and dividing by the size would give a
            // huge scale.
            if (drawn.size.x < 0.05f || drawn.size.y < 0.05f) return;

            // The axes scale independently, so the art may stretch unevenly to match a non-square
            // cluster.
            float sx = targetSize.x / drawn.size.x;
            float sy = targetSize.y / drawn.size.y;
            // Scales outside a reasonable band mean agreed-pixel-art assumptions are off
            // (or the pixel cut ate the whole subject): leave the sprite at native size
            // rather than distort it.
            if (sx < 0.8f || sx > 1.4f || sy < 0.8f || sy > 1.4f)
            {
                Debug.LogWarning("[StackUp] sprite fit skipped for " + sp.name +
                                 " (scale " + sx.ToString("0.00") + " x " + sy.ToString("0.00") +
                                 "). Is the texture Read/Write enabled?");
                return;
            }

            FitScale = new Vector3(sx, sy, 1f);
            vt.localScale = FitScale;
            // Move the centre of the drawn rect onto the centre of the cell cluster.
            vt.localPosition = new Vector3(
                targetCentre.x - drawn.center.x * sx,
                targetCentre.y - drawn.center.y * sy, 0f);
        }

        /// <summary>Tight bounds, in SpriteRenderer-local units with pivot as origin,
        /// of the pixels with alpha <paramref name="alphaCut"/> and above. A texture that
        /// cannot be read falls back to the plain sprite bounds.</summary>
        private static Bounds DrawnBounds(Sprite sp, float alphaCut)
        {
            // Results are cached per sprite, including the fallback, so a texture that failed to
            // read is never retried.
            if (drawnCache.TryGetValue(sp, out var cached)) return cached;

            var box = sp.bounds;                  // logical area, transparent padding included
            try
            {
                var tex = sp.texture;
                var px = tex.GetPixels32();
                var r = sp.rect;
                int x0 = (int)r.xMin, y0 = (int)r.yMin;
                int w = (int)r.width, h = (int)r.height, tw = tex.width;
                // The cut is clamped to 1..254 so that fully transparent pixels never count and
                // fully opaque ones always do, whatever alphaCut is.
                byte cut = (byte)Mathf.Clamp(Mathf.RoundToInt(alphaCut * 255f), 1, 254);

                int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
                for (int y = 0; y < h; y++)
                {
                    // GetPixels32 returns the whole texture row-major from the bottom row, so a
                    // sprite packed into an atlas is read through its rect offset.
                    int row = (y0 + y) * tw + x0;
                    for (int x = 0; x < w; x++)
                    {
                        if (px[row + x].a < cut) continue;
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }
                if (maxX >= minX && maxY >= minY)
                {
                    float ppu = sp.pixelsPerUnit;
                    var pivot = sp.pivot;
                    // The max pixel gets +1 because bounds run to the far edge of the last pixel;
                    // pivot and rect are both in pixels, so dividing by ppu gives local units.
                    float lx = (minX - pivot.x) / ppu, hx = (maxX + 1 - pivot.x) / ppu;
                    float ly = (minY - pivot.y) / ppu, hy = (maxY + 1 - pivot.y) / ppu;
                    box = new Bounds(new Vector3((lx + hx) * 0.5f, (ly + hy) * 0.5f, 0f),
                                     new Vector3(hx - lx, hy - ly, 0f));
                }
            }
            catch (System.Exception)
            {
                // Texture not readable: keep the logical bounds.
            }
            drawnCache[sp] = box;
            return box;
        }

        public void Init(BlockKind k, Sprite sprite)
        {
            kind = k;
            name = $"block_{Shapes.Name(k.shape)}_{Shapes.Name(k.mat)}";

            visual.sprite = sprite;
            visual.color = Color.white;

            // Colliders are replaced rather than added to.
            foreach (var col in cols) if (col != null) Destroy(col);
            cols.Clear();

            // Every shape is assumed to have four cells, to match the mass below.
            cells = Shapes.CellCentres(k.shape);
            foreach (var cell in cells)
            {
                var c = gameObject.AddComponent<BoxCollider2D>();
                c.size = new Vector2(0.98f, 0.98f);     // small gap between cells
                c.offset = cell;
                c.sharedMaterial = MatPhysics.Get(k.mat, false);
                // Triggers while carried so the held piece passes through the tower; Release turns
                // them solid.
                c.isTrigger = true;                     // pre-release: purely visual
                cols.Add(c);
            }

            // Fit the art to the cells.
            FitVisual();

            // Mass follows the cells only (4 cells x the material's mass per cell):
            // a scaled-up sprite must not make it heavier.
            rb.mass = Shapes.CellsPerPiece * MatPhysics.MassPerCell(k.mat);
            // Kinematic while carried so SetCarriedPose places it directly and gravity does not
            // act until Release.
            rb.bodyType = RigidbodyType2D.Kinematic;
            rb.collisionDetectionMode = CollisionDetectionMode2D.Continuous; // fall is fast, will not tunnel
            rb.interpolation = RigidbodyInterpolation2D.Interpolate;        // drag happens in Update; avoid visible jitter
            rb.angularDamping = 0.4f;
            rb.linearDamping = 0f;

            state = BlockState.Carried;
            SpawnTime = Time.time;
        }

        public void SetCarriedPose(Vector2 pos, float angle)
        {
            rb.position = pos;
            rb.rotation = angle;
            // Keep the transform in sync with the body as well.
            transform.SetPositionAndRotation(new Vector3(pos.x, pos.y, 0f), Quaternion.Euler(0f, 0f, angle));
        }

        public void Release()
        {
            var cfg = GameConfig.I;
            state = BlockState.Falling;
            ReleaseTime = Time.time;

            rb.bodyType = RigidbodyType2D.Dynamic;
            // Eased release: the drop starts with its own gravity scale and start speed.
            rb.gravityScale = cfg.dropGravity;
            rb.linearVelocity = new Vector2(0f, -cfg.dropStartSpeed);
            rb.angularVelocity = 0f;
            // Any carried angle is discarded: the drop starts exactly at QuarterTurns times 90
            // degrees.
            rb.rotation = QuarterTurns * 90f;    // buffer = 90-degree steps only

            foreach (var col in cols)
                if (col != null) col.isTrigger = false;

            // Colliders are made solid before the event so listeners see a fully physical block.
            GameEvents.RaiseBlockDropped(this);
        }

        /// <summary>World-space AABB of the cells, taking the current angle into account.</summary>
        public Bounds WorldBounds => AnalyticBounds(transform.position, transform.eulerAngles.z);

        /// Pure rectangle bounds: no physics query, so candidate placements can be
        /// measured without moving the real block.
        public Bounds AnalyticBounds(Vector2 pos, float angleDeg)
        {
            var b = new Bounds(pos, Vector3.zero);
            if (cells == null || cells.Count == 0) return b;

            float a = angleDeg * Mathf.Deg2Rad;
            float c = Mathf.Cos(a), s = Mathf.Sin(a);
            // A unit square rotated by angle a has an axis-aligned half-width of 0.5(|cos a| +
            // |sin a|): 0.5 at 0 degrees, about 0.707 at 45.
            float half = 0.5f * (Mathf.Abs(c) + Mathf.Abs(s));  // projection of a cell's half extent onto an axis
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            foreach (var cell in cells)
            {
                // A standard 2D rotation of the cell centre about the block origin.
                var p = new Vector2(c * cell.x - s * cell.y, s * cell.x + c * cell.y);
                min = Vector2.Min(min, p - new Vector2(half, half));
                max = Vector2.Max(max, p + new Vector2(half, half));
            }
            b.SetMinMax(pos + min, pos + max);
            return b;
        }

        /// The horizontal extent, in WORLD UNITS, of only the cells whose bottom edge is
        /// within 0.15 of this block's own bottom. The angle accounts for rotation.
        public Vector2 BottomFootprintX()
        {
            var bb = WorldBounds;
            float a = transform.eulerAngles.z * Mathf.Deg2Rad;
            float c = Mathf.Cos(a), s = Mathf.Sin(a);
            float half = 0.5f * (Mathf.Abs(c) + Mathf.Abs(s));   // cell half extent along the world axes

            float lo = float.MaxValue, hi = float.MinValue;
            // Without cells the whole bounds are returned, because lo and hi would otherwise stay
            // at their sentinels.
            if (cells == null) return new Vector2(bb.min.x, bb.max.x);
            foreach (var cell in cells)
            {
                var p = (Vector2)transform.position + new Vector2(c * cell.x - s * cell.y, s * cell.x + c * cell.y);
                // The 0.15 tolerance lets a slightly tilted row still count as the bottom row.
                if (p.y - half > bb.min.y + 0.15f) continue;  // not a bottom cell
                lo = Mathf.Min(lo, p.x - half);
                hi = Mathf.Max(hi, p.x + half);
            }
            // Rotated cells hang below other cells, so only the lowest row, not the full width, is
            // what rests on the surface.
            return new Vector2(lo, hi);
        }

        public float Top => WorldBounds.max.y;
        public float Bottom => WorldBounds.min.y;

        public bool IsStill
        {
            get
            {
                var cfg = GameConfig.I;
                return rb.linearVelocity.sqrMagnitude < cfg.stillSpeed * cfg.stillSpeed
                    && Mathf.Abs(rb.angularVelocity) < cfg.stillAngularSpeed;
            }
        }

        public bool IsFresh => state == BlockState.Settling && (Time.time - freshStart) <= GameConfig.I.settleWindow;
        public float FreshTimeLeft => Mathf.Max(0f, GameConfig.I.settleWindow - (Time.time - freshStart));

        /// <summary>How far the angle is from the nearest quarter turn.</summary>
        public float Tilt
        {
            get
            {
                // Repeat folds any angle into 0..90; for example 100 degrees gives 10, which is a
                // tilt of 10, and 80 also gives 10.
                float a = Mathf.Repeat(rb.rotation, 90f);
                return Mathf.Min(a, 90f - a);
            }
        }

        public void RestartSettle()
        {
            StillTime = 0f;
            freshStart = Time.time;
            // Gusted stays set once raised; nothing here clears it.
            Gusted = true;
            // A stable block drops back to Settling so the tower judges it again after the knock.
            if (state == BlockState.Stable) state = BlockState.Settling;
        }

        public void Buff(bool gripAfterSlide = false)
        {
            var cfg = GameConfig.I;
            Buffed = true;

            float snapped = Mathf.Round(rb.rotation / 90f) * 90f;
            // Only angles within gustStraightenMax of a quarter turn are straightened; steeper
            // ones are left to physics.
            if (Mathf.Abs(Mathf.DeltaAngle(rb.rotation, snapped)) <= cfg.gustStraightenMax)
            {
                // Target is the current angle plus the shortest delta, not the snapped value, so
                // unwound angles such as 370 degrees do not spin a full turn.
                straightenTarget = rb.rotation + Mathf.DeltaAngle(rb.rotation, snapped);
                straightening = true;
            }
            // Grip is deferred so high friction does not stall the slide partway.
            if (gripAfterSlide) pendingGrip = true;     // applied when the slide ends
            else ApplyGrip();
            // Optionally lock the block once it is still again.
            lockWhenStable = cfg.gustLocksBlock;
            rb.WakeUp();
        }

        private void ApplyGrip()
        {
            pendingGrip = false;
            var m = MatPhysics.GripMaterial(GameConfig.I.gustGripFriction);
            foreach (var col in cols) if (col != null) col.sharedMaterial = m;
        }

        /// <summary>Kill most of the energy BEFORE the slide, so the slide starts from a
        /// near standstill.</summary>
        public void Dampen()
        {
            rb.angularVelocity *= 0.1f;
            rb.linearVelocity *= 0.2f;
        }

        /// <summary>Deterministic ground-slide: horizontal velocity only, for a fixed
        /// duration, then back to physics. Speed is derived from the distance, so the
        /// slide covers the same distance at every duration.</summary>
        public void Slide(float distance, float seconds)
        {
            if (!isActiveAndEnabled) return;
            StartCoroutine(SlideRoutine(distance, seconds));
        }

        private IEnumerator SlideRoutine(float distance, float seconds)
        {
            // The duration is floored at 0.02 s to avoid dividing by zero; 1.5 units over 0.5 s
            // gives 3 units per second.
            float speed = distance / Mathf.Max(0.02f, seconds);
            float t = 0f;
            rb.freezeRotation = true;           // slid, not rolled
            while (t < seconds && rb != null)
            {
                rb.WakeUp();
                var v = rb.linearVelocity;
                // Only x is overwritten, so gravity and contact responses still drive y.
                v.x = speed;                    // after whatever the trigger contacts applied
                rb.linearVelocity = v;
                // Counted in fixed steps, so the distance covered depends on fixedDeltaTime, not
                // on the frame rate.
                t += Time.fixedDeltaTime;
                yield return new WaitForFixedUpdate();
            }
            if (rb != null)
            {
                var v = rb.linearVelocity;
                v.x = 0f;
                rb.linearVelocity = v;
                // Rotation is unfrozen only if the body survives; if the block is destroyed
                // mid-slide the coroutine ends with it.
                rb.freezeRotation = false;
                if (pendingGrip) ApplyGrip();
            }
        }

        public void Frost()
        {
            // Frost is one-way and for ice only, so repeated calls do nothing.
            if (frosted || kind.mat != Mat.Ice) return;
            frosted = true;
            if (!Buffed)
            {
                // A braced block keeps its grip material.
                foreach (var col in cols)
                    if (col != null) col.sharedMaterial = MatPhysics.Get(Mat.Ice, true);
            }
            rb.WakeUp();        // physics takes over: from here on a gust can tip it
            if (visual != null) visual.color = new Color(0.93f, 0.93f, 0.93f, 1f);
            GameEvents.RaiseIceFrosted(this);
        }

        public void Pop()
        {
            // The dying flag guards every removal path, so events fire at most once per block.
            if (dying) return;
            dying = true;
            GameEvents.RaiseCloudPopped(this);
            Destroy(gameObject);
        }

        /// <summary>Physics and colliders go first, then the visual fades out and the
        /// object is destroyed.</summary>
        public void FadeOutAndDestroy(float seconds, bool raiseCloudFaded)
        {
            if (dying) return;
            dying = true;
            foreach (var col in cols)
                if (col != null) col.enabled = false;
            // Kinematic with zero velocity holds it in place while fading; its colliders are off,
            // so the tower no longer rests on it.
            rb.bodyType = RigidbodyType2D.Kinematic;
            rb.linearVelocity = Vector2.zero;
            rb.angularVelocity = 0f;
            if (raiseCloudFaded) GameEvents.RaiseCloudFaded(this);
            StartCoroutine(FadeRoutine(seconds));
        }

        private IEnumerator FadeRoutine(float seconds)
        {
            float t = 0f;
            var c0 = visual.color;
            while (t < seconds)
            {
                t += Time.deltaTime;
                // c0 is captured once, so the fade is linear from the starting alpha; at t equal
                // to seconds the alpha reaches 0.
                var c = c0; c.a = Mathf.Lerp(c0.a, 0f, t / seconds);
                visual.color = c;
                yield return null;
            }
            Destroy(gameObject);
        }

        public bool IsDying => dying;

        /// <summary>Is another block resting directly on top of this one?</summary>
        public bool IsCovered()
        {
            var bb = WorldBounds;
            // The probe is a thin strip just above the top; it is 0.2 narrower than the block so
            // that side neighbours touching the edge do not count.
            var probe = new Vector2(bb.center.x, bb.max.y + 0.08f);
            var size = new Vector2(Mathf.Max(0.2f, bb.size.x - 0.2f), 0.12f);
            // OverlapBoxAll also returns this block's own colliders, which the other != this check
            // excludes.
            foreach (var c in Physics2D.OverlapBoxAll(probe, size, 0f))
            {
                var other = c.attachedRigidbody != null ? c.attachedRigidbody.GetComponent<Block>() : null;
                if (other != null && other != this && !other.dying) return true;
            }
            return false;
        }

        private void OnCollisionEnter2D(Collision2D c)
        {
            // Only the first contact after Release counts as the landing; later hits do not reset
            // the landing data.
            if (state != BlockState.Falling) return;
            state = BlockState.Settling;
            LandTime = Time.time;
            freshStart = Time.time;
            StillTime = 0f;
            landedAge = 0f;
            CalmAtLanding = SwaySystem.I == null || SwaySystem.I.IsCalm;
            // Anything without a Block, such as the ground, leaves LandedOn null.
            LandedOn = c.rigidbody != null ? c.rigidbody.GetComponent<Block>() : null;

            var cfg = GameConfig.I;
            // keep only part of the sideways speed
            var v = rb.linearVelocity;
            rb.linearVelocity = new Vector2(v.x * cfg.landSideKeep, v.y);
            // and only part of the spin
            rb.angularVelocity *= cfg.landSpinKeep;

            // settle damping per material
            rb.linearDamping = MatPhysics.SettleLinearDamping(kind.mat) + cfg.settleDamping;
            // Spin damping gets three times the shared settle term, so rotation dies out faster
            // than sliding.
            rb.angularDamping = MatPhysics.SettleAngularDamping(kind.mat) + 3f * cfg.settleDamping;

            GameEvents.RaiseBlockLanded(this, c.relativeVelocity.magnitude);
        }

        /// <summary>Settled and should stop costing anything.</summary>
        public void Freeze()
        {
            // Repeated calls are ignored; velocities are cleared before going static so nothing
            // carries over.
            if (rb.bodyType == RigidbodyType2D.Static) return;
            rb.linearVelocity = Vector2.zero;
            rb.angularVelocity = 0f;
            rb.bodyType = RigidbodyType2D.Static;
        }

        public bool IsFrozen => rb.bodyType == RigidbodyType2D.Static;

        private void FixedUpdate()
        {
            // A carried block is posed by hand and a dying one should no longer act, so both skip
            // the per-step logic.
            if (state == BlockState.Carried || dying) return;
            var cfg = GameConfig.I;

            // wind pushes a falling block sideways
            if (state == BlockState.Falling && WindSystem.I != null)
                rb.AddForce(new Vector2(WindSystem.I.CurrentAccel * rb.mass, 0f));

            if (state == BlockState.Falling)
            {
                float cap = cfg.maxFallSpeed;
                if (cfg.softLandDistance > 0f)
                {
                    // Cast uses all of this body's colliders, so the nearest surface under any
                    // cell is found.
                    int hits = rb.Cast(Vector2.down, castFilter, castHits, cfg.softLandDistance);
                    if (hits > 0)
                    {
                        // Nearest surface below (any angle, not only a flat face), else
                        // every corner tip landed at the terminal speed.
                        float hit = cfg.softLandDistance;
                        for (int h = 0; h < hits; h++)
                            hit = Mathf.Min(hit, castHits[h].distance);
                        float t = Mathf.Clamp01(hit / cfg.softLandDistance);
                        // The cap eases from the normal fall limit down to softLandSpeed as the
                        // surface nears; at half the probe distance it sits halfway between the
                        // two.
                        cap = Mathf.Min(cap, Mathf.Lerp(cfg.softLandSpeed, cfg.maxFallSpeed, t));
                    }
                }
                var v = rb.linearVelocity;
                // Only downward speed is capped; upward or sideways motion passes through.
                if (v.y < -cap) { v.y = -cap; rb.linearVelocity = v; }
            }

            if (rb.position.y < cfg.killY)
            {
                dying = true;
                GameEvents.RaiseBlockLost(this);
                Destroy(gameObject);
                return;
            }

            // Track how long the block has been still
            if (state == BlockState.Settling || state == BlockState.Stable || state == BlockState.Rubble)
            {
                // Any motion resets the counter, so StillTime measures unbroken stillness.
                StillTime = IsStill ? StillTime + Time.fixedDeltaTime : 0f;

                if (kind.mat == Mat.Ice && !frosted)
                {
                    // Ice frosts only after iceFrostTime of unbroken stillness; a single twitch
                    // restarts the count.
                    iceStill = IsStill ? iceStill + Time.fixedDeltaTime : 0f;
                    if (iceStill >= cfg.iceFrostTime) Frost();
                }
            }

            // Wind brace: ease the angle back to the nearest quarter turn, rotation only.
            if (straightening && rb.bodyType == RigidbodyType2D.Dynamic)
            {
                // The rotation eases at 90 degrees per second, so the largest allowed correction
                // finishes in under a second.
                float a = Mathf.MoveTowards(rb.rotation, straightenTarget, 90f * Time.fixedDeltaTime);
                // Zero the spin whether or not this tick moved the angle.
                rb.angularVelocity = 0f;
                rb.MoveRotation(a);
                // The exact target is reached because MoveTowards never overshoots, so
                // Approximately ends the easing.
                if (Mathf.Approximately(a, straightenTarget)) straightening = false;
            }
            else straightening = false;

            // Once still after the knock, remove the body cost.
            // Goes static rather than kinematic so the tower still collides with it.
            if (lockWhenStable && state == BlockState.Stable && IsStill && StillTime > 0.25f)
            {
                lockWhenStable = false;
                Freeze();
            }

            // Cloud: once it has been down long enough, it fades unless something rests on it.
            if (kind.mat == Mat.Cloud && !cloudChecked && state != BlockState.Falling && LandTime > 0f)
            {
                landedAge = Time.time - LandTime;
                if (landedAge >= cfg.cloudFadeAfter)
                {
                    // The cover check runs once: a cloud covered at that moment is never checked
                    // again, even if the cover is removed later.
                    cloudChecked = true;
                    if (!IsCovered()) FadeOutAndDestroy(1f, raiseCloudFaded: true);
                }
            }
        }

        private readonly List<BoxCollider2D> cols = new List<BoxCollider2D>();
        // reusable non-alloc buffer for the soft-descent ground probe
        private readonly RaycastHit2D[] castHits = new RaycastHit2D[8];
    }
}
