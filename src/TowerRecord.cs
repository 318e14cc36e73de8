/*
 * Describes finished runs for a tower viewer and keeps them in two small PlayerPrefs archives, one
 * for free play and one for today's daily. Each TowerRecord holds its standing blocks, placement
 * log and inspection marks as compact strings. TowerCodec turns lists into semicolon-joined
 * entries of comma- or colon-separated fixed-point fields and back again. A record decodes each
 * string once, on first access. TowerArchive loads each store lazily, puts new records at the
 * front and trims to a cap while keeping the best run, and it drops the daily store when the local
 * date key changes.
 */
using System;
using System.Collections.Generic;

namespace StackUp
{
    // For the viewer: where a block stands.
    public class StandingBlock
    {
        /// <summary>
        /// These two classes are not marked Serializable; they exist only in decoded form and reach
        /// storage as TowerCodec strings.
        /// </summary>
        public ShapeId shape;
        public Mat mat;
        public int variant;
        public float x, y, rot;
        public int logIndex = -1; // which carried block this is, or -1 for a founding block
    }

    // For the viewer: one placement, with everything the result popup showed on screen.
    public class PlacementEntry
    {
        public ShapeId shape;
        public Mat mat;
        public int turns;
        public float x, heightAfter;
        public Quality quality;
        public int overlap, tilt;
        public bool quick, gust, standing;
        public int points;
        public float mult;
        public int comboAfter;
        public int time; // run seconds, counting down
    }

    [Serializable]
    public class TowerRecord
    {
        public string id = "";        // position in archive, set on add
        public string date = "";

        // What the run did.
        public bool daily;
        public int dailyKey;
        public int modifier;          // SpawnTable.ModifierFromSeed
        public string initials = "";

        public int score;
        public float height;
        public int blocks;
        public int perfects, bestCombo;
        public int passed, noted, failed;
        public int collapses;
        public float collapseMetres;
        public int breaths;
        public int undos;
        public int misses;
        public int quickDrops;
        public int seconds;

        // Compact encoding of every standing block and every placement, for the viewer.
        public string blocksData = "";
        public string logData = "";
        public string inspData = "";

        // filled lazily by the viewer
        [NonSerialized] List<StandingBlock> blocksCache;
        /// <summary>
        /// NonSerialized keeps JsonUtility from writing the decoded lists, so only the strings
        /// above are stored.
        /// </summary>
        [NonSerialized] List<PlacementEntry> logCache;
        [NonSerialized] List<InspectionMark> inspCache;

        public List<StandingBlock> Blocks()
        {
            // Decoded on the first call and reused afterwards; an empty string gives an empty
            // list.
            if (blocksCache == null) blocksCache = TowerCodec.DecodeBlocks(blocksData);
            return blocksCache;
        }
        public List<PlacementEntry> Log()
        {
            if (logCache == null) logCache = TowerCodec.DecodeLog(logData);
            return logCache;
        }
        public List<InspectionMark> Inspections()
        {
            if (inspCache == null) inspCache = TowerCodec.DecodeInspections(inspData);
            return inspCache;
        }
    }

    public static class TowerCodec
    {
        /// <summary>
        /// The invariant culture keeps digits and signs the same on every locale, so data written
        /// under one system culture reads back under another.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        static string S(int v) { return v.ToString(Inv); }
        /// <summary>
        /// An unparseable field reads as 0 instead of throwing, so a damaged entry decodes to
        /// defaults.
        /// </summary>
        static int N(string s) { int v; return int.TryParse(s, System.Globalization.NumberStyles.Integer, Inv, out v) ? v : 0; }

