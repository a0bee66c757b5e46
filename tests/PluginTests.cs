/*
 * Tests start the plug-in in a scratch game folder and check how it reskins upgrade boxes and what
 * it writes to its diagnostics report. Each test points the BepInEx root at its own temporary
 * folder and writes a config file there. It then adds the plug-in to a host object, runs engine
 * frames, spawns boxes through the shop and inspects their renderers' materials and the report
 * text. Dispose destroys every scene object and deletes the folder, so engine and Harmony state
 * does not carry into the next test.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using AlreZa;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// Starts the plug-in as example/ does. The engine's and Harmony's state is global, so these run one
// at a time, each in a game folder of its own, and each destroys what it made.
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh temporary folder.
    /// </summary>
    private readonly string _game = Directory.CreateTempSubdirectory("alreza").FullName;
    private static string ReportPath => Path.Combine(Paths.BepInExRootPath, "AlreZa-diagnostics.txt");
    /// <summary>
    /// Reads the file on every access, so it throws if the report was never written.
    /// </summary>
    private static string Report => File.ReadAllText(ReportPath);

    public PluginTests()
    {
        // As in the game, its assembly is loaded before a plug-in starts.
        _ = typeof(ItemUpgrade).Assembly;
        Paths.BepInExRootPath = Path.Combine(_game, "BepInEx");
        // The plug-in table is static, and one test adds an entry to it, so it is emptied before
        // every test.
        Chainloader.PluginInfos.Clear();
    }

    public void Dispose()
    {
        // Passing true includes inactive objects, so hidden leftovers are destroyed as well.
        foreach (Transform transform in UnityEngine.Object.FindObjectsOfType(typeof(Transform), true)) UnityEngine.Object.Destroy(transform.gameObject);
        Directory.Delete(_game, true);
    }

    // Runs the frames that the plug-in's start scan takes.
    private static GameObject StartPlugin(string config = "")
    {
        Directory.CreateDirectory(Path.Combine(Paths.BepInExRootPath, "config"));
        // An empty file leaves every setting at the plug-in's default.
        File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "config", Plugin.Guid + ".cfg"), config);
        var host = new GameObject("BepInEx_Manager");
        host.AddComponent<Plugin>();
        Engine.RunFrames(4);
        return host;
    }

    /// <summary>
    /// Returns the renderer on the box's "Mesh" child, which is the part the plug-in reskins.
    /// </summary>
    private static MeshRenderer Spawn(string itemName) => UpgradeShop.Spawn(itemName).transform.Find("Mesh")!.GetComponent<MeshRenderer>()!;

    [Fact]
    public void LoadsAndReskinsSpawnedBoxes()
    {
        StartPlugin();
        var first = Spawn("Item Upgrade Player Health");
        var second = Spawn("Item Upgrade Player Health");
        Engine.RunFrames(2);
        var material = first.sharedMaterial!;
        Assert.Equal("AlreZa/health", material.name);
        Assert.Equal((1024, 1024), (material.GetTexture("_MainTex")!.width, material.GetTexture("_MainTex")!.height));
        // Both boxes share one replacement material instance rather than each getting a copy.
        Assert.Same(material, second.sharedMaterial);
        Assert.Equal(22, Regex.Matches(Report, "ART: ").Count);
        Assert.Contains("HOOK: ItemUpgrade.Start postfix", Report);
        Assert.Contains("MATCH: Health <- ", Report);
        Assert.Contains("APPLIED: Health | 1024x1024", Report);
    }

    [Fact]
    public void RescansBoxesAndPrunesUnusedMaterials()
    {
        var early = Spawn("Item Upgrade Player Health");
        // Its Start runs before the plug-in hooks it.
        Engine.RunFrames(1);
        StartPlugin();
        var replacement = early.sharedMaterial!;
        Assert.Equal("AlreZa/health", replacement.name);
        UnityEngine.Object.Destroy(early.transform.parent!.gameObject);
        SceneManager.LoadScene("Level");
        Engine.RunFrames(2);
        // A destroyed engine object compares equal to null through the engine's overloaded ==,
        // which Assert.Null would not see.
        Assert.True(replacement == null);
    }

    [Fact]
    public void LeavesBoxesThatDoNotFitAloneAndReportsThem()
    {
        StartPlugin();
        var unknown = new[] { Spawn("Item Upgrade Unknown"), Spawn("Item Upgrade Unknown") };
        var otherMesh = Spawn("Item Upgrade Player Health");
        // Renaming the mesh makes the box fail the renderer check, which should give the "NO SAFE
        // BOX RENDERER" line below.
        otherMesh.GetComponent<MeshFilter>()!.sharedMesh!.name = "Crate";
        var twoSlots = Spawn("Item Upgrade Player Health");
        twoSlots.sharedMaterials = new[] { UpgradeShop.BoxMaterial, UpgradeShop.BoxMaterial };
        var plain = new Material(new Shader("Unlit/Color"));
        var otherShader = Spawn("Item Upgrade Player Health");
        otherShader.sharedMaterial = plain;
        Engine.RunFrames(2);
        Assert.All(unknown.Concat(new[] { otherMesh, twoSlots }), x => Assert.Same(UpgradeShop.BoxMaterial, x.sharedMaterial));
        Assert.Same(plain, otherShader.sharedMaterial);
        // Two unknown boxes spawn, but only one UNMAPPED line is expected.
        Assert.Single(Regex.Matches(Report, "UNMAPPED: "));
        Assert.Contains("NO SAFE BOX RENDERER: Health", Report);
        Assert.Contains("UNSUPPORTED BOX MATERIAL SLOTS: Health", Report);
        Assert.Contains("UNSUPPORTED BOX SHADER: Health Unlit/Color", Report);
    }

    [Theory]
    [InlineData("[General]\nEnabled = false", null, true)]
    [InlineData("[Graphics]\nConvertAtlasLayout = false", 64, true)]
    [InlineData("[Graphics]\nTextureSize = 2048", 2048, true)]
    [InlineData("[Diagnostics]\nWriteReport = false", 1024, false)]
    public void SettingsChangeWhatTheNextStartDoes(string config, int? textureSize, bool report)
    {
        StartPlugin(config);
        var box = Spawn("Item Upgrade Player Health");
        Engine.RunFrames(2);
        Assert.Equal(textureSize, box.sharedMaterial!.GetTexture("_MainTex")?.width);
        Assert.Equal(report, File.Exists(ReportPath));
        // When the plug-in is disabled the report still exists but must contain no hook line.
        if (textureSize == null) Assert.DoesNotContain("HOOK", Report);
    }

    [Fact]
    public void MissingImageLeavesEveryBoxAloneAndIsReported()
    {
        // A copy of the plug-in's folder without one of its images.
        var folder = Path.Combine(_game, "BepInEx", "plugins", "AlreZa");
        Directory.CreateDirectory(Path.Combine(folder, "Textures"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "textures.json"), Path.Combine(folder, "textures.json"));
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Textures")).Where(x => Path.GetFileName(x) != "stamina.png")) File.Copy(file, Path.Combine(folder, "Textures", Path.GetFileName(file)));
        // Registering a location makes the plug-in load its artwork from this copied folder rather
        // than the build output.
        Chainloader.PluginInfos[Plugin.Guid] = new PluginInfo { Metadata = typeof(Plugin).GetCustomAttribute<BepInPlugin>()!, Location = Path.Combine(folder, "AlreZa.dll") };
        StartPlugin();
        var box = Spawn("Item Upgrade Player Health");
        Engine.RunFrames(2);
        Assert.Same(UpgradeShop.BoxMaterial, box.sharedMaterial);
        // One missing image stops initialization, so even the health box, which has its own image,
        // stays unchanged.
        Assert.Contains("INITIALIZATION ERROR: System.IO.FileNotFoundException: Missing selected artwork: stamina.png", Report);
    }

    [Fact]
    public void UnloadRestoresOriginalsAndRemovesTheHook()
    {
        var host = StartPlugin();
        var box = Spawn("Item Upgrade Player Health");
        Engine.RunFrames(2);
        UnityEngine.Object.Destroy(host);
        // The checks come right after Destroy with no frames run, so originals must be restored
        // during teardown itself.
        Assert.Same(UpgradeShop.BoxMaterial, box.sharedMaterial);
        Assert.Null(box.transform.parent!.GetComponent<QuatavioBoxMarker>());
        Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
        var later = Spawn("Item Upgrade Player Health");
        Engine.RunFrames(2);
        // A box spawned after unload gets no reskin, which shows the Start postfix is gone.
        Assert.Same(UpgradeShop.BoxMaterial, later.sharedMaterial);
    }
}
