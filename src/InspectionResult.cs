/*
 * Defines inspection criteria, three inspection outcomes, and a mark pairing an outcome with a
 * height.
 */
using UnityEngine;

namespace StackUp
{
    public enum Criterion
    {
        FlatTop,
        WideStretch,
        TightPack,
        Balanced,
        SlimStretch,
        LightLoad
    }

    public enum InspectionResult { Passed, Noted, Failed }

    public struct InspectionMark
    {
        public float height;
        public InspectionResult result;
    }
}
