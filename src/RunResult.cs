/*
 * Totals for score, blocks, perfects, best combo, inspection tallies, reached height and whether
 * the run was daily.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StackUp
{
    // the last run's numbers
    public struct RunResult
    {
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
