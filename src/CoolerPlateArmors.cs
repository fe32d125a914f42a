/*
 * Reads one on/off config entry per reskinnable item when the plugin wakes, keeps the enabled item
 * IDs in a shared static set, and starts each reskin class only if at least one of its items is
 * enabled. The two reskin classes shown register Harmony postfixes on the game's item visual
 * hooks. On every pass each postfix checks the item ID against that set, swaps stock materials for
 * copies textured from embedded image resources, and replaces stock meshes with modified copies.
 * Every derived material and mesh is cached by the stock object it came from, so repeated hook
 * calls reuse one copy. Later passes skip renderers that were already converted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

[BepInPlugin("ralnelin.coolerplatearmors", "Cooler Plate Armors", "1.0.0")]
[BepInDependency("com.sinai.SideLoader")]
public sealed class CoolerPlateArmors : BaseUnityPlugin
{
    /// <summary>
    /// Static so the patch classes can query it without a plugin instance; it is filled during
    /// Awake and only read afterwards.
    /// </summary>
    private static readonly HashSet<int> Swaps = new HashSet<int>();

    /// <summary>
    /// An ID that was never passed to Bind, or whose entry is false, returns false, so the patches
    /// leave that item's visuals alone.
    /// </summary>
    internal static bool Enabled(int id)
    {
        return Swaps.Contains(id);
    }

    private void Awake()
    {
        // Every entry must be bound before the Initialize checks below, because those checks read
        // Swaps.
        Bind("Plate", "Armor", 3100003);
        Bind("Plate", "Helmet", 3100004);
        Bind("Plate", "Boots", 3100005);
        Bind("Half Plate", "Armor", 3100006);
        Bind("Half Plate", "Helmet", 3100007);
        Bind("Half Plate", "Boots", 3100008);
        Bind("Elite Knight Plate", "Armor", 3100000);
        Bind("Elite Knight Plate", "Helmet", 3100001);
        Bind("Elite Knight Plate", "Boots", 3100002);
        Bind("Old Legion", "Gladius", 2000090);
        Bind("Old Legion", "Shield", 2300070);
        // A class starts if any of its items is on, but its patches still check each item's ID
        // through Enabled. With Plate Armor on and Plate Boots off, only the armor is recolored.
        if (Enabled(3100003) || Enabled(3100005)) WeatheredStandardPlate.Initialize(Logger);
        if (Enabled(3100004)) SuttonHooHelmet.Initialize(Logger);
        if (Enabled(3100006) || Enabled(3100007) || Enabled(3100008)) WeatheredHalfplate.Initialize(Logger);
        if (Enabled(3100000) || Enabled(3100001) || Enabled(3100002))
            EliteAutumnReskin.Initialize(Logger);
        if (Enabled(2000090) || Enabled(2300070)) OldLegionGearReskin.Initialize(Logger);
    }

    /// <summary>
    /// Creates or reads a boolean entry that defaults to true. It is read only once, at startup,
    /// which is why the description asks for a restart. Adding an ID that is already in the set has
    /// no effect.
    /// </summary>
    private void Bind(string section, string name, int id)
    {
        if (Config.Bind(section, name, true,
            "Set to false for the vanilla appearance. Restart Outward after changing.").Value)
            Swaps.Add(id);
    }
}

// Item IDs: 3100003 Plate Armor, 3100005 Plate Boots.
internal static class WeatheredStandardPlate
{
    /// <summary>
    /// Both the shared name and the name with Unity's " (Instance)" suffix are matched in
    /// RecolorVisual.
    /// </summary>
    private const string StockMaterial = "mat_cha_plateArmorPlain";
    /// <summary>
    /// The stock body must have exactly this many indices in its single submesh before it is
    /// swapped. The resource must hold this many ints first, then SlenderIndexCount more.
    /// </summary>
    private const int OriginalIndexCount = 27366;
    private const int SlenderIndexCount = 25098;
    /// <summary>
    /// Loaded once in Initialize and shared by every weathered material.
    /// </summary>
    private static Texture2D albedo, surface, normal;
    /// <summary>
    /// Used only as a fingerprint: the stock body's triangle list must equal it element by element.
    /// </summary>
    private static int[] originalIndices;
    private static int[] slenderIndices;
    private static Harmony harmony;
    /// <summary>
    /// Maps each distinct donor material to its one weathered copy. Re-running the hooks reuses the
    /// copy instead of allocating a new material each time.
    /// </summary>
    private static readonly Dictionary<Material, Material> Materials =
        new Dictionary<Material, Material>();
    private static readonly Dictionary<Mesh, Mesh> SlenderMeshes =
        new Dictionary<Mesh, Mesh>();

    /// <summary>
    /// Textures and index data must load before the patches are registered, because the postfixes
    /// use them as soon as they run.
    /// </summary>
    internal static void Initialize(ManualLogSource logger)
    {
        albedo = ReadTexture("WeatheredPlateAlbedo", false);
        surface = ReadTexture("WeatheredPlateSurface", true);
        normal = ReadTexture("WeatheredPlateNormal", true);
        using (Stream stream = typeof(WeatheredStandardPlate).Assembly
            .GetManifestResourceStream("WeatheredStandardPlate.SlenderBodyIndices"))
        using (BinaryReader reader = new BinaryReader(stream))
        {
            originalIndices = ReadIndices(reader, OriginalIndexCount);
            slenderIndices = ReadIndices(reader, SlenderIndexCount);
        }
        harmony = new Harmony("ralnelin.weatheredstandardplate");
        // The postfix on ItemVisual.Awake converts visuals when they are created. The
        // parameterless PositionVisuals postfix, run last among postfixes, converts the slot's
        // current visual again after it has been positioned.
        harmony.Patch(AccessTools.Method(typeof(ItemVisual), "Awake"), null,
            new HarmonyMethod(typeof(WeatheredStandardPlate), nameof(RecolorVisual)));
        harmony.Patch(AccessTools.Method(typeof(VisualSlot), nameof(VisualSlot.PositionVisuals),
            Type.EmptyTypes), null,
            new HarmonyMethod(typeof(WeatheredStandardPlate), nameof(AfterEquip)) { priority = Priority.Last });
        logger.LogInfo("Weathered standard Plate Armor and Boots enabled.");
    }

    internal static void Shutdown()
    {
        if (harmony != null) harmony.UnpatchAll(harmony.Id);
    }

    /// <summary>
    /// LoadImage resizes the 2x2 placeholder to the decoded image. Surface and normal maps are
    /// created as linear textures and albedo as sRGB. Passing true to LoadImage marks the texture
    /// no longer readable, and a decode failure throws with the resource name.
    /// </summary>
    private static Texture2D ReadTexture(string resource, bool linear)
    {
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
        texture.name = resource;
        texture.anisoLevel = 4;
        using (Stream stream = typeof(WeatheredStandardPlate).Assembly
            .GetManifestResourceStream("WeatheredStandardPlate." + resource))
        using (MemoryStream memory = new MemoryStream())
        {
            stream.CopyTo(memory);
            if (!texture.LoadImage(memory.ToArray(), true))
                throw new InvalidDataException(resource);
        }
        return texture;
    }

    /// <summary>
    /// Reads count Int32 values one after another, so the caller's order of calls must match the
    /// resource layout.
    /// </summary>
    private static int[] ReadIndices(BinaryReader reader, int count)
    {
        int[] values = new int[count];
        for (int i = 0; i < values.Length; i++) values[i] = reader.ReadInt32();
        return values;
    }

    /// <summary>
    /// Swaps the stock Plate body mesh for a copy with a different triangle list. The first call
    /// builds and caches the copy, and later calls only assign it.
    /// </summary>
    private static void SlimEquippedBody(SkinnedMeshRenderer renderer)
    {
        Mesh original = renderer.sharedMesh;
        if (!original || original.name != "mdl_cha_plateArmorPlainBody") return;
        Mesh slim;
        if (!SlenderMeshes.TryGetValue(original, out slim))
        {
            // Avoid altering a human body or an already modified mesh.
            if (!original.isReadable || original.vertexCount != 7027 ||
                original.subMeshCount != 1 || original.GetIndexCount(0) != OriginalIndexCount) return;
            // Any differing index aborts, so only the exact stock triangle list is ever replaced.
            int[] triangles = original.GetTriangles(0);
            if (triangles.Length != originalIndices.Length) return;
            for (int i = 0; i < triangles.Length; i++)
                if (triangles[i] != originalIndices[i]) return;

            // The copy keeps all vertices, bone weights and bind poses; only the index list
            // changes. Vertices no longer referenced are simply not drawn.
            slim = UnityEngine.Object.Instantiate(original);
            slim.name = "Weathered Standard Plate Slender Body";
            // Passing false keeps the bounds copied from the original mesh instead of
            // recalculating them.
            slim.SetTriangles(slenderIndices, 0, false);
            SlenderMeshes.Add(original, slim);
        }
        // Assigned on every call, so a renderer that had its mesh reset gets the slim body again.
        renderer.sharedMesh = slim;
    }

    private static void AfterEquip(VisualSlot __instance)
    {
        if (__instance.CurrentVisual) RecolorVisual(__instance.CurrentVisual);
    }

    /// <summary>
    /// The item ID comes from the visual's name. Only Plate Armor and Plate Boots that are enabled
    /// pass this point.
    /// </summary>
    private static void RecolorVisual(ItemVisual __instance)
    {
        int id = __instance.GetItemIDFromName();
        if ((id != 3100003 && id != 3100005) || !CoolerPlateArmors.Enabled(id)) return;
        // The true argument includes inactive children, so parts hidden at creation are converted
        // too.
        foreach (Renderer renderer in __instance.GetComponentsInChildren<Renderer>(true))
        {
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            // Only the armor's body mesh is slimmed; boots keep their shape and get only the
            // material swap.
            if (id == 3100003 && skinned) SlimEquippedBody(skinned);

            // The array is edited locally and written back only if a slot changed.
            Material[] materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                Material donor = materials[i];
                if (!donor) continue;
                // Matching by name catches both shared and instanced stock materials. A weathered
                // copy is named differently, so a second pass skips it and the conversion is not
                // applied twice.
                if (donor.name != StockMaterial &&
                    donor.name != StockMaterial + " (Instance)") continue;
                Material weathered;
                if (!Materials.TryGetValue(donor, out weathered))
                {
                    // The copy starts with the donor's shader and property values; only the
                    // settings below are overridden.
                    weathered = new Material(donor);
                    weathered.name = "WeatheredStandardPlate";
                    weathered.SetTexture("_MainTex", albedo);
                    weathered.SetTexture("_GenTex", surface);
                    weathered.SetTexture("_NormTex", normal);
                    if (weathered.HasProperty("_EmissionTex"))
                        weathered.SetTexture("_EmissionTex", Texture2D.blackTexture);
                    // Turns off the donor's detail keywords and turns on the normal-map and
                    // spec-gloss keywords for the copy's shader.
                    weathered.DisableKeyword("_DETAIL");
                    weathered.DisableKeyword("_DETAIL_ALBEDO");
                    weathered.DisableKeyword("_DETAIL_TEXTURED");
                    weathered.EnableKeyword("_NORMALMAP");
                    weathered.EnableKeyword("_SPECGLOSSMAP");
                    // Keep this as weathered steel, not a mirror/blue tin.
                    weathered.SetFloat("_SpecBoost", 0.015f);
                    weathered.SetFloat("_GlossMin", 0.035f);
                    weathered.SetFloat("_SmoothMin", 0.035f);
                    Materials.Add(donor, weathered);
                }
                materials[i] = weathered;
                changed = true;
            }
            if (changed) renderer.sharedMaterials = materials;
        }
    }
}

// Stock IDs: 3100006 Half Plate Armor, 3100007 Half Plate Helmet,
// 3100008 Half Plate Boots.
internal static class WeatheredHalfplate
{
    /// <summary>
    /// These three IDs are the only ones this class acts on.
    /// </summary>
    private const int ArmorId = 3100006;
    private const int HelmetId = 3100007;
    private const int BootsId = 3100008;
    /// <summary>
    /// Index into both the renderer's bones and the mesh's bindposes. The helmet code requires both
    /// arrays to have more than 18 entries.
    /// </summary>
    private const int HeadBone = 18;
    /// <summary>
    /// Selects both the cache and the texture set that GetFinish uses.
    /// </summary>
    private enum Finish { Armor, Sallet, Cloth }
    private const string DonorMaterial = "mat_cha_plateArmor";
    private const string DonorHelmet = "mdl_cha_plateArmorLightHelm";

    private static Texture2D plateAlbedo, plateSurface, plateNormal;
    private static Texture2D salletAlbedo, salletSurface, salletNormal;
    private static Texture2D clothAlbedo, clothSurface, clothNormal;
    /// <summary>
    /// Fingerprint of the stock Halfplate body's triangles. revisedCollarIndices is its
    /// replacement.
    /// </summary>
    private static int[] originalCollarIndices;
    private static int[] revisedCollarIndices;
    /// <summary>
    /// The single dropped-helmet mesh, built on first need and shared by every world model.
    /// </summary>
    private static Mesh dropped;
    /// <summary>
    /// Set as a side effect whenever ReadMesh builds an equipped mesh, and read by SetHeadBounds.
    /// </summary>
    private static Bounds salletHeadBounds;
    private static Harmony harmony;
    private static readonly Dictionary<Material, Material> PlateFinishes =
        new Dictionary<Material, Material>();
    private static readonly Dictionary<Material, Material> HelmetFinishes = new Dictionary<Material, Material>();
    private static readonly Dictionary<Mesh, Mesh> CollarMeshes = new Dictionary<Mesh, Mesh>();
    private static readonly Dictionary<Mesh, Mesh> EquippedMeshes =
        new Dictionary<Mesh, Mesh>();
    private static readonly Dictionary<Material, Material> ClothFinishes = new Dictionary<Material, Material>();

    /// <summary>
    /// Nine textures load first. The collar index data is then validated by the end-of-stream
    /// check, so a resource with any other length throws instead of leaving misaligned indices.
    /// </summary>
    internal static void Initialize(ManualLogSource logger)
    {
        plateAlbedo = ReadTexture("PlateAlbedo", false);
        plateSurface = ReadTexture("PlateSurface", true);
        plateNormal = ReadTexture("PlateNormal", true);
        salletAlbedo = ReadTexture("SalletAlbedo", false);
        salletSurface = ReadTexture("SalletSurface", true);
        salletNormal = ReadTexture("SalletNormal", true);
        clothAlbedo = ReadTexture("ClothAlbedo", false);
        clothSurface = ReadTexture("ClothSurface", true);
        clothNormal = ReadTexture("ClothNormal", true);
        using (Stream stream = typeof(WeatheredHalfplate).Assembly
            .GetManifestResourceStream("WeatheredHalfplate.CollarIndices"))
        using (BinaryReader reader = new BinaryReader(stream))
        {
            originalCollarIndices = ReadIndices(reader, 19998);
            revisedCollarIndices = ReadIndices(reader, 19374);
            if (stream.Position != stream.Length)
                throw new InvalidDataException("Unexpected Halfplate collar index data.");
        }

        harmony = new Harmony("ralnelin.weatheredhalfplate");
        harmony.Patch(AccessTools.Method(typeof(ItemVisual), "Awake"), null,
            new HarmonyMethod(typeof(WeatheredHalfplate), nameof(ApplyVisual)));
        harmony.Patch(AccessTools.Method(typeof(VisualSlot), nameof(VisualSlot.PositionVisuals),
            Type.EmptyTypes), null,
            new HarmonyMethod(typeof(WeatheredHalfplate), nameof(AfterPosition)) { priority = Priority.Last });
        // ApplyToCharacterVisuals and SkinnedMeshLateSettings both route to AfterAttach, running
        // last, so the helmet is converted after the game's own attach steps.
        harmony.Patch(AccessTools.Method(typeof(ArmorVisuals), nameof(ArmorVisuals.ApplyToCharacterVisuals)), null,
            new HarmonyMethod(typeof(WeatheredHalfplate), nameof(AfterAttach)) { priority = Priority.Last });
        // ReclaimVisuals routes to AfterReclaim.
        harmony.Patch(AccessTools.Method(typeof(ArmorVisuals), nameof(ArmorVisuals.ReclaimVisuals)), null,
            new HarmonyMethod(typeof(WeatheredHalfplate), nameof(AfterReclaim)));
        harmony.Patch(AccessTools.Method(typeof(ArmorVisuals), nameof(ArmorVisuals.SkinnedMeshLateSettings)), null,
            new HarmonyMethod(typeof(WeatheredHalfplate), nameof(AfterAttach)) { priority = Priority.Last });
        logger.LogInfo("Weathered Halfplate, spiked Stahlhelm and snug black bandana v0.1.15 enabled for stock item IDs 3100006–3100008.");
    }

    internal static void Shutdown()
    {
        if (harmony != null) harmony.UnpatchAll(harmony.Id);
    }

    private static void AfterPosition(VisualSlot __instance)
    {
        if (__instance.CurrentVisual) ApplyVisual(__instance.CurrentVisual);
    }

    /// <summary>
    /// The helmet takes its own path through ApplySallet. Armor and boots both get the Armor
    /// finish, and only the armor also has its collar straps removed.
    /// </summary>
    private static void ApplyVisual(ItemVisual __instance)
    {
        int id = __instance.GetItemIDFromName();
        if (!CoolerPlateArmors.Enabled(id)) return;
        if (id == HelmetId)
        {
            ApplySallet(__instance);
            return;
        }
        if (id != ArmorId && id != BootsId) return;
        foreach (Renderer renderer in __instance.GetComponentsInChildren<Renderer>(true))
        {
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            if (id == ArmorId && skinned) RemoveCollarStraps(skinned);
            Material[] materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                Material donor = materials[i];
                if (!donor) continue;
                if (donor.name != DonorMaterial && donor.name != DonorMaterial + " (Instance)")
                    continue;
                materials[i] = GetFinish(donor, Finish.Armor);
                changed = true;
            }
            if (changed) renderer.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// Mirrors SlimEquippedBody. The index-count check guarantees the triangle array has the same
    /// length as originalCollarIndices before the element comparison.
    /// </summary>
    private static void RemoveCollarStraps(SkinnedMeshRenderer renderer)
    {
        Mesh original = renderer.sharedMesh;
        if (!original || original.name != "mdl_cha_plateArmorLightBody") return;
        Mesh revised;
        if (!CollarMeshes.TryGetValue(original, out revised))
        {
            if (!original.isReadable || original.vertexCount != 5091 ||
                original.subMeshCount != 1 ||
                original.GetIndexCount(0) != originalCollarIndices.Length)
                return;
            int[] triangles = original.GetTriangles(0);
            for (int i = 0; i < triangles.Length; i++)
                if (triangles[i] != originalCollarIndices[i]) return;
            // Only triangles change, so the removed faces' vertices stay in the mesh but are not
            // drawn.
            revised = UnityEngine.Object.Instantiate(original);
            revised.name = "Halfplate Body Without Collar Straps";
            revised.SetTriangles(revisedCollarIndices, 0, false);
            CollarMeshes.Add(original, revised);
        }
        renderer.sharedMesh = revised;
    }

    /// <summary>
    /// Converts the helmet only when it is enabled and this visual belongs to the helmet item.
    /// </summary>
    private static void AfterAttach(ArmorVisuals __instance)
    {
        if (!CoolerPlateArmors.Enabled(HelmetId) ||
            __instance.GetItemIDFromName() != HelmetId) return;
        ApplySallet(__instance);
    }

    /// <summary>
    /// Clears the root bone of converted helmet renderers when the game reclaims visuals.
    /// SetHeadBounds sets it again the next time ApplySallet runs.
    /// </summary>
    private static void AfterReclaim(ArmorVisuals __instance)
    {
        if (!CoolerPlateArmors.Enabled(HelmetId) ||
            __instance.GetItemIDFromName() != HelmetId) return;
        foreach (SkinnedMeshRenderer renderer in
            __instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Mesh mesh = renderer.sharedMesh;
            if (mesh && mesh.name == "Sallet Equipped") renderer.rootBone = null;
        }
    }

    /// <summary>
    /// Does nothing if the head bone is missing. Otherwise it makes the head bone the root, so the
    /// stored bounds, which are computed in head-bone space, follow the head. The renderer is then
    /// kept updating offscreen and excluded from dynamic occlusion.
    /// </summary>
    private static void SetHeadBounds(SkinnedMeshRenderer renderer)
    {
        Transform[] bones = renderer.bones;
        if (bones == null || bones.Length <= HeadBone || !bones[HeadBone]) return;
        renderer.rootBone = bones[HeadBone];
        renderer.localBounds = salletHeadBounds;
        renderer.updateWhenOffscreen = true;
        renderer.allowOcclusionWhenDynamic = false;
    }

    /// <summary>
    /// Makes two passes: skinned renderers for the equipped helmet, and mesh filters for the
    /// dropped world model. Renderers already on "Sallet Equipped" only get their bounds refreshed,
    /// which keeps repeated hook calls from rebuilding anything.
    /// </summary>
    private static void ApplySallet(ItemVisual visual)
    {
        foreach (SkinnedMeshRenderer renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Mesh original = renderer.sharedMesh;
            if (original && original.name == "Sallet Equipped")
            {
                SetHeadBounds(renderer);
                continue;
            }
            if (!original || original.name != DonorHelmet ||
                !renderer.sharedMaterial) continue;
            Mesh equipped;
            if (!EquippedMeshes.TryGetValue(original, out equipped))
            {
                Matrix4x4[] poses = original.bindposes;
                // Skips the renderer when the head bind pose's m13 element (its y translation)
                // differs from the expected value by more than 0.01. The mesh is only built
                // against a matching rig.
                if (poses.Length <= HeadBone ||
                    Mathf.Abs(poses[HeadBone].m13 - 0.09360039f) > 0.01f) continue;
                equipped = ReadMesh(poses);
                EquippedMeshes.Add(original, equipped);
            }
            // The sallet finish goes in slot 0 and the cloth finish in slot 1, matching the
            // submesh order ReadMesh writes. Both are derived from the renderer's first material.
            renderer.sharedMaterials = GetHelmetFinishes(renderer.sharedMaterial);
            renderer.sharedMesh = equipped;
            SetHeadBounds(renderer);
        }
        foreach (MeshFilter filter in visual.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!filter.sharedMesh || filter.sharedMesh.name != "mdl_cha_plateArmorLightHelmWorld") continue;
            var renderer = filter.GetComponent<MeshRenderer>();
            if (!renderer || !renderer.sharedMaterial) continue;
            // Passing null builds the unskinned, recentred variant.
            if (!dropped) dropped = ReadMesh(null);
            renderer.sharedMaterials = GetHelmetFinishes(renderer.sharedMaterial);
            filter.sharedMesh = dropped;
        }
    }

    /// <summary>
    /// Returns a new array on each call, always ordered sallet then cloth.
    /// </summary>
    private static Material[] GetHelmetFinishes(Material donor)
    {
        var finishes = new Material[2];
        finishes[0] = GetFinish(donor, Finish.Sallet);
        finishes[1] = GetFinish(donor, Finish.Cloth);
        return finishes;
    }

    /// <summary>
    /// Each donor gets at most one material per kind. A donor requested as Sallet and as Cloth
    /// yields two distinct copies, stored in two different dictionaries.
    /// </summary>
    private static Material GetFinish(Material donor, Finish kind)
    {
        Dictionary<Material, Material> finishes =
            kind == Finish.Sallet ? HelmetFinishes :
            kind == Finish.Armor ? PlateFinishes :
            ClothFinishes;
        Material material;
        if (finishes.TryGetValue(donor, out material)) return material;
        material = new Material(donor);
        switch (kind)
        {
            case Finish.Armor:
                material.name = "Weathered Halfplate";
                material.SetTexture("_MainTex", plateAlbedo);
                material.SetTexture("_GenTex", plateSurface);
                material.SetTexture("_NormTex", plateNormal);
                break;
            case Finish.Sallet:
                material.name = "Sallet Blackened Steel";
                material.SetTexture("_MainTex", salletAlbedo);
                material.SetTexture("_GenTex", salletSurface);
                material.SetTexture("_NormTex", salletNormal);
                break;
            case Finish.Cloth:
                material.name = "Snug Charcoal Bandana";
                // Resets the donor's tint to white when the shader has a _Color property.
                if (material.HasProperty("_Color"))
                    material.SetColor("_Color", Color.white);
                material.SetTexture("_MainTex", clothAlbedo);
                material.SetTexture("_GenTex", clothSurface);
                material.SetTexture("_NormTex", clothNormal);
                break;
        }
        if (material.HasProperty("_EmissionTex"))
            material.SetTexture("_EmissionTex", Texture2D.blackTexture);
        material.DisableKeyword("_DETAIL");
        material.DisableKeyword("_DETAIL_ALBEDO");
        material.DisableKeyword("_DETAIL_TEXTURED");
        material.EnableKeyword("_NORMALMAP");
        material.EnableKeyword("_SPECGLOSSMAP");
        // Cloth gets zero for all three minimums. Both metal finishes use the same values as the
        // standard Plate material.
        material.SetFloat("_SpecBoost", kind == Finish.Cloth ? 0f : 0.015f);
        material.SetFloat("_GlossMin", kind == Finish.Cloth ? 0f : 0.035f);
        material.SetFloat("_SmoothMin", kind == Finish.Cloth ? 0f : 0.035f);
        finishes.Add(donor, material);
        return material;
    }

    /// <summary>
    /// Same loading rules as in WeatheredStandardPlate, but it reads this class's resource prefix.
    /// </summary>
    private static Texture2D ReadTexture(string resource, bool linear)
    {
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
        texture.name = resource;
        texture.anisoLevel = 4;
        using (Stream stream = typeof(WeatheredHalfplate).Assembly
            .GetManifestResourceStream("WeatheredHalfplate." + resource))
        using (MemoryStream memory = new MemoryStream())
        {
            stream.CopyTo(memory);
            if (!texture.LoadImage(memory.ToArray(), true))
                throw new InvalidDataException(resource);
        }
        return texture;
    }

    private static int[] ReadIndices(BinaryReader reader, int count)
    {
        int[] values = new int[count];
        for (int i = 0; i < count; i++) values[i] = reader.ReadInt32();
        return values;
    }

    /// <summary>
    /// Resource layout: an Int32 vertex count; then eight floats per vertex (position, normal, uv);
    /// then a counted list of sallet indices and a counted list of cloth indices, with nothing
    /// after them. Non-null poses produce a skinned mesh placed relative to the head bone. Null
    /// poses produce a static mesh.
    /// </summary>
    private static Mesh ReadMesh(Matrix4x4[] poses)
    {
        bool bind = poses != null;
        // With poses, each vertex is offset by the fixed translation and then mapped through the
        // inverse head bind pose into the mesh's bind space. Without poses the matrix is identity.
        Matrix4x4 convert = bind
            ? poses[HeadBone].inverse * Matrix4x4.Translate(new Vector3(0, -1.6727635f, 0.00797624f))
            : Matrix4x4.identity;
        using (Stream stream = typeof(WeatheredHalfplate).Assembly
            .GetManifestResourceStream("WeatheredHalfplate.SalletMesh"))
        using (BinaryReader reader = new BinaryReader(stream))
        {
            int count = reader.ReadInt32();
            Vector3[] vertices = new Vector3[count], normals = new Vector3[count];
            Vector2[] uvs = new Vector2[count];
            BoneWeight[] weights = bind ? new BoneWeight[count] : null;
            Bounds bounds = new Bounds();
            for (int i = 0; i < count; i++)
            {
                Vector3 v = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                Vector3 n = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                vertices[i] = convert.MultiplyPoint3x4(v);
                // Normals are renormalized because the matrix can change their length.
                normals[i] = convert.MultiplyVector(n).normalized;
                uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                // Every vertex of the equipped mesh is weighted entirely to the head bone. Bounds
                // are tracked only for the dropped mesh, where the raw and converted positions are
                // equal.
                if (bind) weights[i] = new BoneWeight { boneIndex0 = HeadBone, weight0 = 1 };
                else if (i == 0) bounds = new Bounds(v, Vector3.zero);
                else bounds.Encapsulate(v);
            }
            if (bind)
            {
                Matrix4x4 pose = poses[HeadBone];
                // Mapping back through the head bind pose gives bounds in head-bone space.
                // Starting from the first vertex keeps the origin out of the box. Expand(0.12)
                // grows the size by 0.12, that is 0.06 on each side.
                salletHeadBounds = new Bounds(pose.MultiplyPoint3x4(vertices[0]), Vector3.zero);
                foreach (Vector3 vertex in vertices)
                    salletHeadBounds.Encapsulate(pose.MultiplyPoint3x4(vertex));
                salletHeadBounds.Expand(0.12f);
            }
            else
            {
                // Moves the bottom centre of the bounds to the origin. With a centre x of 0.1, a
                // min y of -0.2 and a centre z of 0.05, the vertex (0.1, -0.2, 0.05) lands at (0,
                // 0, 0), so the lowest point sits at y = 0.
                Vector3 contactProbe = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
                for (int i = 0; i < count; i++) vertices[i] -= contactProbe;
            }
            int[] salletIndices = ReadIndices(reader, reader.ReadInt32());
            int[] clothIndices = ReadIndices(reader, reader.ReadInt32());
            // Any leftover bytes mean the layout does not match, so the mesh is rejected.
            if (stream.Position != stream.Length)
                throw new InvalidDataException("Unexpected sallet index data.");
            Mesh mesh = new Mesh();
            mesh.name = bind ? "Sallet Equipped" : "Sallet Dropped";
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            if (bind)
            {
                // Reusing the original bind poses keeps bone indices aligned with the renderer's
                // existing bones array.
                mesh.bindposes = poses;
                mesh.boneWeights = weights;
            }
            mesh.subMeshCount = 2;
            mesh.SetTriangles(salletIndices, 0, false);
            mesh.SetTriangles(clothIndices, 1, false);
            // Bounds are recalculated once after both submeshes are set with calculateBounds
            // false. Tangents must come after normals and uvs because they are computed from them.
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            return mesh;
        }
    }
}
