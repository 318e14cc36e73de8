/*
 * Moves a highlight through a fixed array of menu words by keyboard or pointer, and runs the
 * chosen word's command. MenuList owns the selection index. Awake gives each MenuWord a back
 * reference, so pointer hover and click reach SelectItem and Choose. Every index change ends in
 * Refresh, which swaps each item's sprite and places the underline and arrows on the selected item
 * in world space. Keyboard input is ignored for a short unscaled window after each enable.
 */
using UnityEngine;
using UnityEngine.InputSystem.UI;

namespace StackUp
{
    /// <summary>keyboard navigation for menus made of MenuWord texts and an underline cursor</summary>
    public class MenuList : MonoBehaviour
    {
        /// <summary>
        /// array order is the navigation order, and index points into it.
        /// </summary>
        public MenuWord[] items;
        public RectTransform underline;
        public RectTransform arrowLeft;
        public RectTransform arrowRight;
        /// <summary>
        /// added to the selected item's half width, so a negative gap pulls the arrows in toward
        /// the text; it is scaled by lossyScale.x like the width.
        /// </summary>
        public float arrowGap = -50f;
        public bool acceptInput = true;
        /// <summary>
        /// when false, reopening the menu keeps the last selected item.
        /// </summary>
        public bool resetSelectionOnEnable = true;
        public float underlineOffset;
        int index;
        /// <summary>
        /// unscaled time before which Update ignores keys.
        /// </summary>
        float readyAt;

        void Awake()
        {
            // without this back reference, pointer events on an item do nothing.
            foreach (var it in items) it.owner = this;
        }

        void OnEnable()
        {
            if (resetSelectionOnEnable) index = 0;
            // unscaled time keeps counting while the time scale is zero, so the delay still runs
            // in a paused game.
            readyAt = Time.unscaledTime + 0.15f; // let the submitting press go first
            Refresh();
        }

        void Update()
        {
            if (!acceptInput || InputReader.I == null || items.Length == 0) return;
            if (Time.unscaledTime < readyAt) return;

            var ir = InputReader.I;
            // up and down pressed in the same frame cancel out, and submit then acts on the index
            // as it stands after both moves.
            if (ir.Pressed(Act.UiUp)) Move(-1);
            if (ir.Pressed(Act.UiDown)) Move(1);
            if (ir.Pressed(Act.Submit)) Choose(items[index]);
        }

        void Move(int d)
        {
            // adding Length keeps the sum non-negative before the modulo; with 3 items, index 0
            // and d = -1 gives (0 - 1 + 3) % 3 = 2, the last item.
            index = (index + d + items.Length) % items.Length;
            AudioManager.Play("sfx_menu_move");
            Refresh();
        }

        public void SelectItem(MenuWord it, bool fromMouse)
        {
            int i = System.Array.IndexOf(items, it);
            // unknown items and repeated hovers over the current item return early, so the move
            // sound plays only on a real change.
            if (i < 0 || i == index) return;
            index = i;
            if (fromMouse) AudioManager.Play("sfx_menu_move");
            Refresh();
        }

        public void Choose(MenuWord it)
        {
            // this also blocks pointer clicks, not only the submit key.
            if (!acceptInput) return;
            if (it.command == MenuCommand.Back || it.command == MenuCommand.Resume)
                AudioManager.Play("sfx_menu_back");
            else
                AudioManager.Play("sfx_menu_select");
            if (GameFlow.I != null) GameFlow.I.Execute(it.command);
        }

        void Refresh()
        {
            // exactly one item shows its selected sprite.
            for (int i = 0; i < items.Length; i++) items[i].SetSelected(i == index);
            var sel = (RectTransform)items[index].transform;
            // underline placed in world space
            if (underline != null)
            {
                underline.gameObject.SetActive(true);
                // puts the underline at the bottom edge of the selected text; for height 40, y
                // scale 0.01 and y = 2, it lands at 2 - 0.2 + underlineOffset.
                underline.position = new Vector3(
                    sel.position.x,
                    sel.position.y - sel.rect.height * 0.5f * sel.lossyScale.y + underlineOffset,
                    underline.position.z);
            }
            // for width 200, scale 1 and gap -50, halfW is 100 - 50 = 50, so the arrows sit 50
            // units either side of the item.
            float halfW = sel.rect.width * 0.5f * sel.lossyScale.x + arrowGap * sel.lossyScale.x;
            if (arrowLeft != null)
                arrowLeft.position = new Vector3(sel.position.x - halfW, sel.position.y, arrowLeft.position.z);
            if (arrowRight != null)
                arrowRight.position = new Vector3(sel.position.x + halfW, sel.position.y, arrowRight.position.z);
        }
    }

    /// <summary>one line of the pause and menu lists</summary>
    [RequireComponent(typeof(SpriteSwap))]
    public class MenuWord : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerClickHandler
    {
        public MenuCommand command;
        /// <summary>
        /// filled by MenuList.Awake; while it is null, hover and click are ignored.
        /// </summary>
        [HideInInspector] public MenuList owner;
        SpriteSwap swap;

        void Awake() { swap = GetComponent<SpriteSwap>(); }
        public void SetSelected(bool on)
        {
            // fetched again in case this runs before this component's own Awake.
            if (swap == null) swap = GetComponent<SpriteSwap>();
            swap.Set(on);
        }

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e)
        {
            // hover selects with the move sound; a click goes through Choose.
            if (owner != null) owner.SelectItem(this, true);
        }
        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData e)
        {
            if (owner != null) owner.Choose(this);
        }
    }
}
