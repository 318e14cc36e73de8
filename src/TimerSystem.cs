/*
 * A countdown clock for the run. Update only counts down while Running is true, and other code
 * sets that flag. It raises the low-time event once per dip below the warning line. At zero it
 * clamps, stops and fires Expired once. Add grants bonus seconds, capped at maxTime, and reports
 * them for popups.
 */
using System;
using UnityEngine;

namespace StackUp
{
    public class TimerSystem : MonoBehaviour
    {
        public static TimerSystem I;
        public event Action Expired;

        public float Remaining { get; private set; }
        public bool Running { get; set; }
        public bool IsLow => Remaining <= GameConfig.I.lowTimeWarning;

        bool warned;
        int lastTickSecond = -1;

        void Awake() => I = this;
        void OnDestroy() { if (I == this) I = null; }

        public void ResetTimer()
        {
            Remaining = GameConfig.I.startTime;
            Running = false;
            warned = false;
            lastTickSecond = -1;
        }

        public void Add(float seconds, string popupKey)
        {
            var c = GameConfig.I;
            // With maxTime 60, 58 s remaining and a 5 s bonus, the result is 60, but the event
            // still reports 5.
            Remaining = Mathf.Min(c.maxTime, Remaining + seconds);
            if (Remaining > c.lowTimeWarning)
            {
                warned = false; // earned time earns the warning back
            }
            GameEvents.RaiseTimeBonus(seconds, popupKey);
        }

        void Update()
        {
            if (!Running) return;
            var c = GameConfig.I;
            Remaining -= Time.deltaTime;
            // The warned flag keeps the low-time event from firing every frame below the line.
            if (!warned && Remaining <= c.lowTimeWarning)
            {
                warned = true;
                GameEvents.RaiseLowTime();
            }
            if (Remaining <= 0f)
            {
                Remaining = 0f;
                Running = false;
                Expired?.Invoke();
            }
        }

        public static string Format(float seconds)
        {
            // Rounding up means 0.2 s shows "0:01" and 75.3 s shows "1:16".
            int t = Mathf.CeilToInt(Mathf.Max(0f, seconds));
            return (t / 60) + ":" + (t % 60).ToString("00");
        }
    }
}
