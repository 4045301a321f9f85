// Stand-in for the Unity engine's core: objects, components, the camera, transforms and their
// math, time, the cursor and JSON copies of settings. Only what the mod and its host's part use;
// nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // As in Unity, == is overloaded and Equals is not.
    public class Object
    {
        // Every live GameObject, in all scenes.
        internal static readonly List<GameObject> Live = new List<GameObject>();

        private bool destroyed;

        /// <summary>
        /// Each component has its own name here, null unless set, while in Unity a component's name
        /// is its GameObject's name.
        /// </summary>
        public string name { get; set; }

        // A destroyed object equals null.
        public static bool operator ==(Object a, Object b) =>
            a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destruction takes effect at once here, while Unity delays it to the end of the current
        /// frame. A destroyed GameObject's components also stay in its list, only marked as
        /// destroyed.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                Live.Remove(go);
                go.components.ForEach(c => c.destroyed = true);
            }
        }

        /// <summary>
        /// Only a GameObject is accepted here, since the cast throws for a component, whereas Unity
        /// keeps a component's whole GameObject.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => ((GameObject)target).scene = 0;

        public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            new Il2CppArrayBase<T>(Live.Where(go => includeInactive || go.activeSelf)
                .SelectMany(go => go.components).OfType<T>().ToArray());
    }
#pragma warning restore CS0660, CS0661

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        // The handle of the scene that holds this object; 0 once it is kept across loads.
        internal int scene = SceneManager.ActiveHandle;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Live.Add(this);
        }

        public Transform transform { get; }

        public string tag { get; set; } = "Untagged";

        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = new Quaternion(0f, 0f, 0f, 1f);

        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);

        public Vector3 right => rotation * new Vector3(1f, 0f, 0f);
    }

    public class Camera : Behaviour
    {
        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main =>
            FindObjectsOfType<Camera>(false).FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        public float fieldOfView { get; set; } = 60f;

        public float orthographicSize { get; set; } = 5f;

        public bool orthographic { get; set; }

        /// <summary>
        /// Copies only the projection and the pose, while Unity's CopyFrom also copies the camera's
        /// other settings.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            orthographicSize = other.orthographicSize;
            orthographic = other.orthographic;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
        }
    }

    public class Canvas : Behaviour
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

        public float sqrMagnitude => x * x + y * y;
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;

        public float magnitude => MathF.Sqrt(sqrMagnitude);

        // Too short a vector normalizes to zero.
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        private const float Deg2Rad = MathF.PI / 180f;

        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        // As Unity: rotated about z, then x, then y; each angle in [0, 360).
        public Vector3 eulerAngles
        {
            get
            {
                float sinX = Mathf.Clamp(2f * (w * x - y * z), -1f, 1f);
                return new Vector3(
                    Degrees(MathF.Asin(sinX)),
                    Degrees(MathF.Atan2(2f * (x * z + w * y), 1f - 2f * (x * x + y * y))),
                    Degrees(MathF.Atan2(2f * (x * y + w * z), 1f - 2f * (x * x + z * z))));
            }
        }

        public static Quaternion Euler(float x, float y, float z) =>
            Axis(new Vector3(0f, 1f, 0f), y) * Axis(new Vector3(1f, 0f, 0f), x) * Axis(new Vector3(0f, 0f, 1f), z);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var axis = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(axis, v) * 2f;
            return v + t * q.w + Vector3.Cross(axis, t);
        }

        private static Quaternion Axis(Vector3 axis, float degrees)
        {
            float half = degrees * Deg2Rad / 2f;
            Vector3 v = axis * MathF.Sin(half);
            return new Quaternion(v.x, v.y, v.z, MathF.Cos(half));
        }

        private static float Degrees(float radians) => Mathf.Repeat(radians / Deg2Rad, 360f);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static bool Approximately(float a, float b) =>
            MathF.Abs(b - a) < MathF.Max(1e-6f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), float.Epsilon * 8f);

        // The value wrapped into [0, length).
        public static float Repeat(float value, float length)
        {
            float wrapped = value % length;
            wrapped = wrapped < 0f ? wrapped + length : wrapped;
            return wrapped < length ? wrapped : 0f;
        }

        // The shortest difference from current to target, in [-180, 180).
        public static float DeltaAngle(float current, float target)
        {
            // A difference of exactly 180 gives -180 here, while Unity's DeltaAngle gives 180.
            float delta = Repeat(target - current, 360f);
            return delta >= 180f ? delta - 360f : delta;
        }
    }

    public static class Time
    {
        public static float timeScale { get; set; } = 1f;

        // The host sets it each frame.
        public static float unscaledDeltaTime { get; set; }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined,
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }

        public static bool visible { get; set; } = true;
    }

    // Unity writes a component's serialized fields; here they are the public settable properties
    // that its own class declares.
    public static class JsonUtility
    {
        public static string ToJson(object obj) =>
            JsonSerializer.Serialize(Settings(obj).ToDictionary(p => p.Name, p => p.GetValue(obj)));

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            using JsonDocument document = JsonDocument.Parse(json);
            foreach (PropertyInfo property in Settings(objectToOverwrite))
            {
                if (document.RootElement.TryGetProperty(property.Name, out JsonElement value))
                {
                    property.SetValue(objectToOverwrite, value.Deserialize(property.PropertyType));
                }
            }
        }

        private static IEnumerable<PropertyInfo> Settings(object obj) =>
            obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(p => p.CanWrite);
    }
}
