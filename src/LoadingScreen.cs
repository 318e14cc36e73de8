using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StackUp
{
    /// <summary>The clouds bar grows with a ~0.8s minimum, one tip a run
    /// with no repeats, then press any key (first launch only). Runs as a coroutine
    /// that completes when play is allowed.</summary>
    public class LoadingScreen : MonoBehaviour
    {
        /// <summary>
        /// Dots light in a repeating 0, 1, 2, 3 count.
        /// </summary>
        public Image[] dots;        // 4 dots animated at 0.4s
        public Image barFill;       // fill it, do not scale the panel
        public TMP_Text tipText;
        public GameObject pressKeyPrompt;

        public float minimumSeconds = 0.8f;
        public float easeSeconds = 0.3f;
        public float dotStep = 0.4f;

        static readonly string[] tips =
        {
            "slow down near the top. a calm tower sways less.",
            "press f with no direction to calm a wobbling block.",
            "hold shift to drift slowly while you line up a drop.",
            "perfect placements give your breath back.",
            "tofu softens stone. stone pops clouds.",
            "ice turns sticky after two quiet seconds.",
            "rubble stays on the ground, so don't panic."
        };
        static int lastTip = -1;

        public IEnumerator Run()
        {
            int tip;
            // Avoids repeating the previous run's tip; the static persists across loads within the
            // session.
            do { tip = Random.Range(0, tips.Length); } while (tip == lastTip && tips.Length > 1);
            lastTip = tip;
            if (tipText != null) tipText.text = tips[tip];
            if (pressKeyPrompt != null) pressKeyPrompt.SetActive(false);
            barFill.fillAmount = 0f;

            float t = 0f;
            while (t < minimumSeconds)
            {
                t += Time.unscaledDeltaTime;
                // Holds at 85% during the minimum time, so the final ease always has visible
                // progress to finish.
                float fill = Mathf.Clamp01(t / minimumSeconds) * 0.85f;
                barFill.fillAmount = fill;
                AnimateDots(t);
                yield return null;
            }

            // Eases from wherever the fill stopped to full over easeSeconds.
            float e = 0f, from = barFill.fillAmount;
            while (e < easeSeconds)
            {
                e += Time.unscaledDeltaTime;
                barFill.fillAmount = Mathf.Lerp(from, 1f, Mathf.SmoothStep(0f, 1f, e / easeSeconds));
                AnimateDots(t + e);
                yield return null;
            }
            barFill.fillAmount = 1f;
            AudioManager.Play("sfx_loading_done");

            var save = SaveData.Load();
            if (!save.seenLoadingOnce)
            {
                // first launch only: wait for any key, then never wait again
                if (pressKeyPrompt != null) pressKeyPrompt.SetActive(true);
                yield return null; // not on the same keypress that started the loader
                // Exits only after the press-key wait completes once, so later launches end
                // straight after the bar fills.
                while (!InputReader.AnyKeyPressed())
                {
                    AnimateDots(Time.unscaledTime);
                    yield return null;
                }
                save.seenLoadingOnce = true;
                SaveData.Save(save);
            }
        }

        void AnimateDots(float time)
        {
            int lit = Mathf.FloorToInt(time / dotStep) % 4;
            for (int i = 0; i < dots.Length; i++)
                dots[i].enabled = i < lit;
        }
    }
}
