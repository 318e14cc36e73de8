using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace StackUp
{
    /// <summary>
    /// one row of the settings list; hovering selects it and clicking activates it through its
    /// <see cref="SettingsPanel"/>.
    /// </summary>
    public partial class SettingRow : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
    {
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
