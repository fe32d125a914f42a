/*
 * Swaps in autumn textures on plate armor pieces and reshapes helmets, by patching item visuals
 * when they wake and again after a slot positions its equipped visual. Initialize loads every
 * texture from embedded resources and then installs both postfixes, so it must run before any
 * visual is processed. RecolorVisual sends the stock helm to ApplyCloseHelm, which replaces its
 * mesh with one built by ReadCloseMesh. The alt helm instead goes through a restore of that swap,
 * a plate recolor and RemoveAntlers, which trims the stock mesh with CreateAntlerFreeMesh. Each
 * cloned material and built mesh is cached in static dictionaries keyed by the source object, so
 * it is made once and shared by all visuals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using BepInEx.Logging;

/// <summary>
/// Reskins the plate armor set with an autumn finish and swaps the stock plate helm
/// for a close helm that keeps the horn material.
/// </summary>
internal static class EliteAutumnReskin
{
    private const string PluginId = "local.welvera.eliteautumnreskin";
    private const int StockHelmId = 3100001;
    private const int AltHelmId = -847401;
    private const string LoudHammerId = "3Rx_R0XDLUmYaNWm66SVCQ";

    private const string PlateMaterial = "mat_cha_plateArmor";
    private const string AutumnMaterial = "mat_cha_eliteAutumnPlate";
    private const string HelmetMaterial = "mat_cha_eliteAutumnHelm";

    /// <summary>
    /// Property ids are resolved once here, so later SetTexture calls skip the string lookup.
    /// </summary>
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int GenTex = Shader.PropertyToID("_GenTex");
    /// <summary>
    /// Keyed by the stock plate material, with its autumn clone as the value, so every renderer
    /// using that material gets the same clone. HelmetFinishes keeps the alt helm clones apart
    /// because they take a different albedo.
    /// </summary>
    private static readonly Dictionary<Material, Material> Finishes = new Dictionary<Material, Material>();
    private static readonly Dictionary<Material, Material> HelmetFinishes = new Dictionary<Material, Material>();
    /// <summary>
    /// Keyed by a stock helm mesh: this map holds its trimmed copy, and CloseMeshes holds the close
    /// helm built for it.
    /// </summary>
    private static readonly Dictionary<Mesh, Mesh> AntlerFreeMeshes = new Dictionary<Mesh, Mesh>();
    private static readonly Dictionary<Mesh, Mesh> CloseMeshes = new Dictionary<Mesh, Mesh>();
    /// <summary>
    /// Reverse maps keyed by a built close mesh: CloseDonors gives the stock mesh it replaced and
    /// CloseDonorMaterials gives the two materials the renderer had, so a restore can put both
    /// back.
    /// </summary>
    private static readonly Dictionary<Mesh, Mesh> CloseDonors = new Dictionary<Mesh, Mesh>();
    private static readonly Dictionary<Mesh, Material[]> CloseDonorMaterials = new Dictionary<Mesh, Material[]>();
    /// <summary>
    /// Keyed by the stock plate material of a close helm; the value is the camo and trim pair
    /// placed ahead of the horn material.
    /// </summary>
    private static readonly Dictionary<Material, Material[]> CloseFinishes = new Dictionary<Material, Material[]>();

    private static Texture2D albedo;
    private static Texture2D helmetAlbedo;
    private static Texture2D surface;
    private static Texture2D closeAlbedo;
    private static Texture2D closeSurface;
    private static Texture2D closeTrim;
    private static Texture2D closeTorsoSurface;
    private static Texture2D closeNormal;

    private static ManualLogSource log;

    internal static void Initialize(ManualLogSource logger)
    {
        log = logger;
        // Colour maps load as sRGB (false), while surface and normal maps load as linear (true) so
        // their values are read unconverted. A load failure throws before any patch is installed.
        albedo = LoadTexture("EliteAlbedo", false);
        helmetAlbedo = LoadTexture("EliteHelmetAlbedo", false);
        surface = LoadTexture("EliteSurface", true);
        closeAlbedo = LoadTexture("EliteCloseAlbedo", false);
        closeSurface = LoadTexture("EliteCloseSurface", true);
        closeTorsoSurface = LoadTexture("EliteCloseTorsoSurface", true);
        closeTrim = LoadTexture("EliteCloseTrim", false);
        closeNormal = LoadTexture("EliteCloseNormal", true);

        var harmony = new Harmony(PluginId);
        harmony.Patch(AccessTools.Method(typeof(ItemVisual), "Awake"),
            postfix: new HarmonyMethod(typeof(EliteAutumnReskin), nameof(RecolorVisual)));
        // Last priority makes this postfix run after higher-priority postfixes on PositionVisuals,
        // so their changes don't overwrite these swaps.
        harmony.Patch(AccessTools.Method(typeof(VisualSlot), "PositionVisuals", Type.EmptyTypes),
            postfix: new HarmonyMethod(typeof(EliteAutumnReskin), nameof(RecolorEquipped)) { priority = Priority.Last });
    }

    private static Texture2D LoadTexture(string resource, bool linear)
    {
        // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded image.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
        {
            name = resource,
            anisoLevel = 4
        };
        using (var stream = typeof(EliteAutumnReskin).Assembly.GetManifestResourceStream("EliteAutumnReskin." + resource))
        using (var memory = new MemoryStream())
        {
            stream.CopyTo(memory);
            // Passing true to LoadImage marks the texture non-readable after upload, freeing its
            // CPU copy.
            if (!ImageConversion.LoadImage(texture, memory.ToArray(), true)) throw new InvalidDataException("Could not decode " + resource);
        }
        return texture;
    }
    private static void RecolorEquipped(VisualSlot __instance)
    {
        // Unity's bool conversion treats a null or destroyed visual as absent, so an empty slot is
        // skipped.
        if (__instance.CurrentVisual) RecolorVisual(__instance.CurrentVisual);
    }

    private static void RecolorVisual(ItemVisual __instance)
    {
        int id = __instance.GetItemIDFromName();
        bool helmet = id == AltHelmId;
        // Only the alt helm and ids 3100000 to 3100002 that CoolerPlateArmors.Enabled accepts go
        // on. All others return untouched.
        if (!helmet && (id < 3100000 || id > 3100002 || !CoolerPlateArmors.Enabled(id))) return;
        // The stock helm id lies inside the accepted range, so it is caught here and only gets the
        // close helm swap, never the plate recolor. Example: id 3100001 passes the range check and
        // returns after ApplyCloseHelm(…, false).
        if (id == StockHelmId)
        {
            ApplyCloseHelm(__instance, false);
            return;
        }
        // For the alt helm, restore first undoes any close helm swap on this visual. That puts
        // back the stock mesh with its plate and horn materials, which the recolor and antler
        // removal below match on.
        if (helmet) ApplyCloseHelm(__instance, true);
        var finishes = helmet ? HelmetFinishes : Finishes;
        foreach (Renderer renderer in __instance.GetComponentsInChildren<Renderer>(true))
        {
            Material[] materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (!material) continue;
                // Matching by name also accepts the instanced copy that Unity names with an "
                // (Instance)" suffix. The clone copies every other property of the matched
                // material.
                if (material.name != PlateMaterial && material.name != PlateMaterial + " (Instance)") continue;
                Material replacement;
                if (!finishes.TryGetValue(material, out replacement))
                {
                    replacement = new Material(material)
                    {
                        name = helmet ? HelmetMaterial : AutumnMaterial
                    };
                    replacement.SetTexture(MainTex, helmet ? helmetAlbedo : albedo);
                    replacement.SetTexture(GenTex, surface);
                    finishes.Add(material, replacement);
                }
                materials[i] = replacement;
                changed = true;
            }
            // sharedMaterials returns a copy of the array, so edits only take effect when assigned
            // back.
            if (changed) renderer.sharedMaterials = materials;

            // This runs only while the renderer still has the plate and horn pair. Once
            // RemoveAntlers leaves a single material, later Awake and PositionVisuals calls skip
            // it, so the mesh is never trimmed twice.
            if (helmet && materials.Length == 2 && materials[1] && materials[1].name.StartsWith("mat_cha_plateArmorHorns", StringComparison.Ordinal))
            {
                RemoveAntlers(renderer, materials[0]);
            }
        }
    }

    private static void ApplyCloseHelm(ItemVisual visual, bool restore)
    {
        // With restore false, swaps each stock plate helm mesh for the close helm and gives it
        // camo, trim and the existing horn material. With restore true, reverses that swap on any
        // renderer now holding a built close mesh. Skinned renderers and mesh filters are handled
        // alike.
        foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
        {
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            MeshFilter filter = skinned ? null : renderer.GetComponent<MeshFilter>();
            Mesh source = skinned ? skinned.sharedMesh : filter ? filter.sharedMesh : null;
            if (!source) continue;
            Mesh replacement;
            Material[] materials;
            if (restore)
            {
                // Only meshes built here are keys in CloseDonors, so every other renderer is left
                // alone.
                if (!CloseDonors.TryGetValue(source, out replacement)) continue;
                materials = CloseDonorMaterials[source];
            }
            else
            {
                // A renderer already holding the close mesh fails this name check, so repeated
                // calls leave it as it is.
                if (source.name != "mdl_cha_plateArmorHelm" && source.name != "mdl_cha_plateArmorHelmWorld") continue;
                materials = renderer.sharedMaterials;
                if (materials.Length != 2 || !materials[0] || !materials[1] ||
                    !materials[1].name.StartsWith("mat_cha_plateArmorHorns", StringComparison.Ordinal)) continue;
                if (!CloseMeshes.TryGetValue(source, out replacement))
                {
                    // Mesh filter renderers pass null poses, which makes ReadCloseMesh build an
                    // unskinned mesh.
                    Matrix4x4[] poses = skinned ? source.bindposes : null;
                    // Skip skeletons that lack bone 18, which the close helm is bound to.
                    if (skinned && poses.Length <= 18) continue;
                    replacement = ReadCloseMesh(poses);
                    CloseMeshes.Add(source, replacement);
                    // Both reverse maps take the close mesh as key, so the restore path can find
                    // the stock mesh and original materials again.
                    CloseDonors.Add(replacement, source);
                    CloseDonorMaterials.Add(replacement, materials);
                    log.LogInfo("Prepared antlered Elite Close Helm for " + source.name + ".");
                }
                Material[] pair;
                // Keyed by the plate material, so each distinct plate material gets one pair. The
                // trim is cloned from the camo, so it inherits its normal map and other settings,
                // and only its albedo and surface textures differ.
                if (!CloseFinishes.TryGetValue(materials[0], out pair))
                {
                    Material torso = new Material(materials[0])
                    {
                        name = "Elite Close Helm Autumn Camo"
                    };
                    torso.SetTexture(MainTex, closeAlbedo);
                    torso.SetTexture(GenTex, closeSurface);
                    torso.SetTexture("_NormTex", closeNormal);
                    Material trim = new Material(torso)
                    {
                        name = "Elite Close Helm Dark Trim"
                    };
                    trim.SetTexture(MainTex, closeTrim);
                    trim.SetTexture(GenTex, closeTorsoSurface);
                    pair = new[] { torso, trim };
                    CloseFinishes.Add(materials[0], pair);
                }
                // The three materials line up with the close mesh's three submeshes: camo, trim,
                // then the horn material kept from slot 1.
                materials = new[] { pair[0], pair[1], materials[1] };
            }
            renderer.sharedMaterials = materials;
            if (skinned)
            {
                skinned.sharedMesh = replacement;
                // localBounds comes from the new mesh so the renderer doesn't keep the stock
                // helm's bounds.
                skinned.localBounds = replacement.bounds;
            }
            else filter.sharedMesh = replacement;
        }
    }

    private static Mesh ReadCloseMesh(Matrix4x4[] poses)
    {
        bool equipped = poses != null;
        // Equipped meshes are mapped through the inverse of bone 18's bind pose after a fixed
        // offset, so that weighting every vertex fully to bone 18 places them on that bone. World
        // meshes only subtract a fixed offset below and use identity for normals.
        Matrix4x4 convert = equipped
            ? poses[18].inverse * Matrix4x4.Translate(new Vector3(0f, -1.6727635f, 0.00797624f))
            : Matrix4x4.identity;
        // Resource layout: vertex count; then per vertex the position, normal and UV as floats;
        // then three index lists, each prefixed by its length. Any trailing bytes throw.
        using (var stream = typeof(EliteAutumnReskin).Assembly.GetManifestResourceStream("EliteAutumnReskin.EliteCloseMesh"))
        using (var reader = new BinaryReader(stream))
        {
            int vertexCount = reader.ReadInt32();
            Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
            Vector2[] uvs = new Vector2[vertexCount];
            BoneWeight[] weights = equipped ? new BoneWeight[vertexCount] : null;
            for (int i = 0; i < vertexCount; i++)
            {
                Vector3 position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                Vector3 normal = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                vertices[i] = equipped ? convert.MultiplyPoint3x4(position)
                    : position - new Vector3(0f, 1.628f, 0.049f);
                // MultiplyVector ignores translation, and convert is identity for world meshes, so
                // their normals stay as read.
                normals[i] = convert.MultiplyVector(normal).normalized;
                uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                if (equipped) weights[i] = new BoneWeight { boneIndex0 = 18, weight0 = 1f };
            }
            // Three submeshes: autumn camo, dark trim and the horn material.
            Mesh mesh = new Mesh
            {
                name = equipped ? "Elite Close Helm (equipped)" : "Elite Close Helm (world)",
                vertices = vertices, normals = normals, uv = uvs, subMeshCount = 3
            };
            if (equipped)
            {
                mesh.bindposes = poses;
                mesh.boneWeights = weights;
            }
            for (int sub = 0; sub < 3; sub++)
            {
                int[] triangles = new int[reader.ReadInt32()];
                for (int i = 0; i < triangles.Length; i++) triangles[i] = reader.ReadInt32();
                // Bounds are skipped per submesh and computed once after all three are set.
                mesh.SetTriangles(triangles, sub, false);
            }
            if (stream.Position != stream.Length) throw new InvalidDataException("Invalid Elite Close Helm mesh.");
            mesh.RecalculateBounds();
            // The resource stores no tangents, so they are derived from the read normals and UVs.
            mesh.RecalculateTangents();
            return mesh;
        }
    }

    private static void ConfigureAltHelm(Item __0, GameObject __1, GameObject __result)
    {
        if (!__0 || __0.ItemID != AltHelmId || !__result || __result == __1) return;
        __result.name = AltHelmId + "_AltEliteHelm" + (__result.name.Contains("_e_v") ? "_e_v" : "_v");
        ItemVisual visual = __result.GetComponent<ItemVisual>();
        if (visual) RecolorVisual(visual);
    }

    /// <summary>
    /// Replaces a two-submesh stock helm with a cached copy that lacks its horn submesh and the
    /// triangles listed in a mask resource, then leaves only the plate material. On a signature
    /// mismatch it logs a warning, leaves the renderer unchanged and caches nothing, so the next
    /// call retries.
    /// </summary>
    private static void RemoveAntlers(Renderer renderer, Material plate)
    {
        SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
        MeshFilter filter = skinned ? null : renderer.GetComponent<MeshFilter>();
        Mesh source = skinned ? skinned.sharedMesh : filter ? filter.sharedMesh : null;
        if (!source || source.subMeshCount != 2 ||
            (source.name != "mdl_cha_plateArmorHelm" && source.name != "mdl_cha_plateArmorHelmWorld")) return;
        Mesh mesh;
        if (!AntlerFreeMeshes.TryGetValue(source, out mesh))
        {
            // Equipped and dropped meshes each use their own mask resource.
            mesh = CreateAntlerFreeMesh(source, skinned ? "EliteHelmEquippedMask" : "EliteHelmDroppedMask");
            if (!mesh)
            {
                log.LogWarning("Alt Elite Helm mesh signature did not match " + source.name + ".");
                return;
            }
            AntlerFreeMeshes.Add(source, mesh);
            log.LogInfo("Removed antlers and their fittings from " + source.name + " for the Alt Elite Helm.");
        }
        if (skinned) skinned.sharedMesh = mesh;
        else filter.sharedMesh = mesh;
        renderer.sharedMaterials = new[] { plate };
    }

    private static Mesh CreateAntlerFreeMesh(Mesh source, string resource)
    {
        using (Stream stream = typeof(EliteAutumnReskin).Assembly.GetManifestResourceStream("EliteAutumnReskin." + resource))
        using (BinaryReader reader = new BinaryReader(stream))
        {
            int vertexCount = reader.ReadInt32();
            int indexCount = reader.ReadInt32();
            uint signature = reader.ReadUInt32();
            // Before the mask is used, the header must match the source's vertex count, its first
            // submesh index count and a hash of that submesh's indices. isReadable is required for
            // GetTriangles.
            if (!source.isReadable || source.vertexCount != vertexCount || source.GetIndexCount(0) != indexCount) return null;
            int[] triangles = source.GetTriangles(0);
            uint observed = 2166136261u;
            // Each index is XORed into the hash, which is then multiplied by the FNV prime, in
            // FNV-1a fashion but over whole indices rather than bytes.
            foreach (int index in triangles) observed = (observed ^ (uint)index) * 16777619u;
            if (observed != signature) return null;
            // The mask lists triangle numbers, not index positions: triangle t covers indices 3t
            // to 3t+2. Example: entry 5 drops indices 15, 16 and 17.
            int removedTriangleCount = reader.ReadInt32();
            HashSet<int> removedTriangles = new HashSet<int>();
            for (int i = 0; i < removedTriangleCount; i++) removedTriangles.Add(reader.ReadInt32());
            List<int> kept = new List<int>(triangles.Length - removedTriangleCount * 3);
            for (int i = 0; i < triangles.Length; i += 3)
            {
                if (removedTriangles.Contains(i / 3)) continue;
                kept.Add(triangles[i]);
                kept.Add(triangles[i + 1]);
                kept.Add(triangles[i + 2]);
            }
            // The copy keeps the source's vertices and skinning data. Setting one submesh discards
            // submesh 1, and the kept list replaces submesh 0.
            Mesh mesh = UnityEngine.Object.Instantiate(source);
            mesh.name = "mdl_AltEliteHelm";
            mesh.subMeshCount = 1;
            mesh.SetTriangles(kept, 0, false);
            return mesh;
        }
    }
}
