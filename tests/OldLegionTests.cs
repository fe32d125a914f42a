/*
 * Checks that the gladius and shield take Old Legion materials on spawn, on equip with the
 * matching item and when SideLoader clones the gladius for that item, and that both items get
 * replacement icons. It also checks that the stock look stays when the slot's item differs from
 * its visual. A clone made for another item ID gets the stock materials back, and an unrelated
 * item keeps its stock icon. StockGladiusVisual puts the stock materials back after spawning, so
 * the equip and clone paths are tested on their own.
 */
using SideLoader;
using UnityEngine;
using Xunit;

public class OldLegionTests : PluginTests
{
    /// <summary>
    /// Material names in renderer slot order, blade first and hilt second.
    /// </summary>
    private static readonly string[] StockGladius = { "mat_itm_hugeSword", "mat_env_atlasStoneOrnate" };
    private static readonly string[] OldLegionGladius = { "BladeAlbedo (Old Legion)", "HiltAlbedo (Old Legion)" };

    [Fact]
    public void GladiusAndShieldTakeTheOldLegionLookOnSpawnEquipAndCloneWithTheirIcons()
    {
        Item gladius = StockVisuals.CreateItem(2000090), shield = StockVisuals.CreateItem(2300070);
        Assert.Equal(OldLegionGladius, MaterialNames(Single<Renderer>(StockVisuals.Spawn(2000090, false))));
        Assert.Equal(new[] { "DarkLegionAlbedo (Old Legion)" }, MaterialNames(Single<Renderer>(StockVisuals.Spawn(2300070, true))));
        ItemVisual equipped = StockGladiusVisual();
        // Passing the gladius makes Equip also call PositionVisuals with the item, which brings
        // the Old Legion look back.
        Equip(equipped, gladius);
        Assert.Equal(OldLegionGladius, MaterialNames(Single<Renderer>(equipped)));
        // The clone source is reset to stock, so the Old Legion look on the clone can only come
        // from the cloning step.
        GameObject clone = CustomItemVisuals.CloneAndSetVisuals(gladius, StockGladiusVisual().gameObject);
        Assert.Equal(OldLegionGladius, MaterialNames(Assert.Single(clone.GetComponentsInChildren<Renderer>(true))));
        Assert.Equal("GladiusIcon", ResourcesPrefabManager.Instance.GetItemIcon(gladius).texture.name);
        Assert.Equal("ShieldIcon", ResourcesPrefabManager.Instance.GetItemIcon(shield).texture.name);
    }

    [Fact]
    public void OtherItemsKeepOrGetBackTheirStockLook()
    {
        // The slot still shows the gladius while the shield is equipped: nothing changes.
        ItemVisual stale = StockGladiusVisual();
        // The item passed is the shield, while the visual is the gladius.
        Equip(stale, StockVisuals.CreateItem(2300070));
        Assert.Equal(StockGladius, MaterialNames(Single<Renderer>(stale)));
        // A custom item cloned from the reskinned gladius gets the stock materials back.
        ItemVisual reskinned = StockVisuals.Spawn(2000090, false);
        GameObject clone = CustomItemVisuals.CloneAndSetVisuals(StockVisuals.CreateItem(-2000090), reskinned.gameObject);
        Assert.Equal(StockGladius, MaterialNames(Assert.Single(clone.GetComponentsInChildren<Renderer>(true))));
        // Restoring stock on the clone leaves the source visual's Old Legion materials untouched.
        Assert.Equal(OldLegionGladius, MaterialNames(Single<Renderer>(reskinned)));
        Assert.Equal("tex_men_icon3100003", ResourcesPrefabManager.Instance.GetItemIcon(StockVisuals.CreateItem(3100003)).name);
    }

    // A gladius visual that shows the stock materials again after its spawn.
    private static ItemVisual StockGladiusVisual()
    {
        ItemVisual visual = StockVisuals.Spawn(2000090, false);
        // The method group maps each stock name to its material, keeping blade then hilt.
        Single<Renderer>(visual).sharedMaterials = System.Array.ConvertAll(StockGladius, StockVisuals.GetMaterial);
        return visual;
    }
}
