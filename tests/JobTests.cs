/*
 * Drives the whole game through the Game helper, as typed commands, and checks the printed screen,
 * the save file and the game's singletons. Each test starts from a new save file, so a test
 * reaches the title after a first-launch key press unless it supplies a save of its own. Reading
 * the screen also empties the list of sounds played so far. Waits are in seconds of game time, and
 * they are chosen to land before or after a timed rule.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace StackUp.Tests
{
    /// <summary>One test for each job the game offers, played through the player as a user would.</summary>
    public class JobTests
    {
        /// <summary>
        /// At 0.4 s the loading screen shows a two-digit percentage, 10 to 99, and a tip. At 2.4 s
        /// it is still on the loading screen and waiting for a key. A second Boot on the same save
        /// file must reach the title within 1.2 s with no key press.
        /// </summary>
        [Fact]
        public void Start_up_waits_for_a_key_on_the_first_launch_only_then_shows_the_title()
        {
            using var g = new Game();
            g.Run("wait 0.4");
            var s = g.Screen;
            Assert.Contains("panels: LoadingPanel", s);
            Assert.Matches(@"LoadingBar: \[bar\] [1-9]\d%", s);
            Assert.Matches(@"Tip: \w+", s);
            g.Run("wait 2");
            s = g.Screen;
            Assert.Contains("panels: LoadingPanel", s);
            Assert.Contains("PressKey: press any key", s);
            g.Run("press space", "wait 0.2");
            s = g.Screen;
            Assert.Contains("panels: TitlePanel", s);
            Assert.Contains("Best: best: 0 m", s);
            Assert.Contains("Controls: a / d  move", s);
            Assert.Contains("space  drop", s);

            // Boot keeps the save file, so this launch is no longer the first one.
            g.Boot();
            g.Run("wait 1.2");
            Assert.Contains("panels: TitlePanel", g.Screen);
        }

        /// <summary>
        /// Menu entries on the title run Start, Daily, TowerViewer, Scores and on down. The s and
        /// downArrow keys each step one entry down, so two presses from Start land on TowerViewer.
        /// The w and upArrow keys step back up.
        /// </summary>
        [Fact]
        public void Menus_move_and_choose_by_keys_and_mouse_with_their_sounds()
        {
            using var g = new Game();
            g.ToTitle().Run("press s", "press downArrow");
            var s = g.Screen;
            Assert.Contains("TowerViewer: [> towerviewer <]", s);
            Assert.Contains("sfx_menu_move", s);
            g.Run("press w", "press upArrow");
            Assert.Contains("Start: [> start <]", g.Screen);

            g.Run("hover Scores");
            s = g.Screen;
            Assert.Contains("Scores: [> scores <]", s);
            Assert.Contains("sfx_menu_move", s);
            g.Run("click Scores", "wait 0.2");
            s = g.Screen;
            Assert.Contains("panels: ScoresPanel", s);
            Assert.Contains("sfx_menu_select", s);
            g.Run("press escape", "wait 0.2");
            s = g.Screen;
            Assert.Contains("panels: TitlePanel", s);
            Assert.Contains("sfx_menu_back", s);

            // Space on the title leads into a run here, as the HUD and pause panels asserted below
            // show.
            g.Run("press space", "wait 0.5", "click PauseButton", "wait 0.2");
            s = g.Screen;
            Assert.Contains("panels: HudPanel, PausePanel", s);
            Assert.Contains("sfx_pause_in", s);
            g.Run("press s");
            Assert.Contains("Restart: [> restart <]", g.Screen);
            g.Run("click Resume", "wait 0.1");
            // The newline after HudPanel checks that no panel follows it, so the pause panel is
            // closed.
            Assert.Contains("panels: HudPanel\n", g.Screen);
        }

        /// <summary>
        /// Both move speeds are timed from the same 0.5 s hold. The slow move is the total shift
        /// minus the fast one. The extra 0.5 s after each release lets any leftover motion be
        /// counted.
        /// </summary>
        [Fact]
        public void A_run_shows_its_hud_moves_turns_and_drops_the_block_and_scores_it()
        {
            using var g = new Game();
            g.StartRun();
            var s = g.Screen;
            Assert.Contains("Time: 2:30", s);
            Assert.Contains("Score: 0", s);
            Assert.Matches("Modifier: (calm|breezy|slippery|sticky) day", s);
            Assert.Contains("NextInspection: next: flat top", s);
            Assert.Matches(@"Next1: \[block_\w+\]\nNext2: \[block_\w+\]", s);
            Assert.Contains("Breath1: [breath]\nBreath2: [breath]", s);
            Assert.Contains("Undo: undo x2", s);

            var carrier = TofupiMover.I.transform;
            var block = BlockSpawner.I.Carried;
            Assert.NotNull(block);
            float x0 = carrier.position.x;
            g.Run("down d", "wait 0.5", "up d", "wait 0.5");
            float fast = carrier.position.x - x0;
            g.Run("down leftShift d", "wait 0.5", "up leftShift d", "wait 0.5");
            float slow = carrier.position.x - x0 - fast;
            Assert.True(fast > 1.5f && slow > 0f && slow < fast / 2f, $"fast {fast}, slow {slow}");
            // The carried block's left edge must lie carryReach to the right of the carrier,
            // compared to one decimal place.
            Assert.Equal(carrier.position.x + GameConfig.I.carryReach, block.WorldBounds.min.x, 1);

            g.Run("press q");
            Assert.Equal(1, block.QuarterTurns);
            g.Run("press e", "wait 0.2");
            Assert.True(Host.FindActive("landing").GetComponent<SpriteRenderer>().enabled, "the drop guide is under the carried block");
            // At 0.3 s after the drop the block is still falling. At 1.5 s the fresh block shows
            // its corner marks. By 3 s it is stable and scored as perfect.
            g.Run("press space", "wait 0.3");
            Assert.Equal(BlockState.Falling, block.state);
            g.Run("wait 1.2");
            Assert.True(Host.FindActive("corner_0").GetComponent<SpriteRenderer>().enabled, "corner marks on the fresh block");
            g.Run("wait 1.5");
            s = g.Screen;
            Assert.Equal(BlockState.Stable, block.state);
            Assert.Contains("sfx_perfect", s);
            Assert.Matches(@"Score: [1-9]\d+", s);
            Assert.Contains("Combo: combo x1.5", s);
            Assert.Matches(@"popup: \[\+\d", s);
            Assert.Matches(@"HeightNow: now \d+ m", s);
            Assert.True(carrier.position.y > GameConfig.I.carryClearance + 0.5f, "the carrier rises with the tower");
        }

        /// <summary>
        /// Each launch is a separate dotnet process with a new save file, so every one is a first
        /// launch. The script prints the loading screen with its tip at 0.5 s, then the HUD of a
        /// plain run. Five whole outputs go into a set, and the test passes if the set holds more
        /// than one distinct output.
        /// </summary>
        [Fact]
        public void Each_launch_shows_its_own_tip_and_deals_its_own_plain_run()
        {
            var screens = new System.Collections.Generic.HashSet<string>();
            for (int i = 0; i < 5; i++)
            {
                var save = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "stackup-launch-" + System.Guid.NewGuid().ToString("N") + ".json");
                var start = new System.Diagnostics.ProcessStartInfo("dotnet", System.IO.Path.Combine(System.AppContext.BaseDirectory, "Player.dll"))
                    { RedirectStandardInput = true, RedirectStandardOutput = true, Environment = { ["PLAYERPREFS_FILE"] = save } };
                using var player = System.Diagnostics.Process.Start(start);
                player.StandardInput.Write("wait 0.5\nshow\nwait 0.7\npress space\nwait 0.3\npress enter\nwait 0.6\nshow\nquit\n");
                player.StandardInput.Close();
                screens.Add(player.StandardOutput.ReadToEnd());
                player.WaitForExit();
                System.IO.File.Delete(save);
            }
            Assert.True(screens.Count > 1, "five launches showed the same tip and the same run");
        }

        /// <summary>
        /// Choosing the second title entry starts the daily run. A BlockQueue reset with today's
        /// key and the modifier taken from it must deal the same carried block and the same first
        /// preview as the game does.
        /// </summary>
        [Fact]
        public void A_daily_run_takes_todays_seed_and_saves_to_the_today_board_and_daily_archive()
        {
            using var g = new Game();
            g.ToTitle().Run("press s", "press enter", "wait 0.6");
            int seed = SaveData.TodayKey();
            var mod = SpawnTable.ModifierFromSeed(seed);
            Assert.True(GameFlow.I.IsDaily);
            Assert.Contains("Modifier: " + SpawnTable.ModifierName(mod), g.Screen);
            var expected = new BlockQueue();
            expected.Reset(seed, mod);
            Assert.Equal(expected.Next(0f), BlockSpawner.I.Carried.kind);
            Assert.Equal(expected.Peek(0, 0f), BlockSpawner.I.PeekNext(0));

            // The HUD starts at 2:30, so 160 s runs past time-up. The three enters confirm the
            // three default letters of the initials, and the score must be saved only to the daily
            // board and the daily archive.
            g.Run("press space", "wait 160", "press enter", "press enter", "press enter", "wait 0.2");
            Assert.Single(SaveData.Load().dailyScores);
            Assert.Empty(SaveData.Load().scores);
            Assert.Single(TowerArchive.List(true));
            Assert.Empty(TowerArchive.List(false));
        }

        /// <summary>
        /// After 0.2 s the dropped block is still in the air, so z returns it to the hand. The undo
        /// count falls from 2 to 1, and the same sprite object is reused.
        /// </summary>
        [Fact]
        public void Undo_puts_a_falling_block_back_in_the_hand_until_it_settles_or_charges_run_out()
        {
            using var g = new Game();
            g.StartRun().Run("press space", "wait 0.2");
            var dropped = BlockSpawner.I.LastDropped;
            var kind = dropped.kind;
            var sprite = dropped.visual.sprite;
            g.Run("press z");
            var s = g.Screen;
            Assert.Contains("Undo: undo x1", s);
            Assert.Contains("sfx_undo", s);
            Assert.Equal(kind, BlockSpawner.I.Carried.kind);
            Assert.Same(sprite, BlockSpawner.I.Carried.visual.sprite);

            // After 3 s the dropped block has settled, so z fails with the empty sound and the
            // count stays at 1.
            g.Run("wait 0.3", "press space", "wait 3", "press z");
            s = g.Screen;
            Assert.Contains("sfx_breath_empty", s);
            Assert.Contains("Undo: undo x1", s);

            // Two more drop-and-undo pairs use the last charge, then fail at zero.
            g.Run("press space", "wait 0.2", "press z", "wait 0.3", "press space", "wait 0.2", "press z");
            s = g.Screen;
            Assert.Contains("Undo: undo x0", s);
            Assert.Contains("sfx_breath_empty", s);
        }

        /// <summary>
        /// Holding d while f is pressed must push the fresh block more than 0.5 m to the right and
        /// empty the second breath. A gust pressed on a block that is still falling is charged at
        /// once but waits, and it is applied when the block lands.
        /// </summary>
        [Fact]
        public void A_gust_slides_or_steadies_the_fresh_block_waits_for_a_falling_one_and_breath_returns()
        {
            using var g = new Game();
            g.StartRun().Run("press space", "wait 1.5");
            var fresh = TowerManager.I.Fresh;
            Assert.True(fresh.IsFresh);
            float x = fresh.Body.position.x;
            g.Run("down d", "press f", "up d", "wait 0.5");
            var s = g.Screen;
            Assert.True(fresh.Body.position.x - x > 0.5f, "the gust slides it the held way");
            Assert.Contains("sfx_gust_push", s);
            Assert.Contains("Breath1: [breath]\nBreath2: [no breath]", s);

            g.Run("wait 1.2", "press space", "wait 0.1");
            int charges = GustSystem.I.Charges;
            g.Run("press f");
            var falling = BlockSpawner.I.LastDropped;
            Assert.True(falling.GustQueued);
            Assert.Equal(charges - 1, GustSystem.I.Charges);
            g.Run("wait 1.5");
            Assert.False(falling.GustQueued);
            Assert.True(falling.Buffed, "the queued gust lands with the block");

            // At most three presses spend the remaining charges. Reading the screen then clears
            // those sounds, so the empty sound asserted next comes from the following press alone.
            for (int i = 0; i < 3 && GustSystem.I.Charges > 0; i++) g.Run("press f");
            _ = g.Screen;
            g.Run("press f");
            Assert.Contains("sfx_breath_empty", g.Screen);
            // After 6.1 s the first breath has come back, with its refill sound.
            g.Run("wait 6.1");
            s = g.Screen;
            Assert.Contains("Breath1: [breath]", s);
            Assert.Contains("sfx_breath_refill", s);
        }

        [Fact]
        public void Tower_rules_sway_frost_clouds_and_rubble_act_on_the_blocks()
        {
            using var g = new Game();
            Random.InitState(1);   // a fixed deal: its first block makes the tower 3 m or more, so the ground beside it is off the tower
            g.StartRun().Run("press f3", "press f3", "press f2", "press f2", "press f2", "press f2");   // the next blocks are ice O
            // The second drop is the ice block; 3.5 s later it has stayed still long enough to
            // frost.
            g.Run("press space", "wait 1.3", "press space", "wait 3.5");
            var ice = BlockSpawner.I.LastDropped;
            Assert.Equal(Mat.Ice, ice.kind.mat);
            Assert.True(ice.frosted, "ice frosts after two still seconds");
            Assert.Contains("sfx_ice_frost", g.Screen);

            // Holding a for 2.5 s rushes the carrier and must push the sway amplitude past
            // swaySafeLine. The block dropped while still moving left lands off the tower and
            // turns to rubble.
            g.Run("down a", "wait 2.5");
            Assert.True(SwaySystem.I.Amplitude > GameConfig.I.swaySafeLine, "rushing builds sway");
            Assert.Contains("swaying", g.Screen);
            g.Run("press space", "up a", "wait 4.5");
            var off = BlockSpawner.I.LastDropped;
            Assert.Equal(BlockState.Rubble, off.state);   // dropped beside the tower, off it

            g.Run("press f2", "press f2", "press f2", "press f2", "press space", "wait 1");   // the block after this one is a cloud O
            // The cloud block is dropped, then 19 s later it is not yet fading. At 22 s it is
            // fading, which puts the fade-out between those two times.
            g.Run("down d", "wait 2.5", "up d", "wait 1", "press space", "wait 19");
            var cloud = BlockSpawner.I.LastDropped;
            Assert.Equal(Mat.Cloud, cloud.kind.mat);
            Assert.False(cloud.IsDying);
            g.Run("wait 3");
            Assert.True(cloud.IsDying, "an uncovered cloud fades 20 s after landing");
            Assert.Contains("sfx_cloud_fade", g.Screen);
        }

        [Fact]
        public void An_inspection_at_25_metres_pauses_judges_pays_and_plants_a_flag()
        {
            using var g = new Game();
            // At about 2 m per O block, roughly 13 well-stacked blocks reach 25 m. Eighteen drops
            // at 1.6 s apart leave room for misses, and the loop stops as soon as an inspection
            // begins.
            g.StartRun().Run("press f3", "press f3");   // O blocks, 2 m each
            for (int i = 0; i < 18 && !InspectionSystem.I.Inspecting; i++) g.Run("press space", "wait 1.6");
            Assert.True(InspectionSystem.I.Inspecting);
            var s = g.Screen;
            Assert.Contains("sfx_inspect_bell", s);
            Assert.True(BlockSpawner.I.DropBlocked);
            int score = ScoreSystem.I.Score;
            // During the inspection drops are blocked and the run timer stops. By 5.5 s the
            // inspection is judged, pays at least inspectionPassPoints, and plants a flag named
            // for its height.
            g.Run("wait 1");
            Assert.False(TimerSystem.I.Running);
            g.Run("wait 4.5");
            s = g.Screen;
            Assert.False(InspectionSystem.I.Inspecting);
            Assert.Contains("sfx_inspect_pass", s);
            Assert.True(ScoreSystem.I.Score >= score + GameConfig.I.inspectionPassPoints);
            Assert.Contains("InspectionMark(Clone): [flag]", s);
            Assert.Contains("NextInspection: next: wide stretch", s);
            Assert.Contains(Host.Objects, o => o.name == "inspection_flag_25");
        }

        [Fact]
        public void Pause_stops_time_and_holding_r_restarts_the_run()
        {
            using var g = new Game();
            // The block is dropped, then 2 s later p pauses. While paused, 2 s must leave the
            // remaining time unchanged, and a second p must resume both the timer and the playing
            // state.
            g.StartRun().Run("press space", "wait 2", "press p", "wait 0.2");
            var s = g.Screen;
            Assert.Contains("panels: HudPanel, PausePanel", s);
            Assert.Contains("Resume: [> resume <]", s);
            float t = TimerSystem.I.Remaining;
            g.Run("wait 2");
            Assert.Equal(t, TimerSystem.I.Remaining);
            g.Run("press p");
            Assert.True(TimerSystem.I.Running);
            Assert.Equal(FlowState.Playing, GameFlow.I.State);

            // Holding r for 1.5 s shows a countdown of 2, and holding it 3.1 s in all restarts the
            // run. Afterwards only the new block in hand is left in the tower.
            g.Run("down r", "wait 1.5");
            Assert.Contains("Restart: restarting in 2", g.Screen);
            g.Run("wait 1.6", "up r", "wait 0.5");
            s = g.Screen;
            Assert.Contains("Score: 0", s);
            Assert.Single(TowerManager.I.AllBlocks);   // only the new hand
        }

        [Fact]
        public void The_end_of_a_run_shows_results_takes_initials_and_saves_score_and_tower()
        {
            using var g = new Game();
            // Two drops, then 170 s runs past the 2:30 timer and opens the results with blocks 2.
            g.StartRun().Run("press space", "wait 1.5", "press space", "wait 170");
            var s = g.Screen;
            Assert.Contains("panels: HudPanel, EndPanel", s);
            Assert.Matches(@"Results: score  [1-9]\d*\n    height  \d+ m\n    best  \d+ m\n    blocks  2\n    perfect  \d\n    best combo  x\d\n    inspections  0 passed, 0 noted", s);
            Assert.Contains("NewBest: new best!", s);
            Assert.Contains("Letter1: a", s);
            // w raises the first letter from a to b, d moves to the second, w w raises it to c,
            // and a moves back. Each enter then steps on, so the third enter submits bca.
            g.Run("press w", "press d", "press w", "press w", "press a", "press enter", "press enter", "wait 0.2");
            s = g.Screen;
            Assert.Contains("Letter1: b\nLetter2: c", s);
            g.Run("press enter", "wait 0.2");
            s = g.Screen;
            Assert.Matches(@"Rank1: _01  bca  \d+  \d+ m_", s);
            var entry = SaveData.Load().scores.Single();
            Assert.Equal("bca", entry.initials);
            Assert.Equal("bca", TowerArchive.List(false).Single().initials);
            // The save data sits as a JSON string inside the prefs file, so its quotes appear
            // escaped there.
            Assert.Contains("initials\\\":\\\"bca\\\"", g.Saved);

            g.Run("press s", "press enter", "wait 0.2");
            Assert.Contains("panels: TitlePanel", g.Screen);
        }

        [Fact]
        public void The_scores_screen_shows_both_boards_and_goes_back()
        {
            var today = SaveData.TodayKey();
            // The prefs file holds the save as a JSON string under stackup_save_v1, hence the
            // double escaping. seenLoadingOnce lets the wait alone reach the title. dailyKey set
            // to today makes the daily board count as today's.
            var save = "{\"stackup_save_v1\":\"{\\\"seenLoadingOnce\\\":true,\\\"dailyKey\\\":" + today +
                       ",\\\"scores\\\":[{\\\"score\\\":900,\\\"height\\\":31.5,\\\"initials\\\":\\\"abc\\\"},{\\\"score\\\":50,\\\"height\\\":3,\\\"initials\\\":\\\"zed\\\"}]," +
                       "\\\"dailyScores\\\":[{\\\"score\\\":70,\\\"height\\\":4,\\\"initials\\\":\\\"day\\\"}]}\"}";
            using var g = new Game(save);
            // Three s presses from Start reach Scores.
            g.Run("wait 1.5", "press s", "press s", "press s", "press enter", "wait 0.2");
            var s = g.Screen;
            Assert.Contains("Tab: all time", s);
            // A height of 31.5 shows as 31 m, so heights are cut to whole metres rather than
            // rounded. Rows with no score show ---, down to the tenth.
            Assert.Contains("Rank1: 01  abc  900  31 m", s);
            Assert.Contains("Rank2: 02  zed  50  3 m", s);
            Assert.Contains("Rank10: 10  ---", s);
            g.Run("press d");
            s = g.Screen;
            Assert.Contains("Tab: today", s);
            Assert.Contains("Rank1: 01  day  70  4 m", s);
            g.Run("press enter", "wait 0.2");
            Assert.Contains("panels: TitlePanel", g.Screen);
        }

        [Fact]
        public void Settings_change_volumes_sound_switches_and_keys_and_keep_them_at_the_next_start()
        {
            using var g = new Game();
            // Two w presses from Start wrap past the top to Settings.
            g.ToTitle().Run("press w", "press w", "press enter", "wait 0.2");
            Assert.Contains("panels: SettingsPanel", g.Screen);
            // Each a step lowers music volume by 0.1, so two steps take it from 0.8 to 0.6.
            g.Run("press a", "press a");
            Assert.Equal(0.6f, SaveData.Load().musicVolume, 3);
            g.Run("press s", "press enter");
            Assert.False(SaveData.Load().musicOn);
            Assert.Contains("Toggle: [off]", g.Screen);
            g.Run("press s", "press s", "press enter");
            Assert.False(SaveData.Load().sfxOn);
            g.Run("press s", "press enter", "wait 0.1");
            Assert.Contains("Hint: press a key for moveleft", g.Screen);
            g.Run("press j", "wait 0.3");
            Assert.Contains("Key: j", g.Screen);
            g.Run("press s", "press enter", "wait 0.1", "press escape", "wait 0.3");
            Assert.Contains("Key: d", g.Screen);   // the escape cancelled the rebinding of move right

            // The next launch must keep the j binding and the switches. Sound effects stay silent,
            // and the music and hum play at volume 0.00.
            g.Boot();
            g.Run("wait 1.5");
            var s = g.Screen;
            Assert.Contains("Controls: j / d  move", s);
            Assert.DoesNotContain("sfx_", s);
            g.Run("press enter", "wait 0.6");
            s = g.Screen;
            Assert.Matches(@"playing: bgm_\d 0.00", s);
            Assert.DoesNotContain("sfx_run_start", s);
            Assert.Contains("sfx_broom_hum 0.00", s);
            float x = TofupiMover.I.transform.position.x;
            g.Run("down j", "wait 0.5", "up j");
            Assert.True(TofupiMover.I.transform.position.x < x - 1f, "the rebound key moves her");

            // The pause menu leads back into settings, and the thirteenth entry below the top
            // resets the keys to a and d.
            g.Run("press escape", "wait 0.2", "press s", "press s", "press enter", "wait 0.2");
            for (int i = 0; i < 13; i++) g.Run("press s");   // to reset keys
            g.Run("press enter", "wait 0.3");
            Assert.Contains("Key: a", g.Screen);
            g.Run("press escape", "wait 0.2", "press s", "press s", "press s", "press enter", "wait 0.3");
            Assert.Contains("panels: TitlePanel", g.Screen);
            Assert.Contains("Controls: a / d  move", g.Screen);
        }

        [Fact]
        public void Resetting_scores_takes_the_phrase_and_wipes_boards_best_height_and_towers()
        {
            using var g = new Game();
            // A run is played to time-up, the default initials are confirmed, and the title is
            // reached, so one score and a best height exist to wipe.
            g.StartRun().Run("press space", "wait 160", "press enter", "press enter", "press enter", "press s", "press enter", "wait 0.2");
            Assert.Single(SaveData.Load().scores);
            Assert.True(SaveData.Load().bestHeight > 0f);
            g.Run("press w", "press w", "press enter", "wait 0.2", "press w", "press w", "press enter", "wait 0.3");
            var s = g.Screen;
            Assert.Contains("type  im sure  and press enter", s);
            // A wrong phrase is refused with its sound. The exact phrase clears the boards, the
            // best height and the archived towers, and its message is gone 1.2 s later.
            g.Run("type im fine", "press enter", "wait 0.2");
            s = g.Screen;
            Assert.Contains("Status: not quite. type  im sure  exactly", s);
            Assert.Contains("sfx_reset_wrong", s);
            g.Run("type im sure", "press enter", "wait 0.2");
            s = g.Screen;
            Assert.Contains("Status: scores cleared", s);
            Assert.Empty(SaveData.Load().scores);
            Assert.Equal(0f, SaveData.Load().bestHeight);
            Assert.Empty(TowerArchive.List(false));
            g.Run("wait 1.2");
            Assert.DoesNotContain("Message:", g.Screen);

            // Escape leaves the reopened prompt with the phrase typed but not submitted, and no
            // message is shown.
            g.Run("press enter", "wait 0.3", "type im sure", "press escape", "wait 0.3");
            Assert.DoesNotContain("Message:", g.Screen);
        }

        [Fact]
        public void The_viewer_lists_saved_towers_in_both_tabs_and_rebuilds_the_chosen_one()
        {
            using var g = new Game();
            // The run ends with two blocks and the default initials aaa, then the viewer is opened
            // from the title's third entry.
            g.StartRun().Run("press space", "wait 1.5", "press space", "wait 170", "press enter", "press enter", "press enter", "wait 0.1");
            g.Run("press s", "press enter", "wait 0.3", "press s", "press s", "press enter", "wait 0.5");
            var s = g.Screen;
            Assert.Contains("panels: ViewerPanel", s);
            Assert.Matches(@"text: 01  aaa  \d+  \d+ m  \d\d-\d\d \d\d:\d\d  \*", s);
            Assert.Contains("Summary: blocks  2", s);
            Assert.Contains("label: 0 m", s);
            // The rebuilt replica holds both blocks. The today tab is empty because this was not a
            // daily run.
            Assert.Equal(2, Host.FindActive("TowerReplica").GetComponent<TowerReplica>().Count);
            g.Run("press d");
            Assert.Contains("Empty: no daily tower yet today.", g.Screen);
            g.Run("press a", "press escape", "wait 0.3");
            Assert.Contains("panels: TitlePanel", g.Screen);
        }

        [Fact]
        public void Visiting_a_tower_flies_zooms_lists_points_crashes_and_rebuilds()
        {
            using var g = new Game();
            // Three blocks are placed, so the visit can step through a block 3 and the summary
            // reads blocks 3.
            g.StartRun().Run("press space", "wait 1.5", "press space", "wait 1.5", "press space", "wait 170", "press enter", "press enter", "press enter", "wait 0.1");
            g.Run("press s", "press enter", "wait 0.3", "press s", "press s", "press enter", "wait 0.5", "press enter", "wait 0.5");
            var s = g.Screen;
            Assert.Matches(@"Altitude: \d+ m / \d+ m", s);
            Assert.Contains("RunHeader: score", s);
            var flier = Host.FindActive("Tofupi").GetComponent<ViewerFlier>();
            flier.Enter(flier.Position);
            g.Run("down w", "wait 1", "up w");
            Assert.True(flier.Position.y > 4f);
            g.Run("press z", "wait 1");
            Assert.Contains("label: 0 m", g.Screen);
            // e steps the detail forward to block 3, scroll up moves it back to block 2, and
            // scroll down returns it.
            g.Run("press z", "press e", "press e");
            Assert.Contains("Detail: block 3:", g.Screen);
            g.Run("scroll 1");
            Assert.Contains("Detail: block 2:", g.Screen);
            g.Run("scroll -1");
            g.Run("press enter", "wait 3");
            Assert.DoesNotContain("it fell", g.Screen);
            g.Run("press tab");
            Assert.DoesNotContain("RunHeader", g.Screen);
            // Holding s and then d flies her into the tower, which shows the crash status. Once
            // that status has cleared, holding r for 1 s rebuilds the tower.
            g.Run("press tab", "down s", "wait 0.6", "up s", "down d", "wait 2", "up d");
            Assert.Contains("Status: oops! she crashed.", g.Screen);
            g.Run("wait 3", "down a", "wait 0.6", "up a", "wait 0.5");
            Assert.DoesNotContain("crashed", g.Screen);
            g.Run("down r", "wait 1", "up r");
            Assert.Contains("Status: the tower is built again.", g.Screen);
            g.Run("press escape", "wait 0.3");
            Assert.Contains("Summary: blocks  3", g.Screen);
        }

        [Fact]
        public void Sound_plays_a_new_track_each_run_ducks_when_paused_and_at_the_end_and_hums_while_playing()
        {
            using var g = new Game();
            g.StartRun();
            // The first AudioSource on the audio manager carries the music. Its volume is 0.8
            // while playing, times 0.3 when paused, and times 0.4 after time-up.
            var music = AudioManager.I.gameObject.GetComponents<AudioSource>()[0];
            var first = music.clip;
            var s = g.Screen;
            Assert.Contains("sfx_run_start", s);
            Assert.Matches(@"playing: bgm_\d 0.80, sfx_broom_hum", s);
            g.Run("press p", "wait 1");
            Assert.Equal(0.8f * 0.3f, music.volume, 3);
            g.Run("press p", "wait 1", "down r", "wait 3.1", "up r", "wait 0.1");
            Assert.NotSame(first, music.clip);
            Assert.True(music.isPlaying);
            g.Run("wait 160");
            s = g.Screen;
            Assert.Contains("sfx_time_up", s);
            Assert.Equal(0.8f * 0.4f, music.volume, 3);
            // The split keeps only the text after the first playing: label, so the hum must be
            // absent from the list of sounds still playing.
            Assert.DoesNotContain("sfx_broom_hum", s.Split("playing:")[1]);

        }

        [Fact]
        public void The_debug_overlay_reads_out_the_game_and_its_keys_force_pieces_add_time_and_restart()
        {
            using var g = new Game();
            g.StartRun();
            Assert.Contains("gui: state  Playing", g.Screen);
            g.Run("press f1");
            Assert.DoesNotContain("gui:", g.Screen);
            // f1 hides the overlay and a second f1 shows it again. The f2 and f3 presses force the
            // next piece, read back as T/Tofu.
            g.Run("press f1", "press f2", "press f2", "press f3", "press f3", "press f3");
            Assert.Contains("forced next  T/Tofu", g.Screen);
            g.Run("press space", "wait 1.2");
            Assert.Equal(new BlockKind(ShapeId.T, Mat.Tofu), BlockSpawner.I.Carried.kind);
            g.Run("press f4");
            Assert.Contains("forced next  off", g.Screen);
            float t = TimerSystem.I.Remaining;
            g.Run("press f7");
            // f7 adds 30 s, but one 1/60 s frame runs during the press, so the expected value is
            // the old time plus 30 minus 1/60, compared to two decimals.
            Assert.Equal(t + 30f - 1f / 60f, TimerSystem.I.Remaining, 2);
            g.Run("press f9", "wait 0.1");
            Assert.Contains("score  0", g.Screen);
            Assert.Equal(FlowState.Playing, GameFlow.I.State);
        }

        [Fact]
        public void Quit_on_the_title_ends_the_program()
        {
            using var g = new Game();
            // w from Start wraps to the last title entry, Quit.
            g.ToTitle().Run("press w", "press enter");
            Assert.True(g.Quit);
        }
    }
}
