using System.Collections.Generic;

namespace StackUp
{
    /// Deals upcoming blocks: a lookahead queue fed from a shape bag, with easy
    /// mercy pieces on request and a breather piece every few blocks.
    public class BlockQueue
    {
        private readonly List<BlockKind> ahead = new List<BlockKind>();
        private readonly List<ShapeId> bag = new List<ShapeId>();
        private System.Random rng;
        private RunModifier modifier;
        private int produced;
        private int mercyLeft;
        private bool lastWasHard;
        private int sinceBreather;

        public const int Lookahead = 3;

        public System.Random Rng => rng;

        public void Reset(int seed, RunModifier mod)
        {
            rng = new System.Random(seed);
            modifier = mod;
            ahead.Clear(); bag.Clear();
            produced = 0; mercyLeft = 0; lastWasHard = false; sinceBreather = 0;
        }

        public void TriggerMercy(int count)
        {
            mercyLeft = count;
            // Cleared pieces are regenerated lazily; PushFront entries are lost too.
            ahead.Clear();            // drop the queued pieces so the mercy pieces come next
            lastWasHard = false;
            sinceBreather = 0;
        }

        public void PushFront(BlockKind k) => ahead.Insert(0, k);

        public BlockKind Peek(int i, float height)
        {
            while (ahead.Count <= i) ahead.Add(Generate(height));
            return ahead[i];
        }

        public BlockKind Next(float height)
        {
            while (ahead.Count < Lookahead) ahead.Add(Generate(height));
            var k = ahead[0];
            ahead.RemoveAt(0);
            // Refilling after each take keeps the lookahead full using the height at draw time.
            ahead.Add(Generate(height));
            return k;
        }

        private BlockKind Generate(float height)
        {
            BlockKind k;
            // The opening pieces win over mercy and breathers, and still count toward produced and
            // sinceBreather.
            if (produced < 3)
            {
                // First pieces of the run are familiar ones
                k = new BlockKind(rng.Next(2) == 0 ? ShapeId.I : ShapeId.O, Mat.Plain);
            }
            else if (mercyLeft > 0)
            {
                mercyLeft--;
                var safe = new[] { ShapeId.I, ShapeId.O, ShapeId.T };
                k = new BlockKind(safe[rng.Next(safe.Length)], Mat.Plain);
            }
            else if (sinceBreather >= 3)
            {
                // A weak piece every few blocks: breathing room, not a dead hand,
                // and never two hard pieces back to back.
                var easy = new[] { ShapeId.I, ShapeId.O, ShapeId.T };
                var easyShape = easy[rng.Next(easy.Length)];
                k = new BlockKind(easyShape, rng.Next(2) == 0 ? Mat.Plain : Mat.Tofu);
                // Tofu is swapped out where the spawn table gives it no weight at this height and
                // modifier.
                if (SpawnTable.MaterialWeight(Mat.Tofu, height, modifier) <= 0f) k.mat = Mat.Plain;
            }
            else
            {
                var shape = DrawShape(height, lastWasHard);
                var mat   = SpawnTable.PickMaterial(height, modifier, rng, lastWasHard, shape);
                k = new BlockKind(shape, mat);
                if (lastWasHard && k.IsHard)    // no hard hand after a hard hand
                {
                    // One redraw with S and Z banned; the material can still make the piece hard.
                    shape = DrawShape(height, avoidHardShapes: true);
                    k = new BlockKind(shape, SpawnTable.PickMaterial(height, modifier, rng, true, shape));
                }
            }
            produced++;
            lastWasHard = k.IsHard;
            // sinceBreather counts pieces since the last breather, so a breather piece resets the
            // count.
            sinceBreather = k.IsBreather ? 0 : sinceBreather + 1;
            return k;
        }

        /// Draws from the shape bag, refilling it when empty. When hard shapes are banned
        /// and only hard ones remain, the bag is discarded and redrawn.
        /// Never more than 3 rounds: falls back to O.
        private ShapeId DrawShape(float height, bool avoidHardShapes)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (bag.Count == 0) RefillBag(height);
                for (int i = 0; i < bag.Count; i++)
                {
                    var s = bag[i];
                    if (avoidHardShapes && (s == ShapeId.S || s == ShapeId.Z)) continue;
                    bag.RemoveAt(i);
                    return s;
                }
                // Rest of the bag is all hard shapes while one is banned: discard and redraw.
                if (avoidHardShapes) bag.Clear();
            }
            return ShapeId.O;
        }

        private readonly List<ShapeId> tmpShapes = new List<ShapeId>();
        private readonly List<float> tmpWeights = new List<float>();

        /// Weighted inclusion: each shape joins the bag if its weight is at least 1,
        /// otherwise with probability weight + 0.35. The bag is then shuffled.
        private void RefillBag(float height)
        {
            SpawnTable.FillShapeWeights(height, tmpShapes, tmpWeights);
            var slot = new List<ShapeId>();
            // Rolled even for weight<=0: a 0-weight skip would shift the rng stream
            // of every other entry, and determinism is part of the contract.
            for (int i = 0; i < tmpShapes.Count; i++)
            {
                float p = tmpWeights[i];
                // Each entry draws exactly one NextDouble, so for example a weight of 0.3 joins
                // with chance 0.65.
                if (p >= 1f || rng.NextDouble() < p + 0.35f) slot.Add(tmpShapes[i]);
            }
            if (slot.Count == 0) slot.Add(ShapeId.O);   // never hand the player a dead bag
            // A Fisher–Yates shuffle driven by the seeded rng, so bag order is reproducible.
            for (int i = slot.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                var t = slot[i]; slot[i] = slot[j]; slot[j] = t;
            }
            bag.AddRange(slot);
        }
    }
}
