/*
 * Re-skins three helmet items by patching the game with Harmony: two item ids are always handled,
 * and the plate helmet id only while CoolerPlateArmors.Enabled reports it on. Initialize must run
 * first, since it loads every texture and icon from embedded resources before installing the three
 * patches; Shutdown removes them. When an item visual wakes or a slot repositions its visual,
 * ApplyVisual swaps matching donor meshes and materials for ones built from embedded binary
 * meshes. Built meshes and materials are cached in static dictionaries or fields, so each donor is
 * converted once and the result is shared by every visual.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

internal static class SuttonHooHelmet
{
    private const int ItemId = -847460;
    private const int PlateHelmetId = 3100004;
    private const int CloseHelmId = -847461;
    private const string BlackReplacement = "Full Plate Black Donor";
    /// <summary>
    /// Index into the donor's bindposes; every vertex of an equipped mesh is bound to this one
    /// bone.
    /// </summary>
    private const int HeadBone = 18;
    /// <summary>
    /// The plate helmet and the close helm share the same donor mesh name, so the close helm keeps
    /// its own cache to avoid one kind's mesh being returned for the other.
    /// </summary>
    private static readonly Dictionary<Mesh, Mesh> EquippedMeshes = new Dictionary<Mesh, Mesh>();
    private static readonly Dictionary<Mesh, Mesh> CloseEquippedMeshes = new Dictionary<Mesh, Mesh>();
    /// <summary>
    /// One material cache per helmet kind, keyed by the donor material, for the same reason as the
    /// mesh caches.
    /// </summary>
    private static readonly Dictionary<Material, Material[]> DonorFinishes = new Dictionary<Material, Material[]>();
    private static readonly Dictionary<Material, Material[]> Finishes = new Dictionary<Material, Material[]>();
    private static readonly Dictionary<Material, Material[]> CloseFinishes = new Dictionary<Material, Material[]>();
    private static Texture2D donorAlbedo;
    private static Texture2D donorSurface;
    private static Texture2D donorNormal;
    private static Sprite plateIcon;
    /// <summary>
    /// World meshes are built lazily, once per helmet kind rather than per donor, and shared by all
    /// dropped visuals.
    /// </summary>
    private static Mesh droppedPlate;
    private static ManualLogSource log;
    private static Mesh droppedSuttonHoo;
    private static Mesh droppedCloseHelm;
    private static Texture2D steelAlbedo;
    private static Texture2D steelSurface;
    private static Texture2D brassAlbedo;
    private static Texture2D brassSurface;
    private static Texture2D steelNormal;
    private static Sprite suttonHooIcon;
    private static Sprite closeHelmIcon;
    private static Texture2D closeSteelAlbedo;
    private static Texture2D closeSteelSurface;
    private static Texture2D closeSteelNormal;
    private static Texture2D closeBrassAlbedo;
    private static Texture2D closeBrassSurface;
    private static Harmony harmony;
    /// <summary>
    /// Textures are loaded before patching, so no patch can run against an unloaded texture; a
    /// texture that fails to decode throws and stops initialization before any patch is installed.
    /// </summary>
    internal static void Initialize(ManualLogSource logger)
    {
        log = logger;
        steelAlbedo = ReadTexture("PittedSteelAlbedo", false);
        steelSurface = ReadTexture("PittedSteelSurface", true);
        brassAlbedo = ReadTexture("PlateTrimAlbedo", false);
        brassSurface = ReadTexture("PlateTrimSurface", true);
        steelNormal = ReadTexture("PittedSteelNormal", true);
        closeSteelAlbedo = ReadTexture("CloseHelmSteelAlbedo", false);
        closeSteelSurface = ReadTexture("CloseHelmSteelSurface", true);
        closeSteelNormal = ReadTexture("CloseHelmPittedNormal", true);
        closeBrassAlbedo = ReadTexture("CloseHelmBrassAlbedo", false);
        closeBrassSurface = ReadTexture("CloseHelmBrassSurface", true);
        suttonHooIcon = ReadIcon("SuttonHooIcon", "Sutton Hoo Helmet");
        closeHelmIcon = ReadIcon("CloseHelmIcon", "Knight Close Helm");
        plateIcon = ReadIcon("BlackDonorIcon", "Plate Helm");
        donorAlbedo = ReadTexture("BlackDonorAlbedo", false);
        donorSurface = ReadTexture("BlackDonorSurface", true);
        donorNormal = ReadTexture("BlackDonorNormal", true);
        harmony = new Harmony("modmaker.suttonhoohelmet");
        harmony.Patch(
            AccessTools.Method(typeof(ItemVisual), "Awake"), null,
            new HarmonyMethod(typeof(SuttonHooHelmet), "AfterVisualAwake"));
        // Postfix on the parameterless overload, ordered last so it can re-apply the swap after
        // other postfixes have run.
        harmony.Patch(
            AccessTools.Method(typeof(VisualSlot), "PositionVisuals", new System.Type[0]),
            null, new HarmonyMethod(typeof(SuttonHooHelmet), "AfterVisualPositioned") { priority = Priority.Last });
        // Prefix ordered first so it can supply the sprite before other prefixes and the original
        // lookup.
        harmony.Patch(
            AccessTools.Method(typeof(ResourcesPrefabManager), "GetItemIcon", new[] { typeof(Item) }),
            new HarmonyMethod(typeof(SuttonHooHelmet), "TryGetHelmetIcon") { priority = Priority.First });
    }
    internal static void Shutdown()
    {
        if (harmony != null) harmony.UnpatchAll(harmony.Id);
    }
    /// <summary>
    /// Returning true lets the original icon lookup run. For a handled id the loaded sprite is
    /// written to __result and false is returned to skip the original, unless the sprite is null;
    /// then true lets the original fill the result. Example: CloseHelmId yields closeHelmIcon and
    /// false; PlateHelmetId with the toggle off falls straight through with true.
    /// </summary>
    private static bool TryGetHelmetIcon(Item __0, ref Sprite __result)
    {
        if (!__0 || (__0.ItemID == PlateHelmetId ? !CoolerPlateArmors.Enabled(PlateHelmetId)
            : __0.ItemID != ItemId && __0.ItemID != CloseHelmId)) return true;
        __result = __0.ItemID == PlateHelmetId ? plateIcon
            : __0.ItemID == CloseHelmId ? closeHelmIcon : suttonHooIcon;
        return !__result;
    }
    private static void AfterVisualAwake(ItemVisual __instance)
    {
        int id = __instance.GetItemIDFromName();
        // Only the plate helmet depends on the toggle; the other two ids are swapped
        // unconditionally.
        if (id == PlateHelmetId ? CoolerPlateArmors.Enabled(id) : id == ItemId || id == CloseHelmId)
            ApplyVisual(__instance.gameObject, id);
    }
    private static void AfterVisualPositioned(VisualSlot __instance)
    {
        // Runs on every positioning. Swapped meshes get new names that no longer match the donor
        // names, so repeats skip them, and the caches keep the rebuild cost to one time per donor.
        if (__instance.CurrentVisual) AfterVisualAwake(__instance.CurrentVisual);
    }
    private static void ApplyVisual(GameObject visual, int id)
    {
        bool close = id == CloseHelmId;
        bool plate = id == PlateHelmetId;
        // The plate helmet and the close helm both start from the plain plate helm mesh.
        string source = id == ItemId ? "mdl_cha_blueSandHelm" : "mdl_cha_plateArmorPlainHelm";
        Dictionary<Mesh, Mesh> meshes = close ? CloseEquippedMeshes : EquippedMeshes;
        foreach (SkinnedMeshRenderer renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Mesh donor = renderer.sharedMesh;
            // The close helm also accepts the mesh named by ReadMesh for the plate replacement, so
            // a visual already converted by the plate swap is still recognized.
            if (!donor || !(donor.name == source || (close && donor.name == BlackReplacement + " (equipped)"))
                || !renderer.sharedMaterial) continue;
            Mesh equipped;
            if (!meshes.TryGetValue(donor, out equipped))
            {
                Matrix4x4[] bindPoses = donor.bindposes;
                // Checks the head bone's bind pose m13 entry against an expected value with a
                // tolerance of 0.01. On mismatch the renderer is left unchanged and nothing is
                // cached, so the check is repeated on the next call.
                if (bindPoses.Length <= HeadBone || Mathf.Abs(bindPoses[HeadBone].m13 + 1.6727635f) > .01f)
                {
                    log.LogWarning("Sutton Hoo helmet could not verify the donor head bind pose for item " + id + ".");
                    continue;
                }
                equipped = ReadMesh(bindPoses, id);
                meshes.Add(donor, equipped);
                log.LogInfo("Prepared " + equipped.name + " for item " + id + ".");
            }
            // Sutton Hoo and close helm get two materials, matching their two submeshes; the plate
            // helmet gets one.
            renderer.sharedMaterials = GetFinishes(renderer.sharedMaterial, id);
            renderer.sharedMesh = equipped;
            // Without this, the skinned renderer would keep the donor's bounds for culling instead
            // of the new mesh's extent.
            renderer.localBounds = equipped.bounds;
        }
        foreach (MeshFilter filter in visual.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!filter.sharedMesh) continue;
            // World donor meshes carry the equipped donor's name with a "World" suffix.
            if (!(filter.sharedMesh.name == source + "World"
                || (close && filter.sharedMesh.name == BlackReplacement + " (world)"))) continue;
            MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
            if (!renderer || !renderer.sharedMaterial) continue;
            Mesh dropped = plate ? droppedPlate : close ? droppedCloseHelm : droppedSuttonHoo;
            if (!dropped)
            {
                dropped = ReadMesh(null, id);
                if (plate) droppedPlate = dropped;
                else if (close) droppedCloseHelm = dropped;
                else droppedSuttonHoo = dropped;
            }
            renderer.sharedMaterials = GetFinishes(renderer.sharedMaterial, id);
            filter.sharedMesh = dropped;
        }
    }
    /// <summary>
    /// Returns the same cached array for every renderer that shares a donor material, so editing a
    /// returned material changes all of them.
    /// </summary>
    private static Material[] GetFinishes(Material donor, int id)
    {
        bool close = id == CloseHelmId;
        bool plate = id == PlateHelmetId;
        Material[] result;
        Dictionary<Material, Material[]> finishes = plate ? DonorFinishes : close ? CloseFinishes : Finishes;
        if (!finishes.TryGetValue(donor, out result))
        {
            // Both submeshes of each two-material helmet share one normal map; only albedo and
            // surface textures differ between steel and brass.
            result = plate
                ? new[] { FinishMaterial(donor, "Full Plate Black Steel and Bronze", donorAlbedo, donorSurface, donorNormal) }
                : new[] {
                    close ? FinishMaterial(donor, "Close Helm Blackened Steel", closeSteelAlbedo, closeSteelSurface, closeSteelNormal)
                          : FinishMaterial(donor, "Sutton Hoo Blackened Iron", steelAlbedo, steelSurface, steelNormal),
                    close ? FinishMaterial(donor, "Close Helm Aged Brass", closeBrassAlbedo, closeBrassSurface, closeSteelNormal)
                          : FinishMaterial(donor, "Sutton Hoo Dull Brass", brassAlbedo, brassSurface, steelNormal)
                };
            finishes.Add(donor, result);
        }
        return result;
    }
    private static Sprite ReadIcon(string resourceName, string itemName)
    {
        Texture2D texture = ReadTexture(resourceName, false);
        // Covers the whole texture, with the pivot centred, 100 pixels per unit and a
        // full-rectangle mesh.
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
            new Vector2(.5f, .5f), 100f, 0u, SpriteMeshType.FullRect);
        sprite.name = itemName;
        return sprite;
    }
    private static Texture2D ReadTexture(string name, bool linear)
    {
        // The 2x2 size is a placeholder that LoadImage replaces. Mipmaps are generated, and linear
        // is requested for surface and normal data but not for colour.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
        {
            name = name,
            anisoLevel = 4
        };
        using (var resource = typeof(SuttonHooHelmet).Assembly.GetManifestResourceStream(
            "SuttonHooHelmet." + name))
        using (var memory = new System.IO.MemoryStream())
        {
            resource.CopyTo(memory);
            // The second argument marks the texture non-readable, dropping its CPU-side copy after
            // upload.
            if (!texture.LoadImage(memory.ToArray(), true))
                throw new System.IO.InvalidDataException(name);
        }
        return texture;
    }
    private static Material FinishMaterial(Material donor, string name, Texture2D albedo, Texture2D surface, Texture2D normal)
    {
        // Copying the donor keeps its shader and other properties; only the texture slots and
        // keywords below are overridden. The emission slot is blackened when present so the
        // donor's emission does not show through.
        Material material = new Material(donor) { name = name };
        material.SetTexture("_MainTex", albedo);
        material.SetTexture("_GenTex", surface);
        material.SetTexture("_NormTex", normal);
        if (material.HasProperty("_EmissionTex")) material.SetTexture("_EmissionTex", Texture2D.blackTexture);
        material.DisableKeyword("_DETAIL");
        material.DisableKeyword("_DETAIL_ALBEDO");
        material.DisableKeyword("_DETAIL_TEXTURED");
        material.EnableKeyword("_NORMALMAP");
        material.EnableKeyword("_SPECGLOSSMAP");
        // The dull finish is matte steel/antiqued brass, not lacquered metal.
        material.SetFloat("_SpecBoost", .015f);
        material.SetFloat("_GlossMin", .035f);
        material.SetFloat("_SmoothMin", .035f);
        return material;
    }
    /// <summary>
    /// Binary layout: an int32 vertex count, then eight floats per vertex (position, normal, uv),
    /// then for each submesh an int32 index count followed by that many int32 indices. A non-null
    /// bindPoses array selects the skinned equipped variant.
    /// </summary>
    private static Mesh ReadMesh(Matrix4x4[] bindPoses, int id)
    {
        bool equipped = bindPoses != null;
        bool plate = id == PlateHelmetId;
        bool close = id == CloseHelmId;
        int submeshes = plate ? 1 : 2;
        string resource = plate
            ? (equipped ? "BlackDonorEquipped" : "BlackDonorWorld")
            : close ? "CloseHelmMesh" : "SuttonHooMesh";
        string itemName = plate ? BlackReplacement : close ? "Knight Close Helm" : "Sutton Hoo Helmet";
        using (var stream = typeof(SuttonHooHelmet).Assembly.GetManifestResourceStream("SuttonHooHelmet." + resource))
        using (var reader = new System.IO.BinaryReader(stream))
        {
            int vertexCount = reader.ReadInt32();
            Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
            Vector2[] uvs = new Vector2[vertexCount];
            BoneWeight[] weights = equipped ? new BoneWeight[vertexCount] : null;
            for (int i = 0; i < vertexCount; i++)
            {
                Vector3 local = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                // For those shared resources the world copy is shifted by (0, -1.628, -0.049);
                // equipped and plate vertices are used as stored.
                vertices[i] = equipped || plate ? local : local + new Vector3(0f, -1.628f, -.049f);
                normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                if (equipped) weights[i] = new BoneWeight { boneIndex0 = HeadBone, weight0 = 1f };
            }
            Mesh mesh = new Mesh
            {
                name = itemName + (equipped ? " (equipped)" : " (world)"),
                indexFormat = vertexCount > 65535
                    ? UnityEngine.Rendering.IndexFormat.UInt32
                    : UnityEngine.Rendering.IndexFormat.UInt16,
                vertices = vertices,
                normals = normals,
                uv = uvs,
                subMeshCount = submeshes
            };
            for (int sub = 0; sub < submeshes; sub++)
            {
                // Submesh order sets material pairing: the first gets the steel material from
                // GetFinishes, the second the brass.
                int[] indices = new int[reader.ReadInt32()];
                for (int i = 0; i < indices.Length; i++) indices[i] = reader.ReadInt32();
                mesh.SetTriangles(indices, sub);
            }
            if (equipped)
            {
                // The donor's bindposes are reused so bone index 18 lines up with the skeleton the
                // renderer already references.
                mesh.bindposes = bindPoses;
                mesh.boneWeights = weights;
            }
            mesh.RecalculateBounds();
            // Tangents are needed because FinishMaterial enables the normal-map keyword.
            mesh.RecalculateTangents();
            return mesh;
        }
    }
}
