using System.Collections;
using UnityEngine;

namespace StackUp
{
    /// <summary>The tofupi she flies in the viewer. <see cref="TofupiMover"/> is put in viewer mode while
    /// this drives her through a Rigidbody2D and two hit boxes added to her own GameObject.
    /// <para><b>Flying:</b> a soft bump into a block just plays a sound. A hit at <see cref="fallOffSpeed"/>
    /// or faster knocks the block loose and drops her in a spin.</para>
    /// <para><b>Falling:</b> she falls and tumbles, lands, sits for a moment, then a key lifts her back
    /// onto the broom.</para></summary>
    public class ViewerFlier : MonoBehaviour
    {
        public enum State { Off, Flying, Falling, Resting, Remounting }

        [Header("Flying")]
        public float speed = 7f;
        public float slowSpeed = 2.4f;
        public float acceleration = 30f;
        public float fallOffSpeed = 3.5f;
        public float limitX = 30f;
        public float ceilingAboveTower = 40f;

        [Header("Hit box (metres from her pivot, scene scale 1). Select her and look at the green outlines")]
        public Vector2 broomSize = new Vector2(3.7f, 0.7f);
        public Vector2 broomCentre = new Vector2(0f, 1f);
        public float bodyRadius = 0.8f;
        public Vector2 bodyCentre = new Vector2(0.6f, 1.95f);

        [Header("Falling")]
        public float fallGravity = 2.2f;
        public float knockSpeed = 3.5f;
        public float restTime = 1.2f;
        [Tooltip("Metres per second of block speed she gives the block she crashes into (1 = it moves as fast as she hit it).")]
        public float blockKnock = 0.8f;

        public TofupiVisual visual;
        [Header("Pictures (leave empty to skip)")]
        public Sprite dizzySprite;
        public Sprite bonkSprite;

        /// <summary>Set by TowerViewerScreen so a knocked block is the same dynamic cube the replica is.</summary>
        [System.NonSerialized] public TowerReplica replica;

        public State Mode => state;
        public bool IsDown => state == State.Falling || state == State.Resting || state == State.Remounting;
        public Vector2 Position => transform.position;

        State state = State.Off;
        Rigidbody2D rb;
        BoxCollider2D broomCol;
        CircleCollider2D bodyCol;
        TofupiMover mover;
        GameObject dizzyFx, bonkFx;

        Vector2 input;
        bool slow;
        float settleTimer, restTimer, remountT, remountRot, fallTimer;
        Vector2 remountFrom;

        // Auto-fly: FlyTo sends her to a point. Any input cancels it.
        bool autoFly;
        Vector2 autoTarget;
        float autoUntil;

        float towerHeight;
        bool hasHeight;

        /// <summary>Puts her in flight at a point, adding her body and hit boxes.</summary>
        public void Enter(Vector2 pos)
        {
            // Calling Enter twice tears down the first body and hit boxes so she never has two
            // Rigidbody2Ds.
            if (state != State.Off) Exit();
            mover = GetComponent<TofupiMover>();
            if (mover != null)
            {
                mover.ViewerMode = true;
                mover.Controllable = false;
            }
            transform.rotation = Quaternion.identity;
            transform.position = new Vector3(pos.x, pos.y, 0f);

            rb = gameObject.AddComponent<Rigidbody2D>();
            rb.bodyType = RigidbodyType2D.Dynamic;
            rb.gravityScale = 0f;
            rb.freezeRotation = true;
            // Three times a block's mass, so a crash barely shoves her aside.
            rb.mass = 3f;                              // heavier than a block so a hit doesn't shove her aside
            rb.linearDamping = 0f;
            rb.angularDamping = 0.3f;
            // Continuous detection keeps her from passing through a thin block at full speed.
            rb.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
            rb.interpolation = RigidbodyInterpolation2D.Interpolate;

            broomCol = gameObject.AddComponent<BoxCollider2D>();
            bodyCol = gameObject.AddComponent<CircleCollider2D>();
            FlightShape();

            state = State.Flying;
            autoFly = false;
            if (visual != null)
            {
                visual.overrideSprite  = null;
                visual.externalScale   = 1f;
            }
        }

