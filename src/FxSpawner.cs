using UnityEngine;

namespace StackUp
{
    public class FxSpawner : MonoBehaviour
    {
        public static FxSpawner I;
        public string sortingLayer = "Fx";

        [Header("Frame sets (drag the 3 or 2 numbered sprites in order)")]
        public Sprite[] dust;
        public Sprite[] sparkle;
        public Sprite[] speedPuff;
        public Sprite[] wobbleMarks;
        public Sprite[] gust;
        public Sprite star;
        public Sprite[] blockBits;

        /// <summary>
        /// Countdowns in seconds; each effect fires once its timer reaches zero or below.
        /// </summary>
        float puffTimer, wobbleTimer;
        /// <summary>
        /// Its parity picks the side, and it also indexes the wobble sprites.
        /// </summary>
        int wobbleIndex;

        void Awake() { I = this; }
        void OnDestroy() { if (I == this) I = null; }

        void OnEnable()
        {
            GameEvents.BlockLanded += OnLanded;
            GameEvents.BlockStable += OnStable;
            GameEvents.Gust += OnGust;
            GameEvents.IceFrosted += OnFrost;
            GameEvents.CloudFaded += OnCloudGone;
            GameEvents.CloudPopped += OnCloudGone;
            GameEvents.BlockDislodged += OnBits;
            GameEvents.BlockLost += OnBits;
        }

        void OnDisable()
        {
            GameEvents.BlockLanded -= OnLanded;
            GameEvents.BlockStable -= OnStable;
            GameEvents.Gust -= OnGust;
            GameEvents.IceFrosted -= OnFrost;
            GameEvents.CloudFaded -= OnCloudGone;
            GameEvents.CloudPopped -= OnCloudGone;
            GameEvents.BlockDislodged -= OnBits;
            GameEvents.BlockLost -= OnBits;
        }

        /// <summary>
        /// Does nothing for null or empty frames. The FrameFlipper keeps its defaults of no loop
        /// and destroyWhenDone, so the object removes itself after frames.Length / fps seconds;
        /// three dust frames at 10 fps last 0.3 s.
        /// </summary>
        public void Play(Sprite[] frames, Vector2 pos, float fps, float scale, bool flipX = false, int order = 10)
        {
            if (frames == null || frames.Length == 0) return;
            var go = new GameObject("fx") { transform = { position = new Vector3(pos.x, pos.y, 0f), localScale = Vector3.one * scale } };
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sortingLayerName = sortingLayer; sr.sortingOrder = order;
            sr.flipX = flipX;
            var f = go.AddComponent<FrameFlipper>();
            f.frames = frames; f.fps = fps;
        }

        void Bits(Vector2 pos, int count)
        {
            if (blockBits == null || blockBits.Length == 0) return;
            for (int i = 0; i < count; i++)
            {
                // Each chip starts within 0.4 units of pos, scaled 0.35 to 0.6, and is drawn at
                // order 9, just under Play's default 10.
                var go = new GameObject("bit") { transform = { position = pos + Random.insideUnitCircle * 0.4f, localScale = Vector3.one * Random.Range(0.35f, 0.6f) } };
                var sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = blockBits[Random.Range(0, blockBits.Length)];
                sr.sortingLayerName = sortingLayer; sr.sortingOrder = 9;
                var bit = go.AddComponent<FxBit>();
                bit.velocity = new Vector2(Random.Range(-2.5f, 2.5f), Random.Range(1f, 4f));
                bit.spin = Random.Range(-360f, 360f);
            }
        }

        void OnLanded(Block b, float vel)
        {
            var wb = b.WorldBounds;
            Play(dust, new Vector2(wb.center.x, wb.min.y + 0.1f), 10f, 1f, false, 10);
            // Stone blocks also throw three chips from their bottom centre.
            if (b.kind.mat == Mat.Stone) Bits(new Vector2(wb.center.x, wb.min.y), 3);
        }

        void OnStable(Block b, PlacementInfo p)
        {
            // Only perfect placements get the sparkle and star. The star is a one-frame clip at 3
            // fps, so it lasts a third of a second.
            if (!p.perfect) return;
            var wb = b.WorldBounds;
            Play(sparkle, wb.center, 10f, 1.2f, false, 10);
            if (star != null) Play(new[] { star }, new Vector2(wb.center.x, wb.max.y + 0.4f), 3f, 0.8f, false, 10);
        }

        void OnGust(GustKind k, int dir, Block target)
        {
            if (target == null) return;
            // The gust art is mirrored for negative directions and drawn at order 11, above the
            // other effects.
            Play(gust, target.WorldBounds.center, 12f, 1.4f, dir < 0, 11);
        }

        void OnFrost(Block b) { Play(sparkle, b.WorldBounds.center, 10f, 0.8f, false, 10); }
        void OnCloudGone(Block b) { Play(dust, b.WorldBounds.center, 8f, 1.4f, false, 10); }
        /// <summary>
        /// Dislodged and lost blocks both throw four chips from their centre.
        /// </summary>
        void OnBits(Block b) { Bits(b.WorldBounds.center, 4); }

        void Update()
        {
            // puffs behind the mover while the sway rush is on
            var mover = TofupiMover.I;
            if (mover != null)
            {
                // This timer counts down only while a mover exists.
                puffTimer -= Time.deltaTime;
                if (SwaySystem.I != null && SwaySystem.I.Rushing && puffTimer <= 0f)
                {
                    // A 0.14 s interval gives about seven puffs a second.
                    puffTimer = 0.14f;
                    // The puff sits 1.6 units behind the facing direction and 0.5 up, and is
                    // mirrored when facing left.
                    var back = (Vector2)mover.transform.position + new Vector2(-mover.FacingDir * 1.6f, 0.5f);
                    Play(speedPuff, back, 10f, 1f, mover.FacingDir < 0, 10);
                }
            }

            // wobble marks beside the tower while it is not calm
            wobbleTimer -= Time.deltaTime;
            // The timer keeps falling while calm, so the first mark after calm ends appears at
            // once.
            if (SwaySystem.I != null && !SwaySystem.I.IsCalm && wobbleTimer <= 0f && TowerManager.I != null)
            {
                wobbleTimer = 0.45f;
                wobbleIndex++;
                // Odd counts go right and even counts go left, at a fixed world x of ±2.4 and one
                // unit below TowerTop.
                float side = wobbleIndex % 2 == 0 ? -1f : 1f;
                var pos = new Vector2(side * 2.4f, TowerManager.I.TowerTop - 1f);
                if (wobbleMarks != null && wobbleMarks.Length > 0)
                    Play(new[] { wobbleMarks[wobbleIndex % wobbleMarks.Length] }, pos, 2f, 1f, side < 0, 10);
            }
        }
    }
}
