// Stand-in for Unity's UI: RectTransform layout (UnityEngine), the uGUI package (UnityEngine.UI,
// UnityEngine.EventSystems, UnityEngine.Events), TextMeshPro (TMPro) and the host's pointer and typing
// calls. Nothing is drawn: texts, images and values are kept for the player to print.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;

        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, Screen.width, Screen.height);

        /// <summary>In this transform's own space, with the pivot at the origin.</summary>
        public Rect rect
        {
            get
            {
                var size = ParentRect.size * (anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - sizeDelta * pivot;
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += d * (Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + sizeDelta * (Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += d * pivot; }
        }

        /// <summary>Where the pivot lies on the 1920x1080 screen (canvases are screen-space overlays).</summary>
        internal Vector2 ScreenPivot()
        {
            var pr = ParentRect;
            Vector2 origin = parent is RectTransform p ? p.ScreenPivot() : Vector2.zero;
            var anchor = new Vector2(Mathf.LerpUnclamped(anchorMin.x, anchorMax.x, pivot.x), Mathf.LerpUnclamped(anchorMin.y, anchorMax.y, pivot.y));
            return origin + pr.min + pr.size * anchor + anchoredPosition;
        }

        internal void CopyLayout(RectTransform o)
        {
            anchorMin = o.anchorMin; anchorMax = o.anchorMax; pivot = o.pivot;
            sizeDelta = o.sizeDelta; anchoredPosition = o.anchoredPosition;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Unity projects the point through the camera onto the rectangle's plane and can return
        /// false; this stub ignores cam, rotation and scale, subtracts the pivot's screen position
        /// and always returns true.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = screenPoint - rect.ScreenPivot();
            return true;
        }
    }

    public static partial class Host
    {
        /// <summary>Sets a key (named as in an input path: "a", "space", "leftArrow") down or up for the next frame.</summary>
        public static bool Key(string name, bool down)
        {
            var k = Keyboard.current[name];
            k?.Set(down);
            return k != null;
        }

        /// <summary>Characters typed in the next frame, for the focused input field.</summary>
        public static void Type(string text)
        {
            InputState.typed = text;
            InputState.typedFrame = Time.frameCount + 1;
        }

        public static void Scroll(float y)
        {
            Mouse.current.scroll.value = new Vector2(0f, y);
            Mouse.current.scroll.frame = Time.frameCount + 1;
        }

        public static void MouseButton(bool down) => Mouse.current.leftButton.Set(down);

        /// <summary>The active object of that name, last made first.</summary>
        public static GameObject FindActive(string name) =>
            objects.LastOrDefault(o => o.name == name && o.activeInHierarchy);

        /// <summary>A pointer click on the named active object: its click handler, or its nearest parent's, runs.</summary>
        public static bool Click(string name) => Pointer<IPointerClickHandler>(name, (h, e) => h.OnPointerClick(e));
        public static bool Hover(string name) => Pointer<IPointerEnterHandler>(name, (h, e) => h.OnPointerEnter(e));

        static bool Pointer<T>(string name, System.Action<T, PointerEventData> call)
        {
            var go = FindActive(name);
            for (var t = go != null ? go.transform : null; t != null; t = t.parent)
            {
                var handlers = t.gameObject.GetComponents<T>().Where(h => ((MonoBehaviour)(object)h).isActiveAndEnabled).ToList();
                if (handlers.Count == 0) continue;
                foreach (var h in handlers) call(h, new PointerEventData(EventSystem.current));
                return true;
            }
            return false;
        }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent<T>
    {
        readonly List<System.Action<T>> listeners = new List<System.Action<T>>();
        public void AddListener(System.Action<T> call) => listeners.Add(call);
        public void RemoveListener(System.Action<T> call) => listeners.Remove(call);
        public void Invoke(T arg) { foreach (var l in listeners.ToArray()) l(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }

    public class PointerEventData
    {
        public EventSystem eventSystem { get; }
        public PointerEventData(EventSystem eventSystem) { this.eventSystem = eventSystem; }
    }

    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        void OnEnable() { current = this; }
        void OnDisable() { if (current == this) current = null; }
        /// <summary>
        /// Unity's version also sends deselect and select events to the old and new objects; this
        /// stub only stores the object.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public float fillAmount = 1f;
        public bool preserveAspect;
        public void SetNativeSize()
        {
            if (sprite != null && rectTransform != null) rectTransform.sizeDelta = sprite.rect.size;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public class Slider : UIBehaviour
    {
        public class SliderEvent : Events.UnityEvent<float> { }
        float current;
        public float minValue;
        public float maxValue = 1f;
        public SliderEvent onValueChanged { get; } = new SliderEvent();

        public float value
        {
            get => current;
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (v == current) return;
                current = v;
                onValueChanged.Invoke(v);
            }
        }
        public void SetValueWithoutNotify(float v) { current = Mathf.Clamp(v, minValue, maxValue); }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, MidlineLeft, BottomLeft }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public float fontSize = 36f;
        public TMP_FontAsset font;
        public TextAlignmentOptions alignment;
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>A one-line text field: while it is focused and interactable, typed characters go in,
    /// Backspace deletes and Enter submits.</summary>
    public class TMP_InputField : UIBehaviour
    {
        public class SubmitEvent : UnityEngine.Events.UnityEvent<string> { }
        bool focused;
        public string text = "";
        public bool interactable = true;
        public SubmitEvent onSubmit { get; } = new SubmitEvent();

        public void ActivateInputField() { focused = true; }

        void Update()
        {
            if (!focused || !interactable || EventSystem.current == null || EventSystem.current.currentSelectedGameObject != gameObject) return;
            // Unity's field inserts at the caret and deletes before it; here typed text is always
            // appended at the end, and Backspace always removes the last character.
            if (InputState.typedFrame == Time.frameCount) text += InputState.typed;
            var kb = Keyboard.current;
            if (kb.backspaceKey.wasPressedThisFrame && text.Length > 0) text = text.Substring(0, text.Length - 1);
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
            {
                focused = false;
                onSubmit.Invoke(text);
            }
        }
    }
}
