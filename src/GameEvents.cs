    /*
     * Acts as a static hub between systems: each event has a Raise method that invokes it only
     * when it has subscribers, so raising an event nobody listens to does nothing. BlockSpawner,
     * for instance, subscribes to Collapse and InspectionDone in OnEnable and unsubscribes in
     * OnDisable. Handlers run synchronously inside the Raise call in the order they subscribed, so
     * an exception in one skips the rest and reaches the raiser.
     */
    using System;

    namespace StackUp
    {
        /// <summary>
        /// Big events between systems. Keeps rubble, audio, banners and score from knowing about each other.
        /// </summary>
        public static class GameEvents
        {
            /// <summary>
            /// This single declaration creates seven separate events that share the
            /// Action&lt;Block&gt; signature; each has its own Raise method below and its own entry
            /// in ResetAll.
            /// </summary>
            public static event Action<Block> BlockSpawned, BlockDropped, BlockLost, BlockDislodged, CloudFaded, IceFrosted, CloudPopped;
            public static event Action<Block, float> BlockLanded;
            public static event Action<Block, PlacementInfo> BlockStable;
            public static event Action<GustKind, int, Block> Gust;
            public static event Action<int> BreathChanged;
            public static event Action<int, float> ComboChanged;
            public static event Action<int, int> ScoreChanged;
            public static event Action<float, string> TimeBonus;
            public static event Action LowTime;
            /// <summary>
            /// BlockSpawner's handler takes this value as metres but only uses the event to hand
            /// the queue its mercy blocks.
            /// </summary>
            public static event Action<float> Collapse;
            public static event Action<float, string> InspectionStarted;
            /// <summary>
            /// BlockSpawner acts only on Passed, refilling undo charges; other results and the
            /// height are ignored there.
            /// </summary>
            public static event Action<InspectionResult, float> InspectionDone;
            public static event Action<bool> InspectionPause;
            /// <summary>bool = daily run.</summary>
            public static event Action<bool> RunStarted;
            public static event Action RunEnded;
            public static event Action<string> QuickDrop;
            /// <summary>
            /// BlockSpawner raises +1 for the counter-clockwise key and -1 for clockwise, once per
            /// key press.
            /// </summary>
            public static event Action<int> Rotated;
            public static event Action BlockMoved;
            /// <summary>
            /// Raised by TryUndo after the dropped block is destroyed and the charge spent, just
            /// before Spawn raises BlockSpawned for the returned kind.
            /// </summary>
            public static event Action Undone;

            /// <summary>
            /// BlockSpawner raises this at the end of Spawn, once the new block is already Carried
            /// and placed at the carry anchor.
            /// </summary>
            public static void RaiseBlockSpawned(Block b) { BlockSpawned?.Invoke(b); }
            public static void RaiseBlockDropped(Block b) { BlockDropped?.Invoke(b); }
            public static void RaiseBlockLanded(Block b, float v) { BlockLanded?.Invoke(b, v); }
            public static void RaiseBlockStable(Block b, PlacementInfo p) { BlockStable?.Invoke(b, p); }
            public static void RaiseBlockLost(Block b) { BlockLost?.Invoke(b); }
            public static void RaiseBlockDislodged(Block b) { BlockDislodged?.Invoke(b); }
            public static void RaiseCloudFaded(Block b) { CloudFaded?.Invoke(b); }
            public static void RaiseIceFrosted(Block b) { IceFrosted?.Invoke(b); }
            public static void RaiseCloudPopped(Block b) { CloudPopped?.Invoke(b); }
            public static void RaiseGust(GustKind k, int dir, Block b) { Gust?.Invoke(k, dir, b); }
            public static void RaiseBreathChanged(int c) { BreathChanged?.Invoke(c); }
            public static void RaiseComboChanged(int c, float m) { ComboChanged?.Invoke(c, m); }
            public static void RaiseScoreChanged(int s, int d) { ScoreChanged?.Invoke(s, d); }
            public static void RaiseTimeBonus(float s, string key) { TimeBonus?.Invoke(s, key); }
            public static void RaiseLowTime() { LowTime?.Invoke(); }
            public static void RaiseCollapse(float m) { Collapse?.Invoke(m); }
            public static void RaiseInspectionStarted(float h, string c) { InspectionStarted?.Invoke(h, c); }
            public static void RaiseInspectionDone(InspectionResult r, float h) { InspectionDone?.Invoke(r, h); }
            public static void RaiseInspectionPause(bool on) { InspectionPause?.Invoke(on); }
            public static void RaiseRunStarted(bool daily) { RunStarted?.Invoke(daily); }
            public static void RaiseRunEnded() { RunEnded?.Invoke(); }
            public static void RaiseQuickDrop(string k) { QuickDrop?.Invoke(k); }
            public static void RaiseRotated(int dir) { Rotated?.Invoke(dir); }
            public static void RaiseBlockMoved() { BlockMoved?.Invoke(); }
            public static void RaiseUndone() { Undone?.Invoke(); }

            /// <summary>Without this, a subscriber from an earlier session stays rooted in these delegates and fires from the next one - the classic Unity event-leak.</summary>
            [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
            static void ResetAll()
            {
                // All 25 events declared above are nulled across these four lines; a new event
                // left out here would keep old handlers between play sessions.
                BlockSpawned = null; BlockDropped = null; BlockLanded = null; BlockStable = null; BlockLost = null; BlockDislodged = null;
                CloudFaded = null; IceFrosted = null; CloudPopped = null; Gust = null; BreathChanged = null; ComboChanged = null; ScoreChanged = null;
                TimeBonus = null; LowTime = null; Collapse = null; InspectionStarted = null; InspectionDone = null;
                InspectionPause = null; RunStarted = null; RunEnded = null; QuickDrop = null; Rotated = null; BlockMoved = null; Undone = null;
            }
        }
    }
