/*
 * Each LateUpdate picks a target point and orthographic size from the current mode, then eases the
 * camera toward both with SmoothDamp. Begin turns CameraFollow off and starts in Browse; End hands
 * control back to it and snaps it into place. SetTower supplies the height and centre that Browse
 * and Overview frame, and GoFollow sets the transform that Follow tracks.
 */
using UnityEngine;

namespace StackUp
{
    /// <summary>The viewer's own camera. While it runs, CameraFollow is switched off.
    /// <para><b>Browse</b> frames the whole replica tower, shifted so the tower sits toward one side of the
    /// screen. With no tower it holds the home sky.</para>
    /// <para><b>Overview</b> frames the whole tower, centred.</para>
    /// <para><b>Follow</b> holds the usual zoom on her, a little above.</para></summary>
    public class ViewerCamera : MonoBehaviour
    {
        public enum Mode { Off, Browse, Follow, Overview }

        public Camera cam;
        public CameraFollow follow;
        public float smoothTime = 0.5f;
        [Tooltip("Browse mode: where the tower sits across the screen (0 = left edge, 1 = right edge).")]
        public float browseTowerScreenX = 0.72f;
        public float topMargin = 6f;
        public float bottomMargin = 2f;
        public float followLift = 1.5f;

        Transform target;
        bool hasTower;
        float towerH, towerX;
        Vector2 vel;
        float sizeVel;

        public Mode Current { get; private set; }
        /// <summary>
        /// Falls back to 7.5 when no camera is assigned.
        /// </summary>
        public float Size => cam != null ? cam.orthographicSize : 7.5f;

        void Awake()
        {
            if (cam == null) cam = Camera.main;
        }

        public void Begin()
        {
            if (follow != null) follow.enabled = false;
            Current = Mode.Browse;
            // Zeroing the damping velocities keeps a new session from inheriting the last one's
            // drift.
            vel = Vector2.zero;
            sizeVel = 0f;
        }

        public void End()
        {
            Current = Mode.Off;
            if (follow != null)
            {
                follow.enabled = true;
                follow.Snap();
            }
        }

        public void SetTower(bool has, float height, float centreX)
        {
            hasTower = has;
            towerH = height;
            towerX = centreX;
        }

        public void GoBrowse() => Current = Mode.Browse;
        public void GoOverview() => Current = Mode.Overview;
        public void GoFollow(Transform t)
        {
            target = t;
            Current = Mode.Follow;
        }

        void LateUpdate()
        {
            if (Current == Mode.Off || cam == null) return;
            var c = GameConfig.I;
            // Without GameConfig there is no base size or floor, so the camera stays put.
            if (c == null) return;
            float ground = TowerManager.I != null ? TowerManager.I.groundTop : 0f;
            float size = c.cameraSize;
            Vector2 tgt = new Vector2(0f, c.cameraMinY);

            // Follow with a null target falls through to the tower or home-sky framing.
            if (Current == Mode.Follow && target != null)
            {
                tgt = new Vector2(target.position.x, Mathf.Max(c.cameraMinY, target.position.y + followLift));
            }
            else if (hasTower)
            {
                float lo = ground - bottomMargin;
                float hi = ground + towerH + topMargin;
                // Example: ground 0, towerH 20, margins 6 and 2 give lo -2 and hi 26, so size is
                // 14 unless cameraSize is larger.
                size = Mathf.Max(c.cameraSize, (hi - lo) * 0.5f);
                // The Max keeps the bottom edge (centre minus size) at or above ground -
                // bottomMargin when cameraSize exceeds the tower's half span.
                tgt = new Vector2(towerX, Mathf.Max((hi + lo) * 0.5f, ground + size - bottomMargin));
                // A half-width is size * aspect, so at 0.72 the view shifts 0.44 half-widths left.
                // With size 10 and aspect 16/9 that is about 7.8.
                if (Current == Mode.Browse)
                    tgt.x -= (browseTowerScreenX - 0.5f) * 2f * size * cam.aspect;
            }
            else if (Current == Mode.Browse)
            {
                tgt.x -= (browseTowerScreenX - 0.5f) * 2f * size * cam.aspect;
            }

            var t = cam.transform;
            // Unscaled time keeps the camera easing even while timeScale is zero.
            Vector2 pos = Vector2.SmoothDamp(new Vector2(t.position.x, t.position.y), tgt, ref vel,
                                             smoothTime, float.PositiveInfinity, Time.unscaledDeltaTime);
            cam.orthographicSize = Mathf.SmoothDamp(cam.orthographicSize, size, ref sizeVel,
                                                    smoothTime, float.PositiveInfinity, Time.unscaledDeltaTime);
            t.position = new Vector3(pos.x, pos.y, t.position.z);
        }
    }
}
