/*
 * Drives the game's screens and run lifecycle. It boots through a loading screen to the title,
 * starts runs by resetting every system and seeding the spawner, and moves through Playing,
 * Paused, Ending and End. Systems and panels are inspector references, most of them null-checked.
 * SetPlaying is the one switch that enables or freezes player control, spawning, gusts and the
 * timer. Overlays for scores and settings remember the state and panel they covered. The timer's
 * Expired event leads, after a short real-time delay, to the result being committed and shown.
 */
using System.Collections;
using UnityEngine;

namespace StackUp
{
    // Top-level state machine. Owns visible state ONLY; all rules live in the systems.
    public class GameFlow : MonoBehaviour
    {
        /// <summary>
        /// Static handle to the live instance, set in Awake and cleared in OnDestroy only if it
        /// still points at this one.
        /// </summary>
        public static GameFlow I;
        public GameConfig config;

        [Tooltip("Testing aid: skip loading and title, and start a run at once. Handy before the UI exists.")]
        public bool skipMenus;

        [Header("Systems")]
        public TowerManager tower;
        public ScoreSystem score;
        public TimerSystem timer;
        public GustSystem gust;
        public SwaySystem sway;
        public InspectionSystem inspections;
        public BlockSpawner spawner;
        public TofupiMover tofupi;
        public TofupiVisual tofupiVisual;
        public WindSystem wind;
        public CameraFollow cameraFollow;

        [Header("Panels (canvas children)")]
        public GameObject loadingPanel;
        public GameObject titlePanel;
        public GameObject hudPanel;
        public GameObject pausePanel;
        public GameObject endPanel;
        public GameObject scoresPanel;
        public GameObject settingsPanel;
        public GameObject viewerPanel;

        [Header("Screens")]
        public LoadingScreen loading;
        public EndScreen endScreen;
        public TowerViewerScreen viewer;

        /// <summary>
        /// PeakStableHeight is the highest StableHeight seen while Playing or Ending; ResetWorld
        /// sets it back to 0, and the end result uses it so a drop in current height before the
        /// result cannot lower the reported height.
        /// </summary>
        public FlowState State { get; private set; }
        public RunModifier Modifier { get; private set; }
        public bool IsDaily { get; private set; }
        public float PeakStableHeight { get; private set; }

        /// <summary>
        /// State to restore in Back, paired with returnPanel; only OpenOverlay writes them.
        /// </summary>
        FlowState returnState;
        GameObject returnPanel; // where to come back when leaving Scores or Settings
        Coroutine endRoutine;   // pending end-of-run delay; cancelled if the run is abandoned
        /// <summary>
        /// Seconds the restart action has been held, counted in unscaled time so it also fills
        /// while paused; restartLatched stays true after a hold-restart until the button is
        /// released, so one long hold starts only one run.
        /// </summary>
        float restartHeld;
        bool restartLatched;

        void Awake()
        {
            I = this;
            GameConfig.I = config; // one source for static helpers too
            if (config == null) Debug.LogError("GameFlow needs the GameConfig asset (Create > Stack Up > Game Config).");
        }

        void OnDestroy()
        {
            if (I == this) I = null;
            Time.timeScale = 1f; // never leave the editor paused because this died mid-pause
        }

        void OnEnable()
        {
            // Static events keep their subscribers, so every subscription here is paired with a
            // removal in OnDisable to stop calls into a disabled instance.
            GameEvents.InspectionPause += OnInspectionPause;
            GameEvents.Collapse += OnCollapse;
        }

        void OnDisable()
        {
            GameEvents.InspectionPause -= OnInspectionPause;
            GameEvents.Collapse -= OnCollapse;
        }

        void Start()
        {
            // Subscribed once and never removed; OnTimeExpired acts only while Playing.
            if (timer != null) timer.Expired += OnTimeExpired;
            // With skipMenus set, or no loading screen assigned, the game goes straight into a
            // non-daily run and the title is never shown.
            if (skipMenus || loading == null) { StartRun(false); return; }
            StartCoroutine(Boot());
        }

        IEnumerator Boot()
        {
            // Systems are frozen and Tofupi and the camera snapped to their start so the loading
            // screen shows a still scene; the title follows once loading.Run finishes.
            State = FlowState.Loading;
            ShowOnly(loadingPanel);
            SetPlaying(false);
            if (tofupi != null) tofupi.ResetPosition();
            if (cameraFollow != null) cameraFollow.Snap();
            yield return loading.Run();
            GoTitle();
        }

        void ShowOnly(params GameObject[] panels)
        {
            // Every known panel is hidden first, so callers list only what should be visible; null
            // entries are skipped in both passes.
            foreach (var p in new[] { loadingPanel, titlePanel, hudPanel, pausePanel, endPanel, scoresPanel, settingsPanel, viewerPanel })
                if (p != null) p.SetActive(false);
            foreach (var p in panels)
                if (p != null) p.SetActive(true);
        }

