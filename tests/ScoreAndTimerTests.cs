/*
 * Checks scoring, height pay, the run clock, initials entry and gust charges through the Game
 * harness. Each test makes a fresh Game in a using block and starts a run. It then places blocks,
 * raises stability events directly or feeds scripted "wait" and "press" commands, and reads the
 * singleton systems afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace StackUp.Tests
{
    public class ScoreAndTimerTests
    {
        [Fact]
        public void Clean_placements_climb_the_combo_table_up_to_its_cap_and_anything_else_breaks_it()
        {
            using var g = new Game();
            g.StartRun();
            var b = Game.Place(ShapeId.O, Mat.Plain, -6f, 0.99f);
            // Pay raises one BlockStable event for the same block and returns only the score
            // gained across it, so each call measures one placement.
            int Pay(PlacementInfo p) { int before = ScoreSystem.I.Score; GameEvents.RaiseBlockStable(b, p); return ScoreSystem.I.Score - before; }
            var clean = new PlacementInfo { onTower = true, clean = true };

            // Six clean placements climb 5, 8, 10, 12, 15, then stay at 15 because the table is
            // capped.
            Assert.Equal(new[] { 5, 8, 10, 12, 15, 15 }, Enumerable.Range(0, 6).Select(_ => Pay(clean)).ToArray());
            Assert.Equal(3f, ScoreSystem.I.Multiplier);
            // The seventh clean placement is also a quick drop and pays (5 + 4) * 3 = 27; it lifts
            // the combo to the 7 that BestCombo keeps below.
            Assert.Equal((5 + 4) * 3, Pay(new PlacementInfo { onTower = true, clean = true, quickDrop = true }));
            // A placement on the tower that is not clean pays the base 5 and drops Combo to 0.
            Assert.Equal(5, Pay(new PlacementInfo { onTower = true }));
            Assert.Equal(0, ScoreSystem.I.Combo);
            Assert.Equal(7, ScoreSystem.I.BestCombo);
            // Starting again from combo 0, a clean and perfect placement pays 12.
            Assert.Equal(12, Pay(new PlacementInfo { onTower = true, clean = true, perfect = true }));
            Assert.Equal(0, Pay(new PlacementInfo { onTower = false }));
            Assert.Equal(0, ScoreSystem.I.Combo);
        }

        [Fact]
        public void Height_is_paid_once_and_each_five_metres_earn_time_once()
        {
            using var g = new Game();
            g.StartRun();
            var keys = new List<string>();
            GameEvents.TimeBonus += (s, k) => keys.Add(k);
            // The block's stable height reads about 11, which passes the 5 and 10 marks, so two
            // plus5_h time bonuses are expected.
            var b = Game.Place(ShapeId.O, Mat.Plain, -6f, 10f);
            g.Run("wait 0.1");
            Assert.Equal(11f, TowerManager.I.StableHeight, 1);
            int before = ScoreSystem.I.Score;
            GameEvents.RaiseBlockStable(b, new PlacementInfo { onTower = true });
            // Height pays 40 per metre, rounded: about 11 * 40 = 440, plus the base 5.
            Assert.Equal(5 + Mathf.RoundToInt(TowerManager.I.StableHeight * 40f), ScoreSystem.I.Score - before);
            Assert.Equal(2, keys.Count(k => k == "plus5_h"));
            before = ScoreSystem.I.Score;
            // Raising the same block again pays only the base 5 and adds no time, because that
            // height was already paid.
            GameEvents.RaiseBlockStable(b, new PlacementInfo { onTower = true });
            Assert.Equal(5, ScoreSystem.I.Score - before);
            Assert.Equal(2, keys.Count(k => k == "plus5_h"));
        }

        [Fact]
        public void The_clock_warns_once_per_dip_caps_added_time_and_expires_once()
        {
            using var g = new Game();
            g.StartRun();
            var timer = TimerSystem.I;
            int low = 0, expired = 0;
            GameEvents.LowTime += () => low++;
            timer.Expired += () => expired++;
            // Sets the clock to exactly 16 s so the low-time warning comes at a known point in the
            // waits that follow.
            timer.Add(16f - timer.Remaining, "plus1");
            g.Run("wait 1.5");
            Assert.Equal(1, low);
            g.Run("wait 1");
            Assert.Equal(1, low);
            // 16 - 1.5 - 1 = 13.5 s; adding 5 gives 18.5 s, and waiting 5 s dips back to 13.5,
            // which counts as a new dip and a second warning.
            timer.Add(5f, "plus5");
            g.Run("wait 5");
            Assert.Equal(2, low);
            // An oversized bonus is clamped to GameConfig.I.maxTime.
            timer.Add(500f, "plus5");
            Assert.Equal(GameConfig.I.maxTime, timer.Remaining);
            // With 1 s left, waiting 2 s expires the clock once, pins it at 0, stops it and moves
            // the flow to Ending.
            timer.Add(1f - timer.Remaining, "plus1");
            g.Run("wait 2");
            Assert.Equal((1, 0f, false), (expired, timer.Remaining, timer.Running));
            Assert.Equal(FlowState.Ending, GameFlow.I.State);

            // Format rounds partial seconds up (0.2 to 0:01, 75.4 to 1:16) and shows negative time
            // as 0:00.
            Assert.Equal("0:01", TimerSystem.Format(0.2f));
            Assert.Equal("1:16", TimerSystem.Format(75.4f));
            Assert.Equal("0:00", TimerSystem.Format(-3f));
            Assert.Equal("2:30", TimerSystem.Format(150f));
        }

        [Fact]
        public void Initials_start_from_the_last_ones_wrap_through_the_alphabet_and_stop_at_the_ends()
        {
            // The save holds lastInitials "Q", so the entry opens as "qaa" once the end screen is
            // reached.
            using var g = new Game("{\"stackup_save_v1\":\"{\\\"seenLoadingOnce\\\":true,\\\"lastInitials\\\":\\\"Q\\\"}\"}");
            g.Run("wait 1.5", "press enter", "wait 160");
            var entry = GameFlow.I.endScreen.initials;
            Assert.True(entry.Active);
            Assert.Equal("qaa", entry.Value);
            // Trace: s turns q into p; a twice stays on the first slot; d moves right; s wraps a
            // to z; d three times stops on the last slot; w twice turns a into c.
            g.Run("press s", "press a", "press a", "press d", "press s", "press d", "press d", "press d", "press w", "press w");
            Assert.Equal("pzc", entry.Value);
            // Enter from the middle slot leaves the entry open; the next Enter closes it. The
            // initials are then saved as the only score and as lastInitials.
            g.Run("press a", "press enter");
            Assert.True(entry.Active);
            g.Run("press enter");
            Assert.False(entry.Active);
            Assert.Equal("pzc", SaveData.Load().scores.Single().initials);
            Assert.Equal("pzc", SaveData.Load().lastInitials);
        }

        [Fact]
        public void A_gust_taken_back_by_undo_returns_its_breath_and_breath_never_passes_the_maximum()
        {
            using var g = new Game();
            // Using a gust spends one of the two charges, and undo returns it.
            g.StartRun().Run("press space", "wait 0.1", "press f");
            Assert.Equal(1, GustSystem.I.Charges);
            g.Run("press z");
            Assert.Equal(2, GustSystem.I.Charges);
            int events = 0;
            GameEvents.BreathChanged += c => events++;
            // Refilling past the maximum leaves charges at 2 and raises no BreathChanged, even
            // after waiting.
            GustSystem.I.Refill(3);
            g.Run("wait 7");
            Assert.Equal((2, 0), (GustSystem.I.Charges, events));
        }
    }
}
