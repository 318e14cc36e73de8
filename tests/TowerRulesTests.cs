/*
 * Checks the tower's physical rules: how landings are judged, inspections at height milestones,
 * collapse detection, rubble and its fading, material effects on landing, and wind. Drop makes a
 * falling block that physics can move and records the tower top at its release. The landing
 * judgement uses that recorded top. Tests listen on GameEvents and read the singleton systems
 * after scripted waits.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace StackUp.Tests
{
    public class TowerRulesTests
    {
        /// <summary>Lets a block fall onto what is below it from a release with the tower top at towerTop.</summary>
        static Block Drop(ShapeId shape, Mat mat, float x, float y, float towerTop)
        {
            // The block is Falling and not frozen, so physics carries it down. Setting
            // TowerTopAtRelease afterwards stands in for the tower top seen at release.
            var b = Game.Place(shape, mat, x, y, 0f, BlockState.Falling, frozen: false);
            b.TowerTopAtRelease = towerTop;
            return b;
        }

        [Fact]
        public void Landings_are_judged_by_support_and_by_where_the_tower_top_was()
        {
            using var g = new Game();
            g.StartRun();
            var judged = new Dictionary<Block, PlacementInfo>();
            GameEvents.BlockStable += (b, p) => judged[b] = p;
            // Three supports sit at x -12, -6 and 0. square lands squarely on one of them and
            // shifted lands 0.7 off-centre. edge hangs 1.3 past the support at 0. below is
            // released at y 2 while the recorded top was 6.
            foreach (var x in new[] { -12f, -6f, 0f }) Game.Place(ShapeId.O, Mat.Plain, x, 0.99f);
            var square = Drop(ShapeId.O, Mat.Plain, -12f, 4f, 2f);
            var shifted = Drop(ShapeId.O, Mat.Plain, -5.3f, 4f, 2f);
            var edge = Drop(ShapeId.O, Mat.Plain, 1.3f, 4f, 2f);
            var below = Drop(ShapeId.O, Mat.Plain, 10f, 2f, 6f);
            g.Run("wait 4");
            Assert.True(judged[square].perfect);
            Assert.True(judged[shifted].clean && !judged[shifted].perfect);
            Assert.True(judged[edge].onTower && !judged[edge].clean);
            Assert.False(judged[below].onTower);
            // The edge block still counts as Stable. The block released below the recorded top
            // becomes Rubble and has no LandedOn.
            Assert.Equal((BlockState.Stable, BlockState.Rubble), (edge.state, below.state));
            // LandedOn names the support the block came to rest on, here the one at x -12.
            Assert.Same(TowerManager.I.AllBlocks.First(b => b.transform.position.x == -12f), square.LandedOn);
            Assert.Null(below.LandedOn);
        }

        [Theory]
        [InlineData(25f, "O:0:24:0", InspectionResult.Passed)]
        [InlineData(25f, "O:0:24:10", InspectionResult.Noted)]
        [InlineData(25f, "O:0:24:15", InspectionResult.Failed)]
        [InlineData(50f, "O:0:49:0", InspectionResult.Noted)]
        [InlineData(50f, "O:-1:49:0 O:1:49:0", InspectionResult.Passed)]
        [InlineData(75f, "I:0:74.5:0", InspectionResult.Passed)]
        [InlineData(75f, "I:3:74.5:0", InspectionResult.Failed)]
        [InlineData(100f, "I:-2:99.5:0 I:2:99.5:0", InspectionResult.Failed)]
        [InlineData(125f, "I:0:122.5:0 I:0:123.5:0 Is:0:124.5:0", InspectionResult.Passed)]
        [InlineData(125f, "Is:0:122.5:0 Is:0:123.5:0 Is:0:124.5:0", InspectionResult.Failed)]
        public void Inspections_judge_the_checks_unlocked_at_their_height(float height, string tower, InspectionResult expected)
        {
            using var g = new Game();
            // Setting inspectionEvery before StartRun puts the first inspection at this height;
            // afterwards NextHeight is twice it.
            GameConfig.I.inspectionEvery = height;
            g.StartRun();
            InspectionResult? result = null;
            GameEvents.InspectionDone += (r, h) => result = r;
            Block last = null;
            foreach (var b in tower.Split(' ').Select(s => s.Split(':')))
                last = Game.Place(b[0][0] == 'I' ? ShapeId.I : ShapeId.O, b[0].EndsWith("s") ? Mat.Stone : Mat.Plain,
                                  float.Parse(b[1]), float.Parse(b[2]), float.Parse(b[3]));
            g.Run("wait 0.1");
            // Raising BlockStable for the top block is what starts the inspection at the
            // milestone.
            GameEvents.RaiseBlockStable(last, new PlacementInfo { onTower = true });
            Assert.True(InspectionSystem.I.Inspecting);
            g.Run("wait 3");
            Assert.Equal(expected, result);
            Assert.Equal(height * 2f, InspectionSystem.I.NextHeight);
        }

        [Fact]
        public void Three_metres_lost_at_once_is_a_collapse_that_breaks_the_combo_and_brings_easy_pieces()
        {
            using var g = new Game();
            g.StartRun();
            float lost = 0f;
            GameEvents.Collapse += m => lost = m;
            // Four blocks are stacked 2 m apart, and one clean stable event gives the combo
            // something to lose.
            var blocks = new[] { 0.99f, 2.99f, 4.99f, 6.99f }.Select(y => Game.Place(ShapeId.O, Mat.Plain, 0f, y)).ToList();
            GameEvents.RaiseBlockStable(blocks[0], new PlacementInfo { onTower = true, clean = true });
            g.Run("wait 1");
            Object.Destroy(blocks[3].gameObject);
            g.Run("wait 1.5");
            Assert.Equal(0f, lost);   // two metres is no collapse
            // Removing two blocks at once loses about 4 m, which counts as a collapse. The combo
            // resets, the rumble plays, and the next two spawned pieces are plain I, O or T.
            Object.Destroy(blocks[2].gameObject);
            Object.Destroy(blocks[1].gameObject);
            g.Run("wait 0.5");
            Assert.Equal(4f, lost, 1);
            Assert.Equal(0, ScoreSystem.I.Combo);
            Assert.Contains("sfx_collapse_rumble", g.Screen);
            var easy = new[] { ShapeId.I, ShapeId.O, ShapeId.T };
            Assert.All(Enumerable.Range(0, 2).Select(BlockSpawner.I.PeekNext), k => Assert.True(k.mat == Mat.Plain && easy.Contains(k.shape)));
        }

        [Fact]
        public void A_block_knocked_from_its_place_becomes_rubble_and_old_rubble_fades_past_twelve()
        {
            using var g = new Game();
            g.StartRun();
            Game.Place(ShapeId.O, Mat.Plain, 0f, 0.99f);
            var top = Game.Place(ShapeId.O, Mat.Plain, 0f, 2.99f, frozen: false);
            g.Run("wait 1");
            // An impulse of 8 * mass changes the top block's horizontal speed by 8, which is
            // enough to knock it off. It becomes rubble and the creak plays.
            top.Body.AddForce(new Vector2(8f * top.Body.mass, 0f), ForceMode2D.Impulse);
            g.Run("wait 1");
            Assert.Equal(BlockState.Rubble, top.state);
            Assert.Contains("sfx_sway_creak", g.Screen);

            // 13 rubble blocks get RubbleSince 0 to 12, and top gets 100 as the newest. That is 14
            // in all, so only the two oldest fade and twelve remain.
            var pile = Enumerable.Range(0, 13).Select(i => Game.Place(ShapeId.O, Mat.Plain, -40f + 3f * i, 0.99f, 0f, BlockState.Rubble)).ToList();
            for (int i = 0; i < pile.Count; i++) pile[i].RubbleSince = i;
            top.RubbleSince = 100f;
            g.Run("wait 0.6");
            Assert.Equal(new[] { true, true }, pile.Take(2).Select(b => b.IsDying));
            Assert.DoesNotContain(pile.Skip(2).Append(top), b => b.IsDying);
        }

        [Fact]
        public void Stone_landing_shakes_the_top_less_on_tofu_and_pops_a_cloud()
        {
            using var g = new Game();
            g.StartRun();
            float Shake(Mat under)
            {
                // Tofu and plain runs use x 20 and -20 so they cannot touch. kick records the
                // unfrozen neighbour's horizontal speed when BlockLanded fires.
                float x = under == Mat.Tofu ? 20f : -20f;
                Game.Place(ShapeId.O, under, x, 0.99f);
                var neighbour = Game.Place(ShapeId.O, Mat.Plain, x + 3f, 0.99f, frozen: false);
                float kick = 0f;
                System.Action<Block, float> watch = (b, v) => kick = Mathf.Abs(neighbour.Body.linearVelocity.x);
                GameEvents.BlockLanded += watch;
                Drop(ShapeId.O, Mat.Stone, x, 5f, 2f);
                g.Run("wait 1.5");
                // The watcher is removed so the second run is not measured by the first run's
                // handler.
                GameEvents.BlockLanded -= watch;
                return kick;
            }
            float plain = Shake(Mat.Plain), tofu = Shake(Mat.Tofu);
            Assert.True(plain > 0.05f, "stone shakes the top");
            // On tofu the kick is the plain kick times tofuCushion, to one decimal.
            Assert.Equal(plain * GameConfig.I.tofuCushion, tofu, 1);

            var cloud = Game.Place(ShapeId.O, Mat.Cloud, 40f, 0.99f);
            Drop(ShapeId.O, Mat.Stone, 40f, 5f, 2f);
            g.Run("wait 1.5");
            // Unity's == treats a destroyed object as null, which shows the stone landing removed
            // the cloud.
            Assert.True(cloud == null);
            Assert.Contains("sfx_cloud_fade", g.Screen);
        }

        [Fact]
        public void Wind_rises_from_160_metres_and_pushes_falling_blocks()
        {
            using var g = new Game();
            // At 120 m wind blows only under the BreezyDay modifier. At 200 m its strength exceeds
            // 0.1 and the loop plays.
            Random.InitState(1);   // a fixed deal: the wind keeps its direction while the block falls
            g.StartRun();
            Game.Place(ShapeId.O, Mat.Plain, 30f, 120f);
            g.Run("wait 5");
            bool breezy = GameFlow.I.Modifier == RunModifier.BreezyDay;
            Assert.Equal(breezy, WindSystem.I.Strength > 0f);
            Game.Place(ShapeId.O, Mat.Plain, 30f, 200f);
            g.Run("wait 5");
            Assert.True(WindSystem.I.Strength > 0.1f);
            Assert.Contains("sfx_wind_loop", g.Screen.Split("playing:")[1]);
            var b = Drop(ShapeId.O, Mat.Plain, -30f, 6f, 0f);
            g.Run("wait 0.5");
            // b.Body.position.x + 30 is the drift from the release point at -30, which must share
            // the wind's sign.
            Assert.Equal(Mathf.Sign(WindSystem.I.Direction), Mathf.Sign(b.Body.position.x + 30f));
        }
    }
}
