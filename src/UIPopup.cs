/*
 * Floats a UI image up 80 units along an ease-out curve over 1.1 unscaled seconds. It stays fully
 * opaque for the first 60% of that time, fades to zero over the rest, and then destroys its
 * object.
 */
using UnityEngine;

namespace StackUp
{
    public class UIPopup : MonoBehaviour
    {
        float t;
        Vector2 start;
        RectTransform rt;
        UnityEngine.UI.Image img;

        void Awake() { rt = (RectTransform)transform; img = GetComponent<UnityEngine.UI.Image>(); }
        void Start() { start = rt.anchoredPosition; }
        void Update()
        {
            t += Time.unscaledDeltaTime;
            float life = t / 1.1f;
            rt.anchoredPosition = start + new Vector2(0, 80f * (1 - Mathf.Pow(1 - Mathf.Clamp01(life), 2)));
            var c = img.color; c.a = life < 0.6f ? 1f : 1f - (life - 0.6f) / 0.4f; img.color = c;
            if (life >= 1f) Destroy(gameObject);
        }
    }
}
