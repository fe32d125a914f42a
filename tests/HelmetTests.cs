/*
 * Checks how the plug-in reshapes helmet visuals. The worn and dropped forms of each stock helm
 * get named replacement meshes and materials, and some get new item icons. The sallet is rooted to
 * the renderer's head bone, keeps that root through ApplyToCharacterVisuals and loses it on
 * ReclaimVisuals. The elite helm keeps the stock horn material instance in its third slot, while
 * visuals renamed to custom item IDs take other looks. Stock-named helm meshes whose bind poses or
 * materials do not match the expected ones are left as they are, with a warning logged for the
 * plate helm.
 */
using UnityEngine;
using Xunit;

public class HelmetTests : PluginTests
{
    [Fact]
    public void PlateHelmetBecomesTheBlackDonorWithItsIcon()
    {
        SkinnedMeshRenderer worn = Single<SkinnedMeshRenderer>(StockVisuals.Spawn(3100004, false));
        Assert.Equal("Full Plate Black Donor (equipped)", worn.sharedMesh.name);
        // The head bone's bind pose must carry this exact translation y entry (row 1, column 3),
        // which ties the worn mesh to the donor rather than to its name alone.
        Assert.Equal(-1.6727635f, worn.sharedMesh.bindposes[StockVisuals.HeadBone].m13);
        Assert.Equal(new[] { "Full Plate Black Steel and Bronze" }, MaterialNames(worn));
        // Passing true spawns the dropped form, which is checked through a MeshFilter instead of a
        // skinned renderer.
        ItemVisual dropped = StockVisuals.Spawn(3100004, true);
        Assert.Equal("Full Plate Black Donor (world)", Single<MeshFilter>(dropped).sharedMesh.name);
        Assert.Equal(new[] { "Full Plate Black Steel and Bronze" }, MaterialNames(Single<Renderer>(dropped)));
        // The icon comes from the game's prefab manager for a newly created item, and both the
        // sprite and its texture names are checked.
        Sprite icon = ResourcesPrefabManager.Instance.GetItemIcon(StockVisuals.CreateItem(3100004));
        Assert.Equal("Plate Helm", icon.name);
        Assert.Equal("BlackDonorIcon", icon.texture.name);
    }

    [Fact]
    public void HalfPlateHelmetBecomesTheSalletOnTheHeadBone()
    {
        // The cast is needed for the three lifecycle calls below and fails the test if the spawned
        // visual is of another type.
        ArmorVisuals visual = (ArmorVisuals)StockVisuals.Spawn(3100007, false);
        SkinnedMeshRenderer sallet = Single<SkinnedMeshRenderer>(visual);
        // The head is read from the renderer's own bone array at StockVisuals.HeadBone, so the
        // root check below compares against that same transform.
        Transform head = sallet.bones[StockVisuals.HeadBone];
        Assert.Equal("Sallet Equipped", sallet.sharedMesh.name);
        Assert.Equal(new[] { "Sallet Blackened Steel", "Snug Charcoal Bandana" }, MaterialNames(sallet));
        Assert.Same(head, sallet.rootBone);
        // The placeholder triangle spans 1 in x; the head bounds add 0.06 on each side.
        Assert.Equal(0.56f, sallet.localBounds.extents.x, 4);
        // Applying the visual to a character must not move the root away from the head bone.
        visual.ApplyToCharacterVisuals();
        Assert.Same(head, sallet.rootBone);
        visual.SkinnedMeshLateSettings();
        Assert.True(sallet.updateWhenOffscreen);
        // After reclaiming, the root bone is null, so the sallet holds no reference to the head
        // transform.
        visual.ReclaimVisuals();
        Assert.Null(sallet.rootBone);
        Mesh dropped = Single<MeshFilter>(StockVisuals.Spawn(3100007, true)).sharedMesh;
        Assert.Equal("Sallet Dropped", dropped.name);
        // The dropped mesh's lowest point must sit at y = 0 to within five decimal places.
        Assert.Equal(0f, dropped.bounds.min.y, 5);
    }

    [Fact]
    public void EliteKnightPlateHelmetBecomesTheCloseHelmWithTheStockHorns()
    {
        // The same checks run for the worn form and then the dropped form; the mesh is read from
        // the MeshFilter when dropped and from the skinned renderer when worn.
        foreach (bool dropped in new[] { false, true })
        {
            ItemVisual visual = StockVisuals.Spawn(3100001, dropped);
            Renderer helm = Single<Renderer>(visual);
            Mesh mesh = dropped ? Single<MeshFilter>(visual).sharedMesh : ((SkinnedMeshRenderer)helm).sharedMesh;
            Assert.Equal(dropped ? "Elite Close Helm (world)" : "Elite Close Helm (equipped)", mesh.name);
            // Three submeshes line up with the three materials, the third being the horn material.
            Assert.Equal(3, mesh.subMeshCount);
            Assert.Equal(new[] { "Elite Close Helm Autumn Camo", "Elite Close Helm Dark Trim", "mat_cha_plateArmorHorns" },
                MaterialNames(helm));
            // The third slot must be the very Material instance GetMaterial returns for the stock
            // horns, not a copy with the same name.
            Assert.Same(StockVisuals.GetMaterial("mat_cha_plateArmorHorns"), helm.sharedMaterials[2]);
        }
    }