        public void GoTitle()
        {
            // A pending result screen is cancelled so it cannot appear over the title after an
            // abandoned run.
            if (endRoutine != null) { StopCoroutine(endRoutine); endRoutine = null; }
            Time.timeScale = 1f;
            // The idle world behind the title is reset with the CalmDay modifier.
            ResetWorld(RunModifier.CalmDay);
            SetPlaying(false);
            State = FlowState.Title;
            ShowOnly(titlePanel);
            if (AudioManager.I != null) { AudioManager.I.StopMusic(); AudioManager.I.SetMode(MusicMode.Normal); }
        }

        void ResetWorld(RunModifier mod)
        {
            if (tower != null) tower.ClearAll();
            if (spawner != null) spawner.Clear();
            if (score != null) score.ResetScore();
            if (timer != null) timer.ResetTimer();
            if (gust != null) gust.ResetBreath();
            if (sway != null) sway.ResetSway();
            if (inspections != null) inspections.ResetInspections();
            if (wind != null) wind.ResetWind(mod);
            if (tofupi != null) tofupi.ResetPosition();
            if (tofupiVisual != null) tofupiVisual.ResetPose();
            if (cameraFollow != null) cameraFollow.Snap();
            PeakStableHeight = 0f;
        }

        // Fresh run. Daily is the same seed for everyone today: one tower, one leaderboard.
        public void StartRun(bool daily)
        {
            if (endRoutine != null) { StopCoroutine(endRoutine); endRoutine = null; }
            Time.timeScale = 1f;
            IsDaily = daily;
            // Daily runs seed from the local date key so every player gets the same spawns that
            // day; free runs draw from 1 up to int.MaxValue - 1, since Random.Range's int form
            // excludes the upper bound.
            int seed = daily ? SaveData.TodayKey() : Random.Range(1, int.MaxValue);
            // The modifier comes from the seed, so a daily run's modifier is fixed for the day as
            // well.
            Modifier = SpawnTable.ModifierFromSeed(seed);
            // The reset must follow the modifier choice because the wind is reset with it, and it
            // calls spawner.Clear before Begin starts the new sequence.
            ResetWorld(Modifier);
            if (spawner != null)
            {
                spawner.Begin(seed, Modifier);
                spawner.IgnoreDropUntil = Time.unscaledTime + 0.25f; // tap-to-confirm must not bleed into a run
            }
            ShowOnly(hudPanel);
            // State becomes Playing before SetPlaying and the RunStarted event, so listeners
            // already see the new state.
            State = FlowState.Playing;
            SetPlaying(true);
            if (AudioManager.I != null) { AudioManager.I.StartRunMusic(); AudioManager.I.SetMode(MusicMode.Normal); }
            GameEvents.RaiseRunStarted(daily);
        }

        void SetPlaying(bool on)
        {
            if (tofupi != null) tofupi.Controllable = on;
            if (spawner != null) spawner.Active = on;
            if (gust != null) gust.Active = on;
            // The timer runs only when no inspection is in progress; starting or resuming during
            // one leaves the clock stopped until OnInspectionPause restarts it.
            if (timer != null) timer.Running = on && (inspections == null || !inspections.Inspecting);
        }

        void Update()
        {
            var input = InputReader.I;
            if (input == null) return;
            // Peak tracking continues through the Ending delay, so height gained in the last
            // moments still counts.
            if (State == FlowState.Playing || State == FlowState.Ending)
                PeakStableHeight = Mathf.Max(PeakStableHeight, tower != null ? tower.StableHeight : 0f);
            // While initials are being typed on the end screen, a held restart is ignored.
            bool naming = State == FlowState.End && endScreen != null && endScreen.EnteringInitials;
            // The else-if keeps the press that pauses from also resuming in the same frame, since
            // Pause has already changed the state.
            if (State == FlowState.Playing && input.Pressed(Act.Pause)) Pause();
            else if (State == FlowState.Paused && input.Pressed(Act.Pause)) Resume();

            // Example: with restartHoldTime of 1 second, holding for 60 frames at 60 fps brings
            // restartHeld to 1 and restarts in the current mode, daily or not; any frame that
            // breaks the condition clears the count.
            if (!naming && (State == FlowState.Playing || State == FlowState.Paused || State == FlowState.Ending || State == FlowState.End)
                && input.Held(Act.Restart) && !restartLatched)
            {
                restartHeld += Time.unscaledDeltaTime;
                if (restartHeld >= GameConfig.I.restartHoldTime)
                {
                    restartHeld = 0f; restartLatched = true;
                    StartRun(IsDaily);
                }
            }
            else restartHeld = 0f;
            // Releasing the button unlatches it, so the next full hold can restart again.
            if (!input.Held(Act.Restart)) restartLatched = false;
        }

        /// <summary>
        /// Fraction from 0 to 1 for a hold indicator; it reads 0 once latched, so the bar empties
        /// on restart even while the button is still down.
        /// </summary>
        public float RestartProgress => restartLatched || GameConfig.I == null ? 0f : Mathf.Clamp01(restartHeld / GameConfig.I.restartHoldTime);

