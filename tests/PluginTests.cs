/*
 * Tests the plug-in end to end against the stub engine, checking its console log and the Loom
 * objects it leaves behind. Run adds the plug-in the way BepInEx would, plays a game step,
 * captures the console output and then destroys the manager. The tests share the visuals.json file
 * copied beside the test assembly, and one test rewrites it for a short time.
 */
using System;
using System.IO;
using LoomReskin;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class PluginTests
{
    /// <summary>
    /// BaseDirectory ends in a separator, so plain concatenation forms the file path.
    /// </summary>
    static readonly string folder = AppContext.BaseDirectory, visualsFile = folder + "visuals.json";

    /// <summary>
    /// xUnit builds a new instance for each test, so this registration replaces the null prefab
    /// left by the failed self-check test.
    /// </summary>
    public PluginTests() => LoomPrefab.Register();

    // BepInEx adds the plug-in, the game plays its part, the plug-in is destroyed.
    static (string log, GameObject loom) Run(Func<GameObject> game)
    {
        var console = Console.Out; var log = new StringWriter(); Console.SetOut(log);
        var manager = new GameObject("BepInEx_Manager");
        try { manager.AddComponent<Plugin>(); var loom = game(); return (log.ToString(), loom); }
        finally { UnityEngine.Object.Destroy(manager); Console.SetOut(console); }
    }

    /// <summary>
    /// In the stub, sceneLoaded fires synchronously, so the plug-in's level handler has already run
    /// before the Loom spawns.
    /// </summary>
    static GameObject LoadLevel() { SceneManager.LoadScene("Level"); return LoomPrefab.Spawn(); }
    static MeshRenderer Renderer(GameObject loom, string path) => loom.transform.Find("Visuals/" + path)?.GetComponent<MeshRenderer>();

    [Fact]
    public void LoadsUnloadsAndRefusesMalformedVisuals()
    {
        Assert.Contains("Ready:", Run(() => null).log);
        // The manager was destroyed at the end of Run, so a Loom spawned afterwards must stay
        // untouched.
        Assert.Null(LoomPrefab.Spawn().GetComponent<OwnedVisuals>());
        var json = File.ReadAllText(visualsFile);
        // A lone "{" is malformed JSON; the file is restored right after Run so later tests read
        // it intact.
        File.WriteAllText(visualsFile, "{");
        var (log, loom) = Run(LoomPrefab.Spawn);
        File.WriteAllText(visualsFile, json);
        Assert.Contains("Reskin disabled", log);
        Assert.Null(loom.GetComponent<OwnedVisuals>());
    }

    [Fact]
    public void LevelLoadSelfChecksSavesPreviewAndReskinsLooms()
    {
        var preview = Path.Combine(BepInEx.Paths.BepInExRootPath, "LoomReskinPreview/front.png");
        // Deleting the file first means the assertion below proves this run wrote it.
        if (File.Exists(preview)) File.Delete(preview);
        var (log, loom) = Run(LoadLevel);
        // 15 is the 11 robe cloths plus the 4 skin parts.
        Assert.Contains("SELF-CHECK PASS: 15", log);
        // Bytes 1 to 3 of every PNG signature are the ASCII letters "PNG".
        Assert.Equal("PNG"u8.ToArray(), File.ReadAllBytes(preview)[1..4]);
        Assert.Contains("Applied Loom reskin: 15", log);
        Assert.Equal(new Color(0.7f, 0.02f, 0.05f, 1), Renderer(loom, "Robe/Cloth 11").sharedMaterial.GetColor("_Color"));
        Assert.False(Renderer(loom, "Skin/Head").enabled);
        Assert.True(Renderer(loom, "Skin/Head/LoomJewelry_Face").enabled);
    }

    [Fact]
    public void FailedSelfCheckLeavesSpawnedLoomsAlone()
    {
        // With the prefab entry set to null, Resources.Load returns null, which the self-check
        // should report.
        Resources.Register("Enemies/Enemy - Shadow", null);
        var (log, loom) = Run(LoadLevel);
        Assert.Contains("Validation failed", log);
        Assert.Null(loom.GetComponent<OwnedVisuals>());
    }

    [Fact]
    public void ReskinAppliesOnceRestoresAndHidesPiecesOfHiddenClothing()
    {
        var loom = LoomPrefab.Spawn();
        var robe = Renderer(loom, "Robe/Cloth 11");
        var original = robe.sharedMaterial;
        var jewelry = AssetLoader.Parse(File.ReadAllText(visualsFile));
        Visuals.Apply(loom.transform, jewelry, folder);
        Assert.Equal(0, Visuals.Apply(loom.transform, jewelry, folder));
        // In the stub, destroying the component sends it OnDestroy at once, so its restoring can
        // be checked on the next lines.
        UnityEngine.Object.Destroy(loom.GetComponent<OwnedVisuals>());
        Assert.Same(original, robe.sharedMaterial);
        Assert.True(Renderer(loom, "Skin/Head").enabled);
        Assert.Null(Renderer(loom, "Skin/Head/LoomJewelry_Face"));

        // Hiding Cloth 4 before reapplying checks that its Sash piece takes on that recorded
        // hidden state.
        Renderer(loom, "Robe/Cloth 4").enabled = false;
        Assert.Equal(15, Visuals.Apply(loom.transform, jewelry, folder));
        Assert.False(Renderer(loom, "Robe/Cloth 4/LoomJewelry_Sash").enabled);
    }
}
