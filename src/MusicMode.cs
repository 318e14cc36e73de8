/*
 * Names the three music modes: normal, paused and end.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StackUp
{
    public enum MusicMode { Normal, Paused, End }
}
