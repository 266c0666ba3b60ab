/*
 * Recolours a Loom's robe and skin renderers and hangs extra mesh pieces on them, following a
 * visuals.json description parsed into JewelryAsset. Apply walks every MeshRenderer below the
 * root, sorts it by its path with VisualSelection, and swaps in a colour copy of its material made
 * by Authored. It then builds one child object per JewelryPart from an OBJ file read by ReadObj.
 * Everything it replaces or creates is recorded on an OwnedVisuals component added to the root,
 * whose presence also marks that root as done. PreviewCapture is separate: it renders a camera
 * view of a target into front.png.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace LoomReskin;

// visuals.json
[System.Serializable]
sealed class JewelryAsset
{
    public int schemaVersion;
    public Color clothingColor, skinColor;
    public JewelryPart[] parts;
}

[System.Serializable]
sealed class JewelryPart
{
    public string name, parentPath, meshFile;
    public bool enabled = true, replacesParentRenderer;
    public Color color;
}

static class AssetLoader
{
    internal static JewelryAsset Parse(string json) => JsonUtility.FromJson<JewelryAsset>(json);
}

enum VisualKind { None, Clothing, Skin }

static class VisualSelection
{
    // Visuals/Robe/* is clothing, Visuals/Skin/* skin; the rest, such as the eyes, is left alone.
    internal static VisualKind Classify(string path) => path.Split('/') switch
    {
        ["Visuals", "Robe", _] => VisualKind.Clothing,
        ["Visuals", "Skin", _] => VisualKind.Skin,
        _ => VisualKind.None
    };
}

static class Visuals
{
    /// <summary>
    /// Builds the path below root without root's own name, e.g. Cloth 1 gives "Visuals/Robe/Cloth
    /// 1"; the transform must lie strictly below root, because the recursion stops only on reaching
    /// root.
    /// </summary>
    internal static string PathOf(Transform transform, Transform root)
        => transform.parent == root ? transform.name : PathOf(transform.parent, root) + "/" + transform.name;

    internal static int Apply(Transform root, JewelryAsset jewelry, string folder)
    {
        // An existing OwnedVisuals means this root was already reskinned, so a second call adds
        // nothing and returns 0.
        if (root.GetComponent<OwnedVisuals>() != null) return 0;
        var owner = root.gameObject.AddComponent<OwnedVisuals>();
        foreach (var renderer in root.gameObject.GetComponentsInChildren<MeshRenderer>(true))
        {
            var kind = VisualSelection.Classify(PathOf(renderer.transform, root));
            if (kind == VisualKind.None) continue;
            // The three lists stay index-aligned, one entry per recoloured renderer, and the
            // original state is recorded before the material is swapped; the IndexOf lookups below
            // depend on this.
            owner.renderers.Add(renderer); owner.originals.Add(renderer.sharedMaterial); owner.enabledStates.Add(renderer.enabled);
            renderer.sharedMaterial = Authored(owner, renderer.sharedMaterial, kind == VisualKind.Clothing ? jewelry.clothingColor : jewelry.skinColor);
        }
        foreach (var part in jewelry.parts)
        {
            // parentPath is relative to root and must name one of the recoloured renderers;
            // otherwise Find or IndexOf yields nothing and the lookups on the next lines throw.
            var parent = root.Find(part.parentPath).GetComponent<MeshRenderer>();
            int index = owner.renderers.IndexOf(parent);
            var piece = new GameObject("LoomJewelry_" + part.name);
            owner.additions.Add(piece);
            piece.transform.SetParent(parent.transform, false);
            owner.assets.Add(piece.AddComponent<MeshFilter>().sharedMesh = ReadObj(Path.Combine(folder, part.meshFile)));
            var added = piece.AddComponent<MeshRenderer>();
            added.sharedMaterial = Authored(owner, owner.originals[index], part.color);
            // This uses the enabled state recorded before the reskin, not the live one, so a
            // parent hidden by an earlier part's replacesParentRenderer still lets its other
            // pieces show; a piece on a robe cloth that was already hidden stays hidden.
            added.enabled = part.enabled && owner.enabledStates[index];
            if (part.replacesParentRenderer) parent.enabled = false;
        }
        // For the stub Loom this is 11 robe cloths plus 4 skin parts, 15 in all; the eyes are not
        // counted.
        return owner.renderers.Count;
    }

    // A copy in the colour, without glow, normal strength, UV offset or tiling.
    static Material Authored(OwnedVisuals owner, Material source, Color color)
    {
        // A copy is made so the shared original is left unchanged and can be put back later; the
        // copy is tracked in assets with the meshes.
        var material = new Material(source);
        owner.assets.Add(material);
        material.SetColor("_Color", color);
        material.SetTexture("_EmissionTexture", null);
        material.SetColor("_EmissionColor", Color.black);
        foreach (var property in new[] { "_NormalStrength", "_OffsetX", "_OffsetY", "_TilingX", "_TilingY" })
            material.SetFloat(property, property.StartsWith("_Tiling") ? 1f : 0f);
        return material;
    }

    // Wavefront OBJ: its vertex (v) and triangle (f) lines.
    static Mesh ReadObj(string file)
    {
        // Each line is split on single spaces, and only the index before any '/' is kept. Faces
        // are 1-based, so "f 3/1 4/2 5/3" becomes triangle 2, 3, 4. Only the first three indices
        // of each face are used, so quads lose their fourth corner.
        var lines = File.ReadAllLines(file).Select(line => line.Split(' ')).Where(f => f[0] is "v" or "f")
            .ToLookup(f => f[0], f => f.Skip(1).Select(n => float.Parse(n.Split('/')[0], CultureInfo.InvariantCulture)).ToArray());
        return new Mesh
        {
            vertices = lines["v"].Select(v => new Vector3(v[0], v[1], v[2])).ToArray(),
            triangles = lines["f"].SelectMany(f => f.Take(3)).Select(i => (int)i - 1).ToArray()
        };
    }
}

static class PreviewCapture
{
    // A camera in front of the target renders it into a texture, saved as front.png.
    internal static void Save(GameObject target, string folder)
    {
        var rig = new GameObject("LoomReskin preview camera");
        rig.transform.SetParent(target.transform, false);
        // A rotation of (0, 1, 0, 0) is a half turn about Y, so the camera, placed 1 up and 3
        // along +Z, looks back along -Z at the target.
        rig.transform.localPosition = new Vector3(0f, 1f, 3f);
        rig.transform.localRotation = new Quaternion(0f, 1f, 0f, 0f); // turned to face the Loom
        var camera = rig.AddComponent<Camera>();
        var image = new Texture2D(512, 512);
        // The texture is also made the active target because ReadPixels copies from
        // RenderTexture.active; it is cleared again right after the read.
        camera.targetTexture = RenderTexture.active = new RenderTexture(512, 512, 24);
        camera.Render();
        image.ReadPixels(new Rect(0, 0, 512, 512), 0, 0);
        RenderTexture.active = null;
        Object.Destroy(camera.targetTexture);
        Object.Destroy(rig);
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "front.png"), image.EncodeToPNG());
        Object.Destroy(image);
    }
}
