// Stand-in for R.E.P.O.'s Loom: its enemy classes and its prefab, built with no art.
using UnityEngine;

public class EnemyParent : MonoBehaviour { }
public class EnemyShadow : MonoBehaviour { void Awake() { } }

public static class LoomPrefab
{
    // The game registers it before any plug-in loads.
    public static void Register() => Resources.Register("Enemies/Enemy - Shadow", Spawn());

    // A whole Loom; its EnemyShadow is added last, so it wakes complete.
    public static GameObject Spawn()
    {
        var root = new GameObject("Enemy - Shadow");
        root.AddComponent<EnemyParent>();
        var visuals = Child(root.transform, "Visuals");
        for (int i = 1; i <= 11; i++) Part(visuals, "Robe", "Cloth " + i);
        foreach (var name in new[] { "Head", "Neck", "Hand L", "Hand R" }) Part(visuals, "Skin", name);
        foreach (var name in new[] { "Eye L", "Eye R" }) Part(visuals, "Eyes", name);
        Child(root.transform, "Controller").gameObject.AddComponent<EnemyShadow>();
        return root;
    }

    static Transform Child(Transform parent, string name)
    {
        var child = parent.Find(name) ?? new GameObject(name).transform;
        child.SetParent(parent, false);
        return child;
    }

    // A mesh, and a renderer whose material glows.
    static void Part(Transform visuals, string group, string name)
    {
        var part = Child(Child(visuals, group), name).gameObject;
        part.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        var material = new Material();
        material.SetColor("_Color", new Color(0, 0, 0.1f, 1));
        material.SetTexture("_EmissionTexture", new Texture2D(1, 1));
        material.SetColor("_EmissionColor", new Color(0.6f, 0, 1, 1));
        foreach (var property in new[] { "_NormalStrength", "_OffsetX", "_OffsetY", "_TilingX", "_TilingY" }) material.SetFloat(property, 0.5f);
        part.AddComponent<MeshRenderer>().sharedMaterial = material;
    }
}
