// Stand-in for the Unity engine: an in-memory scene graph with the members LoomReskin calls; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using StbImageWriteSharp;

namespace UnityEngine;

public enum HideFlags { HideAndDontSave }
public record struct Vector3(float x, float y, float z);
public record struct Quaternion(float x, float y, float z, float w);
public record struct Rect(float x, float y, float width, float height);
public record struct Color(float r, float g, float b, float a) { public static Color black => new(0, 0, 0, 1); }

public class Object
{
    public virtual string name { get; set; }
    public HideFlags hideFlags;

    // At once, not at the frame's end; a GameObject's components hear OnDestroy.
    public static void Destroy(Object target)
    {
        if (target is GameObject gameObject)
        {
            // Only this object's own components are destroyed and told; child objects are just
            // detached with it. In Unity, destroying a GameObject destroys its whole hierarchy.
            gameObject.components.Skip(1).ToList().ForEach(Destroy);
            gameObject.transform.SetParent(null, false);
        }
        else if (target is Component component && component.gameObject.components.Remove(component)) Send(component, "OnDestroy");
    }

    internal static void Send(object target, string message)
        => target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(target, null);
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    public GameObject(string name) { this.name = name; AddComponent<Transform>(); }
    public Transform transform => (Transform)components[0];
    public bool activeSelf { get; private set; } = true;
    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        components.Add(component);
        // Awake runs even if the object is inactive, unlike Unity, which defers it until the
        // object is active.
        Send(component, "Awake");
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(true).FirstOrDefault();
    /// <summary>
    /// includeInactive is ignored and inactive objects are always included, unlike Unity, which
    /// leaves them out when it is false.
    /// </summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.Walk().SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInParent<T>(bool includeInactive) where T : class => GetComponent<T>() ?? transform.parent?.GetComponentInParent<T>(true);
}

public class MonoBehaviour : Component { }

public sealed class Transform : Component, IEnumerable
{
    readonly List<Transform> children = new();
    public Transform parent { get; private set; }
    public Vector3 localPosition, localScale;
    public Quaternion localRotation;

    public void SetParent(Transform value, bool worldPositionStays)
    {
        parent?.children.Remove(this);
        (parent = value)?.children.Add(this);
    }

    public Transform Find(string path) => path.Split('/').Aggregate(this, (found, name) => found?.children.FirstOrDefault(c => c.name == name));
    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    internal IEnumerable<Transform> Walk() => children.SelectMany(c => c.Walk()).Prepend(this);
}

public sealed class Mesh : Object { public Vector3[] vertices; public int[] triangles; }
public sealed class MeshFilter : Component { public Mesh sharedMesh; }

public sealed class MeshRenderer : Component
{
    Material[] materials = { null };
    public bool enabled = true;
    public Material sharedMaterial { get => materials[0]; set => materials[0] = value; }
    public Material[] sharedMaterials { get => materials.ToArray(); set => materials = value.ToArray(); }
}

public sealed class Material : Object
{
    readonly Dictionary<string, object> properties = new();
    internal Material() { }
    public Material(Material source) => properties = new(source.properties);
    public Texture GetTexture(string property) => properties.GetValueOrDefault(property) as Texture;
    public Color GetColor(string property) => (Color)properties.GetValueOrDefault(property, default(Color));
    public float GetFloat(string property) => (float)properties.GetValueOrDefault(property, 0f);
    public void SetTexture(string property, Texture value) => properties[property] = value;
    public void SetColor(string property, Color value) => properties[property] = value;
    public void SetFloat(string property, float value) => properties[property] = value;
}

public class Texture : Object { }

public sealed class RenderTexture(int width, int height, int depth) : Texture { public static RenderTexture active; }

public sealed class Texture2D(int width, int height) : Texture
{
    /// <summary>
    /// Nothing is copied, unlike Unity, which reads from RenderTexture.active, so EncodeToPNG
    /// yields a blank image of the right size.
    /// </summary>
    public void ReadPixels(Rect source, int destX, int destY) { }

    public byte[] EncodeToPNG()
    {
        var png = new MemoryStream();
        new ImageWriter().WritePng(new byte[width * height * 4], width, height, ColorComponents.RedGreenBlueAlpha, png);
        return png.ToArray();
    }
}

public sealed class Camera : Component { public RenderTexture targetTexture; public void Render() { } }

// What the game registered, in any case.
public static class Resources
{
    static readonly Dictionary<string, Object> assets = new(StringComparer.OrdinalIgnoreCase);
    public static void Register(string path, Object asset) => assets[path] = asset;
    public static T Load<T>(string path) where T : Object => assets.GetValueOrDefault(path) as T;
}

public static class JsonUtility { public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json); }
