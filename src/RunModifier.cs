/*
 * Names the five run modifiers, from CalmDay to FullSend.
 */
using UnityEngine;

namespace StackUp
{
    public enum RunModifier
    {
        CalmDay,
        BreezyDay,
        SlipperyDay,
        StickyDay,
        FullSend
    }
}
