    /*
     * Pairs a shape with a material and classifies the pair as hard, as a breather, or as invalid
     * when S or Z is combined with Ice or Stone.
     */
    namespace StackUp
    {
        public enum ShapeId { I, O, T, L, J, S, Z }
        public enum Mat { Plain, Tofu, Cloud, Ice, Stone }

        public struct BlockKind
        {
            public ShapeId shape;
            public Mat mat;

            public BlockKind(ShapeId s, Mat m) { shape = s; mat = m; }

            public bool IsHard => shape == ShapeId.S || shape == ShapeId.Z || mat == Mat.Ice || mat == Mat.Stone;
            public bool IsBreather => (mat == Mat.Plain || mat == Mat.Tofu) && (shape == ShapeId.I || shape == ShapeId.O || shape == ShapeId.T);
            /// <summary>
            /// Whenever this is false, both conditions of IsHard also hold, so every invalid kind
            /// would count as hard too.
            /// </summary>
            public bool IsValid => !((shape == ShapeId.S || shape == ShapeId.Z) && (mat == Mat.Ice || mat == Mat.Stone));
            public override string ToString() => $"{shape}/{mat}";
        }
    }
