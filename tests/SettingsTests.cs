/*
 * Reads the settings file the plug-in left in the test game folder, checking its four sections and
 * its switches. Then it checks that the piece switched off by the prewritten Boots = false keeps
 * its stock material while the plate armor still changes.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class SettingsTests : PluginTests
{
    [Fact]
    public void SettingsFileHoldsElevenEntriesAndASwitchedOffPieceKeepsItsStockLook()
    {
        string[] lines = File.ReadAllLines(Path.Combine(GameFolder, "BepInEx", "config", "ralnelin.coolerplatearmors.cfg"));
        Assert.Equal(new[] { "[Plate]", "[Half Plate]", "[Elite Knight Plate]", "[Old Legion]" },
            lines.Where(line => line.StartsWith("[")));
        // Ten switches are true; with the one false switch checked next, that makes eleven
        // entries.
        Assert.Equal(10, lines.Count(line => line.EndsWith(" = true")));
        Assert.Equal(new[] { "Boots = false" }, lines.Where(line => line.EndsWith(" = false")));

        // This item is expected to keep mat_cha_plateArmorPlain because its switch is off.
        Renderer boots = Single<Renderer>(StockVisuals.Spawn(3100005, false));
        Renderer armor = Single<Renderer>(StockVisuals.Spawn(3100003, false));
        Assert.Equal(new[] { "mat_cha_plateArmorPlain" }, MaterialNames(boots));
        Assert.Equal(new[] { "WeatheredStandardPlate" }, MaterialNames(armor));
    }
}
