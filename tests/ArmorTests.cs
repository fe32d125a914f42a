/*
 * Checks that spawning stock armor visuals through the loaded plug-in swaps in replacement meshes,
 * materials and textures, identified by their names and index counts. A body mesh that merely
 * carries a stock name keeps its mesh, while its listed stock material is still replaced and any
 * other material is kept. Equipping an already spawned visual must not swap anything a second
 * time. Each check goes through PluginTests.Single, which fails unless the visual holds exactly
 * one component of the requested type, inactive children included.
 */
using UnityEngine;
using Xunit;

public class ArmorTests : PluginTests
{
    /// <summary>
    /// TextureNames reads these properties in this order, so every expected texture array lists
    /// albedo, surface and normal names in the same order.
    /// </summary>
    private static readonly string[] Maps = { "_MainTex", "_GenTex", "_NormTex" };

    [Fact]
    public void PlateArmorTurnsWeatheredWithTheSlenderBody()
    {
        SkinnedMeshRenderer body = Single<SkinnedMeshRenderer>(StockVisuals.Spawn(3100003, false));
        Assert.Equal("Weathered Standard Plate Slender Body", body.sharedMesh.name);
        // Besides the name, the index count of submesh 0 must match exactly, so a mesh that is
        // merely renamed would fail here.
        Assert.Equal(25098u, body.sharedMesh.GetIndexCount(0));
        Material material = Assert.Single(body.sharedMaterials);
        Assert.Equal("WeatheredStandardPlate", material.name);
        Assert.Equal(new[] { "WeatheredPlateAlbedo", "WeatheredPlateSurface", "WeatheredPlateNormal" }, TextureNames(material, Maps));
    }

    [Fact]
    public void HalfPlateArmorAndBootsTurnWeatheredAndTheBodyLosesItsCollarStraps()
    {
        SkinnedMeshRenderer body = Single<SkinnedMeshRenderer>(StockVisuals.Spawn(3100006, false));
        Assert.Equal("Halfplate Body Without Collar Straps", body.sharedMesh.name);
        Assert.Equal(19374u, body.sharedMesh.GetIndexCount(0));
        // The body's material is named Weathered Halfplate, yet the textures read from it keep
        // their Plate names.
        Assert.Equal(new[] { "PlateAlbedo", "PlateSurface", "PlateNormal" }, TextureNames(body.sharedMaterial, Maps));
        Assert.Equal(new[] { "Weathered Halfplate" }, MaterialNames(body));
        // A second item is held to the same expectation: one renderer of any kind whose only
        // material is Weathered Halfplate.
        Assert.Equal(new[] { "Weathered Halfplate" }, MaterialNames(Single<Renderer>(StockVisuals.Spawn(3100008, false))));
    }

    [Fact]
    public void EliteKnightPlateArmorAndBootsTakeTheAutumnFinish()
    {
        // Both IDs must come out with a single autumn material; only the albedo and surface
        // textures are checked, not a normal map.
        foreach (int id in new[] { 3100000, 3100002 })
        {
            Material material = Assert.Single(Single<Renderer>(StockVisuals.Spawn(id, false)).sharedMaterials);
            Assert.Equal("mat_cha_eliteAutumnPlate", material.name);
            Assert.Equal(new[] { "EliteAlbedo", "EliteSurface" }, TextureNames(material, "_MainTex", "_GenTex"));
        }
    }

    [Theory]
    [InlineData("3100003_PlateArmor_v", "mdl_cha_plateArmorPlainBody", 7027, 27366, "mat_cha_plateArmorPlain", "WeatheredStandardPlate")]
    [InlineData("3100006_HalfPlateArmor_v", "mdl_cha_plateArmorLightBody", 5091, 19998, "mat_cha_plateArmor", "Weathered Halfplate")]
    public void ABodyOffTheStockListKeepsItsMeshAndAnotherMaterialIsLeftAlone(string visual, string mesh,
        int vertexCount, int indexCount, string stock, string weathered)
    {
        // The mesh carries the row's stock body name but the row's own vertex and index counts,
        // and the test expects it to come back unchanged.
        Mesh body = new Mesh { name = mesh, vertices = new Vector3[vertexCount] };
        int[] indices = new int[indexCount];
        // Every index is zero except the last, which refers to vertex 1; both stay below the row's
        // vertex count, which SetTriangles requires.
        indices[indexCount - 1] = 1;
        body.SetTriangles(indices, 0);
        SkinnedMeshRenderer renderer = Single<SkinnedMeshRenderer>(
            StockVisuals.Worn(visual, body, StockVisuals.GetMaterial(stock), StockVisuals.GetMaterial("mat_cha_leather")));
        Assert.Same(body, renderer.sharedMesh);
        // Only the first slot changes: for the second row, mat_cha_plateArmor becomes Weathered
        // Halfplate, while mat_cha_leather stays second.
        Assert.Equal(new[] { weathered, "mat_cha_leather" }, MaterialNames(renderer));
    }

    [Theory]
    [InlineData(3100003)]
    [InlineData(3100006)]
    [InlineData(3100000)]
    public void EquippingASpawnedVisualLeavesTheSameObjectsInPlace(int id)
    {
        ItemVisual visual = StockVisuals.Spawn(id, false);
        SkinnedMeshRenderer renderer = Single<SkinnedMeshRenderer>(visual);
        Mesh mesh = renderer.sharedMesh;
        Material[] materials = renderer.sharedMaterials;
        // Equip runs a fresh VisualSlot's PositionVisuals on the spawned visual, which the test
        // expects to leave the mesh and materials alone.
        Equip(visual);
        Assert.Same(mesh, renderer.sharedMesh);
        // Array equality is element by element, so the same materials must stay in the same order,
        // even though each sharedMaterials read returns a new array.
        Assert.Equal(materials, renderer.sharedMaterials);
    }
}
