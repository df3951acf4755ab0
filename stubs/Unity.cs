// Stand-in for the game engine (UnityEngine, UnityEngine.UI, TMPro), which can't be had here:
// only the members that the plug-in and the game's stand-in use, plus Engine.RunFrame for the
// host. Nothing is drawn; game objects, components and frames are plain objects in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            return IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object value)
        {
            return !IsNull(value);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        private static bool IsNull(Object value)
        {
            return ReferenceEquals(value, null) || value.destroyed;
        }

        /// <summary>
        /// Copies the whole game object of a component and returns the copy's matching component.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays)
            where T : Object
        {
            // worldPositionStays is ignored here; in Unity, a value of true adjusts the local
            // position so the copy keeps its world position.
            Component component = (Component)(Object)original;
            GameObject copy = Copy(component.gameObject);
            copy.transform.parent = parent;
            return (T)(Object)copy.components[component.gameObject.components.IndexOf(component)];
        }

        private static GameObject Copy(GameObject source)
        {
            GameObject copy = new GameObject(source.name);
            copy.components.Clear();
            copy.SetActive(source.activeSelf);
            foreach (Component part in source.components)
            {
                Component clone = (Component)part.MemberwiseClone();
                clone.gameObject = copy;
                if (clone is Transform transform)
                {
                    transform.parentField = null;
                    transform.children = new List<Transform>();
                }
                copy.components.Add(clone);
            }
            foreach (Transform child in source.transform.children)
                Copy(child.gameObject).transform.parent = copy.transform;
            // Copies of inactive objects are woken here too, whereas Unity wakes them only once
            // they are activated.
            foreach (MonoBehaviour behaviour in copy.components.OfType<MonoBehaviour>())
                Engine.Start(behaviour);
            return copy;
        }

        /// <summary>
        /// Runs OnDestroy on each behaviour of a game object and its children, then marks them
        /// destroyed; a component alone goes alone.
        /// </summary>
        public static void Destroy(Object target)
        {
            // Destruction happens at once here: OnDestroy runs and the objects compare equal to
            // null immediately, whereas Unity waits until the end of the current frame.
            List<Object> doomed = new List<Object>();
            GameObject gameObject = target as GameObject;
            if (gameObject != null) Collect(gameObject, doomed);
            else doomed.Add(target);
            foreach (Object item in doomed)
                if (item is MonoBehaviour behaviour && !behaviour.destroyed)
                    Engine.Call(behaviour, "OnDestroy");
            foreach (Object item in doomed) item.destroyed = true;
            if (!ReferenceEquals(gameObject, null)) gameObject.transform.parent = null;
        }

        private static void Collect(GameObject gameObject, List<Object> into)
        {
            into.Add(gameObject);
            into.AddRange(gameObject.components);
            foreach (Transform child in gameObject.transform.children)
                Collect(child.gameObject, into);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform transform = Array.IndexOf(components, typeof(RectTransform)) >= 0
                ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];

        public bool activeSelf => active;

        public bool activeInHierarchy =>
            active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        private Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs even when the game object is inactive, whereas Unity delays Awake on an
            // inactive object until it is activated.
            if (component is MonoBehaviour behaviour) Engine.Start(behaviour);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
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

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform at, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !at.gameObject.activeInHierarchy) return;
            found.AddRange(at.gameObject.components.OfType<T>());
            foreach (Transform child in at.children) Collect(child, includeInactive, found);
        }
    }

    public class Transform : Component
    {
        internal Transform parentField;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get => parentField;
            set
            {
                parentField?.children.Remove(this);
                parentField = value;
                value?.children.Add(this);
            }
        }

        /// <summary>
        /// Finds a live descendant by a path of names such as "a/b".
        /// </summary>
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.children.Find(child => child && child.name == part);
                if (at == null) return null;
            }
            return at;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class Sprite : Object
    {
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 up => new Vector2(0f, 1f);

        public static Vector2 right => new Vector2(1f, 0f);

        public static Vector2 operator +(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x + b.x, a.y + b.y);
        }

        public static Vector2 operator *(Vector2 a, float d)
        {
            return new Vector2(a.x * d, a.y * d);
        }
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

        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    /// <summary>
    /// The host holds keys for one frame at a time, so a key held is a key pressed this frame.
    /// </summary>
    public static class Input
    {
        private static HashSet<KeyCode> held = new HashSet<KeyCode>();

        internal static void Hold(KeyCode[] keys)
        {
            held = new HashSet<KeyCode>(keys);
        }

        public static bool GetKey(KeyCode key)
        {
            return held.Contains(key);
        }

        /// <summary>
        /// Here this is the same test as GetKey, whereas Unity gives true only in the frame the key
        /// went down, not while it stays held.
        /// </summary>
        public static bool GetKeyDown(KeyCode key)
        {
            return held.Contains(key);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float step)
        {
            time += step;
            deltaTime = step;
            frameCount++;
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; }
    }

    /// <summary>
    /// The host's side of the engine: behaviours wake when added and are updated frame by frame.
    /// </summary>
    public static class Engine
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        internal static void Start(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
            // Only Awake is called here, whereas Unity also calls OnEnable, and calls Start before
            // the first Update.
            Call(behaviour, "Awake");
        }

        /// <summary>
        /// Advances time by step, holds the keys down for this frame, and runs Update on every
        /// live, enabled behaviour of an active game object, in the order they were added.
        /// </summary>
        public static void RunFrame(float step, params KeyCode[] keys)
        {
            Time.Advance(step);
            Input.Hold(keys);
            behaviours.RemoveAll(behaviour => behaviour.destroyed);
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    Call(behaviour, "Update");
        }

        internal static void Call(MonoBehaviour behaviour, string method)
        {
            MethodInfo found = behaviour.GetType().GetMethod(method,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                Type.EmptyTypes, null);
            found?.Invoke(behaviour, null);
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class Button : MonoBehaviour
    {
        public bool interactable = true;
    }
}

namespace TMPro
{
    using UnityEngine.UI;

    public enum TextOverflowModes
    {
        Overflow
    }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public float fontSize = 36f;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;
    }
}