        public void Pause()
        {
            if (State != FlowState.Playing) return;
            State = FlowState.Paused;
            SetPlaying(false);
            // A time scale of 0 freezes scaled time, while unscaled values such as the restart
            // hold and IgnoreDropUntil keep working.
            Time.timeScale = 0f;
            if (pausePanel != null) pausePanel.SetActive(true);
            if (AudioManager.I != null) AudioManager.I.SetMode(MusicMode.Paused);
            AudioManager.Play("sfx_pause_in");
        }

        public void Resume()
        {
            if (State != FlowState.Paused) return;
            if (pausePanel != null) pausePanel.SetActive(false);
            Time.timeScale = 1f;
            State = FlowState.Playing;
            SetPlaying(true);
            if (spawner != null) spawner.IgnoreDropUntil = Time.unscaledTime + 0.25f; // pause should not cost a tap
            if (AudioManager.I != null) AudioManager.I.SetMode(MusicMode.Normal);
            AudioManager.Play("sfx_pause_out");
        }

        void OnInspectionPause(bool on)
        {
            // Drops are blocked for the whole inspection in any state, but the clock is touched
            // only while Playing, so an inspection ending during a pause does not start the timer.
            if (spawner != null) spawner.DropBlocked = on;
            if (State == FlowState.Playing && timer != null) timer.Running = !on;
        }

        void OnCollapse(float metres)
        {
        }

        void OnTimeExpired()
        {
            if (State != FlowState.Playing) return;
            State = FlowState.Ending;
            SetPlaying(false);
            GameEvents.RaiseRunEnded();
            if (AudioManager.I != null) AudioManager.I.SetMode(MusicMode.End);
            // The handle is kept so GoTitle or StartRun can cancel the pending result screen.
            endRoutine = StartCoroutine(ShowEnd());
        }

        IEnumerator ShowEnd()
        {
            // A realtime wait keeps the gap at 1.5 seconds whatever Time.timeScale is.
            yield return new WaitForSecondsRealtime(1.5f);
            State = FlowState.End;
            if (endPanel != null) endPanel.SetActive(true);
            // Missing score or tower systems report zeros; height takes the larger of the tracked
            // peak and the current stable height.
            var result = new RunResult
            {
                score = score != null ? score.Score : 0,
                height = Mathf.Max(PeakStableHeight, tower != null ? tower.StableHeight : 0f),
                blocks = score != null ? score.BlocksPlaced : 0,
                perfects = score != null ? score.Perfects : 0,
                bestCombo = score != null ? score.BestCombo : 0,
                passed = score != null ? score.InspectionsPassed : 0,
                noted = score != null ? score.InspectionsNoted : 0,
                failed = score != null ? score.InspectionsFailed : 0,
                daily = IsDaily,
            };
            // The result is committed before the end screen shows it.
            if (RunRecorder.I != null) RunRecorder.I.Commit(result);
            if (endScreen != null) endScreen.Show(result);
            endRoutine = null;
        }

        public void Execute(MenuCommand cmd)
        {
            // Restart and PlayAgain pass IsDaily, so they repeat the mode of the run just played.
            switch (cmd)
            {
                case MenuCommand.Start: StartRun(false); break;
                case MenuCommand.Daily: StartRun(true); break;
                case MenuCommand.Scores: OpenOverlay(scoresPanel, FlowState.Scores); break;
                case MenuCommand.Settings: OpenOverlay(settingsPanel, FlowState.Settings); break;
                case MenuCommand.TowerViewer: OpenViewer(); break;
                case MenuCommand.Quit: QuitGame(); break;
                case MenuCommand.Resume: Resume(); break;
                case MenuCommand.Restart: StartRun(IsDaily); break;
                case MenuCommand.QuitToTitle: GoTitle(); break;
                case MenuCommand.PlayAgain: StartRun(IsDaily); break;
                case MenuCommand.Back: Back(); break;
                case MenuCommand.Pause: Pause(); break;
            }
        }

        void OpenOverlay(GameObject panel, FlowState state)
        {
            returnState = State;
            // From pause the pause panel is covered; from any other state the title panel is
            // assumed, and Back shows that panel again.
            returnPanel = State == FlowState.Paused ? pausePanel : titlePanel;
            if (returnPanel != null) returnPanel.SetActive(false);
            panel.SetActive(true);
            State = state;
        }

        void OpenViewer()
        {
            if (State != FlowState.Title) return;
            if (viewer == null || viewerPanel == null) { Debug.LogWarning("[StackUp] Tower viewer is not wired: set Viewer Panel and Viewer on GameFlow."); return; }
            if (titlePanel != null) titlePanel.SetActive(false);
            viewerPanel.SetActive(true);
            State = FlowState.Viewer; // reached only from Title, which GoTitle keeps the world reset for
            viewer.Open();
        }

        public void CloseViewer()
        {
            if (State != FlowState.Viewer) return;
            if (viewer != null) viewer.Close();
            GoTitle(); // resets and returns
        }

        public void Back()
        {
            // Outside an open overlay a Back command does nothing.
            if (State != FlowState.Scores && State != FlowState.Settings) return;
            (State == FlowState.Scores ? scoresPanel : settingsPanel).SetActive(false);
            if (returnPanel != null) returnPanel.SetActive(true);
            State = returnState;
        }

        void QuitGame()
        {
            Application.Quit();
        }
    }
}
