// Stand-in for the game's stock visuals of the eleven items that the plug-in reskins: what the
// game would spawn for them, named as the game names them. Meshes are blank (zero-filled) with
// the vertex and index counts that the plug-in checks; meshes and materials are shared assets,
// one of each name, as in the game.
using System.Collections.Generic;
using UnityEngine;

public static class StockVisuals
{
    public static readonly int[] ItemIds =
        { 3100003, 3100004, 3100005, 3100006, 3100007, 3100008, 3100000, 3100001, 3100002, 2000090, 2300070 };

    public const int BoneCount = 20;
    public const int HeadBone = 18;

    private static readonly Dictionary<string, Material> SharedMaterials = new Dictionary<string, Material>();
    private static readonly Dictionary<string, Mesh> SharedMeshes = new Dictionary<string, Mesh>();

    public static Item CreateItem(int id)
    {
        Item item = new GameObject(id + "_Item").AddComponent<Item>();
        item.ItemID = id;
        return item;
    }

    // The visual the game spawns for an item, worn or dropped; null for an ID that has none here.
    public static ItemVisual Spawn(int id, bool dropped)
    {
        switch (id)
        {
            case 3100003: return Armor(id, "PlateArmor", "mdl_cha_plateArmorPlainBody", 7027, 27366, 0f, dropped, "mat_cha_plateArmorPlain");
            case 3100004: return Armor(id, "PlateHelmet", "mdl_cha_plateArmorPlainHelm", 3, 3, -1.6727635f, dropped, "mat_cha_plateArmorPlain");
            case 3100005: return Armor(id, "PlateBoots", "mdl_cha_plateArmorPlainBoots", 3, 3, 0f, dropped, "mat_cha_plateArmorPlain");
            case 3100006: return Armor(id, "HalfPlateArmor", "mdl_cha_plateArmorLightBody", 5091, 19998, 0f, dropped, "mat_cha_plateArmor");
            case 3100007: return Armor(id, "HalfPlateHelmet", "mdl_cha_plateArmorLightHelm", 3, 3, 0.09360039f, dropped, "mat_cha_plateArmor");
            case 3100008: return Armor(id, "HalfPlateBoots", "mdl_cha_plateArmorLightBoots", 3, 3, 0f, dropped, "mat_cha_plateArmor");
            case 3100000: return Armor(id, "EliteKnightPlateArmor", "mdl_cha_plateArmorBody", 3, 3, 0f, dropped, "mat_cha_plateArmor");
            case 3100001: return Armor(id, "EliteKnightPlateHelmet", "mdl_cha_plateArmorHelm", 3, 3, -1.6727635f, dropped, "mat_cha_plateArmor", "mat_cha_plateArmorHorns");
            case 3100002: return Armor(id, "EliteKnightPlateBoots", "mdl_cha_plateArmorBoots", 3, 3, 0f, dropped, "mat_cha_plateArmor");
            case 2000090: return Build<ItemVisual>(id + "_OldLegionGladius_v", Filter("mdl_itm_oldLegionGladius", "mat_itm_hugeSword", "mat_env_atlasStoneOrnate"));
            case 2300070: return Build<ItemVisual>(id + "_OldLegionShield_v", Filter("mdl_itm_oldLegionShield", "mat_itm_boneWeapons"));
            default: return null;
        }
    }

    public static Material GetMaterial(string name)
    {
        Material material;
        if (!SharedMaterials.TryGetValue(name, out material))
        {
            material = new Material(name);
            material.SetTexture("_MainTex", new Texture2D(2, 2, TextureFormat.RGBA32, true, false) { name = name.Replace("mat_", "tex_") });
            material.SetColor("_Color", Color.white);
            SharedMaterials.Add(name, material);
        }
        return material;
    }

    // A worn armor piece is skinned to the wearer's bones; a dropped one is a plain mesh named
    // "<mesh>World".
    private static ItemVisual Armor(int id, string name, string mesh, int vertexCount, int indexCount,
        float headPoseY, bool dropped, params string[] materials)
    {
        if (dropped) return Build<ArmorVisuals>(id + "_" + name + "_v", Filter(mesh + "World", materials));
        return Worn(id + "_" + name + "_v", GetMesh(mesh, vertexCount, indexCount, materials.Length, true, headPoseY),
            Materials(materials));
    }

    // A worn armor visual of the given name, its mesh skinned to a skeleton of BoneCount bones.
    public static ArmorVisuals Worn(string name, Mesh mesh, params Material[] materials)
    {
        GameObject part = new GameObject(mesh.name);
        SkinnedMeshRenderer renderer = part.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = mesh;
        renderer.sharedMaterials = materials;
        renderer.bones = new Transform[BoneCount];
        for (int i = 0; i < BoneCount; i++) renderer.bones[i] = new GameObject("Bone" + i).transform;
        return Build<ArmorVisuals>(name, part);
    }

    private static GameObject Filter(string mesh, params string[] materials)
    {
        GameObject part = new GameObject(mesh);
        part.AddComponent<MeshFilter>().sharedMesh = GetMesh(mesh, 3, 3, materials.Length, false, 0f);
        part.AddComponent<MeshRenderer>().sharedMaterials = Materials(materials);
        return part;
    }

    // The visual component comes last, so that its Awake finds the renderers, as on a prefab.
    private static T Build<T>(string name, GameObject part) where T : ItemVisual, new()
    {
        GameObject visual = new GameObject(name);
        part.transform.parent = visual.transform;
        return visual.AddComponent<T>();
    }

    private static Material[] Materials(string[] names)
    {
        return System.Array.ConvertAll(names, GetMaterial);
    }

    private static Mesh GetMesh(string name, int vertexCount, int indexCount, int submeshes, bool skinned, float headPoseY)
    {
        Mesh mesh;
        if (SharedMeshes.TryGetValue(name, out mesh)) return mesh;
        mesh = new Mesh { name = name, vertices = new Vector3[vertexCount], subMeshCount = submeshes };
        for (int i = 0; i < submeshes; i++) mesh.SetTriangles(new int[indexCount], i);
        if (skinned)
        {
            Matrix4x4[] poses = new Matrix4x4[BoneCount];
            for (int i = 0; i < BoneCount; i++) poses[i] = Matrix4x4.identity;
            poses[HeadBone].m13 = headPoseY;
            mesh.bindposes = poses;
        }
        SharedMeshes.Add(name, mesh);
        return mesh;
    }
}
