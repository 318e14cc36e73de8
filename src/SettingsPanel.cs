/*
 * Runs the settings list. It moves a row highlight, toggles sound, nudges volume sliders, rebinds
 * keys and opens the reset prompt. Each change loads the save, edits one field and saves again,
 * and RefreshAll rereads the save so toggle pictures and key names follow. Keys are ignored during
 * the readyAt window after enabling, after a rebind or after the prompt closes. They are also
 * ignored while the rebinding flag is set and while the reset prompt is open.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace StackUp
{
    /// <summary>One line of the settings screen.</summary>
    [System.Serializable]
    public partial class SettingRow
    {
        /// <summary>
        /// the kind chooses what Activate, Adjust and RefreshAll do with the row.
        /// </summary>
        public RowKind kind;
        public Act act;                  // only for a key row
        public GameObject highlight;     // the lit back of the selected line
        public TMP_Text valueText;       // the value for keys, or a word if there is no picture
        public Image toggleImage;        // the tick box picture for a toggle row
        public Slider slider;            // for a volume row

        /// <summary>
        /// set by SettingsPanel.Awake.
        /// </summary>
        [HideInInspector] public SettingsPanel owner;
    }

    /// <summary>Settings: sound on/off and volume, key bindings, and the two reset switches. Keys to move, enter to set.</summary>
    public class SettingsPanel : MonoBehaviour
    {
        /// <summary>
        /// array order is the navigation order.
        /// </summary>
        public SettingRow[] rows;
        public Sprite toggleOn;
        public Sprite toggleOff;
        public TMP_Text hintText;             // "press a key for jump" while one waits
        public ResetPrompt resetPrompt;       // the are-you-sure line for reset all scores

        int index;
        bool rebinding;
        float readyAt;

        void Awake()
        {
            foreach (var r in rows)
            {
                r.owner = this;
                if (r.slider != null)
                {
                    // the lambda captures this row, so each slider writes only its own setting.
                    var row = r;
                    r.slider.onValueChanged.AddListener(v => OnSlider(row, v));
                }
            }
        }

        void OnEnable()
        {
            index = 0;
            rebinding = false;
            if (resetPrompt != null) resetPrompt.gameObject.SetActive(false);
            readyAt = Time.unscaledTime + 0.15f;
            var save = SaveData.Load();
            foreach (var r in rows)
            {
                // setting the values without notify keeps loading from firing OnSlider and saving
                // straight back.
                if (r.kind == RowKind.MusicVolume && r.slider != null) r.slider.SetValueWithoutNotify(save.musicVolume);
                if (r.kind == RowKind.SfxVolume && r.slider != null) r.slider.SetValueWithoutNotify(save.sfxVolume);
            }
            if (hintText != null) hintText.text = "";
            RefreshAll();
        }

        void Update()
        {
            var input = InputReader.I;
            if (input == null || rebinding || Time.unscaledTime < readyAt) return;
            // this returns before the cancel check, so escape in the prompt does not also leave
            // settings.
            if (resetPrompt != null && resetPrompt.IsOpen) return;    // the prompt has the keys then

            if (input.Pressed(Act.UiUp)) Move(-1);
            if (input.Pressed(Act.UiDown)) Move(1);
            // read after Move, so left, right and submit act on the newly selected row.
            var row = rows[index];
            if (input.Pressed(Act.UiLeft)) Adjust(row, -1);
            if (input.Pressed(Act.UiRight)) Adjust(row, 1);
            if (input.Pressed(Act.Submit)) Activate(row);
            if (input.Pressed(Act.Cancel))
            {
                AudioManager.Play("sfx_menu_back");
                if (GameFlow.I != null) GameFlow.I.Back();
            }
        }

        /// <summary>Eat keys for a little while.</summary>
        public void Swallow(float seconds) { readyAt = Time.unscaledTime + seconds; }

        void Move(int d)
        {
            // wraps both ways; with 6 rows, up from row 0 gives (0 - 1 + 6) % 6 = 5.
            index = (index + d + rows.Length) % rows.Length;
            AudioManager.Play("sfx_menu_move");
            RefreshAll();
        }

        public void Select(SettingRow r)
        {
            int i = System.Array.IndexOf(rows, r);
            // ignored while a rebind waits, so the pointer can't move the selection off the row
            // being rebound.
            if (i >= 0 && i != index && !rebinding) { index = i; RefreshAll(); }
        }

        void Adjust(SettingRow r, int dir)
        {
            if (r.slider != null)
            {
                // steps of 0.1, clamped to 0..1, so 0.95 + 0.1 gives 1; changing the value fires
                // onValueChanged, which saves through OnSlider.
                r.slider.value = Mathf.Clamp01(r.slider.value + dir * 0.1f);
                AudioManager.Play("sfx_menu_move");
            }
            else if (r.kind == RowKind.MusicToggle || r.kind == RowKind.SfxToggle) Activate(r);
        }

        public void Activate(SettingRow r)
        {
            // loaded fresh here; only the toggle cases change and save it.
            var save = SaveData.Load();
            switch (r.kind)
            {
                case RowKind.MusicToggle:
                    save.musicOn = !save.musicOn;
                    SaveData.Save(save);
                    AudioManager.Play("sfx_menu_select");
                    break;
                case RowKind.SfxToggle:
                    save.sfxOn = !save.sfxOn;
                    SaveData.Save(save);
                    AudioManager.Play("sfx_menu_select");
                    break;
                case RowKind.Key:
                    BeginRebind(r);
                    break;
                case RowKind.ResetKeys:
                    InputReader.I.ResetBindings();
                    AudioManager.Play("sfx_menu_select");
                    break;
                case RowKind.ResetScores:
                    AudioManager.Play("sfx_menu_select");
                    if (resetPrompt != null) resetPrompt.Open(this);
                    break;
                case RowKind.Back:
                    AudioManager.Play("sfx_menu_back");
                    if (GameFlow.I != null) GameFlow.I.Back();
                    break;
            }
            // runs after every case, so the highlight, toggle pictures and key names match the
            // save.
            RefreshAll();
        }

        void OnSlider(SettingRow r, float v)
        {
            var save = SaveData.Load();
            // only the two volume kinds write a value; any other kind saves the save unchanged.
            if (r.kind == RowKind.MusicVolume) save.musicVolume = v;
            else if (r.kind == RowKind.SfxVolume) save.sfxVolume = v;
            SaveData.Save(save);
        }

        void BeginRebind(SettingRow r)
        {
            rebinding = true;
            if (hintText != null) hintText.text = "press a key for " + r.act.ToString().ToLowerInvariant() + "  (esc to cancel)";
            // RefreshAll skips key text while rebinding, so this placeholder stays until the
            // callback.
            r.valueText.text = "...";
            // the callback clears the flag and starts a 0.2 s window, so the press that finished
            // the rebind is not read as menu input.
            InputReader.I.StartRebind(r.act, ok =>
            {
                rebinding = false;
                readyAt = Time.unscaledTime + 0.2f;
                if (hintText != null) hintText.text = "";
                RefreshAll();
            });
        }

        void RefreshAll()
        {
            var save = SaveData.Load();
            for (int i = 0; i < rows.Length; i++)
            {
                var r = rows[i];
                if (r.highlight != null) r.highlight.SetActive(i == index);
                // skipped during a rebind to keep the "..." placeholder.
                if (r.kind == RowKind.Key && r.valueText != null && !rebinding)
                    r.valueText.text = InputReader.I.BindingName(r.act);
                if (r.kind == RowKind.MusicToggle && r.toggleImage != null) r.toggleImage.sprite = save.musicOn ? toggleOn : toggleOff;
                if (r.kind == RowKind.SfxToggle && r.toggleImage != null) r.toggleImage.sprite = save.sfxOn ? toggleOn : toggleOff;
            }
        }
    }
}
