using UnityEngine;

namespace StackUp
{
    // Four corner marks on their own Fx-layered sprites, hugging the fresh (not yet dropped) block.
    // The marks snap in with an ease-out-back, breathe while resting, tighten and fade when the block
    // is dropped, and fade out when the fresh block disappears. A gust gives the gap a short pulse, and
    // the marks fade out while no gust charge is left.
    public class BlockMarker : MonoBehaviour
    {
        public Sprite cornerSprite;
        // The parent FX layer is ABOVE default, so the corners draw on top of the block carrying them.
        public string sortingLayer = "Fx";
        public float spriteScale = 0.6f;
        // Gap kept between the marks and the block's bounds while resting.
        public float restGap = 0.12f;

        // Clockwise-from-top-left outward corner directions (NW, NE, SE, SW); corner rotations are
        // NW=0, NE=-90, SE=-180, SW=90, applied as eulerAngles.z directly.
        static readonly Vector2[] dirs = { new Vector2(-1, 1), new Vector2(1, 1), new Vector2(1, -1), new Vector2(-1, -1) };
        static readonly float[] rots = { 0f, -90f, -180f, 90f };

        readonly SpriteRenderer[] corners = new SpriteRenderer[4];

        enum Phase { Hidden, SnapIn, Rest, Tighten, Fade }
        Phase phase = Phase.Hidden;
        float phaseT;
        float popT = 1f;         // time since the last gust (gap pulse during the first 0.15 s)
        float alpha;             // final corner-sprite opacity
        float breathFade = 1f;   // -> 0 over 0.2 s while no gust charge is left

        Block target;
        Vector2 curMin, curMax, velMin, velMax;  // tracked world bounds + SmoothDamp velocities
        float pulseSeed;

        void Awake()
        {
            for (int i = 0; i < 4; i++)
            {
                var go = new GameObject($"corner_{i}");
                go.transform.SetParent(transform, false);
                go.transform.localRotation = Quaternion.Euler(0, 0, rots[i]);
                go.transform.localScale = Vector3.one * spriteScale;
                var sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = cornerSprite;
                sr.sortingLayerName = sortingLayer;
                sr.sortingOrder = 5;      // over the block
                sr.enabled = false;
                corners[i] = sr;
            }
        }

        void OnEnable()
        {
            GameEvents.Gust += OnGust;
            GameEvents.BlockDropped += OnNextDrop;
        }

        void OnDisable()
        {
            GameEvents.Gust -= OnGust;
            GameEvents.BlockDropped -= OnNextDrop;
        }

        void OnGust(GustKind k, int dir, Block b) { popT = 0f; }

        /// <summary>
        /// Only the show phases react, so a drop during a fade or while hidden changes nothing.
        /// </summary>
        void OnNextDrop(Block b)
        {
            // A drop while the marks are shown: tighten onto the block, then fade.
            if (phase == Phase.Rest || phase == Phase.SnapIn) Go(Phase.Tighten);
        }

        void Go(Phase p) { phase = p; phaseT = 0f; }

        void Begin(Block b)
        {
            target = b;
            var bd = b.WorldBounds;
            curMin = bd.min; curMax = bd.max;
            velMin = velMax = Vector2.zero;
            pulseSeed = Time.time;
            Go(Phase.SnapIn);
        }

        static float EaseOutBack(float x)
        {
            x = Mathf.Clamp01(x);
            // Back-ease with overshoot 1.70158: rises past 1 near the end (about 1.1) then settles
            // at 1, so the gap briefly dips below restGap before resting.
            return 1f + 2.70158f * Mathf.Pow(x - 1f, 3f) + 1.70158f * Mathf.Pow(x - 1f, 2f);
        }

