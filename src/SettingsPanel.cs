using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace StackUp
{
    /// <summary>what a settings row does</summary>
    public enum RowKind { Volume, Toggle, Action }

    /// <summary>
    /// one row of the settings list; hovering selects it and clicking activates it through its
    /// <see cref="SettingsPanel"/>.
    /// </summary>
    public class SettingRow : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
    {
        public RowKind kind;
        public Act act;
        public TMP_Text valueText;
        public Slider slider;
        public Image toggleImage;
        public GameObject highlight;
        /// <summary>
        /// Set by the panel that owns the row; while it is null, hovering and clicking do nothing.
        /// </summary>
        [HideInInspector] public SettingsPanel owner;

        public void OnPointerEnter(PointerEventData e)
        {
            if (owner != null) owner.Select(this);
        }

        public void OnPointerClick(PointerEventData e)
        {
            if (owner != null) owner.Activate(this);
        }
    }
}
