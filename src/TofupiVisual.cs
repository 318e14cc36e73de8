/*
 * Animates a sprite's pose every LateUpdate by summing layered effects onto its starting local
 * position, rotation and scale. The layers are a two-sine hover bob, a spring lean driven by the
 * mover's velocity, a roll from tower sway, breathing scale, short kick animations and a decaying
 * shake. Game events (combo, gust, drop, collapse) only queue kicks or set timers; LateUpdate ages
 * and sums them. The shown sprite follows an expression chosen by priority with a minimum hold,
 * unless overrideSprite is set.
 */
using UnityEngine;

namespace StackUp
{
    public class TofupiVisual : MonoBehaviour
    {
        [Header("Hover")]
        public float bobA = 0.08f;
        public float bobAPeriod = 2.4f;
        public float bobB = 0.03f;
        public float bobBPeriod = 3.7f;
        public float bobAtTopSpeed = 0.6f;

        [Header("Lean")]
        public float maxLean = 8f;
        public float leanSettle = 0.25f;
        public float leanOvershoot = 0.15f;
        public float swayRoll = 3f;
        public float maxTilt = 10f;

        [Header("Breathing")]
        public float breathAmount = 0.015f;
        public float breathPeriod = 3f;

        [Header("Expressions")]
        public float minHold = 0.4f;
        public float pointTime = 0.4f;

        [Header("Sprites")]
        public SpriteRenderer sr;
        public Sprite normal, excite, point;
        [System.NonSerialized] public Sprite overrideSprite; // menu mascot drives this

        // external scale (title screen pop-in)
        [System.NonSerialized] public float externalScale = 1f;

        /// <summary>
        /// A kick rises from 0 to full over attack seconds and falls back over release seconds. Its
        /// offset, angle and scale are weighted by that envelope, and it is dropped once both
        /// periods have elapsed.
        /// </summary>
        struct Kick
        {
            public float t, attack, release;
            public Vector2 offset;
            public float angle, scale;
            public bool Alive { get { return t < attack + release; } }
        }
        readonly System.Collections.Generic.List<Kick> kicks = new System.Collections.Generic.List<Kick>();

        Expression current = Expression.Normal;
        /// <summary>
        /// exprSince starts well in the past, so the first expression change is not held back by
        /// minHold.
        /// </summary>
        float exprSince = -10f, pointUntil;
        bool pointMirror;
        float lean, leanVel;
        float shakeUntil, shakeStrength;
        Vector3 baseScale = Vector3.one, basePos;
        float seed;

        void Awake()
        {
            if (sr == null) sr = GetComponent<SpriteRenderer>();
            baseScale = transform.localScale;
            basePos = transform.localPosition;
            seed = Random.value * 10f; // desync the tofus
        }

        void OnEnable()
        {
            GameEvents.ComboChanged += OnCombo;
            GameEvents.Gust += OnGust;
            GameEvents.BlockDropped += OnDrop;
            GameEvents.Collapse += OnCollapse;
        }
        void OnDisable()
        {
            GameEvents.ComboChanged -= OnCombo;
            GameEvents.Gust -= OnGust;
            GameEvents.BlockDropped -= OnDrop;
            GameEvents.Collapse -= OnCollapse;
        }

        void AddKick(float attack, float release, Vector2 offset, float angle, float scale)
        {
            kicks.Add(new Kick { t = 0f, attack = attack, release = release, offset = offset, angle = angle, scale = scale });
        }

        void OnCombo(int combo, float mult)
        {
            // Reacts only at a multiplier of 1.5 or more. The first such combo gives a hop plus a
            // 0.4 s shake; later ones while already excited give only a small scale pulse.
            if (mult >= 1.5f && combo > 0)
            {
                if (current != Expression.Excite)
                {
                    AddKick(0.09f, 0.09f, new Vector2(0f, 0.1f), 0f, 0.08f); // hop
                    shakeUntil = Time.time + 0.4f; shakeStrength = 1.5f;
                }
                else
                    AddKick(0.09f, 0.09f, Vector2.zero, 0f, 0.04f); // small scale pulse
            }
        }

        void OnGust(GustKind kind, int dir, Block target)
        {
            pointUntil = Time.time + pointTime;
            pointMirror = (dir < 0);
            // Push kicks slide toward dir and tilt against it; a dir of 0 counts as 1, so the kick
            // slides right and tilts -4 degrees.
            if (kind == GustKind.Push)
                AddKick(0.08f, 0.25f, new Vector2(0.12f * (dir == 0 ? 1 : dir), 0f), -4f * (dir == 0 ? 1 : dir), 0f);
            else
                AddKick(0.08f, 0.25f, new Vector2(0f, -0.06f), 0f, 0f); // squash
        }

        void OnDrop(Block b) { AddKick(0.05f, 0.1f, new Vector2(0f, -0.05f), 0f, 0f); }

        void OnCollapse(float metres)
        {
            // The collapse tilt is 6 degrees against the mover's facing direction; with no mover,
            // d is -1, giving -6 degrees.
            float d = TofupiMover.I != null ? -TofupiMover.I.FacingDir : -1f;
            AddKick(0.08f, 0.35f, new Vector2(0f, 0.15f), 6f * d, 0f);
        }

