/*
 * Models the tower's sway from how fast the carrier moves. Each frame it reads
 * TofupiMover.I.SpeedFraction and picks a target amplitude: zero at calm speeds, rising toward the
 * safe line at brisk speeds, and growing toward the cap the longer the carrier rushes. Amplitude
 * eases toward that target, and a sine swing runs at swayPeriod. Each time the swing changes sign
 * while amplitude is above the safe line, the upper blocks get a sideways impulse.
 */
using UnityEngine;

namespace StackUp
{
    public class SwaySystem : MonoBehaviour
    {
        public static SwaySystem I;

        public float Amplitude { get; private set; }
        public float Swing { get; private set; }
        public bool IsCalm => Amplitude < GameConfig.I.swaySafeLine;
        public float Normalized => Mathf.Clamp01(Amplitude / GameConfig.I.swayCap);
        public bool Rushing { get; private set; }

        float rushTime;
        float phase;
        int lastSign = 1;

        void Awake() => I = this;
        void OnDestroy() { if (I == this) I = null; }

        public void ResetSway()
        {
            Amplitude = 0f;
            rushTime = 0f;
            phase = 0f;
            Swing = 0f;
            Rushing = false;
        }

        void Update()
        {
            var c = GameConfig.I;
            if (TofupiMover.I == null) return;

            float frac = TofupiMover.I.SpeedFraction;
            Rushing = frac > c.briskMax;

            float target;
            // With calmMax 0.3, briskMax 0.7 and a speed fraction of 0.5, the target is half of
            // swaySafeLine.
            if (frac <= c.calmMax)
                target = 0f;
            else if (!Rushing)
                target = c.swaySafeLine * Mathf.InverseLerp(c.calmMax, c.briskMax, frac);
            else
                target = Mathf.Lerp(c.swaySafeLine, c.swayCap, Mathf.Clamp01(rushTime / c.swayBuildTime));

            if (Rushing) rushTime += Time.deltaTime;
            else rushTime = Mathf.Max(0f, rushTime - Time.deltaTime * (c.swayBuildTime / c.swayFadeTime));

            // The rate lets amplitude cross 0 to swayCap in swayBuildTime when rising and in
            // swayFadeTime when falling.
            float rise = c.swayCap / (Amplitude < target ? c.swayBuildTime : c.swayFadeTime);
            Amplitude = Mathf.MoveTowards(Amplitude, target, rise * Time.deltaTime);

            // Oscillate about the vertical.
            phase += 2f * Mathf.PI * Time.deltaTime / c.swayPeriod;
            Swing = Mathf.Sin(phase);

            int sign = Swing >= 0f ? 1 : -1;
            // A sign change happens twice per period, so over the safe line the tower is pushed
            // left and right alternately.
            if (sign != lastSign)
            {
                lastSign = sign;
                if (Amplitude > c.swaySafeLine) PushTower(sign);
            }
        }

        /// At each change of lean, pushes the upper part of the tower sideways.
        void PushTower(int sign)
        {
            var c = GameConfig.I;
            var tower = TowerManager.I;
            if (tower == null) return;

            // The impulse grows with how far amplitude is over the safe line and with each block's
            // mass.
            float excess = Amplitude - c.swaySafeLine;
            float top = tower.TowerTop;
            foreach (var b in tower.AllBlocks)
            {
                if (b == null || b.IsDying) continue;
                if (b.state != BlockState.Stable && b.state != BlockState.Settling) continue;
                // Only unfrozen blocks whose bottom is within swayPushZone of the tower top are
                // pushed.
                if (b.IsFrozen || b.Bottom < top - c.swayPushZone) continue;
                b.Body.AddForce(new Vector2(sign * excess * c.swayImpulse * b.Body.mass, 0f), ForceMode2D.Impulse);
            }
        }
    }
}
