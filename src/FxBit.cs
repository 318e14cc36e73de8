/*
 * Moves a sprite under a constant 9.8 downward pull with steady spin, fading it linearly and
 * destroying it after 1.1 seconds of scaled time.
 */
using UnityEngine;

namespace StackUp
{
    // a chip flying out and fading
    public class FxBit : MonoBehaviour
    {
        /// <summary>
        /// Set right after AddComponent; gravity reduces y every frame.
        /// </summary>
        public Vector2 velocity;
        public float spin;
        float age;
        SpriteRenderer sr;

        void Awake() { sr = GetComponent<SpriteRenderer>(); }

        void Update()
        {
            age += Time.deltaTime;
            velocity.y -= 9.8f * Time.deltaTime;
            transform.position += (Vector3)(velocity * Time.deltaTime);
            transform.Rotate(0f, 0f, spin * Time.deltaTime);
            var c = sr.color; c.a = Mathf.Clamp01(1f - age / 1.1f); sr.color = c;
            if (age > 1.1f) Destroy(gameObject);
        }
    }
}
