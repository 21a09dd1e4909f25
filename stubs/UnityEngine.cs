// Stand-in for the Unity engine, which can't be had here: only the members that the five mods,
// their tests and the example call, with plain behaviour. It renders, simulates and plays nothing.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// This class has no == override and Destroy does nothing here. A destroyed object therefore
    /// never compares equal to null, unlike in Unity.
    /// </summary>
    public class Object
    {
        public virtual string name { get; set; }

        // The stand-in holds no engine memory behind an object, so there is nothing to free.
        public static void Destroy(Object obj)
        {
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component
        {
            return (T)gameObject.components.Find(component => component is T);
        }

        // This object's components of type T and those of every object below it. The stand-in has
        // no inactive objects, so includeInactive changes nothing.
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            List<T> found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, List<T> found) where T : Component
        {
            foreach (Component component in node.gameObject.components)
            {
                if (component is T) found.Add((T)component);
            }
            for (int index = 0; index < node.childCount; index++)
            {
                Collect(node.GetChild(index), found);
            }
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 position => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
        public Quaternion rotation => parent == null ? localRotation : parent.rotation * localRotation;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        // With worldPositionStays the world pose is kept and the local one worked out anew under
        // the new parent; without it the local pose is kept.
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
            if (worldPositionStays && parent != null)
            {
                localPosition = parent.InverseTransformPoint(worldPosition);
                localRotation = Quaternion.Inverse(parent.rotation) * worldRotation;
            }
            else if (worldPositionStays)
            {
                localPosition = worldPosition;
                localRotation = worldRotation;
            }
        }

        // A child by name, or a path of names separated by '/'.
        public Transform Find(string path)
        {
            Transform node = this;
            foreach (string part in path.Split('/'))
            {
                node = node.children.Find(child => child.name == part);
                if (node == null) return null;
            }
            return node;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Light : Behaviour
    {
        public float intensity = 1f;
    }

    public class Camera : Behaviour
    {
        public float nearClipPlane = 0.3f;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private Material instance;

        // A copy of the array, as the engine gives; setting it replaces the renderer's materials.
        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }

        public Material sharedMaterial => materials.Length > 0 ? materials[0] : null;

        // The first access gives this renderer its own copy of its material, kept as its shared
        // material from then on, so other renderers of the original keep it unchanged.
        public Material material
        {
            get
            {
                if (instance == null || sharedMaterial != instance)
                {
                    instance = new Material(sharedMaterial);
                    instance.name = sharedMaterial.name + " (Instance)";
                    materials[0] = instance;
                }
                return instance;
            }
        }
    }

    /// <summary>
    /// SetOverrideTag below stores nothing in this stub, while Unity keeps the tag for GetTag to
    /// read back.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public int renderQueue = 2000;

        public Material(string name)
        {
            this.name = name;
        }

        public Material(Material source)
        {
            name = source.name;
            floats = new Dictionary<string, float>(source.floats);
            colors = new Dictionary<string, Color>(source.colors);
            keywords = new HashSet<string>(source.keywords);
            renderQueue = source.renderQueue;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public float GetFloat(string name) => floats.TryGetValue(name, out float value) ? value : 0f;
        public void SetFloat(string name, float value) => floats[name] = value;
        // Like the engine, an int property is kept as a float.
        public void SetInt(string name, int value) => SetFloat(name, value);
        public Color GetColor(string name) => colors.TryGetValue(name, out Color value) ? value : default(Color);
        public void SetColor(string name, Color value) => colors[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        // Render tags only steer a renderer, and the stand-in has none.
        public void SetOverrideTag(string tag, string value)
        {
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b) : this(r, g, b, 1f)
        {
        }

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black => new Color(0f, 0f, 0f, 1f);

        public static Color operator *(Color color, float scale) => new Color(color.r * scale, color.g * scale, color.b * scale, color.a * scale);
        /// <summary>
        /// In this stub, equality is exact on all four channels. Unity's Color == treats colours
        /// closer than a small epsilon as equal.
        /// </summary>
        public static bool operator ==(Color left, Color right) => left.r == right.r && left.g == right.g && left.b == right.b && left.a == right.a;
        public static bool operator !=(Color left, Color right) => !(left == right);
        public override bool Equals(object other) => other is Color && this == (Color)other;
        public override int GetHashCode() => r.GetHashCode() ^ g.GetHashCode() ^ b.GetHashCode() ^ a.GetHashCode();
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float magnitude => (float)Math.Sqrt(Dot(this, this));

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) => vector - planeNormal * (Dot(vector, planeNormal) / Dot(planeNormal, planeNormal));

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 vector, float scale) => new Vector3(vector.x * scale, vector.y * scale, vector.z * scale);

        public string ToString(string format)
        {
            return "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture) + ", " + z.ToString(format, CultureInfo.InvariantCulture) + ")";
        }
    }

    // The rotation maths is System.Numerics'; Euler angles are in degrees, applied z, then x, then y.
    public struct Quaternion
    {
        private readonly System.Numerics.Quaternion value;

        private Quaternion(System.Numerics.Quaternion value)
        {
            this.value = value;
        }

        public static Quaternion identity => new Quaternion(System.Numerics.Quaternion.Identity);

        public static Quaternion Euler(Vector3 euler)
        {
            const float radians = (float)(Math.PI / 180.0);
            return new Quaternion(System.Numerics.Quaternion.CreateFromYawPitchRoll(euler.y * radians, euler.x * radians, euler.z * radians));
        }

        public static Quaternion Inverse(Quaternion rotation) => new Quaternion(System.Numerics.Quaternion.Inverse(rotation.value));

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.value * b.value);

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            System.Numerics.Vector3 turned = System.Numerics.Vector3.Transform(new System.Numerics.Vector3(point.x, point.y, point.z), rotation.value);
            return new Vector3(turned.X, turned.Y, turned.Z);
        }
    }

    public static class Mathf
    {
        public static float Abs(float value) => Math.Abs(value);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float current, float target, float maxDelta) => Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        public static float Pow(float value, float power) => (float)Math.Pow(value, power);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard output here rather than to Unity's log.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }

    /// <summary>
    /// Unity advances time every frame by itself. Here it is a plain field that changes only when
    /// code sets it.
    /// </summary>
    public static class Time
    {
        // Seconds of game time; the host sets it.
        public static float time;
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        One = 1,
        OneMinusSrcAlpha = 10
    }

    public enum RenderQueue
    {
        Transparent = 3000
    }
}
