using System;
using System.IO;
using StackUp.Player;
using UnityEngine;

namespace StackUp.Tests
{
    /// <summary>The game as the player runs it, on a save file of its own: commands in, screen out.</summary>
    public sealed class Game : IDisposable
    {
        public readonly string SaveFile = Path.Combine(Path.GetTempPath(), "stackup-test-" + Guid.NewGuid().ToString("N") + ".json");
        readonly Runner runner = new Runner(TextWriter.Null);

        public Game(string save = null, bool boot = true)
        {
            Environment.SetEnvironmentVariable("PLAYERPREFS_FILE", SaveFile);
            if (save != null) File.WriteAllText(SaveFile, save);
            if (boot) Boot();
        }

        /// <summary>Starts the game, as a new launch of the program does.</summary>
        public void Boot()
        {
            Host.End();
            Runner.Boot();
        }

        /// <summary>Runs command lines, as typed to the player.</summary>
        public Game Run(params string[] lines)
        {
            foreach (var l in lines) runner.Execute(l);
            return this;
        }

        public string Screen => runner.Screen();
        public bool Quit => runner.Quit;
        public string Saved => File.Exists(SaveFile) ? File.ReadAllText(SaveFile) : "";

        /// <summary>From start-up to the title, past the first-launch key wait.</summary>
        public Game ToTitle() => Run("wait 1.2", "press space", "wait 0.3");

        /// <summary>A run started from the title's first word.</summary>
        public Game StartRun() => ToTitle().Run("press enter", "wait 0.6");

        /// <summary>A block of the scene's prefab laid into the tower at a pose, as the tower would hold it.</summary>
        public static Block Place(ShapeId shape, Mat mat, float x, float y, float rot = 0f, BlockState state = BlockState.Stable, bool frozen = true)
        {
            var b = UnityEngine.Object.Instantiate(BlockSpawner.I.blockPrefab);
            b.Init(new BlockKind(shape, mat), null);
            foreach (var c in b.Colliders) c.isTrigger = false;
            b.Body.bodyType = frozen ? RigidbodyType2D.Static : RigidbodyType2D.Dynamic;
            b.SetCarriedPose(new Vector2(x, y), rot);
            b.state = state;
            GameEvents.RaiseBlockSpawned(b);
            return b;
        }

        public void Dispose()
        {
            Host.End();
            File.Delete(SaveFile);
        }
    }
}
