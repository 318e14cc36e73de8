using UnityEngine;
using UnityEngine.SceneManagement;

namespace StackUp
{
    // the last run's numbers
    public struct RunResult
    {
        /// <summary>
        /// passed, noted and failed tally inspections by InspectionResult.
        /// </summary>
        public int score;
        public int blocks;
        public int perfects;
        public int bestCombo;
        public int passed;
        public int noted;
        public int failed;
        public float height;
        public bool daily;
    }
}
