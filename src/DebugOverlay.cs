/*
 * Polls keys through the Input System each frame and acts on other singletons: forced block kinds
 * go into BlockSpawner.DebugForce, time goes to TimerSystem and restarts go through GameFlow.
 * OnGUI builds one multi-line string from several systems, printing "-" for any system that is
 * missing.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;
using UnityEngine.UI;

namespace StackUp
{
    // Dev-only overlay: F1 toggles the readout, F2/F3 force the next block's material/shape,
    // F4 clears the forcing, F7 adds time, F9 restarts the run.
    public class DebugOverlay : MonoBehaviour
    {
        public bool visible = true;
        /// <summary>
        /// Indices into Shapes.All and Shapes.AllMats; each press steps with wraparound, e.g. -1
        /// becomes 0, then 1, up to Length-1, then back to 0, so only F4 returns them to -1.
        /// </summary>
        int forcedShape = -1;   // -1 = own pick
        int forcedMat = -1;

        void Update()
        {
            var kb = Keyboard.current;
            if (kb == null) return;
            if (kb.f1Key.wasPressedThisFrame) visible = !visible;

            var sp = BlockSpawner.I;
            // F1 is read before this check, so the readout still toggles without a spawner, but F7
            // and F9 are also skipped then.
            if (sp == null) return;
            if (kb.f2Key.wasPressedThisFrame)
            {
                forcedMat = (forcedMat + 1) % Shapes.AllMats.Length;
                Apply(sp);
            }
            if (kb.f3Key.wasPressedThisFrame)
            {
                forcedShape = (forcedShape + 1) % Shapes.All.Length;
                Apply(sp);
            }
            if (kb.f4Key.wasPressedThisFrame)
            {
                forcedShape = forcedMat = -1;
                sp.DebugForce = null;
            }
            if (kb.f7Key.wasPressedThisFrame && TimerSystem.I != null)
                TimerSystem.I.Add(30f, "plus5");
            if (kb.f9Key.wasPressedThisFrame && GameFlow.I != null)
                GameFlow.I.StartRun(GameFlow.I.IsDaily);
        }

        void Apply(BlockSpawner sp)
        {
            // An unset index falls back to ShapeId.I or Mat.Plain; an invalid pairing keeps the
            // shape and drops the material to Plain.
            var sid = forcedShape < 0 ? ShapeId.I : Shapes.All[forcedShape];
            var mat = forcedMat < 0 ? Mat.Plain : Shapes.AllMats[forcedMat];
            var bk = new BlockKind(sid, mat);
            if (!bk.IsValid) bk.mat = Mat.Plain;
            sp.DebugForce = bk;
        }

        GUIStyle style;
        void OnGUI()
        {
            if (!visible) return;
            // Built lazily here because GUI.skin is only usable inside OnGUI.
            if (style == null) style = new GUIStyle(GUI.skin.label) { fontSize = 16, normal = { textColor = Color.black } };
            var tm = TowerManager.I; var sc = ScoreSystem.I; var ts = TimerSystem.I;
            var sw = SwaySystem.I; var gs = GustSystem.I;
            string s =
                $"state  {(GameFlow.I != null ? GameFlow.I.State.ToString() : "-")}" +
                $"\ntime  {(ts != null ? ts.Remaining.ToString("0.0") : "-")}" +
                $"\nscore  {(sc != null ? sc.Score.ToString() : "-")}   combo {(sc != null ? sc.Combo.ToString() + " x" + sc.Multiplier : "-")}" +
                $"\nheight  {(tm != null ? tm.Height.ToString("0.0") : "-")}   stable {(tm != null ? tm.StableHeight.ToString("0.0") : "-")}" +
                $"\nstable blocks  {(tm != null ? tm.StableCount.ToString() : "-")}" +
                $"\nsway  {(sw != null ? sw.Amplitude.ToString("0.00") + " m" + (sw.IsCalm ? "  calm" : "  swaying") : "-")}" +
                $"\nbreath  {(gs != null ? gs.Charges.ToString() : "-")}" +
                $"\nwind  {(WindSystem.I != null ? WindSystem.I.Signed.ToString("0.00") : "-")}" +
                $"\nforced next  {(BlockSpawner.I != null && BlockSpawner.I.DebugForce.HasValue ? BlockSpawner.I.DebugForce.Value.ToString() : "off")}";
            GUI.Label(new Rect(12, 8, 460, 220), s, style);
        }
    }
}
