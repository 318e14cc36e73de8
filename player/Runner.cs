/*
 * Runs the game without Unity's player, driven by a text script of commands. Boot runs the
 * start-up methods and builds the scene. Main then reads lines from the file named by the first
 * argument, or from standard input, and passes each to Execute. Execute turns a line into key,
 * pointer, text or scroll input and advances one or more fixed 60 Hz frames through Host. The show
 * command prints a text rendering of the canvas, GUI labels and sounds. The loop stops when the
 * game requests quit or the input ends, and Host.End then tears the scene down.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StackUp.Player
{
    /// <summary>
    /// Does what Unity's player does for the game: starts it, runs frames of a fixed length, feeds the
    /// keys and pointer typed as commands, and prints the screen as text.
    /// </summary>
    public sealed class Runner
    {
        public const float FrameTime = 1f / 60f;
        readonly TextWriter output;

        public Runner(TextWriter output) { this.output = output; }

        /// <summary>Starts the game: the start-up methods, then the scene.</summary>
        public static void Boot()
        {
            Host.Start(typeof(GameFlow).Assembly);
            Scene.Load();
        }

        public bool Quit => Application.quitRequested;

        public void Frames(int n)
        {
            // The loop checks Quit before each frame, so the frames left over after a quit request
            // are not run.
            for (int i = 0; i < n && !Quit; i++) Host.Frame(FrameTime);
        }

        /// <summary>
        /// Seconds are rounded to whole frames at 60 per second, with a floor of one. For example,
        /// 0.5 gives 30 frames, and 0.001 rounds to 0 and is raised to 1.
        /// </summary>
        public void Wait(float seconds) => Frames(Mathf.Max(1, Mathf.RoundToInt(seconds * 60f)));

        /// <summary>Runs one command line; false once the game has quit.</summary>
        public bool Execute(string line)
        {
            var words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines whose first word starts with # run no frame, and only report
            // whether the game has quit.
            if (words.Length == 0 || words[0].StartsWith("#")) return !Quit;
            // rest keeps the raw text after the command word, inner spacing included, for commands
            // whose argument is free text or a number. args splits the same text into words, for
            // the key commands.
            string rest = line.Trim().Substring(words[0].Length).Trim();
            var args = words.Skip(1).ToArray();
            switch (words[0].ToLowerInvariant())
            {
                // The keys are held for exactly one frame. The release happens after that frame,
                // so the next frame that runs sees them up.
                case "press":
                    Keys(args, true);
                    Frames(1);
                    Keys(args, false);
                    break;
                case "down": Keys(args, true); Frames(1); break;
                case "up": Keys(args, false); Frames(1); break;
                // Parsing uses the invariant culture, so "0.5" always reads with a dot. Text that
                // is not a number makes float.Parse throw.
                case "wait": Wait(float.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "type": Host.Type(rest); Frames(1); break;
                case "click":
                    // The button goes down before the pointer is placed on the named target and
                    // stays down through one frame. It is released only after that frame.
                    Host.MouseButton(true);
                    if (!Host.Click(rest)) output.WriteLine("nothing to click named " + rest);
                    Frames(1);
                    Host.MouseButton(false);
                    break;
                case "hover":
                    if (!Host.Hover(rest)) output.WriteLine("nothing to hover named " + rest);
                    Frames(1);
                    break;
                case "scroll": Host.Scroll(float.Parse(rest, CultureInfo.InvariantCulture)); Frames(1); break;
                // Printing the screen runs no frame, so several shows in a row see the same state
                // except for the cleared sound list.
                case "show": output.Write(Screen()); break;
                case "quit": Application.Quit(); break;
                default: output.WriteLine("unknown command: " + words[0]); break;
            }
            return !Quit;
        }

        void Keys(string[] names, bool down)
        {
            // Only a failed press is reported. A release of an unknown key stays silent, so
            // "press" with a bad name prints one message, not two.
            foreach (var k in names)
                if (!Host.Key(k, down) && down) output.WriteLine("no key named " + k);
        }

        /// <summary>
        /// Turns rich text into plain text. A pos tag becomes two spaces, an opening or closing u
        /// tag becomes an underscore, and any other tag is dropped. Each newline is indented four
        /// spaces so it lines up under "name: ". For example,
        /// "&lt;b&gt;Hi&lt;/b&gt;\n&lt;u&gt;x&lt;/u&gt;" becomes "Hi\n    _x_".
        /// </summary>
        static string Plain(string rich) =>
            Regex.Replace(Regex.Replace(Regex.Replace(rich, "<pos=[^>]*>", "  "), "</?u>", "_"), "<[^>]*>", "").Replace("\n", "\n    ");

        /// <summary>The screen as text: active panels, visible texts and pictures, GUI labels, sounds.</summary>
        public string Screen()
        {
            var sb = new StringBuilder();
            var canvas = Host.FindActive("Canvas");
            var panels = Enumerable.Range(0, canvas.transform.childCount).Select(i => canvas.transform.GetChild(i).gameObject)
                .Where(p => p.activeSelf).Select(p => p.name);
            sb.Append("== panels: ").Append(string.Join(", ", panels)).Append('\n');
            Walk(canvas.transform, sb);
            foreach (var label in GUI.labels) sb.Append("gui: ").Append(label.Replace("\n", "\n     ")).Append('\n');
            if (AudioSource.played.Count > 0)
                sb.Append("sounds: ").Append(string.Join(", ", AudioSource.played.Select(p => p.clip + " " + p.volume.ToString("0.00", CultureInfo.InvariantCulture)))).Append('\n');
            // Clearing the played list here means each show lists only the one-shot sounds played
            // since the previous show.
            AudioSource.played.Clear();
            // Looping sources are read from their live state on every call, so a loop appears on
            // each show for as long as it plays.
            var looping = Host.Objects.SelectMany(o => o.GetComponents<AudioSource>()).Where(s => s.loop && s.isPlaying)
                .Select(s => s.clip.name + " " + s.volume.ToString("0.00", CultureInfo.InvariantCulture)).ToList();
            if (looping.Count > 0) sb.Append("playing: ").Append(string.Join(", ", looping)).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Depth-first over active objects only. An inactive object's whole subtree is skipped. One
        /// object can print several lines, one each for its text, picture, slider and input field.
        /// </summary>
        static void Walk(Transform t, StringBuilder sb)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                var go = t.GetChild(i).gameObject;
                if (!go.activeSelf) continue;
                var text = go.GetComponent<TMP_Text>();
                if (text != null && text.enabled && !string.IsNullOrEmpty(text.text)) sb.Append(go.name).Append(": ").Append(Plain(text.text)).Append('\n');
                var img = go.GetComponent<Image>();
                if (img != null && img.enabled && img.sprite != null)
                {
                    sb.Append(go.name).Append(": [").Append(img.sprite.name).Append(']');
                    // The fill is printed only while it is partial. For example, 0.456 prints as
                    // 46%, and a full picture shows no percentage.
                    if (img.fillAmount < 1f) sb.Append(' ').Append(Mathf.RoundToInt(img.fillAmount * 100f)).Append('%');
                    sb.Append('\n');
                }
                var slider = go.GetComponent<Slider>();
                if (slider != null) sb.Append(go.name).Append(": ").Append(slider.value.ToString("0.0", CultureInfo.InvariantCulture)).Append('\n');
                var field = go.GetComponent<TMP_InputField>();
                if (field != null) sb.Append(go.name).Append(": \"").Append(field.text).Append("\"\n");
                Walk(go.transform, sb);
            }
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            var runner = new Runner(Console.Out);
            Runner.Boot();
            // Main returns 0 however the run ends.
            var input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
                if (!runner.Execute(line)) break;
            Host.End();
            return 0;
        }
    }
}
