// Stand-in for Unity's Input System package (UnityEngine.InputSystem: Keyboard, Mouse, controls,
// InputAction, binding overrides and interactive rebinding; UnityEngine.InputSystem.UI). The host sets
// keys down or up between frames; a key set down reads as pressed in the next frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine.InputSystem
{
    public class ButtonControl
    {
        internal bool down;
        internal int pressFrame = -1, releaseFrame = -1;
        public string name { get; internal set; }
        public bool isPressed => down;
        public virtual bool wasPressedThisFrame => pressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releaseFrame == Time.frameCount;
        internal void Set(bool value)
        {
            if (down == value) return;
            down = value;
            if (value) pressFrame = Time.frameCount + 1; else releaseFrame = Time.frameCount + 1;
        }
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class AnyKeyControl : ButtonControl
    {
        public override bool wasPressedThisFrame => Keyboard.current.keys.Values.Any(k => k.wasPressedThisFrame);
    }

    public sealed class Vector2Control
    {
        internal Vector2 value;
        internal int frame = -1;
        public Vector2 ReadValue() => frame == Time.frameCount ? value : Vector2.zero;
    }

    public sealed class Keyboard
    {
        static readonly string[] Names =
            "abcdefghijklmnopqrstuvwxyz".Select(c => c.ToString())
            .Concat(Enumerable.Range(0, 10).Select(d => "digit" + d))
            .Concat(Enumerable.Range(1, 12).Select(f => "f" + f))
            .Concat(new[] { "space", "enter", "numpadEnter", "escape", "tab", "backspace", "delete", "insert", "home", "end",
                            "leftShift", "rightShift", "leftCtrl", "rightCtrl", "leftAlt", "rightAlt",
                            "upArrow", "downArrow", "leftArrow", "rightArrow", "pageUp", "pageDown",
                            "comma", "period", "slash", "backslash", "semicolon", "quote", "minus", "equals",
                            "leftBracket", "rightBracket", "backquote" }).ToArray();

        internal readonly Dictionary<string, KeyControl> keys =
            Names.ToDictionary(n => n, n => new KeyControl { name = n }, StringComparer.OrdinalIgnoreCase);

        public static Keyboard current { get; internal set; } = new Keyboard();
        public AnyKeyControl anyKey { get; } = new AnyKeyControl { name = "anyKey" };
        /// <summary>
        /// An unknown key name gives null in this stub, whereas the real string indexer on an input
        /// control throws KeyNotFoundException.
        /// </summary>
        public KeyControl this[string key] => keys.TryGetValue(key, out var k) ? k : null;
        public KeyControl enterKey => keys["enter"];
        public KeyControl numpadEnterKey => keys["numpadEnter"];
        public KeyControl backspaceKey => keys["backspace"];
        public KeyControl f1Key => keys["f1"];
        public KeyControl f2Key => keys["f2"];
        public KeyControl f3Key => keys["f3"];
        public KeyControl f4Key => keys["f4"];
        public KeyControl f5Key => keys["f5"];
        public KeyControl f6Key => keys["f6"];
        public KeyControl f7Key => keys["f7"];
        public KeyControl f8Key => keys["f8"];
        public KeyControl f9Key => keys["f9"];
    }

    public sealed class Mouse
    {
        public static Mouse current { get; internal set; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl { name = "leftButton" };
        public Vector2Control scroll { get; } = new Vector2Control();
    }

    public enum InputActionType { Value, Button }

    public sealed class InputAction
    {
        internal sealed class Binding { public string path, overridePath; public string Effective => overridePath ?? path; }
        internal readonly List<Binding> bindings = new List<Binding>();

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }

        public InputAction(string name = null, InputActionType type = InputActionType.Value) { this.name = name; this.type = type; }

        public void AddBinding(string path) => bindings.Add(new Binding { path = path });
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        IEnumerable<ButtonControl> Controls => bindings.Select(b => Control(b.Effective)).Where(c => c != null);
        public bool IsPressed() => enabled && Controls.Any(c => c.isPressed);
        public bool WasPressedThisFrame() => enabled && Controls.Any(c => c.wasPressedThisFrame);
        public bool WasReleasedThisFrame() => enabled && Controls.Any(c => c.wasReleasedThisFrame);

        /// <summary>The bound control's name in words: "leftArrow" reads "Left Arrow".</summary>
        public string GetBindingDisplayString(int bindingIndex)
        {
            if (bindingIndex < 0 || bindingIndex >= bindings.Count) return "";
            string control = bindings[bindingIndex].Effective;
            control = control.Substring(control.LastIndexOf('/') + 1);
            if (control.StartsWith("digit")) return control.Substring(5);
            var words = System.Text.RegularExpressions.Regex.Replace(control, "(?<=[a-z0-9])(?=[A-Z])", " ");
            return char.ToUpperInvariant(words[0]) + words.Substring(1);
        }

        /// <summary>The control a path such as "&lt;Keyboard&gt;/space" names, or null.</summary>
        internal static ButtonControl Control(string path)
        {
            // Only keyboard keys and the mouse's left button resolve here; any other path gives
            // null and the action skips it. The real Input System resolves controls of any device.
            int slash = path.LastIndexOf('/');
            string device = path.Substring(0, Math.Max(0, slash)), control = path.Substring(slash + 1);
            if (device == "<Keyboard>") return Keyboard.current[control];
            if (device == "<Mouse>" && control == "leftButton") return Mouse.current.leftButton;
            return null;
        }
    }

    public static class InputActionRebindingExtensions
    {
        internal static readonly List<RebindingOperation> running = new List<RebindingOperation>();

        [Serializable] class OverrideList { public List<OverrideEntry> bindings = new List<OverrideEntry>(); }
        [Serializable] class OverrideEntry { public string action; public int index; public string path; }

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1) =>
            new RebindingOperation(action, Math.Max(0, bindingIndex));

        public static void RemoveAllBindingOverrides(this InputAction action)
        {
            foreach (var b in action.bindings) b.overridePath = null;
        }

        public static string SaveBindingOverridesAsJson(this InputAction action)
        {
            // Entries record the binding's position in the list, unlike the real Input System,
            // which writes and matches bindings by their id. The action name written here is never
            // checked on load.
            var list = new OverrideList();
            for (int i = 0; i < action.bindings.Count; i++)
                if (action.bindings[i].overridePath != null)
                    list.bindings.Add(new OverrideEntry { action = action.name, index = i, path = action.bindings[i].overridePath });
            return JsonUtility.ToJson(list);
        }

        public static void LoadBindingOverridesFromJson(this InputAction action, string json, bool removeExisting = true)
        {
            if (removeExisting) action.RemoveAllBindingOverrides();
            foreach (var e in JsonUtility.FromJson<OverrideList>(json).bindings)
                if (e.index >= 0 && e.index < action.bindings.Count) action.bindings[e.index].overridePath = e.path;
        }

        /// <summary>Waits for the next key pressed after Start and binds it; the cancel key cancels.</summary>
        public sealed class RebindingOperation : IDisposable
        {
            readonly InputAction action;
            readonly int index;
            readonly List<string> excluded = new List<string>();
            string cancelPath;
            Action<RebindingOperation> onComplete, onCancel;

            internal RebindingOperation(InputAction action, int index) { this.action = action; this.index = index; }

            public RebindingOperation WithControlsExcluding(string path) { excluded.Add(path); return this; }
            public RebindingOperation WithCancelingThrough(string path) { cancelPath = path; return this; }
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { onComplete = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { onCancel = callback; return this; }
            /// <summary>
            /// The real Start throws when the action is enabled; this one does not check. Nothing
            /// listens until InputState.BeginFrame polls the operation.
            /// </summary>
            public RebindingOperation Start() { running.Add(this); return this; }
            public void Dispose() => running.Remove(this);

            internal void Poll()
            {
                // Exclusions here are plain substring tests on the path string, not the
                // control-path matching the real operation does.
                var candidates = Keyboard.current.keys.Values.Where(k => k.wasPressedThisFrame).Select(k => "<Keyboard>/" + k.name);
                if (Mouse.current.leftButton.wasPressedThisFrame) candidates = candidates.Append("<Mouse>/leftButton");
                foreach (var path in candidates.ToList())
                {
                    if (path == cancelPath) { running.Remove(this); onCancel?.Invoke(this); return; }
                    if (excluded.Any(x => path.Contains(x))) continue;
                    action.bindings[index].overridePath = path;
                    running.Remove(this);
                    onComplete?.Invoke(this);
                    return;
                }
            }
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>The module that feeds pointer and keyboard events to the UI; the player does its work
    /// through Host.Click and Host.Hover.</summary>
    public sealed class InputSystemUIInputModule : MonoBehaviour { }
}

namespace UnityEngine
{
    /// <summary>Per-frame input bookkeeping, run by the host at the start of each frame.</summary>
    internal static class InputState
    {
        internal static string typed = "";
        internal static int typedFrame = -1;

        internal static void BeginFrame()
        {
            foreach (var op in InputActionRebindingExtensions.running.ToArray()) op.Poll();
        }

        internal static void Reset()
        {
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            InputActionRebindingExtensions.running.Clear();
            typed = "";
        }
    }
}
