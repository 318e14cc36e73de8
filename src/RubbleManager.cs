using System.Collections.Generic;
using UnityEngine;

namespace StackUp
{
    /// Caps the rubble pile near the ground. Once it holds more pieces than
    /// the configured count, the oldest ones fade out so the arena stays
    /// readable.
    public class RubbleManager : MonoBehaviour
    {
        private float timer;
        private readonly List<Block> pile = new List<Block>();

        private void Update()
        {
            timer += Time.deltaTime;
            // The pile is scanned only every half second, not every frame.
            if (timer < 0.5f || TowerManager.I == null) return;
            timer = 0f;

            GameConfig cfg = GameConfig.I;
            float limit = TowerManager.I.groundTop + cfg.rubbleZoneHeight;

            pile.Clear();
            foreach (Block b in TowerManager.I.AllBlocks)
            {
                if (b == null || b.IsDying || b.state != BlockState.Rubble) continue;
                if (b.Body.position.y > limit) continue;    // launched, not rubble
                pile.Add(b);
            }
            if (pile.Count <= cfg.rubbleKeep) return;

            // Sorted oldest first, so the pieces past the limit that fade are the ones that became
            // rubble earliest.
            pile.Sort((a, b) => a.RubbleSince.CompareTo(b.RubbleSince));
            int overflow = pile.Count - cfg.rubbleKeep;
            for (int i = 0; i < overflow; i++)
                pile[i].FadeOutAndDestroy(cfg.rubbleFade, false);
        }
    }
}