        void Update()
        {
            var tm = TowerManager.I;
            var fresh = tm != null ? tm.Fresh : null;
            bool can = fresh != null && !fresh.IsDying && fresh.IsFresh;
            // A new fresh block restarts the snap-in even mid-fade, resetting the tracked bounds
            // to the new block.
            if (can && fresh != target) Begin(fresh);
            else if (!can && (phase == Phase.Rest || phase == Phase.SnapIn)) Go(Phase.Fade); // pending one vanished without a drop

            if (phase == Phase.Hidden || target == null) { SetEnabled(false); return; }
            SetEnabled(true);
            float dt = Time.deltaTime;
            phaseT += dt;
            popT += dt;

            // Follow the block's moving bounds with a short smoothing lag.
            var wb = target.WorldBounds;
            curMin = Vector2.SmoothDamp(curMin, wb.min, ref velMin, 0.1f);
            curMax = Vector2.SmoothDamp(curMax, wb.max, ref velMax, 0.1f);

            bool noCharge = GustSystem.I != null && GustSystem.I.Charges <= 0;
            breathFade = Mathf.MoveTowards(breathFade, noCharge ? 0f : 1f, dt / 0.2f);

            float gap = restGap, scaleM = 1f;
            switch (phase)
            {
                case Phase.SnapIn:
                    float t = phaseT / 0.15f;
                    // Unclamped lerp keeps the overshoot, so the marks close in slightly past the
                    // rest gap before settling.
                    gap = Mathf.LerpUnclamped(0.3f + restGap, restGap, EaseOutBack(t));
                    if (t >= 1f) Go(Phase.Rest);
                    break;
                case Phase.Rest:
                    // p runs 0..1 over a 0.9 s sine period, measured from Begin so every block
                    // starts at the same point in the cycle.
                    float p = 0.5f + 0.5f * Mathf.Sin((Time.time - pulseSeed) * Mathf.PI * 2f / 0.9f);
                    gap = restGap + 0.04f * p;       // 0.9 s breathing of the gap
                    scaleM = Mathf.Lerp(1f, 0.7f, p);  // opacity scale 1 .. 0.7
                    break;
                case Phase.Tighten:
                    float g = Mathf.Clamp01(phaseT / 0.12f);
                    gap = Mathf.Lerp(restGap, 0f, g);  // close the gap over 120 ms
                    scaleM = 1f - g * 0.5f;            // opacity scale 1 -> 0.5
                    if (g >= 1f) Go(Phase.Fade);
                    break;
                case Phase.Fade:
                    float f = Mathf.Clamp01(phaseT / 0.25f);
                    gap = 0.02f;
                    scaleM = (1f - f) * 0.7f;
                    // Return before Place so the faded corners are not repositioned after being
                    // hidden.
                    if (f >= 1f) { phase = Phase.Hidden; target = null; SetEnabled(false); return; }
                    break;
            }

            // A gust widens the gap by up to 0.1 in a single half-sine hump over 0.15 s.
            float pop = popT < 0.15f ? 0.1f * Mathf.Sin(popT / 0.15f * Mathf.PI) : 0f;
            alpha = scaleM * breathFade;
            Place(gap + pop);
        }

        void Place(float gap)
        {
            // markHalf is half the scaled sprite width; without a sprite, a 0.5 unit width is
            // assumed.
            float markHalf = (cornerSprite != null ? cornerSprite.bounds.size.x : 0.5f) * spriteScale * 0.5f;
            var pts = new[]
            {
                new Vector2(curMin.x, curMax.y), new Vector2(curMax.x, curMax.y),
                new Vector2(curMax.x, curMin.y), new Vector2(curMin.x, curMin.y),
            };
            for (int i = 0; i < 4; i++)
            {
                // Example: restGap 0.12 and markHalf 0.15 move the NW mark centre 0.03 inward on
                // each axis from the block corner.
                var c = pts[i] + dirs[i] * gap - dirs[i] * markHalf;   // inner corner touches the gap line
                corners[i].transform.position = new Vector3(c.x, c.y, 0f);
                var col = corners[i].color;
                col.a = alpha;
                corners[i].color = col;
            }
        }

        void SetEnabled(bool on)
        {
            foreach (var c in corners) if (c != null && c.enabled != on) c.enabled = on;
        }
    }
}
