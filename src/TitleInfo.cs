/*
 * Whenever the object is enabled, its text shows the saved best height rounded down to whole
 * metres.
 */
using UnityEngine;
using TMPro;

namespace StackUp
{
    [RequireComponent(typeof(TMP_Text))]
    public class TitleInfo : MonoBehaviour
    {
        void OnEnable()
        {
            GetComponent<TMP_Text>().text = "best: " + Mathf.FloorToInt(SaveData.Load().bestHeight) + " m";
        }
    }
}
