// Stand-in for the Unity engine: plain objects with the members that the plug-in and the example call.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name => gameObject.name;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();

        /// <summary>
        /// Only adds this transform to the new parent's children: unlike Unity, it never leaves an
        /// earlier parent and keeps no parent reference.
        /// </summary>
        public void SetParent(Transform parent) => parent.children.Add(this);
    }

    public class MonoBehaviour : Component
    {
    }

    public class Renderer : Component
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var instance = Activator.CreateInstance<T>();
            typeof(T).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, null, null);
            return instance;
        }
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Shader : Object
    {
    }

    public class Sprite : Object
    {
    }

    /// <summary>A bundle is a zip archive whose entry names are the asset paths it holds.</summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read, true);
            foreach (var entry in archive.Entries)
            {
                bundle.assets[Key(entry.FullName)] = null;
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object, new()
        {
            var key = Key(name);
            if (!assets.TryGetValue(key, out var asset))
            {
                return null;
            }
            // The asset is a new empty T named after the entry's file name, made on first load and
            // kept; Unity reads the asset's data from the bundle.
            return (T)(assets[key] = asset ?? new T { name = Path.GetFileNameWithoutExtension(key) });
        }

        private static string Key(string path) => path.Replace('\\', '/');
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        private static readonly Dictionary<object, object> loaded = new();

        /// <summary>
        /// Gives a new empty T named by the key, the same one for each later call with that key,
        /// finished at once; Unity loads the real asset.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new() =>
            new((T)(loaded.TryGetValue(key, out var asset) ? asset : loaded[key] = new T { name = key.ToString() }));
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public readonly struct AsyncOperationHandle<T>
    {
        private readonly T result;

        internal AsyncOperationHandle(T result) => this.result = result;

        public T WaitForCompletion() => result;
    }
}
