// The start: plays the loader's and the game's part. It loads the plug-in as BepInEx does, then
// spawns, equips and prints the stock visuals of the item IDs given (all eleven by default).
using System;
using UnityEngine;

internal static class Program
{
    private static void Main(string[] args)
    {
        // Adding the plug-in component constructs it, which reads or creates its settings file. It
        // then runs any Awake in its class chain by reflection, so the plug-in is set up before
        // any visual below is spawned.
        new GameObject("BepInEx_Manager").AddComponent<CoolerPlateArmors>();
        // Arguments are item IDs; one that is not an integer makes int.Parse throw and ends the
        // run.
        int[] ids = args.Length > 0 ? Array.ConvertAll(args, int.Parse) : StockVisuals.ItemIds;
        foreach (int id in ids)
        {
            ItemVisual equipped = StockVisuals.Spawn(id, false);
            // Spawn gives null for an ID it has no visual for, and the implicit bool conversion
            // turns that null into false.
            if (!equipped)
            {
                Console.WriteLine(id + ": no stock visual, skipped");
                continue;
            }
            ItemVisual dropped = StockVisuals.Spawn(id, true);
            Item item = StockVisuals.CreateItem(id);
            VisualSlot slot = new GameObject("VisualSlot").AddComponent<VisualSlot>();
            // CurrentVisual is set before both PositionVisuals overloads run, so they see the
            // equipped visual; the dropped visual is only printed.
            slot.CurrentVisual = equipped;
            slot.PositionVisuals();
            slot.PositionVisuals(item);
            // Only the armor IDs spawn ArmorVisuals. IDs 2000090 and 2300070 give a plain
            // ItemVisual, so the cast is null and the two armor calls are skipped.
            ArmorVisuals armor = equipped as ArmorVisuals;
            if (armor)
            {
                armor.ApplyToCharacterVisuals();
                armor.SkinnedMeshLateSettings();
            }
            Sprite icon = ResourcesPrefabManager.Instance.GetItemIcon(item);
            Print("equipped", equipped);
            Print("dropped", dropped);
            Console.WriteLine("  icon: sprite '" + icon.name + "', texture '" + icon.texture.name + "'");
        }
    }

    private static void Print(string state, ItemVisual visual)
    {
        Console.WriteLine(visual.gameObject.name + " (" + state + ")");
        foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
        {
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            // A skinned renderer holds its mesh itself, while other renderers take it from a
            // MeshFilter on the same object; a renderer with neither prints none.
            Mesh mesh = skinned ? skinned.sharedMesh : filter ? filter.sharedMesh : null;
            Console.WriteLine("  " + renderer.GetType().Name + " mesh '" + (mesh ? mesh.name : "none") + "'");
            foreach (Material material in renderer.sharedMaterials)
            {
                Texture main = material.GetTexture("_MainTex");
                Console.WriteLine("    material '" + material.name + "', _MainTex '" + (main ? main.name : "none") + "'");
            }
        }
    }
}