    [Fact]
    public void TheAltHelmsTakeTheirOwnLooks()
    {
        // SideLoader's clones of the stock helms, renamed to the custom items' IDs.
        ItemVisual close = StockVisuals.Spawn(3100004, false);
        // The rename happens before Equip, so the look applied there follows the custom ID in the
        // name, not the stock ID the visual was spawned with.
        close.gameObject.name = "-847461_CloseHelm_v";
        Equip(close);
        SkinnedMeshRenderer closeRenderer = Single<SkinnedMeshRenderer>(close);
        Assert.Equal("Knight Close Helm (equipped)", closeRenderer.sharedMesh.name);
        Assert.Equal(new[] { "Close Helm Blackened Steel", "Close Helm Aged Brass" }, MaterialNames(closeRenderer));
        Assert.Equal("Knight Close Helm", ResourcesPrefabManager.Instance.GetItemIcon(StockVisuals.CreateItem(-847461)).name);
        // This ID's icon is checked without any visual being spawned for it.
        Assert.Equal("Sutton Hoo Helmet", ResourcesPrefabManager.Instance.GetItemIcon(StockVisuals.CreateItem(-847460)).name);
        ItemVisual alt = StockVisuals.Spawn(3100001, false);
        alt.gameObject.name = "-847401_AltEliteHelm_v";
        Equip(alt);
        SkinnedMeshRenderer altRenderer = Single<SkinnedMeshRenderer>(alt);
        // Unlike the stock elite helm, the alt version keeps the stock mesh name and ends up with
        // two materials instead of three.
        Assert.Equal("mdl_cha_plateArmorHelm", altRenderer.sharedMesh.name);
        Assert.Equal(new[] { "mat_cha_eliteAutumnHelm", "mat_cha_plateArmorHorns" }, MaterialNames(altRenderer));
    }

    [Fact]
    public void AHelmThatDoesNotFitIsLeftStock()
    {
        Material plate = StockVisuals.GetMaterial("mat_cha_plateArmor");
        // All three helms are built by Helm, so they share stock names but not the donor bind
        // poses or the horn material.
        Mesh plateHelm = Helm("mdl_cha_plateArmorPlainHelm"), sallet = Helm("mdl_cha_plateArmorLightHelm"), elite = Helm("mdl_cha_plateArmorHelm");
        ItemVisual plateVisual = null;
        // Logged captures console output only while Worn runs; the lambda also stores the visual
        // so it can be inspected afterwards.
        string log = Logged(() => plateVisual = StockVisuals.Worn("3100004_PlateHelmet_v", plateHelm, plate));
        Assert.Contains("[Warning", log);
        Assert.Contains("could not verify the donor head bind pose for item 3100004", log);
        Assert.Same(plateHelm, Single<SkinnedMeshRenderer>(plateVisual).sharedMesh);
        SkinnedMeshRenderer salletRenderer = Single<SkinnedMeshRenderer>(StockVisuals.Worn("3100007_HalfPlateHelmet_v", sallet, plate));
        Assert.Same(sallet, salletRenderer.sharedMesh);
        // Because the sallet was not swapped, it is not rooted to the head either.
        Assert.Null(salletRenderer.rootBone);
        // Without the horn material the elite helm keeps its mesh and its plate material.
        SkinnedMeshRenderer eliteRenderer = Single<SkinnedMeshRenderer>(StockVisuals.Worn("3100001_EliteKnightPlateHelmet_v", elite, plate));
        Assert.Same(elite, eliteRenderer.sharedMesh);
        Assert.Equal(new[] { "mat_cha_plateArmor" }, MaterialNames(eliteRenderer));
    }

    // A helm mesh of the stock name whose head bind pose sits at the origin.
    private static Mesh Helm(string name)
    {
        // The mesh gets three vertices at the origin and one bind pose per bone, so
        // StockVisuals.HeadBone indexes within range.
        Mesh mesh = new Mesh { name = name, vertices = new Vector3[3], bindposes = new Matrix4x4[StockVisuals.BoneCount] };
        for (int i = 0; i < StockVisuals.BoneCount; i++) mesh.bindposes[i] = Matrix4x4.identity;
        // One triangle whose three indices all point at vertex 0.
        mesh.SetTriangles(new int[3], 0);
        return mesh;
    }
}