        /// <summary>Undoes Enter.</summary>
        public void Exit()
        {
            if (state == State.Off) return;
            StopAllCoroutines();
            ClearFx();
            // The body goes at once, since a GameObject holds one Rigidbody2D and Enter may add the
            // next in this frame. The hit boxes' Destroy is deferred to the end of the frame, so the
            // fields are cleared now to stop later code reaching the dying components.
            if (broomCol != null) Destroy(broomCol);
            if (bodyCol != null) Destroy(bodyCol);
            if (rb != null) DestroyImmediate(rb);
            broomCol = null;
            bodyCol = null;
            rb = null;
            transform.rotation = Quaternion.identity;
            if (visual != null)
            {
                visual.overrideSprite  = null;
                visual.externalScale   = 1f;
            }
            if (mover != null)
            {
                mover.ViewerMode = false;
                // Zeroed so the mover doesn't keep a walking speed left from flight.
                mover.SetViewerVelocity(0f);
            }
            state = State.Off;
        }

        void FlightShape()
        {
            broomCol.enabled = true;
            broomCol.size = broomSize;
            broomCol.offset = broomCentre;
            bodyCol.radius = bodyRadius;
            bodyCol.offset = bodyCentre;
        }

        void ClearFx()
        {
            if (dizzyFx != null) Destroy(dizzyFx);
            if (bonkFx != null) Destroy(bonkFx);
            dizzyFx = bonkFx = null;
        }

        void OnDestroy()
        {
            ClearFx();
        }

        /// <summary>Flies her to a point on her own, for a few seconds at most.</summary>
        public void FlyTo(Vector2 target)
        {
            if (state == State.Off) return;
            // Flying somewhere from a fall starts the lift back onto the broom first; a remount
            // already under way is left to finish.
            if (IsDown && state != State.Remounting) Remount();
            autoFly = true;
            autoTarget = target;
            // Gives up after 3 s so an unreachable target, say inside the tower, never locks out
            // control.
            autoUntil = Time.time + 3f;
        }

        void Update()
        {
            if (state == State.Off) return;
            var r = InputReader.I;
            if (r == null) { input = Vector2.zero; return; }

            // Any input cancels the auto-fly.
            input = new Vector2(r.Move, (r.Held(Act.UiUp) ? 1f : 0f) - (r.Held(Act.UiDown) ? 1f : 0f));
            slow = r.Held(Act.Slow);
            if (input.sqrMagnitude > 0.01f) autoFly = false;

            switch (state)
            {
                case State.Resting:
                    restTimer += Time.deltaTime;
                    if (dizzyFx != null) dizzyFx.transform.Rotate(0, 0, 220f * Time.deltaTime);
                    // Remounting needs both the rest time to pass and a key held, so she never
                    // gets up by herself.
                    if (restTimer >= restTime && input.sqrMagnitude > 0.01f) Remount();
                    break;
                case State.Falling:
                    fallTimer += Time.deltaTime;
                    // After 2 s of falling, a key lets her remount even if she is still rolling
                    // and hasn't settled.
                    if (fallTimer > 2f && input.sqrMagnitude > 0.01f) Remount();
                    break;
                case State.Remounting:
                    // The remount takes 0.4 s.
                    remountT += Time.deltaTime / 0.4f;
                    if (remountT >= 1f) FinishRemount();
                    break;
            }
        }

