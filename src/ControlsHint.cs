/*
 * Builds the controls hint from the current input bindings, one line per action or action pair,
 * and writes it to the attached text component. It rebuilds whenever the object is enabled.
 * Refresh is public, so other code can call it again after bindings change.
 */
using System.Text;
using TMPro;
using UnityEngine;

namespace StackUp
{
    /// <summary>Bottom-left hint that reads from the InputReader so the binding never
    /// goes stale when the player rebinds.</summary>
    [RequireComponent(typeof(TMP_Text))]
    public class ControlsHint : MonoBehaviour
    {
        TMP_Text text;
        void OnEnable()
        {
            Refresh();
        }
        public void Refresh()
        {
            if (text == null) text = GetComponent<TMP_Text>();
            var ir = InputReader.I;
            // With no input reader, the previous text stays as it was.
            if (ir == null) return;
            var sb = new StringBuilder();
            sb.Append(ir.BindingName(Act.MoveLeft)).Append(" / ").Append(ir.BindingName(Act.MoveRight)).Append("  move\n");
            sb.Append(ir.BindingName(Act.RotateCCW)).Append(" / ").Append(ir.BindingName(Act.RotateCW)).Append("  rotate\n");
            sb.Append(ir.BindingName(Act.Drop)).Append("  drop\n");
            sb.Append(ir.BindingName(Act.Slow)).Append("  slow\n");
            sb.Append(ir.BindingName(Act.Gust)).Append("  gust\n");
            sb.Append(ir.BindingName(Act.Undo)).Append("  undo");
            text.text = sb.ToString();
        }
    }
}
