/*
 * Draws a dotted guide below the block BlockSpawner is carrying, ending in a dot where it would
 * land. Awake builds a white sprite for a SpriteMask, a fixed pool of strip renderers that only
 * show inside that mask, and one landing-dot renderer. Each LateUpdate box-casts down from the
 * carried block to the nearest other collider within 40 units. It stretches the mask over that
 * gap, lays strips upward from the floor with a scrolling offset, and pulses the landing dot. With
 * no active carried block or no strip sprite, everything is hidden; alpha drops to 0.4 while
 * InspectionSystem is inspecting.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace StackUp
{
    public class DropGuide : MonoBehaviour
    {
        public Sprite dotStrip;
        public Sprite landingDot;
        public string sortingLayer = "Fx";
        public float scrollSpeed = 0.5f;
        public float dotPeriod = 0.125f;
        public float landingScale = 0.5f;
        public float pulsePeriod = 0.9f;
        /// <summary>
        /// The pool is built once in Awake, and LateUpdate never draws more strips than this,
        /// however tall the gap is.
        /// </summary>
        public int poolSize = 24;

        SpriteMask mask;
        readonly List<SpriteRenderer> strips = new List<SpriteRenderer>();
        SpriteRenderer landing;
        Sprite whiteSprite;
        /// <summary>
        /// Reused BoxCast buffer; at most 16 hits are looked at per frame.
        /// </summary>
        readonly RaycastHit2D[] hits = new RaycastHit2D[16];

        void Awake()
        {
            // A 4x4 white texture at 4 pixels per unit gives a 1x1-unit sprite, so the mask's
            // scale equals its size in world units.
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            var px = new Color32[16];
            for (int i = 0; i < 16; i++) px[i] = new Color32(255, 255, 255, 255);
            tex.SetPixels32(px); tex.Apply();
            whiteSprite = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 4f);

            var mo = new GameObject("Mask"); mo.transform.SetParent(transform, false);
            mask = mo.AddComponent<SpriteMask>();
            mask.sprite = whiteSprite;

            for (int i = 0; i < poolSize; i++)
            {
                var go = new GameObject("strip_" + i); go.transform.SetParent(transform, false);
                var sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = dotStrip; sr.sortingLayerName = sortingLayer; sr.sortingOrder = 1;
                // Strips that run past the gap are clipped by the mask.
                sr.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
                sr.enabled = false;
                strips.Add(sr);
            }
            var lo = new GameObject("landing"); lo.transform.SetParent(transform, false);
            landing = lo.AddComponent<SpriteRenderer>();
            landing.sprite = landingDot; landing.sortingLayerName = sortingLayer; landing.sortingOrder = 2;
            landing.enabled = false;
        }

        void LateUpdate()
        {
            var spawner = BlockSpawner.I;
            var block = spawner != null && spawner.Active ? spawner.Carried : null;
            // Hide also covers a missing dotStrip, so stale strips never stay on screen.
            if (block == null || dotStrip == null) { Hide(); return; }

            var b = block.WorldBounds;
            float x = b.center.x;
            // "top" is the carried block's bottom edge; floorY defaults to 40 units below it, the
            // same as the cast distance.
            float top = b.min.y;
            float floorY = top - 40f;

            // The cast box is 0.08 smaller than the bounds on each axis and never under 0.1.
            var sz = new Vector2(Mathf.Max(0.1f, b.size.x - 0.08f), Mathf.Max(0.1f, b.size.y - 0.08f));
            int n = Physics2D.BoxCast(b.center, sz, 0f, Vector2.down, default, hits, 40f);
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var h = hits[i];
                if (h.collider == null) continue;
                // Skips the carried block's own collider.
                if (h.collider.attachedRigidbody == block.Body) continue;
                if (h.distance < best) best = h.distance;
            }
            // A hit's distance is how far the box moved down. Bottom edge at 5 with the nearest
            // hit at 3 gives floorY 2; with no hit, floorY stays at -35.
            if (best < float.MaxValue) floorY = top - best;
            // The 0.01 floor keeps the mask's Y scale from reaching zero.
            float span = Mathf.Max(0.01f, top - floorY);

            // clip mask to the gap below the carried block
            mask.transform.position = new Vector3(x, (top + floorY) * 0.5f, 0f);
            mask.transform.localScale = new Vector3(0.5f, span, 1f);   // mask sprite is 4ppu * 4px = 1 unit

            // scrolling dots
            float offset = Mathf.Repeat(Time.unscaledTime * scrollSpeed, dotPeriod);
            float h2 = dotStrip.bounds.size.y;
            // The first strip starts at a multiple of the strip height at or below floorY, pulled
            // down by the offset. For example, height 1, floorY 2.3 and offset 0.05 give 1.95, and
            // each later strip sits one height higher.
            float first = Mathf.Floor(floorY / h2) * h2 - offset;
            float alpha = InspectionSystem.I != null && InspectionSystem.I.Inspecting ? 0.4f : 1f;
            int used = 0;
            for (int i = 0; i < strips.Count; i++)
            {
                float yC = first + i * h2;
                // Stops once a strip would start more than one strip height above the block's
                // bottom; the mask trims the overlap.
                if (yC > top + h2) break;
                var sr = strips[i]; sr.enabled = true;
                sr.transform.position = new Vector3(x, yC + h2 * 0.5f, 0f);
                var c = sr.color; c.a = alpha; sr.color = c;
                used++;
            }
            // Turns off pool entries left over from a taller gap on an earlier frame.
            for (int i = used; i < strips.Count; i++) strips[i].enabled = false;

            // pulsing landing dot
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f / pulsePeriod);
            landing.enabled = landingDot != null;
            landing.transform.position = new Vector3(x, floorY, 0f);
            // Pulse runs from 0 to 1 once per pulsePeriod seconds, so the dot scales between
            // landingScale and 1.4 times that.
            landing.transform.localScale = Vector3.one * landingScale * Mathf.Lerp(1f, 1.4f, pulse);
            var lc = landing.color; lc.a = alpha; landing.color = lc;
        }

        /// <summary>
        /// Only renderers that are currently enabled are touched.
        /// </summary>
        void Hide()
        {
            foreach (var s in strips) if (s.enabled) s.enabled = false;
            if (landing != null && landing.enabled) landing.enabled = false;
        }
    }
}