        void FixedUpdate()
        {
            if (state == State.Off || rb == null) return;
            float ground = TowerManager.I != null ? TowerManager.I.groundTop : 0f;

            switch (state)
            {
                case State.Flying:
                    {
                        // She moves herself. Driving her through the velocity rather than MovePosition is
                        // what lets her stop dead on a block — a moved position just teleports through it.
                        var want = input * (slow ? slowSpeed : speed);
                        // Caps diagonal input so moving two ways at once isn't √2 times faster.
                        if (want.sqrMagnitude > (slow ? slowSpeed : speed) * (slow ? slowSpeed : speed))
                            want = want.normalized * (slow ? slowSpeed : speed);
                        if (autoFly)
                        {
                            Vector2 to = autoTarget - rb.position;
                            if (to.magnitude < 0.4f || Time.time > autoUntil) autoFly = false;
                            else want = to.normalized * Mathf.Min(speed, to.magnitude * 3f);
                        }
                        // Velocity is eased toward the wanted value, not set, so she speeds up and
                        // stops over a few frames at the acceleration rate.
                        rb.linearVelocity = Vector2.MoveTowards(rb.linearVelocity, want, acceleration * Time.fixedDeltaTime);

                        // Border walls: she can't leave the sides, the ceiling, or sink into the ground.
                        Vector2 p = rb.position;
                        Vector2 v = rb.linearVelocity;
                        // Until SetTowerHeight is called, the ceiling is ceilingAboveTower above
                        // the ground.
                        float hi = ground + (hasHeight ? towerHeight : 0f) + ceilingAboveTower;
                        // Only velocity heading further out is cut, so at a wall she can still fly
                        // back in.
                        if (p.x < -limitX && v.x < 0f) v.x = 0f;
                        if (p.x > limitX && v.x > 0f) v.x = 0f;
                        if (p.y < ground - 0.5f && v.y < 0f) v.y = 0f;
                        if (p.y > hi && v.y > 0f) v.y = 0f;
                        rb.linearVelocity = v;
                        break;
                    }
                case State.Falling:
                    // Dropped below the ground (e.g. through a gap), she is put back 1.5 above it
                    // and stopped.
                    if (rb.position.y < ground - 1.5f)
                    {
                        rb.position = new Vector2(rb.position.x, ground + 1.5f);
                        rb.linearVelocity = Vector2.zero;
                        rb.angularVelocity = 0f;
                    }
                    if (rb.linearVelocity.sqrMagnitude < 0.2f && Mathf.Abs(rb.angularVelocity) < 40f)
                        settleTimer += Time.fixedDeltaTime;
                    else
                        settleTimer = 0f;
                    // Rests after half a second nearly still, or after 3.5 s of falling at most so
                    // she can't tumble forever.
                    if (settleTimer > 0.5f || fallTimer > 3.5f) BeginRest();
                    break;
                case State.Remounting:
                    {
                        float t = Mathf.Clamp01(remountT);
                        // Ease-out: she rises fast then slows, ending 1.1 units above where she
                        // lay, upright.
                        float e = 1f - (1f - t) * (1f - t);
                        rb.MovePosition(remountFrom + Vector2.up * (1.1f * e));
                        rb.MoveRotation(Mathf.LerpAngle(remountRot, 0f, e));
                        break;
                    }
            }

            // She's pinned to the ground whenever she isn't driving herself.
            if (state != State.Flying && state != State.Off)
            {
                float floor = ground + 0.2f;
                Vector2 p = rb.position;
                bool pinned = false;
                if (p.y < floor) { p.y = floor; pinned = true; }
                if (p.x < -limitX - 2f) { p.x = -limitX - 2f; pinned = true; }
                if (p.x >  limitX + 2f) { p.x =  limitX + 2f; pinned = true; }
                // While remounting she is kinematic and moved by MovePosition, so setting the
                // position here would fight the lift.
                if (pinned && state != State.Remounting)
                {
                    rb.position = p;
                    Vector2 v = rb.linearVelocity;
                    if (v.y < 0f) v.y = 0f;
                    rb.linearVelocity = v;
                }
            }

            // Tells the mover her sideways speed only when flying; down, she reports no speed.
            if (mover != null) mover.SetViewerVelocity(state == State.Flying ? rb.linearVelocity.x : 0f);
        }

        /// <summary>Height of the tower top above the ground line, for where she can fly.</summary>
        public void SetTowerHeight(float h)
        {
            towerHeight = h;
            hasHeight = true;
        }

        void OnCollisionEnter2D(Collision2D c)
        {
            if (state != State.Flying) return;
            var block = c.collider.GetComponentInParent<Block>();
            // Only blocks count; anything else she touches is just a wall.
            if (block == null) return;                 // ground or border
            float force = c.relativeVelocity.magnitude;
            // Uses closing speed, so flying slowly into a moving block can still knock her off.
            if (force < fallOffSpeed)
            {
                AudioManager.Play("sfx_viewer_bump");
                return;
            }
            Vector2 where = c.contactCount > 0 ? c.GetContact(0).point : (Vector2)transform.position;
            if (replica != null)
            {
                // Push the block away from her, taking the blocks above it along.
                Vector2 away = ((Vector2)block.transform.position - (Vector2)transform.position).normalized;
                replica.Knock(block, away * force * blockKnock);
            }
            StartFall(where);
        }

