    using System.Collections.Generic;
    using UnityEngine;

    namespace StackUp
    {
        /// <summary>Per-material feel: weight, grip and damping. Soft numbers live in GameConfig; this holds the fixed properties.</summary>
        public static class MatPhysics
        {
            public const float GripBonus = 0.2f;
            public static float MassPerCell(Mat m)
            {
                switch (m) { case Mat.Tofu: return 0.8f; case Mat.Cloud: return 0.35f; case Mat.Ice: return 1f; case Mat.Stone: return 2.2f; default: return 1f; }
            }
            /// <summary>
            /// Ice is slippery until it has frosted, after which it grips.
            /// </summary>
            public static float Friction(Mat m, bool frosted)
            {
                switch (m)
                {
                    case Mat.Tofu: return 1.6f;
                    case Mat.Cloud: return 0.8f;
                    case Mat.Ice: return frosted ? 0.9f : 0.05f;
                    case Mat.Stone: return 1.2f;
                    default: return 1f;
                }
            }

            /// <summary>Extra damping while lying on the tower.</summary>
            public static float SettleLinearDamping(Mat m) { switch (m) { case Mat.Tofu: return 0.6f; case Mat.Stone: return 0.3f; default: return 0f; } }
            public static float SettleAngularDamping(Mat m) { switch (m) { case Mat.Tofu: return 1.6f; case Mat.Stone: return 1f; default: return 0.4f; } }

            /// <summary>Friction-only material for a block that is gripped to the tower. Restitution 0 prevents a kiss from reading as a bounce, and it is shared rather than allocated per block.</summary>
            public static PhysicsMaterial2D GripMaterial(float friction)
            {
                // The friction is rounded to two decimals in the key, so values that differ only
                // past that share one material; e.g. 3.001 and 3.004 both use "grip_3.00".
                string key = "grip_" + friction.ToString("0.00");
                if (!cache.TryGetValue(key, out var m))
                {
                    m = new PhysicsMaterial2D(key) { friction = friction, bounciness = 0f };
                    cache[key] = m;
                }
                return m;
            }
            /// <summary>
            /// Grip and per-material entries share this cache; their keys cannot clash because grip
            /// keys start with "grip_".
            /// </summary>
            static readonly Dictionary<string, PhysicsMaterial2D> cache = new Dictionary<string, PhysicsMaterial2D>();
            /// <summary>Clear the material cache on load, so no stale entry points at a destroyed object.</summary>
            [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
            static void ResetStatics() { cache.Clear(); }

            /// <summary>PhysicsMaterial2D instances are cached per material so every block of a kind shares one asset.</summary>
            public static PhysicsMaterial2D Get(Mat m, bool frosted)
            {
                // Ice has two entries, plain and frosted, because the friction differs; the "_f"
                // suffix is added for other materials too, though their friction does not change.
                string key = m.ToString() + (frosted ? "_f" : "");
                if (!cache.TryGetValue(key, out var pm))
                {
                    // Only Cloud gets a little bounce; everything else lands dead.
                    pm = new PhysicsMaterial2D(key) { friction = Friction(m, frosted), bounciness = m == Mat.Cloud ? 0.05f : 0f };
                    cache[key] = pm;
                }
                return pm;
            }
        }
    }
