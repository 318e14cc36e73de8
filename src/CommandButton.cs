using UnityEngine.EventSystems;
using UnityEngine;

namespace StackUp
{
    /// <summary>Affordance for menu buttons: hoverable and clickable, firing the
    /// same command the keyboard does. Attached to the title buttons.</summary>
    public class CommandButton : MonoBehaviour, IPointerClickHandler
    {
        public MenuCommand command;
        /// <summary>
        /// Routes clicks through the same GameFlow command path as keys; does nothing before
        /// GameFlow exists.
        /// </summary>
        public void OnPointerClick(PointerEventData e)
        {
            if (GameFlow.I != null) GameFlow.I.Execute(command);
        }
    }
}
