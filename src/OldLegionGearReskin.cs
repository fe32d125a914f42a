/*
 * Reskins two items, a gladius and a shield, by swapping matching materials for clones that carry
 * embedded textures and by replacing their inventory icons, all gated on CoolerPlateArmors.Enabled
 * for the item id. Three of the four postfixes feed ApplyAppearance: one when a visual wakes, one
 * after a slot positions an equipped item and one after SideLoader clones a visual; the fourth
 * swaps icons on lookup. GetMaterial picks a texture set by item id and stock material name, and
 * Replace makes each clone once, caches it per original and records it in donors. Because donors
 * maps every clone back to its original, re-applying always starts from stock materials, so a
 * clone can also be reverted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using BepInEx.Logging;

/// <summary>
/// Old Legion Gladius and Old Legion Shield reskins.
/// </summary>
internal static class OldLegionGearReskin
{
    private const string PluginId = "local.welvera.oldlegiongearreskin";
    private const int GladiusId = 2000090;
    private const int ShieldId = 2300070;

    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int GenTex = Shader.PropertyToID("_GenTex");
    private static readonly int NormTex = Shader.PropertyToID("_NormTex");
    private static readonly Dictionary<Material, Material> gladiusMaterials = new Dictionary<Material, Material>();
    private static readonly Dictionary<Material, Material> shieldMaterials = new Dictionary<Material, Material>();
    /// <summary>
    /// Maps each clone back to the stock material it was made from; both items share it.
    /// </summary>
    private static readonly Dictionary<Material, Material> donors = new Dictionary<Material, Material>();

    private static Texture2D bladeColor, bladeSurface, bladeNormal;
    private static Texture2D hiltColor, hiltSurface, hiltNormal;
    private static Texture2D shieldColor, shieldSurface, shieldNormal;
    private static Sprite gladiusIcon, shieldIcon;

    internal static void Initialize(ManualLogSource logger)
    {
        // Albedo maps load as sRGB, and surface and normal maps as linear data. A missing or
        // undecodable resource throws before the patches below are installed.
        bladeColor = LoadTexture("BladeAlbedo", false);
        bladeSurface = LoadTexture("BladeSurface", true);
        bladeNormal = LoadTexture("BladeNormal", true);
        hiltColor = LoadTexture("HiltAlbedo", false);
        hiltSurface = LoadTexture("HiltSurface", true);
        hiltNormal = LoadTexture("HiltNormal", true);
        shieldColor = LoadTexture("DarkLegionAlbedo", false);
        shieldSurface = LoadTexture("DarkLegionSurface", true);
        shieldNormal = LoadTexture("DarkLegionNormal", true);
        gladiusIcon = LoadIcon("GladiusIcon");
        shieldIcon = LoadIcon("ShieldIcon");

        var harmony = new Harmony(PluginId);
        harmony.Patch(AccessTools.Method(typeof(ItemVisual), "Awake"), postfix: Hook("AfterVisualAwake"));
        harmony.Patch(AccessTools.Method(typeof(VisualSlot), "PositionVisuals", new[] { typeof(Item) }),
            postfix: Hook("AfterEquip", Priority.Last));
        // First priority makes this postfix run ahead of lower-priority postfixes on
        // CloneAndSetVisuals.
        harmony.Patch(AccessTools.Method(AccessTools.TypeByName("SideLoader.CustomItemVisuals"), "CloneAndSetVisuals"),
            postfix: Hook("AfterSideLoaderClone", Priority.First));
        harmony.Patch(AccessTools.Method(typeof(ResourcesPrefabManager), "GetItemIcon", new[] { typeof(Item) }),
            postfix: Hook("AfterGetIcon"));
        logger.LogInfo("Old Legion Gladius and Old Legion Shield reskins registered.");
    }

    /// <summary>
    /// Wraps a postfix of this class, found by name; Normal priority applies unless another is
    /// given.
    /// </summary>
    private static HarmonyMethod Hook(string method, int priority = Priority.Normal)
    {
        return new HarmonyMethod(typeof(OldLegionGearReskin), method) { priority = priority };
    }

    private static Texture2D LoadTexture(string name, bool linear, bool mipmaps = true)
    {
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps, linear)
        {
            name = name,
            anisoLevel = mipmaps ? 4 : 1
        };
        using (Stream stream = typeof(OldLegionGearReskin).Assembly.GetManifestResourceStream("OldLegionGearReskin." + name))
        using (MemoryStream memory = new MemoryStream())
        {
            // A missing resource gives a null stream, which is reported here by name.
            if (stream == null) throw new InvalidDataException("Missing texture " + name);
            stream.CopyTo(memory);
            if (!ImageConversion.LoadImage(texture, memory.ToArray(), true))
                throw new InvalidDataException("Could not decode " + name);
        }
        return texture;
    }

    private static Sprite LoadIcon(string name)
    {
        // Icons are loaded without mipmaps.
        Texture2D texture = LoadTexture(name, false, false);
        // The sprite covers the whole texture, with a centred pivot at 100 pixels per unit.
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
    }

    private static bool IsOldLegion(int id)
    {
        return (id == GladiusId || id == ShieldId) && CoolerPlateArmors.Enabled(id);
    }

    private static void AfterVisualAwake(ItemVisual __instance)
    {
        int id = __instance.GetItemIDFromName();
        if (IsOldLegion(id)) ApplyAppearance(__instance.gameObject, id);
    }

    private static void AfterEquip(VisualSlot __instance, Item __0)
    {
        if (!__0 || !IsOldLegion(__0.ItemID)) return;
        var visual = __instance.CurrentVisual;
        // Skips the case where the slot's current visual belongs to an item other than the one
        // passed.
        if (visual && visual.GetItemIDFromName() == __0.ItemID)
            ApplyAppearance(visual.gameObject, __0.ItemID);
    }

    private static void AfterSideLoaderClone(Item __0, GameObject __1, GameObject __result)
    {
        if (!__0 || !__result || __result == __1) return;
        // Clones of other items still run through whenever any reskin clone exists, because a
        // visual cloned from a reskinned model carries those clones. The donors lookup resolves
        // each one to its stock material, and GetMaterial returns that material for the other id,
        // so the copy reverts to stock.
        if (IsOldLegion(__0.ItemID) || donors.Count > 0) ApplyAppearance(__result, __0.ItemID);
    }

    private static void AfterGetIcon(Item __0, ref Sprite __result)
    {
        if (!__0 || !IsOldLegion(__0.ItemID)) return;
        // IsOldLegion already passed, so the id is one of these two.
        if (__0.ItemID == GladiusId) __result = gladiusIcon;
        else if (__0.ItemID == ShieldId) __result = shieldIcon;
    }

    private static void ApplyAppearance(GameObject model, int id)
    {
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            Material[] materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (!material) continue;
                Material donor;
                // Resolving through donors first turns a clone back into its original, so an
                // already reskinned visual gets the same clone again rather than a clone of a
                // clone.
                if (!donors.TryGetValue(material, out donor)) donor = material;
                Material replacement = GetMaterial(donor, id);
                // Only slots that differ count as changes, so a renderer that is already correct
                // isn't reassigned.
                if (material != replacement)
                {
                    materials[i] = replacement;
                    changed = true;
                }
            }
            if (changed) renderer.sharedMaterials = materials;
        }
    }

    private static Material GetMaterial(Material original, int id)
    {
        if (!IsOldLegion(id)) return original;
        // Names match by prefix and ignore case, so instanced copies with a suffix also match. The
        // gladius takes blade textures for one material and hilt textures for another, and both
        // clones go in gladiusMaterials.
        if (id == ShieldId && original.name.StartsWith("mat_itm_boneWeapons", StringComparison.OrdinalIgnoreCase))
            return Replace(original, shieldMaterials, shieldColor, shieldSurface, shieldNormal);
        if (id == GladiusId && original.name.StartsWith("mat_itm_hugeSword", StringComparison.OrdinalIgnoreCase))
        {
            return Replace(original, gladiusMaterials, bladeColor, bladeSurface, bladeNormal);
        }
        if (id == GladiusId && original.name.StartsWith("mat_env_atlasStoneOrnate", StringComparison.OrdinalIgnoreCase))
        {
            return Replace(original, gladiusMaterials, hiltColor, hiltSurface, hiltNormal);
        }
        return original;
    }

    private static Material Replace(Material original, Dictionary<Material, Material> cache, Texture2D color, Texture2D surface, Texture2D normal)
    {
        Material replacement;
        // Cached per original material, so every renderer sharing it gets the same clone, and
        // donors gets exactly one entry per clone.
        if (cache.TryGetValue(original, out replacement)) return replacement;
        replacement = new Material(original)
        {
            name = color.name + " (Old Legion)"
        };
        replacement.SetTexture(MainTex, color);
        replacement.SetTexture(GenTex, surface);
        if (normal) replacement.SetTexture(NormTex, normal);
        // Both caches that Replace is called with pass this check, so every clone gets these
        // settings.
        if (cache == gladiusMaterials || cache == shieldMaterials)
        {
            // Turn off the stock detail layer and rely on the new textures' own specular values.
            replacement.DisableKeyword("_DETAIL");
            replacement.DisableKeyword("_DETAIL_ALBEDO");
            replacement.DisableKeyword("_DETAIL_MASK");
            replacement.DisableKeyword("_DETAIL_MULX2");
            replacement.DisableKeyword("_DETAIL_TEXTURED");
            replacement.DisableKeyword("_SPEC_COLOR");
            replacement.EnableKeyword("_NORMALMAP");
            replacement.EnableKeyword("_SPECGLOSSMAP");
            replacement.SetFloat("_SpecBoost", 0.015f);
            replacement.SetFloat("_GlossMin", 0.035f);
            if (replacement.HasProperty("_SmoothMin")) replacement.SetFloat("_SmoothMin", 0.035f);
            if (cache == gladiusMaterials)
            {
                Debug.Log("Old Legion Gladius applied " + color.name + " to " + original.name + ".");
            }
        }
        cache.Add(original, replacement);
        donors.Add(replacement, original);
        return replacement;
    }
}
