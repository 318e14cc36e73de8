/*
 * Moves the camera toward a height derived from the TofupiMover position and GameConfig offsets,
 * easing with SmoothDamp and a stored velocity in LateUpdate, while Snap jumps straight there;
 * both do nothing while either singleton is missing.
 */
using UnityEngine;

namespace StackUp
{
    // Orthographic camera kept at x = 0, following the tower top vertically: its centre sits
    // cameraOffsetBelowTofupi below the tofupi, never lower than cameraMinY.
    [RequireComponent(typeof(Camera))]
    public class CameraFollow : MonoBehaviour
    {
        Camera cam;
        float yVel;

        void Awake() { cam = GetComponent<Camera>(); cam.orthographic = true; }

        public void Snap()
        {
            var gc = GameConfig.I;
            if (gc == null || TofupiMover.I == null) return;
            var p = transform.position;
            p.x = 0f;
            p.y = Mathf.Max(gc.cameraMinY, TofupiMover.I.transform.position.y - gc.cameraOffsetBelowTofupi);
            transform.position = p;
            // Clearing the stored velocity makes the next LateUpdate start from rest instead of
            // carrying leftover speed past the snapped height.
            yVel = 0f;
        }

        void LateUpdate()
        {
            var gc = GameConfig.I;
            if (gc == null || TofupiMover.I == null) return;
            // Reapplied every frame, so a changed cameraSize in the config shows up live.
            cam.orthographicSize = gc.cameraSize;

            float targetY = Mathf.Max(gc.cameraMinY, TofupiMover.I.transform.position.y - gc.cameraOffsetBelowTofupi);
            var p = transform.position;
            p.x = 0f;
            p.y = Mathf.SmoothDamp(p.y, targetY, ref yVel, gc.cameraFollowTime);
            transform.position = p;
        }
    }
}
