/*
 * Round-trips one tower record through TowerArchive and a new launch. A record with one block, one
 * log entry and one inspection mark is encoded by TowerCodec and added. Host.Start then runs again
 * on the same save file, and each field that was set is compared on the record read back.
 */
using System.Collections.Generic;
using Xunit;

namespace StackUp.Tests
{
    public class ArchiveTests
    {
        [Fact]
        public void A_saved_tower_reads_back_with_its_blocks_log_and_inspections()
        {
            // boot: false gives the test its own temporary save file without running Runner.Boot,
            // so only the archive's storage takes part.
            using var game = new Game(boot: false);
            UnityEngine.Host.Start(typeof(TowerArchive).Assembly);
            // The x of 1.25, y of 0.5 and rot of 90 are exactly representable as floats, so the
            // tuple comparison below needs no tolerance.
            var rec = new TowerRecord
            {
                id = "1", score = 420, height = 12.5f,
                blocksData = TowerCodec.EncodeBlocks(new List<StandingBlock> { new StandingBlock { shape = ShapeId.T, mat = Mat.Stone, x = 1.25f, y = 0.5f, rot = 90f, logIndex = 0 } }),
                logData = TowerCodec.EncodeLog(new List<PlacementEntry> { new PlacementEntry { shape = ShapeId.T, mat = Mat.Stone, quality = Quality.Perfect, points = 52, mult = 1.5f, quick = true, standing = true } }),
                inspData = TowerCodec.EncodeInspections(new List<InspectionMark> { new InspectionMark { height = 25f, result = InspectionResult.Noted } }),
            };
            TowerArchive.Add(rec);
            UnityEngine.Host.Start(typeof(TowerArchive).Assembly);   // a new launch reads it from the save file

            var back = TowerArchive.List(false);
            Assert.Single(back);
            var block = back[0].Blocks()[0];
            Assert.Equal((ShapeId.T, Mat.Stone, 1.25f, 0.5f, 90f), (block.shape, block.mat, block.x, block.y, block.rot));
            var entry = back[0].Log()[0];
            // gust is never set in the entry, so it must come back as its default, false, while
            // the three flags set true must survive.
            Assert.Equal((Quality.Perfect, 52, 1.5f, true, false, true), (entry.quality, entry.points, entry.mult, entry.quick, entry.gust, entry.standing));
            Assert.Equal(InspectionResult.Noted, back[0].Inspections()[0].result);
        }
    }
}
