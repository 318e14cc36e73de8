/*
 * Names the row kinds: volumes, toggles, key bindings, resets and back.
 */
using UnityEngine;

namespace StackUp
{
    public enum RowKind
    {
        MusicVolume, SfxVolume, MusicToggle, SfxToggle,
        Key, ResetKeys, Back, ResetScores
    }
}
