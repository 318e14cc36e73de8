/*
 * Keeps scores, settings and key bindings in one SaveFile stored as a single JSON string in
 * PlayerPrefs. Load reads it once and caches it. Callers change the returned object and pass it to
 * Save, which replaces the cache and flushes to storage. There are top-ten tables for free and
 * daily play, and the daily table empties itself when the local date key changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StackUp
{
    [Serializable]
    public class ScoreEntry
    {
        public int score;
        public float height;
        public string date;
        public string initials = "aaa";
    }

    [Serializable]
    public class BindingSave
    {
        public string action;
        public string json;
    }

    [Serializable]
    public class SaveFile
    {
        public int dailyKey;
        public float bestHeight;
        public bool seenLoadingOnce;
        public List<ScoreEntry> scores = new List<ScoreEntry>();
        public List<ScoreEntry> dailyScores = new List<ScoreEntry>();
        public string lastInitials = "aaa";
        public float musicVolume = 0.8f;
        public float sfxVolume = 0.9f;
        public bool musicOn = true;
        public bool sfxOn = true;
        public List<BindingSave> bindings = new List<BindingSave>();
    }

    // All local state in one JSON blob, so backup and migration are one string.
    public static class SaveData
    {
        const string Key = "stackup_save_v1";
        const int MaxScores = 10;
        static SaveFile cached;

        public static SaveFile Load()
        {
            // Empty, unreadable or null data yields a fresh SaveFile instead of an error; the
            // cached object is shared, so edits by one caller are seen by all.
            if (cached != null) return cached;
            try
            {
                string json = PlayerPrefs.GetString(Key, "");
                cached = string.IsNullOrEmpty(json) ? new SaveFile() : JsonUtility.FromJson<SaveFile>(json);
            }
            catch (Exception) { cached = new SaveFile(); }
            if (cached == null) cached = new SaveFile();
            return cached;
        }

        public static void Save(SaveFile f)
        {
            cached = f;
            PlayerPrefs.SetString(Key, JsonUtility.ToJson(f));
            PlayerPrefs.Save();
        }

        // Local calendar date as an int, 20260713. Same value for every player on the day.
        public static int TodayKey()
        {
            var d = DateTime.Now; // local on purpose: the daily rolls over in the player's day, not in UTC
            // Year times 10000 plus month times 100 plus day gives one rising number per calendar
            // day, so a different key always means a different day.
            return d.Year * 10000 + d.Month * 100 + d.Day;
        }

        public static List<ScoreEntry> ListFor(SaveFile f, bool daily)
        {
            if (!daily) return f.scores;
            // The daily rollover only changes the in-memory file; it reaches storage with the next
            // Save.
            if (f.dailyKey != TodayKey()) { f.dailyKey = TodayKey(); f.dailyScores.Clear(); }
            return f.dailyScores;
        }

        // Place in the table for a score, or -1 if it does not make the cut.
        public static int RankFor(int score, bool daily)
        {
            var list = ListFor(Load(), daily);
            int i = 0;
            // Entries with an equal score stay ahead, so a tie ranks below them; example: scores
            // 500, 300, 300 and a new 300 give rank 3, and a full table of ten scores at or above
            // it gives -1.
            for (; i < list.Count && list[i].score >= score; i++) { }
            return i >= MaxScores ? -1 : i;
        }

        public static void AddScore(ScoreEntry e, bool daily)
        {
            var f = Load();
            var list = ListFor(f, daily);
            int i = 0;
            for (; i < list.Count && list[i].score >= e.score; i++) { }
            list.Insert(i, e);
            // The entry is inserted even if it misses the cut, then trimmed off when the list
            // grows past ten.
            if (list.Count > MaxScores) list.RemoveRange(MaxScores, list.Count - MaxScores);
            f.lastInitials = e.initials;
            Save(f);
        }

        public static void ResetScores()
        {
            var f = Load();
            f.scores.Clear();
            f.dailyScores.Clear();
            f.bestHeight = 0f;
            Save(f);
            TowerArchive.Clear(); // a wiped board takes its recorded towers with it
        }

        public static bool TryBeatBestHeight(float h)
        {
            var f = Load();
            // Only a strictly greater height is saved as a new best.
            if (h <= f.bestHeight) return false;
            f.bestHeight = h;
            Save(f);
            return true;
        }

        /// <summary>
        /// Clears the cache at startup so a new play session re-reads storage, even without a
        /// domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            cached = null;
        }
    }
}
