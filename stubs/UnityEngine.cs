// Stand-in for Unity's engine (UnityEngine), which no registry serves and which cannot run here.
// It holds only the members that the plugin, the example and the tests call, and keeps the engine's
// behaviour that they rely on: the object hierarchy, components and their messages, Instantiate and
// Destroy, and the asset bundle and Addressables that hand out blank assets in place of the missing art.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; } = "";

        // False for null and for a destroyed object, as in Unity.
        public static implicit operator bool(Object exists)
        {
            return !ReferenceEquals(exists, null) && !exists.destroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            if (ReferenceEquals(x, null))
            {
                return !y;
            }
            if (ReferenceEquals(y, null))
            {
                return !x;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public override bool Equals(object other)
        {
            return base.Equals(other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Copies the original's whole hierarchy with its components under the given parent. References
        /// inside the copy that point into the original (a renderer's bones, say) point at the copies.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (!original)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            var copies = new Dictionary<Object, Object>();
            GameObject copy = CopyTree((GameObject)(Object)original, parent, copies);
            copy.name = original.name + "(Clone)";
            foreach (Component component in copies.Values.OfType<Component>().Where(c => !(c is Transform)))
            {
                for (Type type = component.GetType(); type != typeof(Object); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        field.SetValue(component, PointAtCopies(field.GetValue(component), copies));
                    }
                }
            }
            return (T)(Object)copy;
        }

        private static GameObject CopyTree(GameObject original, Transform parent, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(original.name);
            copy.SetActive(original.activeSelf);
            copy.transform.SetParent(parent, false);
            copies[original] = copy;
            copies[original.transform] = copy.transform;
            foreach (Component component in original.components.Where(c => !(c is Transform)))
            {
                var componentCopy = (Component)component.MemberwiseClone();
                componentCopy.gameObject = copy;
                copy.components.Add(componentCopy);
                copies[component] = componentCopy;
            }
            for (int i = 0; i < original.transform.childCount; i++)
            {
                CopyTree(original.transform.GetChild(i).gameObject, copy.transform, copies);
            }
            return copy;
        }

        private static object PointAtCopies(object value, Dictionary<Object, Object> copies)
        {
            if (value is Object unityObject)
            {
                return copies.TryGetValue(unityObject, out Object copy) ? copy : value;
            }
            if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
            {
                var arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    arrayCopy.SetValue(PointAtCopies(array.GetValue(i), copies), i);
                }
                return arrayCopy;
            }
            if (value is IList list && value.GetType().IsGenericType && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]))
            {
                var listCopy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list)
                {
                    listCopy.Add(PointAtCopies(item, copies));
                }
                return listCopy;
            }
            return value;
        }

        /// <summary>
        /// A GameObject leaves the hierarchy with everything under it, and all of it then tests false;
        /// a component leaves its GameObject.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj)
            {
                return;
            }
            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null, false);
                MarkDestroyed(gameObject);
            }
            else
            {
                if (obj is Component component)
                {
                    component.gameObject.components.Remove(component);
                }
                obj.destroyed = true;
            }
        }

        private static void MarkDestroyed(GameObject gameObject)
        {
            gameObject.destroyed = true;
            foreach (Component component in gameObject.components)
            {
                component.destroyed = true;
            }
            for (int i = 0; i < gameObject.transform.childCount; i++)
            {
                MarkDestroyed(gameObject.transform.GetChild(i).gameObject);
            }
        }

        // Runs a message such as Awake or Start, private or not, as the engine does.
        internal void SendEngineMessage(string message)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    try
                    {
                        method.Invoke(this, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                    return;
                }
            }
        }

        // A blank asset of the given type, in place of art that is not here.
        internal static T CreateBlank<T>(string name) where T : Object
        {
            if (typeof(T) == typeof(GameObject))
            {
                var prefab = new GameObject(name);
                prefab.AddComponent<SkinnedMeshRenderer>();
                return (T)(Object)prefab;
            }
            var asset = (T)Activator.CreateInstance(typeof(T));
            asset.name = name;
            return asset;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
        }

        public Transform transform => (Transform)components[0];

        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        /// <summary>
        /// Adds the component and, for a MonoBehaviour, runs its Awake and Start, as Unity does before the
        /// first frame.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T));
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour)
            {
                component.SendEngineMessage("Awake");
                component.SendEngineMessage("Start");
            }
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        // Depth first, in child order.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            CollectComponents(this, includeInactive, found);
            return found.ToArray();
        }

        private static void CollectComponents<T>(GameObject gameObject, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !gameObject.activeSelf)
            {
                return;
            }
            found.AddRange(gameObject.components.OfType<T>());
            for (int i = 0; i < gameObject.transform.childCount; i++)
            {
                CollectComponents(gameObject.transform.GetChild(i).gameObject, includeInactive, found);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public int GetSiblingIndex()
        {
            return parent == null ? 0 : parent.children.IndexOf(this);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class ScriptableObject : Object
    {
        // Runs the new object's Awake, as Unity does.
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var instance = (T)Activator.CreateInstance(typeof(T));
            instance.SendEngineMessage("Awake");
            return instance;
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = Array.Empty<Transform>();

        public Mesh sharedMesh { get; set; }
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Shader : Object
    {
    }

    public class Mesh : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class AnimationCurve
    {
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message)
        {
            Console.WriteLine("[Warning: Unity] " + message);
        }
    }

    /// <summary>
    /// The bundle's art is missing: the bundle is a text file naming one asset a line, and each listed
    /// asset is handed out as a blank one named after its file.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        private HashSet<string> assetNames;

        public static AssetBundle LoadFromStream(Stream stream)
        {
            using (var reader = new StreamReader(stream))
            {
                string[] lines = reader.ReadToEnd().Split('\n');
                return new AssetBundle { assetNames = new HashSet<string>(lines.Select(line => line.Trim()).Where(line => line.Length != 0)) };
            }
        }

        // The same object each time the same name is asked for; null for a name the bundle lacks.
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!assetNames.Contains(name))
            {
                return null;
            }
            if (!assets.TryGetValue(name, out Object asset))
            {
                string fileName = name.Split('/', '\\').Last();
                int extension = fileName.LastIndexOf('.');
                asset = CreateBlank<T>(extension < 0 ? fileName : fileName.Substring(0, extension));
                assets.Add(name, asset);
            }
            return asset as T;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        public T WaitForCompletion()
        {
            return result;
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    /// <summary>
    /// The game's own assets by key: a blank asset of the asked type named after the key, the same
    /// object for the same key.
    /// </summary>
    public static class Addressables
    {
        private static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            if (!assets.TryGetValue(key, out Object asset))
            {
                asset = Object.CreateBlank<T>(key.ToString());
                assets.Add(key, asset);
            }
            return new AsyncOperationHandle<T>((T)asset);
        }
    }
}
