// Stand-in for the game's own classes that the plug-in patches or reads: items, their visuals,
// the slot that shows an equipped visual, and the icon lookup. Not the game: each method does
// only the little that the plug-in's patches are seen to follow.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Item : MonoBehaviour
{
    public int ItemID;
}

public class ItemVisual : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Awake()
    {
    }

    // Visuals are named "<item id>_<name>_v"; a name that starts with no number gives -1.
    public int GetItemIDFromName()
    {
        string name = gameObject.name;
        int id;
        int end = name.IndexOf('_');
        return int.TryParse(end < 0 ? name : name.Substring(0, end), out id) ? id : -1;
    }
}

public class ArmorVisuals : ItemVisual
{
    // Binds the skinned meshes to the wearer's skeleton, whose root is the first bone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyToCharacterVisuals()
    {
        foreach (SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (renderer.bones != null && renderer.bones.Length > 0) renderer.rootBone = renderer.bones[0];
    }

    // The game's late settings let skinned meshes be culled while off screen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SkinnedMeshLateSettings()
    {
        foreach (SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            renderer.updateWhenOffscreen = false;
    }

    // Hands the visual back when it is taken off; nothing of it changes here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReclaimVisuals()
    {
    }
}

public class VisualSlot : MonoBehaviour
{
    public ItemVisual CurrentVisual;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PositionVisuals()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PositionVisuals(Item item)
    {
    }
}

public class ResourcesPrefabManager
{
    private readonly Dictionary<int, Sprite> icons = new Dictionary<int, Sprite>();

    public static ResourcesPrefabManager Instance { get; } = new ResourcesPrefabManager();

    // The item's stock icon, one sprite an item ID.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Sprite GetItemIcon(Item item)
    {
        Sprite icon;
        if (!icons.TryGetValue(item.ItemID, out icon))
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false, false) { name = "tex_men_icon" + item.ItemID };
            icon = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
            icon.name = texture.name;
            icons.Add(item.ItemID, icon);
        }
        return icon;
    }
}
