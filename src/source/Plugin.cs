/*
 * Reskins EnemyShadow enemies while the game runs. It reads a JSON list of jewelry parts from
 * beside the plugin assembly, installs Harmony patches, and styles each enemy when its Awake
 * finishes. On the first scene load, a self-check copies the prefab's visual tree into an inactive
 * probe and styles the copy. It then checks pivots, untouched materials, meshes, replacement
 * visibility and that a second application adds nothing; any failure removes the patches. The
 * static Instance and the ready flag connect the Harmony postfix to the plugin, and OwnedVisuals
 * keeps what is needed to undo each application.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx;
using BepInEx.Logging;

namespace LoomReskin
{
    [BepInPlugin("local.lemon.loomreskin", "Lady in Red — Loom", "0.5.6")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set before patching so the postfix can reach ApplyLive; OnDestroy clears it only if it
        /// still refers to this plugin.
        /// </summary>
        internal static Plugin Instance;
        Harmony patches;
        JewelryAsset jewelry;
        /// <summary>
        /// ready becomes true only after parsing and patching both succeed; validationRun limits
        /// the self-check to the first scene load seen.
        /// </summary>
        bool ready, validationRun;

        void Awake()
        {
            gameObject.hideFlags |= HideFlags.HideAndDontSave;
            Instance = this;
            try
            {
                // An error while reading, parsing or patching lands in the catch, leaving ready
                // false and sceneLoaded unsubscribed, so nothing is ever styled.
                var json = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Info.Location), "visuals.json"));
                jewelry = AssetLoader.Parse(json);
                patches = new Harmony("local.lemon.loomreskin");
                patches.PatchAll(typeof(Plugin).Assembly);
                ready = true;
                // Subscribing after ready is set means validation is registered only when the
                // patches are live.
                SceneManager.sceneLoaded += OnSceneLoaded;
                Logger.LogInfo("Ready: EnemyShadow visual reskin; original AI, colliders, transforms, and animation controllers retained.");
            }
            catch (Exception e) { Logger.LogError("Reskin disabled: " + e); }
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!ready || validationRun) return;
            validationRun = true;
            Logger.LogInfo("Validating original Loom hierarchy after scene load: " + scene.name);
            // If the check throws, ready is cleared and the patches are removed so later spawns
            // stay original; enemies styled before that keep their visuals.
            try { SelfCheck(); }
            catch (Exception e) { ready = false; patches.UnpatchSelf(); Logger.LogError("Validation failed; instance patch disabled: " + e); }
        }

        internal void ApplyLive(Transform root)
        {
            if (!ready) return;
            try
            {
                // Visuals.Apply returns how many renderers it styled; a result of 0 logs nothing,
                // which is what the self-check requires when Apply is repeated on a root.
                var changed = Visuals.Apply(root, jewelry, Path.GetDirectoryName(Info.Location));
                if (changed > 0) Logger.LogInfo("Applied Loom reskin: " + changed + " original renderers styled; "
                    + jewelry.parts.Length + " accessory and hair mesh pieces.");
            }
            catch (Exception e) { Logger.LogError("Loom instance left unchanged because its layout was not supported: " + e); }
        }

        // Compare an isolated copy of the original prefab with the patched tree; the copy is destroyed afterwards.
        void SelfCheck()
        {
            var original = Resources.Load<GameObject>("enemies/enemy - shadow");
            if (original == null) throw new Exception("Original Loom prefab unavailable.");
            var live = original.GetComponentInChildren<EnemyShadow>(true);
            // The prefab's EnemyShadow must resolve to the prefab root through VisualRoot, the
            // same lookup the postfix uses at spawn.
            if (live == null || SpawnPatch.VisualRoot(live) != original.transform)
                throw new Exception("Live spawn hook does not resolve the original prefab root.");
            // The probe holds only copied transforms, meshes and renderers, and it starts
            // inactive, so no game scripts are copied into it.
            var probe = new GameObject("LoomReskin verification"); probe.SetActive(false);
            try
            {
                CopyVisualTree(original.transform, probe.transform);
                var transforms = probe.GetComponentsInChildren<Transform>(true);
                // These snapshots are taken before Apply in GetComponentsInChildren order, and the
                // later loops index the same arrays, so children that Apply adds do not shift the
                // comparison.
                var pos = transforms.Select(t => t.localPosition).ToArray(); var rot = transforms.Select(t => t.localRotation).ToArray();
                var scale = transforms.Select(t => t.localScale).ToArray();
                var renderers = probe.GetComponentsInChildren<MeshRenderer>(true);
                var originalMaterials = renderers.Select(r => r.sharedMaterial).ToArray();
                var originalMeshes = probe.GetComponentsInChildren<MeshFilter>(true).Select(m => m.sharedMesh).ToArray();
                int applied = Visuals.Apply(probe.transform, jewelry, Path.GetDirectoryName(Info.Location));
                // Only renderers added with the LoomJewelry_ prefix are checked: no emission
                // texture or colour, zero normal strength and offset, and tiling of exactly 1.
                foreach (var renderer in probe.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name.StartsWith("LoomJewelry_")))
                {
                    var shared = renderer.sharedMaterial;
                    if (shared.GetTexture("_EmissionTexture") != null
                        || shared.GetColor("_EmissionColor") != Color.black)
                        throw new Exception("Authored material inherited original emission: " + renderer.name);
                    if (shared.GetFloat("_NormalStrength") != 0f || shared.GetFloat("_OffsetX") != 0f
                        || shared.GetFloat("_OffsetY") != 0f)
                        throw new Exception("Authored material inherited normal strength or UV offset: " + renderer.name);
                    if (shared.GetFloat("_TilingX") != 1f || shared.GetFloat("_TilingY") != 1f)
                        throw new Exception("Authored material has unexpected UV tiling: " + renderer.name);
                }
                // A schemaVersion of 2 expects 30 styled renderers; any other version expects 15.
                var expectedRenderers = jewelry.schemaVersion == 2 ? 30 : 15;
                if (applied != expectedRenderers) throw new Exception("Expected " + expectedRenderers + " targeted renderers; found " + applied + ".");
                for (int i = 0; i < transforms.Length; i++)
                    if (transforms[i].localPosition != pos[i] || transforms[i].localRotation != rot[i] || transforms[i].localScale != scale[i])
                        throw new Exception("Original pivot modified: " + transforms[i].name);
                // Renderers that Classify marks as None must keep their material, while targeted
                // renderers may change.
                for (int i = 0; i < renderers.Length; i++)
                    if (VisualSelection.Classify(Visuals.PathOf(renderers[i].transform, probe.transform)) == VisualKind.None && renderers[i].sharedMaterial != originalMaterials[i])
                        throw new Exception("Untargeted renderer changed: " + renderers[i].name);
                // Added jewelry filters are excluded, so the remaining meshes must match the
                // originals one for one in the same order.
                var resultingMeshes = probe.GetComponentsInChildren<MeshFilter>(true)
                    .Where(m => !m.name.StartsWith("LoomJewelry_")).Select(m => m.sharedMesh).ToArray();
                if (!originalMeshes.SequenceEqual(resultingMeshes)) throw new Exception("Original meshes changed.");

                // For clothing parts or parts that replace their parent, the added renderer must
                // be enabled only when the part is enabled and the parent was originally enabled.
                // For example, an enabled part on a hidden original stays hidden.
                foreach (var part in jewelry.parts)
                {
                    var kind = VisualSelection.Classify(part.parentPath);
                    if (kind == VisualKind.Clothing || part.replacesParentRenderer)
                    {
                        var parentRenderer = probe.transform.Find(part.parentPath).GetComponent<MeshRenderer>();
                        var owner = probe.GetComponent<OwnedVisuals>();
                        // The parent's original enabled state is found at its index in
                        // OwnedVisuals.renderers, because enabledStates uses the same indices.
                        int originalIndex = owner.renderers.IndexOf(parentRenderer);
                        var replacement = probe.transform.Find(part.parentPath + "/LoomJewelry_" + part.name).GetComponent<MeshRenderer>();
                        if (replacement.enabled != (part.enabled && owner.enabledStates[originalIndex]))
                            throw new Exception("Original replacement visibility not preserved: " + part.name);
                        if (part.replacesParentRenderer && parentRenderer.enabled) throw new Exception("Replaced face renderer is still visible: " + part.name);
                    }
                }

                // A second Apply must style nothing and add no transforms, which proves the
                // application can be repeated.
                int before = probe.GetComponentsInChildren<Transform>(true).Length;
                if (Visuals.Apply(probe.transform, jewelry, Path.GetDirectoryName(Info.Location)) != 0 || probe.GetComponentsInChildren<Transform>(true).Length != before)
                    throw new Exception("Repeated application duplicated accessories.");
                try
                {
                    // A failed preview capture only logs a warning and does not fail the
                    // self-check.
                    PreviewCapture.Save(probe, Path.Combine(Paths.BepInExRootPath, "LoomReskinPreview"));
                    Logger.LogInfo("Saved runtime render previews to BepInEx/LoomReskinPreview.");
                }
                catch (Exception e) { Logger.LogWarning("Preview capture unavailable: " + e.Message); }
                Logger.LogInfo("SELF-CHECK PASS: " + expectedRenderers + " targeted renderers; original meshes and all "
                    + transforms.Length + " pivots preserved; authored visual parents resolved; repeated application safe.");
            }
            finally { Destroy(probe); }
        }

        /// <summary>
        /// Copies names, local position, rotation and scale, and for objects that have both a
        /// MeshFilter and a MeshRenderer, the shared mesh, shared materials and enabled state,
        /// recursing through every child.
        /// </summary>
        static void CopyVisualTree(Transform source, Transform dest)
        {
            foreach (Transform child in source)
            {
                var copy = new GameObject(child.name);
                copy.transform.SetParent(dest, false);
                copy.transform.localPosition = child.localPosition;
                copy.transform.localRotation = child.localRotation;
                copy.transform.localScale = child.localScale;
                var filter = child.GetComponent<MeshFilter>(); var renderer = child.GetComponent<MeshRenderer>();
                if (filter != null && renderer != null)
                {
                    copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    var copiedRenderer = copy.AddComponent<MeshRenderer>(); copiedRenderer.sharedMaterials = renderer.sharedMaterials;
                    copiedRenderer.enabled = renderer.enabled;
                }
                CopyVisualTree(child, copy.transform);
                // The child's own active flag is copied after its subtree is built, matching the
                // prefab while the probe root stays inactive.
                copy.SetActive(child.gameObject.activeSelf);
            }
        }

        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            // The null-conditional covers an Awake that failed before the Harmony instance was
            // created.
            patches?.UnpatchSelf(); if (Instance == this) Instance = null;
        }
    }

    // Only Awake is patched.
    [HarmonyPatch(typeof(EnemyShadow), "Awake")]
    static class SpawnPatch
    {
        /// <summary>
        /// Searches upward, including inactive objects, for the nearest EnemyParent; it returns
        /// null when there is none, and the postfix then skips the enemy.
        /// </summary>
        internal static Transform VisualRoot(EnemyShadow instance)
            => instance.GetComponentInParent<EnemyParent>(true)?.transform;

        [HarmonyPostfix]
        static void Postfix(EnemyShadow __instance)
        {
            var root = VisualRoot(__instance);
            // Instance is null once the plugin has been destroyed, so spawns after that are left
            // alone.
            if (root != null) Plugin.Instance?.ApplyLive(root);
        }
    }

    // Instance-owned references; the added objects and assets are destroyed with this component.
    sealed class OwnedVisuals : MonoBehaviour
    {
        internal readonly List<UnityEngine.Object> assets = new List<UnityEngine.Object>();
        internal readonly List<GameObject> additions = new List<GameObject>();
        /// <summary>
        /// renderers, originals and enabledStates are parallel lists: index i of each describes the
        /// same original renderer.
        /// </summary>
        internal readonly List<MeshRenderer> renderers = new List<MeshRenderer>();
        internal readonly List<Material> originals = new List<Material>();
        internal readonly List<bool> enabledStates = new List<bool>();

        void OnDestroy()
        {
            // Restore the original materials and visibility.
            for (int i = 0; i < renderers.Count; i++)
            {
                // Renderers already destroyed are skipped; the others get back their recorded
                // material and visibility.
                if (renderers[i] != null) { renderers[i].sharedMaterial = originals[i]; renderers[i].enabled = enabledStates[i]; }
            }
            // Added objects and the assets created for them belong to this component and are
            // destroyed with it.
            foreach (var added in additions) if (added != null) Destroy(added);
            foreach (var asset in assets) if (asset != null) Destroy(asset);
        }
    }
}
