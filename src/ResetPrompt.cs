/*
 * Guards the score wipe behind a typed phrase. SettingsPanel calls Open, which resets the dialog
 * and focuses the input two frames later. The field's submit event runs OnSubmit. A match clears
 * the scores and closes after a real-time pause. A wrong phrase shakes the dialog, empties the
 * field and focuses it again. Update only watches for cancel. Close gives the owning panel a short
 * window in which it swallows keys, so the closing press does not act there as well.
 */
using System.Collections;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StackUp
{
    /// <summary>
    /// a dialog inside the options panel. type   im sure   and press enter, the scores are
    /// gone. escape changes its mind. the typed phrase is the confirmation, and the input is
    /// focused again after every wrong try.
    /// </summary>
    public class ResetPrompt : MonoBehaviour
    {
        public TMP_InputField field;
        public TMP_Text messageText;
        public TMP_Text statusText;
        public RectTransform shakeTarget;
        /// <summary>
        /// compared with the normalized input, which is lower case with single spaces.
        /// </summary>
        public string passphrase = "im sure";

        public bool IsOpen { get; private set; }

        SettingsPanel owner;
        /// <summary>
        /// cancel is ignored for 0.2 s after Open.
        /// </summary>
        float readyAt;
        /// <summary>
        /// captured in Awake; Close and the end of Shake restore it.
        /// </summary>
        Vector2 shakeHome;
        /// <summary>
        /// set once the phrase matches; it blocks further submits and cancel while CloseSoon waits.
        /// </summary>
        bool done;

        void Awake()
        {
            if (field != null) field.onSubmit.AddListener(OnSubmit);
            if (shakeTarget != null) shakeHome = shakeTarget.anchoredPosition;
        }

        void OnDestroy()
        {
            if (field != null) field.onSubmit.RemoveListener(OnSubmit);
        }

        public void Open(SettingsPanel from)
        {
            owner = from;
            gameObject.SetActive(true);
            IsOpen = true;
            done = false;
            readyAt = Time.unscaledTime + 0.2f;
            if (messageText != null)
                messageText.text = "this erases every score, your best height\nand all saved towers.\n\ntype  " + passphrase + "  and press enter\n(esc to cancel)";
            if (statusText != null) statusText.text = "";
            if (field != null)
            {
                field.interactable = true;
                field.text = "";
            }
            // stops any shake, focus or close still running from an earlier opening.
            StopAllCoroutines();
            StartCoroutine(Focus());
        }

        public void Close()
        {
            IsOpen = false;
            // a shake cut off here is undone by restoring shakeHome just below.
            StopAllCoroutines();
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            if (shakeTarget != null) shakeTarget.anchoredPosition = shakeHome;
            gameObject.SetActive(false);
            // the escape or enter press that closed the dialog would otherwise reach the settings
            // list too.
            if (owner != null) owner.Swallow(0.25f);
        }

        void Update()
        {
            if (!IsOpen || done || Time.unscaledTime < readyAt) return;
            var ir = InputReader.I;
            if (ir != null && ir.Pressed(Act.Cancel))
            {
                AudioManager.Play("sfx_menu_back");
                Close();
            }
        }

        IEnumerator Focus()
        {
            // focus is applied two frames after the request, not in the same frame as Open or a
            // failed submit.
            yield return null;
            yield return null;
            if (field == null) yield break;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(field.gameObject);
            field.ActivateInputField();
        }

        static string Normalize(string s)
        {
            if (s == null) return "";
            // for example, "  I’M   Sure " becomes "i'm sure": trimmed, lower-cased, curly
            // apostrophe made straight, and the whitespace run collapsed just below.
            s = s.Trim().ToLowerInvariant().Replace('’', '\'');
            return Regex.Replace(s, @"\s+", " ");
        }

        void OnSubmit(string text)
        {
            if (!IsOpen || done) return;
            string s = Normalize(text);
            // the configured phrase and "i'm sure" are both accepted.
            if (s == passphrase || s == "i'm sure")
            {
                done = true;
                SaveData.ResetScores();
                AudioManager.Play("sfx_reset_done");
                if (statusText != null) statusText.text = "scores cleared";
                if (field != null) field.interactable = false;
                // the wait is in real time, so the status text stays readable for 1.1 s even while
                // paused.
                StartCoroutine(CloseSoon());
            }
            else
            {
                AudioManager.Play("sfx_reset_wrong");
                if (statusText != null) statusText.text = "not quite. type  " + passphrase + "  exactly";
                if (field != null) field.text = "";
                // the shake and the refocus run side by side.
                StartCoroutine(Shake());
                StartCoroutine(Focus());
            }
        }

        IEnumerator CloseSoon()
        {
            yield return new WaitForSecondsRealtime(1.1f);
            Close();
        }

        IEnumerator Shake()
        {
            if (shakeTarget == null) yield break;
            float t = 0f;
            while (t < 0.35f)
            {
                t += Time.unscaledDeltaTime;
                // a falls from 1 to 0 over 0.35 s; at t = 0.175 the 14-unit swing is down to 7.
                float a = 1f - t / 0.35f;
                shakeTarget.anchoredPosition = shakeHome + new Vector2(Mathf.Sin(t * 70f) * 14f * a, 0f);
                yield return null;
            }
            // the last step can push t past 0.35, so the position is snapped home.
            shakeTarget.anchoredPosition = shakeHome;
        }
    }
}
