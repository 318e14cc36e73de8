/*
 * Tests how BlockQueue deals pieces and how SpawnTable weights shapes and materials. The queue
 * tests draw long runs of pieces through Deal and check them for a fixed deal per seed, a plain
 * opening, hard-piece spacing, regular breathers and mercy after TriggerMercy. The table tests
 * check weights at chosen heights and days against worked values, then sample PickMaterial many
 * times to check the cases it must never return.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace StackUp.Tests
{
    public class QueueAndTableTests
    {
        /// <summary>
        /// Each call builds and resets its own queue, so two calls with the same arguments start
        /// from the same state; the height stays fixed for every draw.
        /// </summary>
        static List<BlockKind> Deal(int seed, RunModifier mod, float height, int n)
        {
            var q = new BlockQueue();
            q.Reset(seed, mod);
            return Enumerable.Range(0, n).Select(_ => q.Next(height)).ToList();
        }

        [Fact]
        public void A_seed_deals_the_same_pieces_and_the_run_opens_with_plain_I_and_O()
        {
            Assert.Equal(Deal(42, RunModifier.CalmDay, 80f, 60), Deal(42, RunModifier.CalmDay, 80f, 60));
            Assert.NotEqual(Deal(42, RunModifier.CalmDay, 80f, 60), Deal(43, RunModifier.CalmDay, 80f, 60));
            foreach (var seed in new[] { 1, 7, 99 })
                Assert.All(Deal(seed, RunModifier.StickyDay, 200f, 3), k => Assert.True(k.mat == Mat.Plain && (k.shape == ShapeId.I || k.shape == ShapeId.O)));
        }

        [Fact]
        public void Pieces_never_come_hard_after_hard_and_a_breather_follows_three_others()
        {
            foreach (var seed in new[] { 3, 11, 2024, 555 })
            {
                var dealt = Deal(seed, RunModifier.SlipperyDay, 170f, 300);
                for (int i = 1; i < dealt.Count; i++)
                    Assert.False(dealt[i - 1].IsHard && dealt[i].IsHard, $"seed {seed}: {dealt[i - 1]} then {dealt[i]}");
                // Each window of four pieces from index i to i + 3, starting at the fourth piece,
                // must hold a breather; the first three pieces are left out.
                for (int i = 3; i + 3 < dealt.Count; i++)
                    Assert.Contains(dealt.Skip(i).Take(4), k => k.IsBreather);
                Assert.All(dealt, k => Assert.True(k.IsValid));
            }
        }

        [Fact]
        public void Mercy_after_a_collapse_hands_out_easy_plain_pieces()
        {
            var q = new BlockQueue();
            q.Reset(5, RunModifier.CalmDay);
            // Ten draws move the queue past its opening pieces before mercy starts.
            for (int i = 0; i < 10; i++) q.Next(150f);
            q.TriggerMercy(3);
            var easy = new[] { ShapeId.I, ShapeId.O, ShapeId.T };
            for (int i = 0; i < 3; i++)
            {
                var k = q.Next(150f);
                Assert.True(k.mat == Mat.Plain && easy.Contains(k.shape), k.ToString());
            }
        }

        [Fact]
        public void Shapes_and_materials_unlock_by_height_and_the_day_changes_them()
        {
            Assert.Equal(0f, SpawnTable.ShapeWeight(ShapeId.T, 9.9f));
            // T weighs 0 at 9.9 but 0.5 at 17.5, so it unlocks somewhere between those heights.
            Assert.Equal(0.5f, SpawnTable.ShapeWeight(ShapeId.T, 17.5f), 3);
            Assert.Equal(0.15f, SpawnTable.ShapeWeight(ShapeId.S, 45f), 3);
            Assert.Equal(1f, SpawnTable.ShapeWeight(ShapeId.L, 40f));

            Assert.Equal(0f, SpawnTable.MaterialWeight(Mat.Tofu, 2f, RunModifier.CalmDay));
            // Expected value is 2 × 45 × 0.3 = 27.
            Assert.Equal(2f * 45f * 0.3f, SpawnTable.MaterialWeight(Mat.Tofu, 0f, RunModifier.StickyDay), 3);
            Assert.Equal(0f, SpawnTable.MaterialWeight(Mat.Ice, 50f, RunModifier.CalmDay));
            Assert.Equal(2f * 26f * 0.3f, SpawnTable.MaterialWeight(Mat.Ice, 35f, RunModifier.SlipperyDay), 3);
            // Ice weighs 0 at 50 on CalmDay but 26 × 0.5 = 13 at 69.
            Assert.Equal(26f * 0.5f, SpawnTable.MaterialWeight(Mat.Ice, 69f, RunModifier.CalmDay), 3);
            Assert.Equal(60f, SpawnTable.MaterialWeight(Mat.Plain, 40f, RunModifier.CalmDay));

            var rng = new System.Random(8);
            for (int i = 0; i < 200; i++)
            {
                // 200 draws with fresh random values each time: with the flag false an S never
                // gets Ice or Stone, and with it true a T never becomes hard.
                Assert.False(SpawnTable.PickMaterial(150f, RunModifier.CalmDay, rng, false, ShapeId.S) is Mat m && (m == Mat.Ice || m == Mat.Stone));
                Assert.False(new BlockKind(ShapeId.T, SpawnTable.PickMaterial(150f, RunModifier.CalmDay, rng, true, ShapeId.T)).IsHard);
            }
            Assert.Equal(SpawnTable.ModifierFromSeed(20261213), SpawnTable.ModifierFromSeed(20261213));
            // A negative seed must still map to a day, here BreezyDay.
            Assert.Equal(RunModifier.BreezyDay, SpawnTable.ModifierFromSeed(-5));
        }
    }
}
