// The game's part: BepInEx loads the plug-in, a level loads, a Loom spawns and is destroyed.
using UnityEngine;
using UnityEngine.SceneManagement;

// Registered first, as the game does before plug-ins load.
LoomPrefab.Register();
var manager = new GameObject("BepInEx_Manager");
manager.AddComponent<LoomReskin.Plugin>();
SceneManager.LoadScene("Level - Manor");
var loom = LoomPrefab.Spawn();
var robe = loom.transform.Find("Visuals/Robe/Cloth 1").GetComponent<MeshRenderer>();
var head = loom.transform.Find("Visuals/Skin/Head");
Show("Spawned");
Object.Destroy(loom);
// Shown again after Destroy, against the spawned state.
Show("Destroyed");
Object.Destroy(manager);

void Show(string when) => System.Console.WriteLine($"{when}: robe {robe.sharedMaterial.GetColor("_Color")}, head shown "
    + $"{head.GetComponent<MeshRenderer>().enabled}, face piece {head.Find("LoomJewelry_Face") != null}");
