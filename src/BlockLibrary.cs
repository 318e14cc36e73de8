/*
 * Maps each shape and material pair to sprite variants kept in a serialized list of entries. Find
 * builds a dictionary from that list on first use, and OnEnable clears it so the next Find
 * rebuilds it. Pick chooses a random variant and falls back to the Plain material, while First
 * returns the first variant.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StackUp
{
    /// Table: shape x material -> sprite variants.
    [CreateAssetMenu(menuName = "Stack Up/Block Library", fileName = "BlockLibrary")]
    public class BlockLibrary : ScriptableObject
    {
        [System.Serializable]
        public class Entry
        {
            public ShapeId shape;
            public Mat mat;
            public Sprite[] variants = new Sprite[0];
        }

        public List<Entry> entries = new List<Entry>();
        private Dictionary<(ShapeId, Mat), Entry> lookup;

        private void BuildLookup()
        {
            lookup = new Dictionary<(ShapeId, Mat), Entry>();
            // A duplicate shape and material pair does not throw: the later entry in the list
            // replaces the earlier one.
            foreach (var e in entries) lookup[(e.shape, e.mat)] = e;
        }

        private void OnEnable() => lookup = null;

        public Entry Find(ShapeId s, Mat m)
        {
            if (lookup == null) BuildLookup();
            lookup.TryGetValue((s, m), out var e);
            return e;
        }

        public Sprite Pick(ShapeId s, Mat m, System.Random rng)
        {
            var e = Find(s, m);
            // A missing or empty entry falls back to the same shape in Plain; if that is also
            // empty, Pick returns null.
            if (e == null || e.variants == null || e.variants.Length == 0) e = Find(s, Mat.Plain);
            if (e == null || e.variants == null || e.variants.Length == 0) return null;
            // A seeded rng makes the pick reproducible; without one the choice comes from Unity's
            // global Random.
            int i = rng != null ? rng.Next(e.variants.Length) : Random.Range(0, e.variants.Length);
            return e.variants[i];
        }

        /// Clean version of the same shape (hint arrows, UI).
        public Sprite First(ShapeId s, Mat m)
        {
            var e = Find(s, m);
            // Unlike Pick, this tries no Plain fallback.
            return (e != null && e.variants != null && e.variants.Length > 0) ? e.variants[0] : null;
        }
    }
}
