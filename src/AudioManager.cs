/*
 * Plays the game's sound effects and background music in response to gameplay events. One instance
 * registers itself in Awake and builds a lookup of effect entries by id. While it is enabled it
 * subscribes handlers to GameEvents, and each handler turns its event into an effect id passed to
 * the static Play. One-shot effects share one AudioSource, and each looping effect gets its own
 * source on first use. Every frame, Update moves a music duck level toward a target set by the
 * mode and any timed dip, applies the saved music settings and drives the broom and wind hum
 * loops.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StackUp
{
    public class AudioManager : MonoBehaviour
    {
        /// <summary>
        /// The active instance; the static Play and SetLoop return without effect while it is null.
        /// </summary>
        public static AudioManager I;
        public AudioClip[] bgmTracks = new AudioClip[3];

        [System.Serializable]
        public class SfxEntry
        {
            public string id;
            /// <summary>
            /// Looping playback uses only the first clip.
            /// </summary>
            public AudioClip[] clips;           // random pick
            public bool loop;
            [Range(0f, 1f)] public float volume = 1f;
            /// <summary>
            /// Each play draws a pitch uniformly between x and y.
            /// </summary>
            public Vector2 pitchRange = new Vector2(0.96f, 1.04f);
        }
        public SfxEntry[] sfx;
        /// <summary>
        /// Filled in Awake; when two entries share an id, the later one wins.
        /// </summary>
        readonly Dictionary<string, SfxEntry> map = new Dictionary<string, SfxEntry>();
        /// <summary>
        /// One AudioSource per looping id, created on the first SetLoop for that id and kept for
        /// reuse.
        /// </summary>
        readonly Dictionary<string, AudioSource> loops = new Dictionary<string, AudioSource>();

        AudioSource music, oneShot;
        /// <summary>
        /// duck is the live music multiplier, eased toward duckTarget; dipUntil is the unscaled
        /// time when the current dip ends.
        /// </summary>
        float duck = 1f, duckTarget = 1f, dipUntil, dipAmount = 1f;
        MusicMode mode;
        /// <summary>
        /// Static, so the last chosen track carries over to later instances and StartRunMusic can
        /// avoid repeating it.
        /// </summary>
        static int lastTrack = -1;

        void Awake()
        {
            // A second manager destroys itself so that only one instance handles events.
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;
            music = gameObject.AddComponent<AudioSource>();
            music.loop = true;
            music.playOnAwake = false;
            oneShot = gameObject.AddComponent<AudioSource>();
            oneShot.playOnAwake = false;
            // Entries that are null or have an empty id are skipped.
            foreach (var e in sfx) if (e != null && !string.IsNullOrEmpty(e.id)) map[e.id] = e;
        }

        /// <summary>
        /// Clears the static reference only for the registered instance, so a destroyed duplicate
        /// leaves it intact.
        /// </summary>
        void OnDestroy() { if (I == this) I = null; }

        // ---- Events ----
        void OnEnable()
        {
            // These must mirror the removals in OnDisable, or a disabled manager would keep
            // reacting to events.
            GameEvents.BlockSpawned += OnSpawned;
            GameEvents.BlockDropped += OnDropped;
            GameEvents.BlockLanded += OnLanded;
            GameEvents.BlockStable += OnStable;
            GameEvents.ComboChanged += OnCombo;
            GameEvents.QuickDrop += OnQuick;
            GameEvents.IceFrosted += OnFrost;
            GameEvents.CloudFaded += OnCloud;
            GameEvents.CloudPopped += OnCloud;
            GameEvents.BlockLost += OnLost;
            GameEvents.BlockDislodged += OnDislodged;
            GameEvents.Collapse += OnCollapse;
            GameEvents.Gust += OnGust;
            GameEvents.BreathChanged += OnBreath;
            GameEvents.InspectionStarted += OnInspectStart;
            GameEvents.InspectionDone += OnInspectDone;
            GameEvents.TimeBonus += OnTimeBonus;
            GameEvents.LowTime += OnLowTime;
            GameEvents.Rotated += OnRotated;
            GameEvents.RunStarted += OnRunStarted;
            GameEvents.RunEnded += OnRunEnded;
        }
        void OnDisable()
        {
            GameEvents.BlockSpawned -= OnSpawned;
            GameEvents.BlockDropped -= OnDropped;
            GameEvents.BlockLanded -= OnLanded;
            GameEvents.BlockStable -= OnStable;
            GameEvents.ComboChanged -= OnCombo;
            GameEvents.QuickDrop -= OnQuick;
            GameEvents.IceFrosted -= OnFrost;
            GameEvents.CloudFaded -= OnCloud;
            GameEvents.CloudPopped -= OnCloud;
            GameEvents.BlockLost -= OnLost;
            GameEvents.BlockDislodged -= OnDislodged;
            GameEvents.Collapse -= OnCollapse;
            GameEvents.Gust -= OnGust;
            GameEvents.BreathChanged -= OnBreath;
            GameEvents.InspectionStarted -= OnInspectStart;
            GameEvents.InspectionDone -= OnInspectDone;
            GameEvents.TimeBonus -= OnTimeBonus;
            GameEvents.LowTime -= OnLowTime;
            GameEvents.Rotated -= OnRotated;
            GameEvents.RunStarted -= OnRunStarted;
            GameEvents.RunEnded -= OnRunEnded;
        }

        void OnSpawned(Block b) { Play("sfx_block_spawn"); }
        void OnDropped(Block b) { Play("sfx_block_drop"); }
        /// <summary>
        /// Only placements on the tower make a sound, and a perfect placement takes the perfect
        /// effect in place of the stable one.
        /// </summary>
        void OnStable(Block b, PlacementInfo p) { if (p.onTower) Play(p.perfect ? "sfx_perfect" : "sfx_stable"); }
        void OnQuick(string k) { Play("sfx_quick_drop"); }
        void OnFrost(Block b) { Play("sfx_ice_frost"); }
        void OnCloud(Block b) { Play("sfx_cloud_fade"); }
        void OnLost(Block b) { Play("sfx_block_lost"); }
        void OnDislodged(Block b) { Play("sfx_sway_creak"); }
        /// <summary>
        /// Drops music to half volume for one second over the rumble.
        /// </summary>
        void OnCollapse(float m) { Play("sfx_collapse_rumble"); Dip(0.5f, 1.0f); }
        void OnGust(GustKind k, int d, Block b) { Play(k == GustKind.Push ? "sfx_gust_push" : "sfx_gust_press"); }
        /// <summary>
        /// Sounds only when the count rises, for example from 2 to 3, and not when it falls.
        /// </summary>
        void OnBreath(int c) { if (c > lastBreath) Play("sfx_breath_refill"); lastBreath = c; }
        void OnInspectStart(float h, string c) { Play("sfx_inspect_bell"); Dip(0.5f, 1.0f); }
        void OnInspectDone(InspectionResult r, float h)
        {
            Play(r == InspectionResult.Passed ? "sfx_inspect_pass"
               : r == InspectionResult.Noted ? "sfx_inspect_noted" : "sfx_inspect_fail");
        }
        void OnTimeBonus(float s, string k) { Play("sfx_time_bonus"); }
        void OnLowTime() { Play("sfx_low_time_tick"); }
        void OnRotated(int d) { Play("sfx_block_rotate"); }
        void OnRunStarted(bool daily) { Play("sfx_run_start"); }
        void OnRunEnded() { Play("sfx_time_up"); }

        /// <summary>
        /// Materials not listed here use the plain landing sound.
        /// </summary>
        void OnLanded(Block b, float v)
        {
            switch (b.kind.mat)
            {
                case Mat.Tofu: Play("sfx_land_tofu"); break;
                case Mat.Cloud: Play("sfx_land_cloud"); break;
                case Mat.Ice: Play("sfx_land_ice"); break;
                case Mat.Stone: Play("sfx_land_stone"); break;
                default: Play("sfx_land_plain"); break;
            }
        }
        int lastCombo, lastBreath;
        /// <summary>
        /// Going from 2 to 3 plays combo up, from 3 to 0 plays combo break, and from 3 to 2 or 0 to
        /// 0 plays nothing.
        /// </summary>
        void OnCombo(int c, float m)
        {
            if (c > lastCombo) Play("sfx_combo_up");
            else if (c == 0 && lastCombo > 0) Play("sfx_combo_break");
            lastCombo = c;
        }

        // ---- Playback ----
        public static void Play(string id) { if (I == null) return; I.PlayInternal(id); }

        void PlayInternal(string id)
        {
            // Settings are read on every play, so toggles take effect at once.
            var save = SaveData.Load();
            if (!save.sfxOn) return;
            if (!map.TryGetValue(id, out var e) || e.clips == null || e.clips.Length == 0) return;
            var clip = e.clips[Random.Range(0, e.clips.Length)];
            if (clip == null) return;
            oneShot.pitch = Random.Range(e.pitchRange.x, e.pitchRange.y);
            // An entry volume of 0.8 with a saved effects volume of 0.5 plays at 0.4.
            oneShot.PlayOneShot(clip, e.volume * save.sfxVolume);
        }

        // Looping SFX (start/stop)
        public static void SetLoop(string id, bool on, float volume = 1f)
        {
            if (I == null) return;
            I.SetLoopInternal(id, on, volume);
        }
        void SetLoopInternal(string id, bool on, float volume)
        {
            // The id must map to an entry whose first clip is set.
            if (!map.TryGetValue(id, out var e) || e.clips == null || e.clips.Length == 0 || e.clips[0] == null) return;
            if (!loops.TryGetValue(id, out var src))
            {
                src = gameObject.AddComponent<AudioSource>();
                src.clip = e.clips[0];
                src.loop = true;
                src.playOnAwake = false;
                loops[id] = src;
            }
            var save = SaveData.Load();
            // Turning a loop off zeroes its volume instead of stopping it, and disabling effects
            // mutes it even when on; entry 1, saved 0.5 and volume 0.6 give 0.3.
            src.volume = (on && save.sfxOn) ? e.volume * save.sfxVolume * volume : 0f;
            if (on && !src.isPlaying) src.Play();
            // Pausing rather than stopping lets the next call resume from the same position.
            if (!on && src.isPlaying && src.volume <= 0f) src.Pause();
        }

        public void StartRunMusic()
        {
            // Collects the indices of assigned tracks, so empty slots are never chosen.
            var valid = new List<int>();
            for (int i = 0; i < bgmTracks.Length; i++)
                if (bgmTracks[i] != null) valid.Add(i);
            if (valid.Count == 0) return;
            int t;
            if (valid.Count == 1) t = valid[0];
            else
            {
                // With two or more valid tracks, it redraws until it differs from the previous
                // track, which ends because another choice always exists.
                do { t = valid[Random.Range(0, valid.Count)]; } while (t == lastTrack);
            }
            lastTrack = t;
            music.clip = bgmTracks[t];
            music.time = 0;
            music.Play();
            // Tells Update to restart the music if playback halts.
            musicWanted = true;
            SetMode(MusicMode.Normal);
        }
        /// <summary>
        /// Clearing the flag keeps Update from restarting the music.
        /// </summary>
        public void StopMusic() { musicWanted = false; music.Stop(); }
        bool musicWanted;

        public void SetMode(MusicMode m) { mode = m; }

        // Timed dip deeper than the general ducks.
        public void Dip(float amount, float seconds) { dipUntil = Time.unscaledTime + seconds; dipAmount = amount; }

        void Update()
        {
            switch (mode)
            {
                case MusicMode.Paused: duckTarget = 0.30f; break;
                case MusicMode.End: duckTarget = 0.4f; break;
                // After Dip(0.5f, 1.0f), the target is 0.5 for one second and then returns to 1.
                default: duckTarget = Time.unscaledTime < dipUntil ? dipAmount : 1f; break;
            }
            // At 2.5 per second, easing from 1 to the paused level of 0.30 takes about 0.28
            // seconds.
            duck = Mathf.MoveTowards(duck, duckTarget, 2.5f * Time.unscaledDeltaTime);
            var save = SaveData.Load();
            music.volume = (save.musicOn ? save.musicVolume : 0f) * duck;
            // The timeScale check holds the music back while game time is stopped.
            if (musicWanted && !music.isPlaying && music.clip != null && Time.timeScale > 0)
                music.Play();        // resume after pause

            // Gameplay hums
            bool playing = GameFlow.I != null && GameFlow.I.State == FlowState.Playing;
            var tofupi = TofupiMover.I;
            float speedMix = tofupi != null ? Mathf.Clamp01(tofupi.SpeedFraction) : 0f;
            // hum climbs with the broom's speed
            SetLoop("sfx_broom_hum", playing, 0.2f + 0.8f * speedMix);
            float wind = WindSystem.I != null ? WindSystem.I.Strength : 0f;
            // Wind at or below 0.02 pauses the loop, and above that the strength itself scales the
            // volume.
            SetLoop("sfx_wind_loop", playing && wind > 0.02f, wind);
        }
    }
}
