/*
 * Tests what survives a restart in SaveData, TowerArchive, TowerCodec and the saved key bindings.
 * Each test opens a Game in a using block. The corrupt-save and bindings tests pass it a JSON
 * object that maps stored-preference keys to their string values. Launch starts Host on the
 * assembly that holds SaveData. Calling it again after a write or a backdated day key stands in
 * for a restart, so the stored data is read back in.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace StackUp.Tests
{
    public class SaveTests
    {
        static void Launch() => Host.Start(typeof(SaveData).Assembly);

        [Fact]
        public void Scores_rank_ties_below_keep_the_top_ten_and_the_daily_board_starts_over_each_day()
        {
            using var g = new Game(boot: false);
            Launch();
            // RankFor gives the zero-based place a score would take. An empty board gives 0.
            Assert.Equal(0, SaveData.RankFor(100, false));
            SaveData.AddScore(new ScoreEntry { score = 100, initials = "one" }, false);
            SaveData.AddScore(new ScoreEntry { score = 50, initials = "low" }, false);
            SaveData.AddScore(new ScoreEntry { score = 100, initials = "two" }, false);
            // Equal scores keep the order they were added in, so "two" stays after "one".
            Assert.Equal(new[] { "one", "two", "low" }, SaveData.Load().scores.Select(e => e.initials));
            // A new 100 would go after both earlier 100s, at index 2.
            Assert.Equal(2, SaveData.RankFor(100, false));
            for (int i = 0; i < 8; i++) SaveData.AddScore(new ScoreEntry { score = 60 + i }, false);
            Assert.Equal(10, SaveData.Load().scores.Count);
            Assert.DoesNotContain(SaveData.Load().scores, e => e.initials == "low");
            // The board now holds 100, 100 and 67 down to 60. A 59 would come eleventh, so RankFor
            // gives -1.
            Assert.Equal(-1, SaveData.RankFor(59, false));
            Assert.Equal("aaa", SaveData.Load().lastInitials);

            SaveData.AddScore(new ScoreEntry { score = 5, initials = "day" }, true);
            // Moving the stored day key back by one makes the next launch treat the daily board as
            // stale.
            SaveData.Load().dailyKey = SaveData.TodayKey() - 1;
            SaveData.Save(SaveData.Load());
            Launch();
            Assert.Empty(SaveData.ListFor(SaveData.Load(), true));
            // Only the daily list is cleared. The main board keeps its ten entries.
            Assert.Equal(10, SaveData.ListFor(SaveData.Load(), false).Count);
        }

        [Fact]
        public void A_corrupt_save_starts_from_defaults()
        {
            using var g = new Game("{\"stackup_save_v1\":\"{not json\",\"stackup_towers_play_v1\":\"[1,2\"}", boot: false);
            Launch();
            // Both stored values are malformed JSON. Loading falls back to defaults, such as a
            // music volume of 0.8.
            Assert.Equal(0.8f, SaveData.Load().musicVolume);
            Assert.Empty(SaveData.Load().scores);
            Assert.Empty(TowerArchive.List(false));
        }

        [Fact]
        public void The_archive_trims_to_twelve_keeping_the_best_and_stamps_initials_by_id()
        {
            using var g = new Game(boot: false);
            Launch();
            TowerArchive.Add(new TowerRecord { id = "best", score = 999 });
            // Thirteen records go in. The trim to twelve drops r0, the lowest score, but keeps
            // "best" even though it was added first.
            for (int i = 0; i < 12; i++) TowerArchive.Add(new TowerRecord { id = "r" + i, score = i });
            var list = TowerArchive.List(false);
            Assert.Equal(TowerArchive.MaxPerMode, list.Count);
            Assert.Equal("best", list.Last().id);
            Assert.DoesNotContain(list, r => r.id == "r0");
            // The list runs newest first, so r11 leads and "best" comes last.
            Assert.Equal("r11", list[0].id);
            TowerArchive.SetInitials("r5", false, "xyz");
            Launch();
            Assert.Equal("xyz", TowerArchive.List(false).Single(r => r.id == "r5").initials);
            // BestIndex points at "best", the highest score, in the last slot.
            Assert.Equal(TowerArchive.MaxPerMode - 1, TowerArchive.BestIndex(TowerArchive.List(false)));

            TowerArchive.Add(new TowerRecord { id = "d", daily = true });
            // Daily towers live under their own key, so that key's day is backdated directly.
            var daily = JsonUtility.FromJson<TowerStore>(PlayerPrefs.GetString("stackup_towers_daily_v1"));
            daily.dailyKey--;
            PlayerPrefs.SetString("stackup_towers_daily_v1", JsonUtility.ToJson(daily));
            Launch();
            Assert.Empty(TowerArchive.List(true));
        }

        [Fact]
        public void Damaged_tower_data_decodes_what_it_can()
        {
            // The first record is too short and the empty one adds nothing. The six-field record
            // is also dropped, while the eight-field record gives one block. Its unparsable second
            // field comes out as Plain, its 150, -50 and 900 scale to 1.5, -0.5 and 90, and its
            // extra field is ignored.
            var blocks = TowerCodec.DecodeBlocks("1,2;9,x,0,150,-50,900,3,extra;;2,1,0,0,0,0");
            var b = Assert.Single(blocks);
            Assert.Equal((ShapeId.Z, Mat.Plain, 1.5f, -0.5f, 90f, 3), (b.shape, b.mat, b.x, b.y, b.rot, b.logIndex));
            // Only the thirteen-field entry decodes. "short" is skipped.
            var log = TowerCodec.DecodeLog("0,0,-1,5,10,7,50,2,7,30,15,2,40;short");
            var e = Assert.Single(log);
            Assert.Equal((3, Quality.Perfect, true, true, true, 1.5f), (e.turns, e.quality, e.quick, e.gust, e.standing, e.mult));
            var marks = TowerCodec.DecodeInspections("250:7;bad;500:0");
            // Heights are divided by ten: 250 gives 25 and 500 gives 50. The entry with no colon
            // is skipped.
            Assert.Equal(new[] { (25f, InspectionResult.Failed), (50f, InspectionResult.Passed) }, marks.Select(m => (m.height, m.result)));
            Assert.Empty(TowerCodec.DecodeBlocks(null));
        }

        [Fact]
        public void Saved_key_overrides_load_at_start_skipping_bad_entries_and_reset_restores_defaults()
        {
            // Each level of nesting adds one more level of escaping. The binding JSON sits inside
            // an entry's string, which sits inside the save string, which sits inside the outer
            // JSON.
            string Entry(string action, string json) => "{\\\"action\\\":\\\"" + action + "\\\",\\\"json\\\":\\\"" + json + "\\\"}";
            string left = "{\\\\\\\"bindings\\\\\\\":[{\\\\\\\"action\\\\\\\":\\\\\\\"MoveLeft\\\\\\\",\\\\\\\"index\\\\\\\":0,\\\\\\\"path\\\\\\\":\\\\\\\"<Keyboard>/j\\\\\\\"}]}";
            // Three entries are stored: MoveLeft rebound to j, Jump given MoveLeft's payload, and
            // Gust with empty JSON.
            var save = "{\"stackup_save_v1\":\"{\\\"seenLoadingOnce\\\":true,\\\"bindings\\\":[" +
                       Entry("MoveLeft", left) + "," + Entry("Jump", left) + "," + Entry("Gust", "") + "]}\"}";
            using var g = new Game(save);
            Assert.Equal("j", InputReader.I.BindingName(Act.MoveLeft));
            // Gust's empty entry is skipped, so it keeps its default key f.
            Assert.Equal("f", InputReader.I.BindingName(Act.Gust));
            InputReader.I.ResetBindings();
            Assert.Equal("a", InputReader.I.BindingName(Act.MoveLeft));
            // A reset writes back one binding per remappable action, and the saved text loses the
            // j override.
            Assert.Equal(InputReader.Remappable.Length, SaveData.Load().bindings.Count);
            Assert.DoesNotContain("<Keyboard>/j", g.Saved);
        }
    }
}
