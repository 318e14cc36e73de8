/*
 * Switches a UI Image between an idle and a selected sprite. Set uses idle when no selected sprite
 * is assigned, and fetches the Image itself if Awake has not run yet.
 */
using UnityEngine;
using UnityEngine.UI;

namespace StackUp
{
    [RequireComponent(typeof(Image))]
    public class SpriteSwap : MonoBehaviour
    {
        public Sprite idle;
        public Sprite selected;

        Image img;

        void Awake() { img = GetComponent<Image>(); }

        public void Set(bool isSelected)
        {
            if (img == null) img = GetComponent<Image>();
            img.sprite = isSelected && selected != null ? selected : idle;
        }
    }
}
