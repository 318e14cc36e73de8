    using UnityEngine;

    namespace StackUp
    {
        /// <summary>
        /// Tunable numbers in one place.
        /// </summary>
        [CreateAssetMenu(menuName = "Stack Up/Game Config", fileName = "GameConfig")]
        public class GameConfig : ScriptableObject
        {
            /// <summary>
            /// Nothing in this class assigns it, and BlockSpawner dereferences GameConfig.I in
            /// Begin, Update and its event handlers without a null check, so it has to be set
            /// before a run begins.
            /// </summary>
            public static GameConfig I;

            [Header("Tofupi movement")]
            public float topSpeed = 5f;
            public float acceleration = 16f;
            public float deceleration = 20f;
            public float moveLimitX = 8.5f;
            public float moveLimitRightX = 6f;
            public float shiftSpeedCap = 0.3f;
            public float carryClearance = 4.5f;
            public float riseSmoothTime = 0.6f;
            public float sinkSmoothTime = 1f;
            public float carryReach = 2.1f;
            public float carryHeight = 1.5f;

            [Header("Sway (speed bands as a fraction of top speed)")]
            public float calmMax = 0.35f;
            public float briskMax = 0.75f;
            public float swaySafeLine = 0.15f;
            public float swayCap = 0.75f;
            public float swayBuildTime = 1.5f;
            public float swayFadeTime = 1.5f;
            public float swayPeriod = 2f;
            public float swayPushZone = 4f;
            public float swayImpulse = 0.9f;

            [Header("Gust and breath")]
            public int breathCharges = 2;
            public float breathRegenTime = 6f;
            public float gustHoldTime = 0.4f;
            public float gustBuffer = 0.1f;
            public float gustSlideTime = 0.15f;
            public float pushPlain = 0.8f;
            public float pushTofu = 0.5f;
            public float pushCloud = 1.2f;
            public float pushIce = 1f;
            public float pushStone = 0.4f;
            public float gustGripFriction = 3f;
            public float gustStraightenMax = 10f;
            public bool gustLocksBlock = true;
            public float settleWindow = 1.5f;

            [Header("Timer")]
            public float startTime = 150f;
            public float maxTime = 240f;
            public float stableBonus = 2f;
            public float perfectBonus = 5f;
            public float heightBonusEvery = 5f;
            public float heightBonusSeconds = 5f;
            public float inspectionPassBonus = 5f;
            public float inspectionNotedBonus = 2f;
            public float lowTimeWarning = 15f;

            [Header("Scoring")]
            public int blockPoints = 5;
            public int perfectPoints = 12;
            public int quickDropPoints = 4;
            public float quickDropWindow = 2f;
            public int heightPointsPerMetre = 40;
            public int inspectionPassPoints = 150;
            public int inspectionNotedPoints = 40;
            public float cleanOverlap = 0.6f;
            public float perfectOverlap = 0.9f;
            public float perfectAngle = 3f;
            /// <summary>
            /// Five multipliers by default, rising by 0.5 from 1 to 3.
            /// </summary>
            public float[] comboSteps = { 1f, 1.5f, 2f, 2.5f, 3f };
            /// <summary>
            /// No initialiser, so it is 0 until a value is set in the asset.
            /// </summary>
            public float comboBonus;

            /// <summary>
            /// Sits before the Block art fit header, so the Inspector shows it among the scoring
            /// fields.
            /// </summary>
            [Tooltip("Cells to shave off each outer edge of the fitted art. 0 = outline edge on the cell edge. Positive = small visible gap, negative = blocks overlap a bit.")]
            public float spriteFitInset;
            [Header("Block art fit")]
            [Tooltip("Stretch each block's drawn outline (the sprite without its transparent padding) to exactly fill its cells, so blocks touch with no visible gaps.")]
            public bool fitSpriteToCells = true;
            [Tooltip("Pixels with less alpha than this count as empty when measuring the drawn outline (ignores faint shadows or soft edges).")]
            [Range(0.05f, 0.95f)]
            public float spriteAlphaCut = 0.3f;

            [Header("Restart")]
            public float restartHoldTime = 3f;

            [Header("Undo")]
            public int undoCharges = 2;
            /// <summary>
            /// Added to UndoLeft on each passed inspection, capped at undoCharges: with the
            /// defaults, 0 left becomes 1, 1 becomes 2, and 2 stays 2.
            /// </summary>
            public int undoRefillOnPass = 1;

            [Header("Inspections")]
            public float inspectionEvery = 25f;
            public float inspectionPause = 2.5f;
            public float inspectionExtraMax = 2f;

            [Header("Blocks and physics")]
            public float dropGravity = 1.6f;
            public float dropStartSpeed = 1.5f;
            public float maxFallSpeed = 7f;
            public float softLandDistance = 2.5f;
            public float softLandSpeed = 2f;
            public float landSideKeep = 0.3f;
            public float landSpinKeep = 0.3f;
            public float settleDamping = 1.5f;
            public float foundationDepth = 4f;
            /// <summary>
            /// After a drop, the next block waits at least the larger of spawnDelay and
            /// dropCooldown, so 0.6 seconds with these defaults; spawnDelay only matters when it
            /// exceeds dropCooldown. The first block of a run uses a fixed 0.4 seconds instead.
            /// </summary>
            public float spawnDelay = 0.35f;
            public float dropCooldown = 0.6f;
            public float stillSpeed = 0.06f;
            public float stillAngularSpeed = 6f;   // generous: a block resting at an angle still spins slowly because it is balanced on an edge
            public float dislodgeDistance = 1f;
            public float dislodgeAngle = 40f;
            public float killY = -9f;         // off-screen: only a real fall-off kills, not normal tower height
            public float iceFrostTime = 2f;
            public float cloudFadeAfter = 20f;
            public bool stonePopsCloud = true;
            public float stoneShock = 0.35f;
            public float tofuCushion = 0.25f;
            public float onTowerSlack = 3f;

            [Header("Rubble")]
            public int rubbleKeep = 12;
            public float rubbleFade = 2f;
            public float rubbleZoneHeight = 4f;

            [Header("Wind")]
            public float windStart = 160f;
            public float windCapHeight = 220f;
            public float windMaxAccel = 3.5f;
            public float windTofupiDrift = 1.2f;

            [Header("Collapse")]
            public float collapseDrop = 3f;
            /// <summary>
            /// Passed to the queue's TriggerMercy each time a Collapse event reaches BlockSpawner.
            /// </summary>
            public int mercyBlocks = 3;

            [Header("Camera")]
            public float cameraSize = 7.5f;
            public float cameraMinY = 5.5f;
            public float cameraFollowTime = 0.8f;
            public float cameraOffsetBelowTofupi = 3f;
        }
    }
