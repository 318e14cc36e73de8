/*
 * Moves the carrier sideways from input, with acceleration and deceleration, a slow-key cap, timed
 * freezes and wind drift. Her height follows the tower top plus carryClearance through SmoothDamp.
 * Velocity feeds SwaySystem through SpeedFraction, and CarryAnchor gives where a held block sits.
 * In ViewerMode, Update does nothing and SetViewerVelocity supplies velocity for facing and sway.
 */
using UnityEngine;

namespace StackUp
{
    public class TofupiMover : MonoBehaviour
    {
        public static TofupiMover I;

        public float FacingDir { get; private set; } = 1f;

        [Tooltip("Height of her art above the pivot (about 2.6 m at scene scale 1.5).")]
        public float headHeight = 2.6f;

        /// Where a block is offered — above her hands.
        public Vector2 CarryAnchor => new Vector2(
            transform.position.x + GameConfig.I.carryReach,
            transform.position.y + GameConfig.I.carryHeight);

        public float Velocity { get; private set; }
        public float SpeedFraction => Mathf.Abs(Velocity) / GameConfig.I.topSpeed;
        public bool Controllable { get; set; }
        public bool ViewerMode { get; set; }

        /// Used by the menu viewer, which has no real input — velocity is faked so
        /// she faces and sways the right way.
        public void SetViewerVelocity(float vx)
        {
            Velocity = vx;
            if (Mathf.Abs(vx) > 0.1f) FacingDir = Mathf.Sign(vx);
        }

        /// <summary>
        /// Frozen is a time comparison, so it ends by itself without a reset.
        /// </summary>
        public bool Frozen => Time.time < frozenUntil;

        float frozenUntil;
        float yVelocity;

        void Awake() => I = this;
        void OnDestroy() { if (I == this) I = null; }

        public void Freeze(float seconds)
        {
            // Taking the max means a shorter freeze never cuts short a longer one already running.
            frozenUntil = Mathf.Max(frozenUntil, Time.time + seconds);
        }

        public void ResetPosition()
        {
            Velocity = 0f;
            yVelocity = 0f;
            frozenUntil = 0f;
            float ground = TowerManager.I != null ? TowerManager.I.groundTop : 0f;
            transform.position = new Vector3(0f, ground + GameConfig.I.carryClearance, 0f);
        }

        void Update()
        {
            if (ViewerMode) return;
            var c = GameConfig.I;
            var input = InputReader.I;
            float dt = Time.deltaTime;

            // Input counts as zero while not controllable, frozen, or with no InputReader.
            float move = Controllable && !Frozen && input != null ? input.Move : 0f;
            float top = c.topSpeed;
            // Holding slow multiplies top speed; with topSpeed 8 and shiftSpeedCap 0.5 the target
            // tops out at 4.
            if (input != null && input.Held(Act.Slow)) top *= c.shiftSpeedCap;

            float target = move * top;
            // Any nonzero target, even the opposite direction, uses acceleration; deceleration
            // applies only when easing to a stop.
            float rate = Mathf.Abs(target) > 0.001f ? c.acceleration : c.deceleration;
            // While frozen she brakes at twice the normal deceleration.
            if (Frozen) rate = c.deceleration * 2f;
            Velocity = Mathf.MoveTowards(Velocity, target, rate * dt);

            // The threshold keeps her facing unchanged while nearly stopped.
            if (Mathf.Abs(Velocity) > 0.1f) FacingDir = Mathf.Sign(Velocity);

            // Gusts push the girl as well as the block.
            float drift = WindSystem.I != null
                ? WindSystem.I.Strength * Mathf.Sign(WindSystem.I.Direction) * c.windTofupiDrift
                : 0f;

            var p = transform.position;
            // The left and right limits are separate values, so the range need not be symmetric.
            p.x = Mathf.Clamp(p.x + (Velocity + drift) * dt, -c.moveLimitX, c.moveLimitRightX);

            float targetY = (TowerManager.I != null ? TowerManager.I.TowerTop : 0f) + c.carryClearance;
            // Rising and sinking use different smoothing times toward the tower top plus
            // clearance.
            float smooth = targetY > p.y ? c.riseSmoothTime : c.sinkSmoothTime;
            p.y = Mathf.SmoothDamp(p.y, targetY, ref yVelocity, smooth);

            transform.position = p;
        }

        void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireSphere(transform.position + Vector3.up * headHeight, 0.1f);
            // The carry anchor needs GameConfig, so that gizmo is skipped without it.
            if (GameConfig.I == null) return;
            Gizmos.DrawWireSphere(CarryAnchor, 0.15f);
        }
    }
}
