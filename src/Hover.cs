/*
 * Bobs an object up and down around the local position it had when enabled, adding two sine waves
 * of different size and period. A random seed of up to 10 seconds, set once in Awake, shifts each
 * instance's phase; disabling puts it back at rest.
 */
using UnityEngine;

namespace StackUp
{
    public class Hover : MonoBehaviour
    {
        public float amplitude = 0.08f;     // main sine
        public float period = 2.4f;         // seconds per loop
        public float secondAmplitude = 0.03f; // slower second wave
        public float secondPeriod = 3.7f;
        public bool useUnscaledTime = true;

        Vector3 start;
        float seed;

        void Awake() { seed = Random.value * 10f; }
        void OnEnable() { start = transform.localPosition; }

        void LateUpdate()
        {
            float t = (useUnscaledTime ? Time.unscaledTime : Time.time) + seed;
            float off = amplitude * Mathf.Sin(t * Mathf.PI * 2f / period)
                      + secondAmplitude * Mathf.Sin(t * Mathf.PI * 2f / secondPeriod);
            transform.localPosition = start + new Vector3(0f, off, 0f);
        }

        void OnDisable() { transform.localPosition = start; }
    }
}
