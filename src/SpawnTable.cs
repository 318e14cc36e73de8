    using UnityEngine;

    namespace StackUp
    {
        /// <summary>
        /// Height-gated pool with weights and a daily modifier. No score gating.
        /// </summary>
        public static class SpawnTable
        {
            public const float FadeInMetres = 15f;   // a new shape reaches full weight over this height

            // Materials ramp in after their unlock height rather than appearing at full weight.
            public const float MaterialFadeMetres = 8f;   // at full weight 8m after unlock

            /// <summary>Tiers are unlocked by height so a longer session sees more shapes, with no reference to score.</summary>
            public static float ShapeUnlock(ShapeId s)
            {
                switch (s)
                {
                    case ShapeId.I:
                    case ShapeId.O: return 0;
                    case ShapeId.T: return 10;
                    case ShapeId.L:
                    case ShapeId.J: return 22;
                    default: return 45; // S and Z - the hard ones
                }
            }

            /// <summary>0..1 fade-in so a new shape appears gradually instead of suddenly changing the draw.</summary>
            static float Fade(float height, float unlock)
            {
                // Zero below the unlock, then rising evenly to 1 over FadeInMetres; e.g. T at 17.5
                // m gives 0.5.
                if (height < unlock) return 0f;
                return Mathf.Clamp01((height - unlock) / FadeInMetres);
            }

            /// <summary>
            /// Ramps a material in over the few metres after its unlock instead of turning it on at full weight. It starts at no less than 30% of its weight.
            /// </summary>
            static float MaterialFade(float height, float unlock)
            {
                if (height < unlock) return 0f;
                // Jumps to 0.3 at the unlock and then climbs; e.g. 4 m after unlock gives 0.5, and
                // from 8 m it is 1.
                return Mathf.Max(0.3f, Mathf.Clamp01((height - unlock) / MaterialFadeMetres));
            }

            /// <summary>
            /// Weight of a shape at this height, with the fade-in applied. Zero below its unlock.
            /// </summary>
            public static float ShapeWeight(ShapeId s, float height)
            {
                float u = ShapeUnlock(s);
                if (u <= 0f) return 1f;
                // A shape from its unlock weighs at least 0.15 and reaches 1 after FadeInMetres;
                // below the unlock the weight is 0, so it is left out of the draw.
                return Mathf.Max(0.15f, Fade(height, u)) * (height >= u ? 1f : 0f);
            }

            /// <summary>Weight for a material by height. Tofu/cloud are breathers, Ice/Stone are trouble, Plain is the comfortable middle.</summary>
            public static float MaterialWeight(Mat m, float height, RunModifier mod)
            {
                float w;
                switch (m)
                {
                    case Mat.Plain:
                        // Plain's weight falls in bands by height: 100 below 40 m, 60 below 80 m,
                        // 40 below 120 m, then 30.
                        w = height < 40 ? 100 : height < 80 ? 60 : height < 120 ? 40 : 30; break;
                    case Mat.Tofu:
                        // Sticky day brings tofu in from the start and doubles it.
                        float tu = mod == RunModifier.StickyDay ? 0f : 5f;
                        w = (height < 40 ? 45 : height < 80 ? 36 : height < 120 ? 28 : 22) * MaterialFade(height, tu);
                        if (mod == RunModifier.StickyDay) w *= 2f;
                        break;
                    case Mat.Cloud:
                        w = (height < 80 ? 18 : 16) * MaterialFade(height, 40f); break;
                    case Mat.Ice:
                        // Slippery day brings ice in as early as 35m.
                        float iu = mod == RunModifier.SlipperyDay ? 35f : 65f;
                        // On a slippery day ice starts at 35 m instead of 65 m and its weight
                        // doubles; e.g. at 120 m it is 22 * 1 * 2 = 44.
                        w = (height < 120 ? 26 : 22) * MaterialFade(height, iu);
                        if (mod == RunModifier.SlipperyDay) w *= 2f;
                        break;
                    default:
                        // Stone starts at 22 m, at the same height as L and J.
                        w = 22f * MaterialFade(height, 22f); break; // Stone
                }
                return w;
            }

            /// <summary>
            /// Fills the shapes allowed at this height and their weights.
            /// </summary>
            public static void FillShapeWeights(float height, System.Collections.Generic.List<ShapeId> shapes, System.Collections.Generic.List<float> weights)
            {
                shapes.Clear(); weights.Clear();
                // Only shapes with weight above zero are added, so both lists stay the same
                // length, index by index.
                foreach (var s in Shapes.All) { float w = ShapeWeight(s, height); if (w > 0f) { shapes.Add(s); weights.Add(w); } }
            }

            /// <summary>Pick a material. forbidHard excludes hard blocks so the player gets a breather.</summary>
            public static Mat PickMaterial(float height, RunModifier mod, System.Random rng, bool forbidHard, ShapeId shape)
            {
                float total = 0f;
                var weights = new float[Shapes.AllMats.Length];
                for (int i = 0; i < Shapes.AllMats.Length; i++)
                {
                    var m = Shapes.AllMats[i];
                    var candidate = new BlockKind(shape, m);
                    float w = MaterialWeight(m, height, mod);
                    // Invalid pairs (S or Z in Ice or Stone) are zeroed before the hard check, so
                    // they are never picked even when hard blocks are allowed.
                    if (!candidate.IsValid) w = 0f;
                    if (forbidHard && candidate.IsHard) w = 0f;
                    weights[i] = w;
                    total += w;
                }
                // With every weight zero, for example a hard shape under forbidHard, Plain is the
                // fallback.
                if (total <= 0f) return Mat.Plain;
                float pick = (float)rng.NextDouble() * total;
                for (int i = 0; i < weights.Length; i++)
                {
                    pick -= weights[i];
                    // The weights[i] > 0 check skips zero-weight entries when the roll lands
                    // exactly on a boundary, such as a roll of 0.
                    if (pick <= 0 && weights[i] > 0) return Shapes.AllMats[i];
                }
                return Mat.Plain;
            }

            /// <summary>Calm day, or one of the three other modifiers, picked from the seed so the same seed gives the same day.</summary>
            public static RunModifier ModifierFromSeed(int seed) => (RunModifier)(Mathf.Abs(seed) % 4);

            public static string ModifierName(RunModifier m)
            {
                switch (m)
                {
                    case RunModifier.BreezyDay: return "breezy day";
                    case RunModifier.SlipperyDay: return "slippery day";
                    case RunModifier.StickyDay: return "sticky day";
                    default: return "calm day";
                }
            }
        }
    }