        // ---- expression logic: every cause returns to normal ----

        Expression Wanted()
        {
            if (Time.time < pointUntil) return Expression.Point;
            if (ScoreSystem.I != null && ScoreSystem.I.Multiplier >= 1.5f) return Expression.Excite;
            return Expression.Normal;
        }

        void UpdateExpression()
        {
            var want = Wanted();
            if (want != current)
            {
                // enter points immediately; otherwise respect the minimum hold
                if (want == Expression.Point || Time.time - exprSince >= minHold)
                {
                    current = want;
                    exprSince = Time.time;
                }
            }
            // The override sprite wins over the expression, but the expression state above keeps
            // updating, so it is current when the override is cleared.
            if (overrideSprite != null)
            {
                sr.sprite = overrideSprite;
                sr.flipX = false;
                return;
            }
            sr.sprite = current == Expression.Excite ? excite : current == Expression.Point ? point : normal;
            sr.flipX = current == Expression.Point && pointMirror;
        }

        static float Ease(float x)
        {
            x = Mathf.Clamp01(x);
            // Quadratic ease-out with input clamped to 0..1; for example, 0.5 maps to 0.75.
            return 1f - (1f - x) * (1f - x);
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            float t = Time.time + seed;
            var m = TofupiMover.I;
            float speedFrac = m != null ? Mathf.Clamp01(m.SpeedFraction) : 0f;
            float velocity = m != null ? m.Velocity : 0f;

            UpdateExpression();

            // ---- hover bob (two-sine layering), quieter at top speed ----
            float bob = bobA * Mathf.Sin(t * Mathf.PI * 2f / bobAPeriod)
                      + bobB * Mathf.Sin(t * Mathf.PI * 2f / bobBPeriod);
            // At full speed the bob shrinks to bobAtTopSpeed of its size, 60% with the field's
            // initial value.
            bob *= Mathf.Lerp(1f, bobAtTopSpeed, speedFrac);

            // ---- lean: target from velocity, then sway adds a roll ----
            float target = -(velocity / GameConfig.I.topSpeed) * maxLean;

            // spring toward target
            float zeta = 0.52f;
            // With damping 0.52 and a settle time of 0.25 s, omega is 4 / 0.13, about 30.8 rad/s.
            float omega = 4f / (zeta * leanSettle);
            // The spring is stepped in slices of at most 4 ms to stay stable on long frames. A
            // 16.7 ms frame runs 5 steps of about 3.3 ms, and a zero dt runs none.
            int subs = Mathf.CeilToInt(dt / 0.004f);
            float sub = dt / Mathf.Max(1, subs);
            for (int i = 0; i < subs; i++)
            {
                float a = omega * omega * (target - lean) - 2f * zeta * omega * leanVel;
                leanVel += a * sub;
                lean += leanVel * sub;
            }

            float swayRollNow = SwaySystem.I != null
                ? SwaySystem.I.Swing * SwaySystem.I.Normalized * swayRoll : 0f;

            // ---- breathing ----
            float breath = 1f + breathAmount * Mathf.Sin(t * Mathf.PI * 2f / breathPeriod);

            // ---- kicks ----
            Vector2 kickOffset = Vector2.zero;
            float kickAngle = 0f, kickScale = 0f;
            // Iterating backwards lets expired kicks be removed without skipping the next one.
            for (int i = kicks.Count - 1; i >= 0; i--)
            {
                // Kick is a struct, so the aged copy must be written back to the list at the end
                // of the loop.
                var k = kicks[i]; k.t += dt;
                if (!k.Alive) { kicks.RemoveAt(i); continue; }
                float f = k.t < k.attack ? Ease(k.t / k.attack) : 1f - Ease((k.t - k.attack) / k.release);
                kickOffset += k.offset * f;
                kickAngle += k.angle * f;
                kickScale += k.scale * f;
                kicks[i] = k;
            }

            // shake (decaying sine)
            float shakeNow = 0f;
            if (Time.time < shakeUntil)
            {
                // The shake is a 7 Hz sine in degrees whose amplitude falls linearly to zero over
                // its last 0.4 s.
                shakeNow = shakeStrength * Mathf.Sin(Time.time * Mathf.PI * 2f * 7f)
                           * Mathf.Clamp01((shakeUntil - Time.time) / 0.4f);
            }

            // Only lean plus sway roll is limited to maxTilt; the kick angle and shake are added
            // after the clamp.
            float tilt = Mathf.Clamp(lean + swayRollNow, -maxTilt, maxTilt) + kickAngle + shakeNow;

            transform.localPosition = basePos + new Vector3(kickOffset.x, bob + kickOffset.y, 0f);
            transform.localRotation = Quaternion.Euler(0f, 0f, tilt);
            transform.localScale = baseScale * ((breath + kickScale) * externalScale);
        }

        public void ResetPose()
        {
            // Clears kicks, lean and expression; the shake timer and override sprite are left as
            // they are.
            kicks.Clear();
            lean = 0f; leanVel = 0f;
            current = Expression.Normal; pointUntil = 0f;
        }
    }
}
