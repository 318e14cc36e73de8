/*
 * Plays a sprite array as a frame animation at fps frames per second, starting again from frame 0
 * whenever it is enabled. Past the last frame it wraps if looping; otherwise it destroys its
 * object or holds the last frame.
 */
using UnityEngine;

namespace StackUp
{
    [RequireComponent(typeof(SpriteRenderer))]
    public class FrameFlipper : MonoBehaviour
    {
        public Sprite[] frames;
        public float fps = 8f;
        public bool loop;
        public bool destroyWhenDone = true;
        public bool fadeOut = true;

        SpriteRenderer sr;
        float t;

        void Awake() { sr = GetComponent<SpriteRenderer>(); }
        void OnEnable() { t = 0f; Apply(0); }

        void Update()
        {
            if (frames == null || frames.Length == 0) return;
            t += Time.deltaTime;
            int frame = Mathf.FloorToInt(t * fps);
            float dur = frames.Length / fps;
            if (frame >= frames.Length)
            {
                if (loop) { t = Mathf.Repeat(t, dur); frame = Mathf.FloorToInt(t * fps); }
                else
                {
                    if (destroyWhenDone) { Destroy(gameObject); return; }
                    frame = frames.Length - 1;
                }
            }
            Apply(frame);
            if (fadeOut && !loop)
            {
                // A non-looping clip fades over the last 40% of its length. With dur 1 s, t = 0.8
                // gives alpha 1 - 0.2/0.4 = 0.5, and alpha reaches 0 at t = 1.
                var c = sr.color; c.a = Mathf.Clamp01(1f - Mathf.Max(0f, t / dur - 0.6f) / 0.4f); sr.color = c;
            }
        }

        void Apply(int i)
        {
            if (frames == null || frames.Length == 0) return;
            sr.sprite = frames[Mathf.Clamp(i, 0, frames.Length - 1)];
        }
    }
}
