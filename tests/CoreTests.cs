/*
 * Checks the shipped textures.json and its images in the test output folder, the catalog's refusal
 * of unusable JSON, how UpgradeMatcher picks or refuses an entry, and how AtlasMapper.Bake places
 * source panels. The matcher cases load the shipped catalog, so they depend on its keys and names.
 */
using System;
using System.IO;
using System.Linq;
using AlreZa.Core;
using Xunit;

public class CoreTests
{
    private static readonly string PluginFolder = AppContext.BaseDirectory;
    private static TextureCatalog Shipped() => TextureCatalog.FromJson(File.ReadAllText(Path.Combine(PluginFolder, "textures.json")));

    [Fact]
    public void ShippedCatalogLoadsWithEveryImage()
    {
        var catalog = Shipped();
        // One of the shipped entries is disabled; the image check passes each entry's file name as
        // the failure message.
        Assert.Equal(22, catalog.Entries.Length);
        Assert.Equal(21, catalog.Entries.Count(x => x.Enabled));
        Assert.All(catalog.Entries, x => Assert.True(File.Exists(Path.Combine(PluginFolder, "Textures", x.File)), x.File));
    }

    /// <summary>
    /// The cases are, in order: no entries, no File, no Key, and one key used twice.
    /// </summary>
    [Theory]
    [InlineData("{\"Entries\":[]}")]
    [InlineData("{\"Entries\":[{\"Key\":\"a\"}]}")]
    [InlineData("{\"Entries\":[{\"File\":\"a.png\"}]}")]
    [InlineData("{\"Entries\":[{\"Key\":\"a\",\"File\":\"a.png\"},{\"Key\":\"a\",\"File\":\"b.png\"}]}")]
    public void CatalogThatCannotBeUsedThrows(string json) => Assert.ThrowsAny<InvalidDataException>(() => TextureCatalog.FromJson(json));

    /// <summary>
    /// The cases are, in order: a cloned object name, a component name, an upgrade id overriding a
    /// component name, no match, two matches, and a match on a disabled entry.
    /// </summary>
    [Theory]
    [InlineData("", "", "Item Upgrade Player Health(Clone)", "health")]
    [InlineData("ItemUpgradePlayerHealth", "", "", "health")]
    [InlineData("ItemUpgradePlayerHealth", "Sprint Usage", "", "sprint-usage")]
    [InlineData("ItemUpgrade", "", "Item Upgrade Unknown", null)]
    [InlineData("", "", "Item Upgrade Player Health|Item Upgrade Player Energy", null)]
    [InlineData("", "", "Fall Damage Reduction", null)]
    public void MatcherTellsTheUpgrade(string components, string ids, string objects, string? expected)
    {
        var catalog = Shipped();
        // The unassigned entry gets a name to match, so only its Enabled flag keeps it out.
        catalog.Entries.Single(x => x.Key == "fall-damage-reduction").Match = new[] { "Fall Damage Reduction" };
        string[] Split(string text) => text.Split('|', StringSplitOptions.RemoveEmptyEntries);
        var result = new UpgradeMatcher(catalog).Match(new UpgradeIdentity { ComponentNames = Split(components), UpgradeIds = Split(ids), ObjectNames = Split(objects) });
        Assert.Equal(expected, result.Entry?.Key);
        // The entry keys in Reason follow the catalog's order, so the health entry comes before
        // the stamina one.
        if (objects.Contains('|')) Assert.Contains("health, stamina", result.Reason);
        else if (expected == null) Assert.Contains("No enabled", result.Reason);
    }

    [Fact]
    public void BakeLandsEachPanelOnItsFace()
    {
        // 2 x 2 source, bottom row first.
        uint[] source = { 0x44332211, 0x88776655, 0xCCBBAA99, 0x00FFEEDD };
        var whole = new AtlasRegion { Width = 1, Height = 1 };
        var rightHalf = new AtlasRegion { X = 0.5, Width = 0.5, Height = 1 };
        var bottomLeft = new AtlasRegion { Width = 0.5, Height = 0.5 };
        var topRight = new AtlasRegion { X = 0.5, Y = 0.5, Width = 0.5, Height = 0.5 };
        // Target pixel x = 2 has u = 0.625, so sourceX = (0.5 + 0.125 / 0.5 * 0.5) * 2 = 1.25,
        // which gives 1. Columns 2 and 3 both land on source column 1, so each top-right row
        // repeats one source pixel.
        var baked = AtlasMapper.Bake(source, 2, 2, 4, 4, new[] { whole, rightHalf }, new[] { bottomLeft, topRight });
        Assert.Equal(new uint[] { 0x44332211, 0x88776655, 0, 0, 0xCCBBAA99, 0x00FFEEDD, 0, 0, 0, 0, 0x88776655, 0x88776655, 0, 0, 0x00FFEEDD, 0x00FFEEDD }, baked);
        // Two target regions with one source region throw.
        Assert.Throws<ArgumentException>(() => AtlasMapper.Bake(source, 2, 2, 4, 4, new[] { whole }, new[] { bottomLeft, topRight }));
        // A 3 x 2 size claims 6 pixels for a 4-pixel source, so it throws.
        Assert.Throws<ArgumentException>(() => AtlasMapper.Bake(source, 3, 2, 4, 4, new[] { whole }, new[] { bottomLeft }));
    }
}
