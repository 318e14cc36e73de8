/*
 * Sets wind strength and direction from tower height and Perlin noise. Base strength eases toward
 * 0 to 1 across a height band that run modifiers move, changing at most 0.25 per second. A slow
 * noise gust sets the direction and scales the strength. TofupiMover reads Strength and Direction,
 * and CurrentAccel scales the signed value by windMaxAccel.
 */
using UnityEngine;

namespace StackUp
{
    public class WindSystem : MonoBehaviour
    {
        public static WindSystem I;

        public RunModifier modifier;

        public float Strength { get; private set; }
        public float Direction { get; private set; } = 1f;
        public float Signed => Strength * Direction;
        public float CurrentAccel => Signed * GameConfig.I.windMaxAccel;

        float seed;
        float baseStrength;

        void Awake()
        {
            I = this;
            seed = UnityEngine.Random.value * 100f;
        }
        void OnDestroy() { if (I == this) I = null; }

        public void ResetWind(RunModifier mod)
        {
            modifier = mod;
            Strength = 0f;
            baseStrength = 0f;
            seed = UnityEngine.Random.value * 100f;
        }

        void Update()
        {
            var c = GameConfig.I;
            float height = TowerManager.I != null ? TowerManager.I.Height : 0f;
            float from = c.windStart, to = c.windCapHeight;
            // BreezyDay uses a fixed 100–160 band; FullSend shifts the configured band 40 higher.
            if (modifier == RunModifier.BreezyDay) { from = 100f; to = 160f; }
            else if (modifier == RunModifier.FullSend) { from += 40f; to += 40f; }

            float target = Mathf.Clamp01(Mathf.InverseLerp(from, to, height));
            baseStrength = Mathf.MoveTowards(baseStrength, target, 0.25f * Time.deltaTime);

            // Noise mapped to -1..1, drifting slowly over time; the seed is re-rolled each run.
            float gust = Mathf.PerlinNoise(Time.time * 0.04f, seed) * 2f - 1f;
            Direction = gust >= 0f ? 1f : -1f;
            // With base 0.5 and gust -0.1, direction is -1 and the factor is 0.5, giving 0.25; the
            // factor never drops below 0.2 and reaches 1 once |gust| is about 0.27.
            Strength = baseStrength * Mathf.Clamp01(Mathf.Abs(gust) * 3f + 0.2f);
        }
    }
}
