/*
 * Names the five states a block can be in, Carried through Rubble.
 */
using UnityEngine;

namespace StackUp
{
    public enum BlockState { Carried, Falling, Settling, Stable, Rubble }
}
