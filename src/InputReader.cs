/*
 * Builds one button action per game action from keyboard paths written in code, applies any player
 * overrides stored in the save file, and then enables every action. Other components poll Pressed,
 * Held and Released each frame, and Move folds the two move keys into a single axis. Rebinding
 * disables one action, captures a keyboard key over the following frames, enables the action again
 * and writes the overrides for the remappable subset back into the save file.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace StackUp
{
    /// Every game action goes through here. Bindings are built in code, and
    /// player overrides are saved and loaded with the save file.
    public class InputReader : MonoBehaviour
    {
        public static InputReader I;
        private readonly Dictionary<Act, InputAction> actions = new Dictionary<Act, InputAction>();

        private void Awake()
        {
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;

            // Several keys are listed under more than one action, such as a for MoveLeft and
            // UiLeft. Each action is its own InputAction, so one key press reports as pressed on
            // all of them in the same frame.
            Add(Act.MoveLeft,  "<Keyboard>/a", "<Keyboard>/leftArrow");
            Add(Act.MoveRight, "<Keyboard>/d", "<Keyboard>/rightArrow");
            Add(Act.RotateCCW, "<Keyboard>/q");
            Add(Act.RotateCW,  "<Keyboard>/e", "<Keyboard>/w", "<Keyboard>/upArrow");
            Add(Act.Drop,      "<Keyboard>/space", "<Keyboard>/s", "<Keyboard>/downArrow");
            Add(Act.Gust,      "<Keyboard>/f");
            Add(Act.Slow,      "<Keyboard>/leftShift");
            Add(Act.Pause,     "<Keyboard>/p", "<Keyboard>/escape");
            Add(Act.Restart,   "<Keyboard>/r");
            Add(Act.Undo,      "<Keyboard>/z", "<Keyboard>/backspace");
            Add(Act.ViewZoom,  "<Keyboard>/z", "<Keyboard>/x");
            Add(Act.ViewPanel, "<Keyboard>/tab", "<Keyboard>/i");
            Add(Act.ViewListUp,   "<Keyboard>/pageUp",   "<Keyboard>/q");
            Add(Act.ViewListDown, "<Keyboard>/pageDown", "<Keyboard>/e");
            Add(Act.UiUp, "<Keyboard>/w", "<Keyboard>/upArrow");
            Add(Act.UiDown, "<Keyboard>/s", "<Keyboard>/downArrow");
            Add(Act.UiLeft, "<Keyboard>/a", "<Keyboard>/leftArrow");
            Add(Act.UiRight, "<Keyboard>/d", "<Keyboard>/rightArrow");
            Add(Act.Submit, "<Keyboard>/enter", "<Keyboard>/numpadEnter", "<Keyboard>/space");
            Add(Act.Cancel, "<Keyboard>/escape");
            // Overrides are loaded only after every action exists, because LoadOverrides skips any
            // saved name that is not in the dictionary. They are applied before Enable.
            LoadOverrides();

            foreach (InputAction a in actions.Values) a.Enable();
        }

        private void OnDestroy()
        {
            if (I == this) I = null;
            // A rejected duplicate also reaches this point, but its dictionary is empty because
            // its Awake returned before any Add.
            foreach (InputAction a in actions.Values) a.Disable();
        }

        /// Remappable gameplay actions, in settings-menu order.
        public static readonly Act[] Remappable = new Act[]
        {
            Act.MoveLeft, Act.MoveRight, Act.RotateCCW, Act.RotateCW,
            Act.Drop, Act.Gust, Act.Slow, Act.Pause, Act.Restart,
        };

        /// <summary>
        /// The paths are added in the order given, so the first path becomes binding 0. Binding 0
        /// is the one that BindingName shows and StartRebind replaces.
        /// </summary>
        private void Add(Act act, params string[] paths)
        {
            InputAction a = new InputAction(act.ToString(), InputActionType.Button);
            foreach (string p in paths) a.AddBinding(p);
            actions[act] = a;
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for an Act that was never passed to
        /// Add.
        /// </summary>
        public bool Pressed(Act a) => actions[a].WasPressedThisFrame();
        public bool Held(Act a) => actions[a].IsPressed();
        public bool Released(Act a) => actions[a].WasReleasedThisFrame();

        /// -1, 0 or 1.
        public float Move => (Held(Act.MoveRight) ? 1f : 0f) - (Held(Act.MoveLeft) ? 1f : 0f);

        /// Any keyboard key or mouse click this frame.
        public static bool AnyKeyPressed()
        {
            // Either device may be absent, so each current device is null-checked before it is
            // read.
            if (Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame) return true;
            if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame) return true;
            return false;
        }

        /// Display name of the first binding on an action, lowercased for
        /// prompts.
        public string BindingName(Act a)
        {
            return actions[a].GetBindingDisplayString(0).ToLowerInvariant();
        }

        /// Captures the next keyboard key and rebinds the action to it. Mouse is
        /// excluded so the prompt cannot bind away normal UI input. Escape
        /// cancels and leaves the binding untouched.
        public void StartRebind(Act a, System.Action<bool> done)
        {
            // An action must be disabled while an interactive rebind runs on it. It is enabled
            // again in both the complete and the cancel callbacks.
            InputAction act = actions[a];
            act.Disable();

            // Only binding 0 is rebound, so the other default paths keep working. For MoveLeft,
            // leftArrow still moves even after a is replaced.
            InputActionRebindingExtensions.RebindingOperation op =
                act.PerformInteractiveRebinding(0)
                    .WithControlsExcluding("Mouse")
                    .WithCancelingThrough("<Keyboard>/escape");

            // The operation is disposed, the action is enabled again, and all remappable overrides
            // are saved before the caller hears true.
            op.OnComplete(completed =>
            {
                completed.Dispose();
                act.Enable();
                SaveOverrides();
                done?.Invoke(true);
            });
            // A cancelled capture saves nothing, so the binding keeps whatever override it had
            // before.
            op.OnCancel(canceled =>
            {
                canceled.Dispose();
                act.Enable();
                done?.Invoke(false);
            });
            // Start returns at once. The key is captured on later frames, so done runs
            // asynchronously.
            op.Start();
        }

        public void ResetBindings()
        {
            // Removing overrides returns each remappable action to its code-built paths. The save
            // then replaces the stored overrides with these now-empty sets.
            foreach (Act a in Remappable) actions[a].RemoveAllBindingOverrides();
            SaveOverrides();
        }

        private void SaveOverrides()
        {
            // The whole save file is loaded, only its bindings list is replaced, and the file is
            // written back. Each entry holds the action name as text plus the JSON of that
            // action's overrides.
            SaveFile f = SaveData.Load();
            f.bindings.Clear();
            foreach (Act a in Remappable)
                f.bindings.Add(new BindingSave
                {
                    action = a.ToString(),
                    json = actions[a].SaveBindingOverridesAsJson(),
                });
            SaveData.Save(f);
        }

        private void LoadOverrides()
        {
            foreach (BindingSave b in SaveData.Load().bindings)
            {
                // Entries are skipped if their name no longer parses to an Act, is not registered,
                // or carries empty JSON.
                if (System.Enum.TryParse(b.action, out Act act)
                    && actions.ContainsKey(act) && !string.IsNullOrEmpty(b.json))
                    actions[act].LoadBindingOverridesFromJson(b.json);
            }
        }
    }
}
