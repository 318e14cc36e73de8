    using System.Collections.Generic;
    using UnityEngine;

    namespace StackUp
    {
        /// <summary>
        /// Keeps one block floating in the hand and releases it when dropped. Owns the queue, the rotation and the
        /// undo charges. The block sits beside Tofupi at the carry anchor.
        /// </summary>
        public class BlockSpawner : MonoBehaviour
        {
            /// <summary>
            /// Single live instance, set in Awake and cleared in OnDestroy only if it still points
            /// at this one, so a second spawner being destroyed does not null out the first.
            /// </summary>
            public static BlockSpawner I;

            public BlockQueue Queue { get; } = new BlockQueue();

            /// <summary>Gentle bob while floating.</summary>
            [Header("Floating block feel")]
            public float bobAmount = 0.05f;
            public float bobPeriod = 1.9f;
            public float breathAmount = 0.015f;
            public float breathPeriod = 3f;
            public float rotateSmoothTime = 0.06f;
            /// <summary>
            /// Fixed seed until Begin reseeds it, so art picks before a run starts are repeatable
            /// too.
            /// </summary>
            System.Random visualRng = new System.Random(1);

            /// <summary>
            /// Drop buffer: if the drop key is tapped slightly early (mid rotation) the release still fires once the block is ready.
            /// </summary>
            float dropQueuedUntil = -1f;
            public Block blockPrefab;
            public BlockLibrary library;

            public Block Carried { get; private set; }
            public Block LastDropped { get; private set; }
            public int UndoLeft { get; private set; }

            public bool Active { get; set; }
            public BlockKind? DebugForce { get; set; }
            /// <summary>True while dropping and undoing are not allowed.</summary>
            public bool DropBlocked { get; set; }
            /// <summary>
            /// Keys are not read before this moment, so a held drop key does not carry through into the next block's first frame. Unscaled time, because it also has to hold during an inspection pause.
            /// </summary>
            public float IgnoreDropUntil { get; set; }
            /// <summary>
            /// Game time (Time.time) at which the next block may appear; drop and undo timing use
            /// unscaled time instead.
            /// </summary>
            float spawnAt;
            float angle;
            float angleVel;
            /// <summary>
            /// Target rotation in whole quarter turns; angle eases toward quarterTurns * 90
            /// degrees. It is not wrapped, so it can grow past 4 or below 0, which SmoothDampAngle
            /// and DeltaAngle handle.
            /// </summary>
            int quarterTurns;

            void Awake() { I = this; }
            void OnDestroy() { if (I == this) I = null; }

            /// <summary>
            /// Starts a run: throws away any held block, reseeds the queue and art picks, refills
            /// undo charges, and waits 0.4 s of game time before the first spawn.
            /// </summary>
            public void Begin(int seed, RunModifier modifier)
            {
                if (Carried != null) Destroy(Carried.gameObject);
                Carried = null;
                Queue.Reset(seed, modifier);
                UndoLeft = GameConfig.I.undoCharges;
                LastDropped = null;
                DropBlocked = false;
                dropQueuedUntil = -1f;
                // Art picks use a seed derived from the run seed so they are repeatable per run
                // but do not share a sequence with the queue's draws.
                visualRng = new System.Random(seed ^ 0x5F3759DF);
                spawnAt = Time.time + 0.4f;
            }

            void OnEnable()
            {
                GameEvents.Collapse += OnCollapse;
                GameEvents.InspectionDone += OnInspection;
            }
            void OnDisable()
            {
                GameEvents.Collapse -= OnCollapse;
                GameEvents.InspectionDone -= OnInspection;
            }

            void OnInspection(InspectionResult r, float height)
            {
                var cfg = GameConfig.I;
                switch (r)
                {
                    // A passed inspection refills undo charges, capped at the configured maximum;
                    // e.g. 2 charges, 1 left, refill 1 gives 2, and with 2 left it stays at 2.
                    // Other results leave the charges alone.
                    case InspectionResult.Passed: UndoLeft = Mathf.Min(cfg.undoCharges, UndoLeft + cfg.undoRefillOnPass); break;
                }
            }

            void OnCollapse(float metres)
            {
                // The tower has gone. Let the safety-net logic hand out easier blocks.
                Queue.TriggerMercy(GameConfig.I.mercyBlocks);
            }

            /// <summary>
            /// Removes the held block and forgets the last drop, so undo has nothing to take back;
            /// the queue and charges are left as they are.
            /// </summary>
            public void Clear()
            {
                if (Carried != null) Destroy(Carried.gameObject);
                Carried = null;
                LastDropped = null;
            }

            /// <summary>
            /// Zero when there is no tower manager, which keeps every height-gated shape and
            /// material at its lowest tier.
            /// </summary>
            float TowerHeight => TowerManager.I != null ? TowerManager.I.Height : 0f;

            void Update()
            {
                if (!Active) return;
                var cfg = GameConfig.I;
                var input = InputReader.I;

                // Undo is read before the carried-block checks so it still works while nothing is
                // held, during the wait for the next spawn.
                if (input.Pressed(Act.Undo) && !DropBlocked && Time.unscaledTime >= IgnoreDropUntil) TryUndo();

                if (Carried == null)
                {
                    // Wait for the spawn time, then for the hand to be clear of travelling blocks (giving up after two more seconds).
                    if (Time.time >= spawnAt && (HandIsClear() || Time.time >= spawnAt + 2f)) Spawn();
                    // No rotation or drop input is read on a frame without a carried block, so a
                    // drop key pressed then is not buffered.
                    return;
                }

                // Defensive: if the carried block already left Carried state for some other reason, stop driving it.
                if (Carried.state != BlockState.Carried) { Carried = null; return; }

                if (input.Pressed(Act.RotateCCW)) Rotate(+1);
                if (input.Pressed(Act.RotateCW)) Rotate(-1);
                // Eases the drawn angle toward the target; the release below waits until this gets
                // within 3 degrees.
                angle = Mathf.SmoothDampAngle(angle, quarterTurns * 90f, ref angleVel, rotateSmoothTime);

                // The block floats at Tofupi's carry anchor, bobbing and breathing so it reads as a held object.
                float t = Time.time;
                float bob = bobAmount * Mathf.Sin(t * Mathf.PI * 2f / bobPeriod);
                var anchor = TofupiMover.I.CarryAnchor;
                Vector2 place = new Vector2(anchor.x, anchor.y + bob);
                // Anchor at the left edge: move so the drawn outline's left edge stays on the anchor as it turns.
                float leftEdge = Carried.AnalyticBounds(Vector2.zero, angle).min.x;
                // Subtracting the left bound, which is negative for a centred piece, shifts the
                // block right so its left edge stays on the anchor at any angle; e.g. a bound of
                // -1.5 moves it 1.5 right.
                place.x -= leftEdge;
                Carried.SetCarriedPose(place, angle);

                float breath = 1f + breathAmount * Mathf.Sin(t * Mathf.PI * 2f / breathPeriod);
                Carried.visual.transform.localScale = new Vector3(
                    Carried.FitScale.x * breath,
                    Carried.FitScale.y * breath,
                    1f);

                // Buffers the drop for 0.35 s of unscaled time, so a tap during a rotation still
                // releases once the angle settles; a tap that never settles in that window is
                // dropped.
                if (input.Pressed(Act.Drop) && !DropBlocked && Time.unscaledTime >= IgnoreDropUntil) dropQueuedUntil = Time.unscaledTime + 0.35f;
                // Release happens a little after the key so a rotation in progress finishes first.
                bool rotationSettled = Mathf.Abs(Mathf.DeltaAngle(angle, quarterTurns * 90f)) <= 3f;
                // DropBlocked is checked again here so a block-out that starts during the buffer
                // still stops a drop queued before it.
                if (Time.unscaledTime <= dropQueuedUntil && !DropBlocked && rotationSettled)
                {
                    dropQueuedUntil = -1f;
                    var dropped = Carried;
                    // Carried is cleared before Release so nothing this frame treats the released
                    // block as still held.
                    Carried = null;
                    LastDropped = dropped;
                    // Cool-down between launches
                    spawnAt = Time.time + Mathf.Max(cfg.spawnDelay, cfg.dropCooldown);
                    // Drop the breathing scale so the block reads at its true size once falling and settling.
                    dropped.visual.transform.localScale = dropped.FitScale;
                    // The tower top is recorded at the moment of release, before the block can
                    // land and change it.
                    dropped.TowerTopAtRelease = TowerManager.I != null ? TowerManager.I.TowerTop : 0f;
                    dropped.Release();
                }
            }

            /// <summary>
            /// True when no released block is in the area Tofupi would hold a new block in.
            /// </summary>
            bool HandIsClear()
            {
                var mover = TofupiMover.I;
                if (mover == null) return true;
                Vector2 anchor = mover.CarryAnchor;
                // Check the corridor the block will actually cross, not just one point
                var hits = Physics2D.OverlapBoxAll(new Vector2(anchor.x + 2f, anchor.y), new Vector2(5f, 5f), 0f);
                foreach (var c in hits)
                {
                    var block = c.attachedRigidbody != null ? c.attachedRigidbody.GetComponent<Block>() : null;
                    // Only live released blocks count; colliders without an attached Block, blocks
                    // being removed and the held block itself are ignored.
                    if (block != null && !block.IsDying && block.state != BlockState.Carried) return false;
                }
                return true;
            }

            /// <summary>
            /// dir is +1 for counter-clockwise and -1 for clockwise, matching positive angles in
            /// degrees.
            /// </summary>
            void Rotate(int dir)
            {
                quarterTurns += dir;
                Carried.QuarterTurns = quarterTurns;
                GameEvents.RaiseRotated(dir);
            }

            void TryUndo()
            {
                var last = LastDropped;
                // Undo needs a charge and a last drop still falling or settling; once it has
                // rested or been removed it cannot be taken back, and the empty sound plays
                // instead.
                if (UndoLeft <= 0 || last == null || last.IsDying || (last.state != BlockState.Falling && last.state != BlockState.Settling)) { AudioManager.Play("sfx_breath_empty"); return; }
                // Put the carried block back at the front of the queue, then hand the dropped one back.
                if (Carried != null)
                {
                    if (Carried.GustQueued && GustSystem.I != null) GustSystem.I.Refund();   // taking it straight back undoes the wind
                    // The held block goes back to the front of the queue so it comes again after
                    // the undone one, and its rotation is lost.
                    Queue.PushFront(Carried.kind);
                    Destroy(Carried.gameObject);
                    Carried = null;
                }
                dropQueuedUntil = -1f;
                if (last.GustQueued && GustSystem.I != null) GustSystem.I.Refund();   // taking the thrown one back undoes its wind too
                var kind = last.kind;
                // The sprite is read before the object is destroyed so the respawned block keeps
                // the same art.
                var sprite = last.visual != null ? last.visual.sprite : null; // keep the same look rather than drawing a new one.
                Destroy(last.gameObject);
                LastDropped = null;
                UndoLeft--;
                AudioManager.Play("sfx_undo");
                GameEvents.RaiseUndone();
                // The undone block respawns at once, ignoring spawnAt and the hand-clear check,
                // and does not take a fresh draw from the queue.
                Spawn(forced: kind, forcedSprite: sprite);
            }

            void Spawn(BlockKind? forced = null, Sprite forcedSprite = null)
            {
                var kind = forced ?? Queue.Next(TowerHeight);
                // The debug override replaces only queue draws, never an undo respawn, which must
                // bring back the same kind.
                if (!forced.HasValue && DebugForce.HasValue) kind = DebugForce.Value;
                var block = Instantiate(blockPrefab);
                // Art is drawn from visualRng only when no sprite is passed in, so an undo does
                // not move the art sequence on.
                block.Init(kind, forcedSprite != null ? forcedSprite : library.Pick(kind.shape, kind.mat, visualRng));
                quarterTurns = 0;
                angle = 0f;
                angleVel = 0f;
                Carried = block;
                // Start it in the carry position straight away so it never pops in on its travel.
                var mover = TofupiMover.I;
                float halfWidth = block.AnalyticBounds(Vector2.zero, 0f).extents.x;
                Vector2 start = mover.CarryAnchor;
                // Shifts right by half the width so the left edge sits on the anchor, matching the
                // pose Update sets from the first frame.
                start.x += halfWidth;
                block.SetCarriedPose(start, 0f);
                GameEvents.RaiseBlockSpawned(block);
            }

            public BlockKind PeekNext(int i) => Queue.Peek(i, TowerHeight);
        }
    }
