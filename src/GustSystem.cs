using UnityEngine;

namespace StackUp
{
    /// The player's one skill. Breath is a small charge pool; each gust spends
    /// a charge to push or steady the latest block, and charges regenerate
    /// over time.
    public class GustSystem : MonoBehaviour
    {
        public static GustSystem I;

        public int Charges { get; private set; }
        /// <summary>
        /// The regen fraction runs from 0 to 1, reading 1 when full; with breathRegenTime 4 and 1
        /// second elapsed it reads 0.25.
        /// </summary>
        public float RegenProgress => Charges < GameConfig.I.breathCharges
            ? regenTimer / GameConfig.I.breathRegenTime : 1f;
        public bool Active { get; set; }

        private float regenTimer;
        private float bufferedUntil = -1f;

        private void Awake() { I = this; }
        private void OnDestroy() { if (I == this) I = null; }

        private void OnEnable() { GameEvents.BlockLanded += OnLanded; }
        private void OnDisable() { GameEvents.BlockLanded -= OnLanded; }

        private void OnLanded(Block b, float impact)
        {
            // Only a block that had a gust queued while in the air gets its effect here, and the
            // flag is cleared first so it fires once.
            if (b == null || !b.GustQueued) return;
            b.GustQueued = false;
            ApplyEffect(b, b.GustDir);
        }

        public void ResetBreath()
        {
            Charges = GameConfig.I.breathCharges;
            regenTimer = 0f;
            bufferedUntil = -1f;
            GameEvents.RaiseBreathChanged(Charges);
        }

        /// Extra charges, capped at the normal maximum.
        public void Refill(int n)
        {
            int max = GameConfig.I.breathCharges;
            int before = Charges;
            // With a maximum of 3, holding 2 and adding 5 gives 3, and no event fires when the
            // count is already full.
            Charges = Mathf.Min(max, Charges + n);
            if (Charges != before) GameEvents.RaiseBreathChanged(Charges);
        }

        private void Update()
        {
            if (!Active || InputReader.I == null) return;
            GameConfig cfg = GameConfig.I;
            float dt = Time.deltaTime;

            // Regeneration.
            if (Charges < cfg.breathCharges)
            {
                regenTimer += dt;
                if (regenTimer >= cfg.breathRegenTime)
                {
                    // The timer resets to zero, dropping any overshoot, so at most one charge
                    // comes back per frame.
                    regenTimer = 0f;
                    Refill(1);
                }
            }
            else regenTimer = 0f;

            // Buffered press: landings happen slightly after the key that caused
            // them, and chained landings inside one fixed step arrive a frame
            // late. Either way the intent still counts.
            if (InputReader.I.Pressed(Act.Gust))
                bufferedUntil = Time.time + cfg.gustBuffer;

            // A buffered press keeps being retried every frame until it expires or is spent, so a
            // target that appears just after the key still gets it.
            if (Time.time <= bufferedUntil)
            {
                // A fresh block on the tower takes the gust at once. A block
                // still falling or carried has it queued until it lands.
                Block target = TowerManager.I != null ? TowerManager.I.Fresh : null;
                BlockSpawner spawner = BlockSpawner.I;
                Block drop = null;
                bool queue = false;
                if (target != null && target.IsFresh) drop = target;
                else if (spawner != null)
                {
                    Block last = spawner.LastDropped;
                    if (last != null && !last.IsDying && last.state == BlockState.Falling)
                    {
                        drop = last;
                        queue = true;
                    }
                    else if (spawner.Carried != null)
                    {
                        drop = spawner.Carried;
                        queue = true;
                    }
                }

                if (drop != null)
                {
                    // A block that already has a gust waiting takes no second one, and the buffer
                    // is dropped so no charge is spent.
                    if (queue && drop.GustQueued) { bufferedUntil = -1f; return; }
                    if (Charges > 0)
                    {
                        if (queue) QueueGust(drop);
                        else DoGust(drop);
                        bufferedUntil = -1f;
                    }
                    else if (InputReader.I.Pressed(Act.Gust))
                    {
                        AudioManager.Play("sfx_breath_empty");
                        bufferedUntil = -1f;
                    }
                }
            }
        }

        private int HeldDirection()
        {
            // The held move direction, or 0 when nothing is held.
            return Mathf.RoundToInt(Mathf.Sign(InputReader.I.Move))
                   * (Mathf.Abs(InputReader.I.Move) > 0.1f ? 1 : 0);
        }

        /// A gust on a block that has not landed yet: the charge is spent now
        /// and the effect is applied when the block lands.
        private void QueueGust(Block target)
        {
            GameConfig cfg = GameConfig.I;
            int dir = HeldDirection();
            target.GustQueued = true;
            target.GustDir = dir;
            Charges--;
            // The regen timer is capped at one full period and is not reset, so progress toward
            // the next charge carries over the spend.
            regenTimer = Mathf.Min(regenTimer, cfg.breathRegenTime);
            GameEvents.RaiseGust(dir != 0 ? GustKind.Push : GustKind.Press, dir, target);
            GameEvents.RaiseBreathChanged(Charges);
        }

        /// Returns one charge.
        public void Refund()
        {
            Refill(1);
        }

        /// The gust actually touching the block. Shared by an immediate gust
        /// and a queued one, so the effect is identical either way.
        private void ApplyEffect(Block target, int dir)
        {
            GameConfig cfg = GameConfig.I;
            // A held direction slides the block by its material's distance; with no direction held
            // it is damped and frosted instead.
            if (dir != 0)
                target.Slide(dir * PushDistance(target.kind.mat), cfg.gustSlideTime);
            else
            {
                target.Dampen();
                target.Frost();
            }

            target.Buff(dir != 0);
            target.RestartSettle();
        }

        private void DoGust(Block target)
        {
            GameConfig cfg = GameConfig.I;
            int dir = HeldDirection();
            GustKind kind = dir != 0 ? GustKind.Push : GustKind.Press;
            ApplyEffect(target, dir);

            Charges--;
            regenTimer = Mathf.Min(regenTimer, cfg.breathRegenTime);

            // The mover holds still for a moment after a gust.
            if (TofupiMover.I != null) TofupiMover.I.Freeze(cfg.gustHoldTime);

            GameEvents.RaiseGust(kind, dir, target);
            GameEvents.RaiseBreathChanged(Charges);
        }

        /// Material-weighted push distance.
        public static float PushDistance(Mat m)
        {
            GameConfig cfg = GameConfig.I;
            switch (m)
            {
                case Mat.Cloud: return cfg.pushCloud;
                case Mat.Ice: return cfg.pushIce;
                case Mat.Tofu: return cfg.pushTofu;
                case Mat.Stone: return cfg.pushStone;
                default: return cfg.pushPlain;
            }
        }
    }
}
