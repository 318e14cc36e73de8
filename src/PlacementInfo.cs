/*
 * Holds placement quality grades and the per-placement flags, overlap and tilt.
 */
using UnityEngine;

namespace StackUp
{
    public enum Quality { Miss, Loose, Clean, Perfect }

    public struct PlacementInfo
    {
        public bool onTower;
        public bool clean;
        public bool perfect;
        public bool quickDrop;
        public float overlap;
        public float tilt;
    }
}
