/*
 * Scales a sprite every frame so it covers an orthographic camera's whole view, using the main
 * camera when none is set. It uses the larger ratio: orthographic size 4.5 at 16:9 gives a 16x9
 * view, and with a 10x10 sprite that means scale max(1.6, 0.9) = 1.6.
 */
using UnityEngine;

namespace StackUp
{
    [RequireComponent(typeof(SpriteRenderer))]
    public class FitSpriteToCamera : MonoBehaviour
    {
        public Camera cam;
        SpriteRenderer sr;

        void Awake() { sr = GetComponent<SpriteRenderer>(); if (cam == null) cam = Camera.main; }

        void LateUpdate()
        {
            if (cam == null || sr.sprite == null) return;
            float worldH = cam.orthographicSize * 2f;
            float worldW = worldH * cam.aspect;
            var size = sr.sprite.bounds.size;
            // cover the view (can spill a little)
            float cover = Mathf.Max(worldW / size.x, worldH / size.y);
            transform.localScale = new Vector3(cover, cover, 1f);
            // Local position is reset to the parent origin at z 10 every frame.
            transform.localPosition = new Vector3(0f, 0f, 10f);
        }
    }
}
