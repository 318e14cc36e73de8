/*
 * Lets the player pick three lowercase letters, each stored as an index from 0 to 25, and raises
 * Confirmed with the result. Begin seeds the letters from a previous value and turns input on.
 * While Active, Update reads menu input; Submit moves to the next slot or, on the last slot,
 * confirms. The owner calls End to hide it.
 */
using System;
using TMPro;
using UnityEngine;

namespace StackUp
{
    /// <summary>Three letters cycled with ↑/↓, ←/→ to choose which one.
    /// The default is the last used (SaveFile.lastInitials); your own needs no
    /// extra typing to confirm.</summary>
    public class InitialsEntry : MonoBehaviour
    {
        public TMP_Text[] letters = new TMP_Text[3];
        public RectTransform underline;

        readonly int[] values = new int[3];
        int slot;
        float readyAt;

        public bool Active { get; private set; }
        public event Action<string> Confirmed;

        public void Begin(string previous)
        {
            // Null becomes "aaa", shorter values are padded with 'a', and only the first three
            // characters are used. A character outside a..z is clamped, so "j1" gives j, a, a.
            previous = (previous ?? "aaa").ToLowerInvariant().PadRight(3, 'a');
            for (int i = 0; i < 3; i++)
                values[i] = Mathf.Clamp(previous[i] - 'a', 0, 25);
            slot = 0;
            readyAt = Time.unscaledTime + 0.25f; // a held-over Submit can't confirm instantly
            Active = true;
            gameObject.SetActive(true);
            Refresh();
        }

        public void End()
        {
            Active = false;
            gameObject.SetActive(false);
        }

        void Update()
        {
            if (!Active || InputReader.I == null || Time.unscaledTime < readyAt) return;
            var ir = InputReader.I;
            if (ir.Pressed(Act.UiUp)) { values[slot] = (values[slot] + 1) % 26; Tick(); }
            // Adding 25 instead of subtracting 1 keeps the value non-negative, so stepping down
            // from 'a' wraps to 'z'.
            if (ir.Pressed(Act.UiDown)) { values[slot] = (values[slot] + 25) % 26; Tick(); }
            if (ir.Pressed(Act.UiLeft)) { slot = Mathf.Max(0, slot - 1); Tick(); }
            if (ir.Pressed(Act.UiRight)) { slot = Mathf.Min(2, slot + 1); Tick(); }
            if (ir.Pressed(Act.Submit))
            {
                if (slot < 2) { slot++; Tick(); }
                else
                {
                    AudioManager.Play("sfx_menu_select");
                    // Active is cleared before the event, so no more input is read even if the
                    // handler leaves the object enabled.
                    Active = false;
                    Confirmed?.Invoke(Value);
                }
            }
        }

        public string Value { get { return new string(new[] { (char)('a' + values[0]), (char)('a' + values[1]), (char)('a' + values[2]) }); } }

        void Tick()
        {
            AudioManager.Play("sfx_menu_move");
            Refresh();
        }

        void Refresh()
        {
            for (int i = 0; i < 3; i++)
                letters[i].text = ((char)('a' + values[i])).ToString();
            if (underline != null)
            {
                var p = underline.position;
                p.x = letters[slot].transform.position.x;
                underline.position = p;
            }
        }
    }
}
