using System;
using System.IO;
using UnityEngine;
using Xunit;

// Harmony's patches and the plug-in's settings are process-wide: the plug-in is loaded once, and
// the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the plug-in once, as the start does, in a game folder of its own whose settings file
/// already switches the Plate Boots off.
/// </summary>
public abstract class PluginTests
{
    protected static readonly string GameFolder = Path.Combine(Path.GetTempPath(), "coolerplatearmors-" + Guid.NewGuid());

    static PluginTests()
    {
        Directory.CreateDirectory(Path.Combine(GameFolder, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(GameFolder, "BepInEx", "config", "ralnelin.coolerplatearmors.cfg"), "[Plate]\nBoots = false\n");
        Directory.SetCurrentDirectory(GameFolder);
        new GameObject("BepInEx_Manager").AddComponent<CoolerPlateArmors>();
    }

    protected static string[] MaterialNames(Renderer renderer)
    {
        return Array.ConvertAll(renderer.sharedMaterials, material => material.name);
    }

    protected static string[] TextureNames(Material material, params string[] properties)
    {
        return Array.ConvertAll(properties, property => material.GetTexture(property).name);
    }

    protected static T Single<T>(ItemVisual visual) where T : Component
    {
        return Assert.Single(visual.GetComponentsInChildren<T>(true));
    }

    protected static void Equip(ItemVisual visual, Item item = null)
    {
        VisualSlot slot = new GameObject("VisualSlot").AddComponent<VisualSlot>();
        slot.CurrentVisual = visual;
        slot.PositionVisuals();
        if (item) slot.PositionVisuals(item);
    }

    protected static string Logged(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return log.ToString();
    }
}