        void StartFall(Vector2 hitPoint)
        {
            state = State.Falling;
            settleTimer = restTimer = fallTimer = 0f;
            autoFly = false;                           // she is not flying anywhere now
            rb.linearDamping = 0.4f;
            rb.angularDamping = 1.5f;                  // she comes to a stop as she lands instead of spinning on
            rb.gravityScale = fallGravity;
            rb.freezeRotation = false;                 // now she spins, body and broom together

            // From the hit point to her body centre, so she is thrown back off the block; a hit on
            // the centre itself throws her straight up.
            Vector2 away = (Vector2)transform.position + bodyCentre - hitPoint;
            if (away.sqrMagnitude < 0.01f) away = Vector2.up;
            away.Normalize();
            rb.linearVelocity = away * knockSpeed + Vector2.up * 1.5f;
            // Spins away from the block, at a random 160 to 280 degrees a second so each fall
            // looks a little different.
            rb.angularVelocity = (away.x >= 0f ? -1f : 1f) * Random.Range(160f, 280f);

            StartCoroutine(Bonk(hitPoint));
            AudioManager.Play("sfx_viewer_fall");
        }

        void BeginRest()
        {
            state = State.Resting;
            restTimer = 0f;

            if (dizzySprite != null && dizzyFx == null)
            {
                dizzyFx = new GameObject("viewer_dizzy");
                dizzyFx.transform.SetParent(transform, false);
                dizzyFx.transform.localPosition = new Vector3(bodyCentre.x, bodyCentre.y + 1.1f, 0f);
                var dsr = dizzyFx.AddComponent<SpriteRenderer>();
                dsr.sprite = dizzySprite;
                CopySorting(dsr, 2);
            }
        }

        void Remount()
        {
            if (state == State.Remounting || state == State.Off) return;
            state = State.Remounting;
            remountT = 0f;
            remountFrom = rb.position;
            remountRot = rb.rotation;
            rb.linearVelocity = Vector2.zero;
            rb.angularVelocity = 0f;
            // Kinematic so blocks and gravity can't disturb the scripted lift.
            rb.bodyType = RigidbodyType2D.Kinematic;
            if (dizzyFx != null) { Destroy(dizzyFx); dizzyFx = null; }
        }

        void FinishRemount()
        {
            rb.bodyType = RigidbodyType2D.Dynamic;
            rb.gravityScale = 0f;
            rb.freezeRotation = true;
            rb.linearDamping = 0f;
            rb.angularDamping = 0.3f;
            // Sets rotation exactly to 0, since the eased lift may stop just short of it.
            rb.rotation = 0f;
            rb.linearVelocity = Vector2.zero;
            // Reapplies the hit box fields in case they were edited while she was down.
            FlightShape();
            state = State.Flying;
        }

        void CopySorting(SpriteRenderer sr, int orderBoost)
        {
            if (visual != null && visual.sr != null)
            {
                sr.sortingLayerID = visual.sr.sortingLayerID;
                sr.sortingOrder = visual.sr.sortingOrder + orderBoost;
            }
        }

        IEnumerator Bonk(Vector2 at)
        {
            if (bonkSprite == null) yield break;
            var go = bonkFx = new GameObject("viewer_bonk");
            go.transform.position = new Vector3(at.x, at.y, 0f);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = bonkSprite;
            CopySorting(sr, 3);
            const float dur = 0.45f;
            float t = 0f;
            while (t < dur && go != null)
            {
                // Scaled time, unlike the tower pulse, so the bonk freezes with a pause.
                t += Time.deltaTime;
                float k = t / dur;
                // Grows from half to 1.4 size with ease-out while fading to clear over 0.45 s.
                go.transform.localScale = Vector3.one * Mathf.Lerp(0.5f, 1.4f, 1f - (1f - k) * (1f - k));
                sr.color = new Color(1f, 1f, 1f, 1f - k);
                yield return null;
            }
            if (go != null) Destroy(go);
        }

        void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.green;
            Vector3 p = transform.position;
            Gizmos.DrawWireCube(p + (Vector3)broomCentre, new Vector3(broomSize.x, broomSize.y, 0f));
            Gizmos.DrawWireSphere(p + (Vector3)bodyCentre, bodyRadius);
        }
    }
}