        // shape,mat,variant,x*100,y*100,rot*10,logIndex  joined by ;
        public static string EncodeBlocks(List<StandingBlock> list)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i];
                if (i > 0) sb.Append(';');
                // Positions are stored in hundredths and rotation in tenths, rounded to the
                // nearest value: x 1.234 is written 123 and decodes to 1.23, and rot 37.46 is
                // written 375 and decodes to 37.5.
                sb.Append(S((int)b.shape)).Append(',').Append(S((int)b.mat)).Append(',').Append(S(b.variant)).Append(',')
                  .Append(S(UnityEngine.Mathf.RoundToInt(b.x * 100f))).Append(',')
                  .Append(S(UnityEngine.Mathf.RoundToInt(b.y * 100f))).Append(',')
                  .Append(S(UnityEngine.Mathf.RoundToInt(b.rot * 10f))).Append(',')
                  .Append(S(b.logIndex));
            }
            return sb.ToString();
        }

        public static List<StandingBlock> DecodeBlocks(string data)
        {
            var list = new List<StandingBlock>();
            if (string.IsNullOrEmpty(data)) return list;
            // Empty entries from doubled or trailing separators are skipped, and entries with
            // fewer than seven fields are dropped.
            foreach (var entry in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var f = entry.Split(',');
                if (f.Length < 7) continue;
                // Shape and material are clamped into 0 to 6 and 0 to 4, and variant to at least
                // 0, so out-of-range numbers still decode inside those ranges.
                list.Add(new StandingBlock
                {
                    shape = (ShapeId)UnityEngine.Mathf.Clamp(N(f[0]), 0, 6),
                    mat = (Mat)UnityEngine.Mathf.Clamp(N(f[1]), 0, 4),
                    variant = UnityEngine.Mathf.Max(0, N(f[2])),
                    x = N(f[3]) / 100f,
                    y = N(f[4]) / 100f,
                    rot = N(f[5]) / 10f,
                    logIndex = N(f[6]),
                });
            }
            return list;
        }

        // shape,mat,turns,x*10,heightAfter*10,quality,overlap,tilt,flags,points,mult*10,comboAfter,time
        public static string EncodeLog(List<PlacementEntry> list)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                // Three booleans are packed as bits 1, 2 and 4; quick and standing together give
                // 5.
                int flags = (e.quick ? 1 : 0) | (e.gust ? 2 : 0) | (e.standing ? 4 : 0);
                if (i > 0) sb.Append(';');
                // x, height and mult are stored in tenths; mult 1.5 is written 15.
                sb.Append(S((int)e.shape)).Append(',').Append(S((int)e.mat)).Append(',').Append(S(e.turns)).Append(',')
                  .Append(S(UnityEngine.Mathf.RoundToInt(e.x * 10f))).Append(',')
                  .Append(S(UnityEngine.Mathf.RoundToInt(e.heightAfter * 10f))).Append(',')
                  .Append(S((int)e.quality)).Append(',')
                  .Append(S(e.overlap)).Append(',')
                  .Append(S(e.tilt)).Append(',')
                  .Append(S(flags)).Append(',')
                  .Append(S(e.points)).Append(',')
                  .Append(S(UnityEngine.Mathf.RoundToInt(e.mult * 10f))).Append(',')
                  .Append(S(e.comboAfter)).Append(',')
                  .Append(S(e.time));
            }
            return sb.ToString();
        }

        public static List<PlacementEntry> DecodeLog(string data)
        {
            var list = new List<PlacementEntry>();
            if (string.IsNullOrEmpty(data)) return list;
            foreach (var entry in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var f = entry.Split(',');
                if (f.Length < 13) continue;
                int flags = N(f[8]);
                // turns is wrapped into 0 to 3 even when negative, since -1 gives ((-1 % 4) + 4) %
                // 4 = 3; quality is clamped to 0 to 3.
                list.Add(new PlacementEntry
                {
                    shape = (ShapeId)UnityEngine.Mathf.Clamp(N(f[0]), 0, 6),
                    mat = (Mat)UnityEngine.Mathf.Clamp(N(f[1]), 0, 4),
                    turns = ((N(f[2]) % 4) + 4) % 4,
                    x = N(f[3]) / 10f,
                    heightAfter = N(f[4]) / 10f,
                    quality = (Quality)UnityEngine.Mathf.Clamp(N(f[5]), 0, 3),
                    overlap = N(f[6]),
                    tilt = N(f[7]),
                    quick = (flags & 1) != 0,
                    gust = (flags & 2) != 0,
                    standing = (flags & 4) != 0,
                    points = N(f[9]),
                    mult = N(f[10]) / 10f,
                    comboAfter = N(f[11]),
                    time = N(f[12]),
                });
            }
            return list;
        }

        // height*10:result  joined by ;
        public static string EncodeInspections(List<InspectionMark> list)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                if (i > 0) sb.Append(';');
                // Example: a mark at height 12.5 with result 1 is written 125:1.
                sb.Append(S(UnityEngine.Mathf.RoundToInt(list[i].height * 10f))).Append(':').Append(S((int)list[i].result));
            }
            return sb.ToString();
        }

        public static List<InspectionMark> DecodeInspections(string data)
        {
            var list = new List<InspectionMark>();
            if (string.IsNullOrEmpty(data)) return list;
            foreach (var entry in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var f = entry.Split(':');
                // Entries without a colon are skipped, and the result is clamped to 0 to 2.
                if (f.Length < 2) continue;
                list.Add(new InspectionMark { height = N(f[0]) / 10f, result = (InspectionResult)UnityEngine.Mathf.Clamp(N(f[1]), 0, 2) });
            }
            return list;
        }
    }

    [Serializable]
    public class TowerStore
    {
        /// <summary>
        /// Local date key of the day the store belongs to; only the daily store checks it.
        /// </summary>
        public int dailyKey;
        public List<TowerRecord> items = new List<TowerRecord>();
    }

    public static class TowerArchive
    {
        public const int MaxPerMode = 12; // personal archive, not a leaderboard: kept small on purpose
        const string KeyPlay = "stackup_towers_play_v1";
        const string KeyDaily = "stackup_towers_daily_v1";
        /// <summary>
        /// Each store stays null until its first use, then is read once and kept.
        /// </summary>
        static TowerStore play, daily;

        static TowerStore Get(bool isDaily)
        {
            if (isDaily)
            {
                if (daily == null) daily = Read(KeyDaily);
                // A daily store from another day is replaced by an empty one for today and written
                // at once, so the old day's towers leave storage as well.
                if (daily.dailyKey != SaveData.TodayKey()) { daily = new TowerStore { dailyKey = SaveData.TodayKey() }; Write(KeyDaily, daily); }
                return daily;
            }
            if (play == null) play = Read(KeyPlay);
            return play;
        }

        static TowerStore Read(string key)
        {
            try
            {
                string json = UnityEngine.PlayerPrefs.GetString(key, "");
                if (!string.IsNullOrEmpty(json))
                {
                    var s = UnityEngine.JsonUtility.FromJson<TowerStore>(json);
                    // A store whose JSON parses but has no item list is treated as empty, as is
                    // any read that throws.
                    if (s != null && s.items != null) return s;
                }
            }
            catch (Exception) { }
            return new TowerStore();
        }

        static void Write(string key, TowerStore s)
        {
            try
            {
                UnityEngine.PlayerPrefs.SetString(key, UnityEngine.JsonUtility.ToJson(s));
                UnityEngine.PlayerPrefs.Save();
            }
            catch (Exception e)
            {
                // a full disk or denied storage must not take a run's scoring down with it, but it should not be silent
                UnityEngine.Debug.LogWarning("[StackUp] could not save towers: " + e.Message);
            }
        }

        // Newest first.
        public static List<TowerRecord> List(bool isDaily) { return Get(isDaily).items; }

        // The highest score, ties broken by height.
        public static int BestIndex(List<TowerRecord> list)
        {
            int best = -1;
            for (int i = 0; i < list.Count; i++)
                if (best < 0 || list[i].score > list[best].score || (list[i].score == list[best].score && list[i].height > list[best].height)) best = i;
            return best;
        }

        // If full, the oldest goes, unless it is the best one.
        public static void Add(TowerRecord r)
        {
            var s = Get(r.daily);
            // Inserting at index 0 keeps the list newest first.
            s.items.Insert(0, r);
            while (s.items.Count > MaxPerMode)
            {
                // Example: with 13 records and the best at index 12, index 11 is removed instead;
                // the loop repeats until at most 12 remain.
                int drop = s.items.Count - 1;
                if (drop == BestIndex(s.items)) drop--;
                s.items.RemoveAt(drop);
            }
            Write(r.daily ? KeyDaily : KeyPlay, s);
        }

        public static void SetInitials(string id, bool isDaily, string initials)
        {
            var s = Get(isDaily);
            // Only the first record with a matching id is changed and saved; if no id matches,
            // nothing changes.
            foreach (var t in s.items) if (t.id == id) { t.initials = initials; Write(isDaily ? KeyDaily : KeyPlay, s); return; }
        }

        // Used when the scores board is wiped, so the two stay in step.
        public static void Clear()
        {
            // Memory and storage are reset together; the daily store gets today's key so the next
            // Get does not treat it as stale and rewrite it.
            play = new TowerStore();
            daily = new TowerStore { dailyKey = SaveData.TodayKey() };
            try { UnityEngine.PlayerPrefs.DeleteKey(KeyPlay); UnityEngine.PlayerPrefs.DeleteKey(KeyDaily); UnityEngine.PlayerPrefs.Save(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Clears both cached stores at startup so a new play session reads storage again.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { play = null; daily = null; }
    }
}
