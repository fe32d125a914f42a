// Stand-in for SideLoader, the plug-in that this one depends on and that makes custom items'
// visuals from stock ones.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SideLoader
{
    public static class CustomItemVisuals
    {
        // Clones the visual of a stock item for the given item.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject CloneAndSetVisuals(Item item, GameObject origVisuals)
        {
            return Object.Instantiate(origVisuals);
        }
    }
}
