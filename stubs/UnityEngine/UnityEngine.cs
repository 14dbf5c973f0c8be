// Stand-in for UnityEngine, the game engine: plain objects that hold what is set on them.
// Nothing renders, plays or simulates; the values set are the result.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        // Every live object, so that Resources.FindObjectsOfTypeAll can return them.
        internal static readonly List<Object> Live = new List<Object>();
        private bool _destroyed;

        public string name { get; set; } = "";

        public Object() => Live.Add(this);

        /// <summary>
        /// Destruction takes effect at once here, so the object compares equal to null straight
        /// away; Unity defers Destroy until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) Destroy(child.gameObject);
                foreach (var component in go.components.ToList()) Destroy(component);
            }
            if (obj is Component c) c.gameObject.components.Remove(c);
            obj._destroyed = true;
            Live.Remove(obj);
        }

        /// <summary>
        /// This does nothing here; Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a is { _destroyed: false } ? a : null, b is { _destroyed: false } ? b : null);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => base.Equals(other);

        public override int GetHashCode() => base.GetHashCode();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// includeInactive is ignored because nothing here can be inactive; Unity leaves out
        /// inactive objects unless it is true.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>(GetComponents<T>());
            foreach (var child in transform.children) found.AddRange(child.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                value?.children.Add(this);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }

    public class Animator : Behaviour { }

    public enum LightType { Spot, Directional, Point }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public class AudioClip : Object
    {
        public float length { get; private set; }

        /// <summary>
        /// Only the name and length are kept, and channels and stream are ignored with no sample
        /// data stored. A clip made by Unity holds its channel count and sample buffer.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    public class AudioSource : Behaviour
    {
        /// <summary>
        /// This starts at 1, fully 3D; a new Unity AudioSource starts at 0, fully 2D.
        /// </summary>
        public float spatialBlend { get; set; } = 1f;
        public float volume { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }

        // There is no sound device: the clip last played is kept instead.
        public AudioClip lastPlayed { get; private set; }

        public void PlayOneShot(AudioClip clip) => lastPlayed = clip;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color cyan => new Color(0f, 1f, 1f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public override string ToString() => $"RGBA({r:F2}, {g:F2}, {b:F2}, {a:F2})";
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        /// <summary>
        /// Components are compared exactly; Unity's == treats vectors that are a tiny distance
        /// apart as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;

        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object other) => other is Vector3 v && this == v;

        public override int GetHashCode() => HashCode.Combine(x, y, z);

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    // The host advances frameCount and time each frame.
    public static class Time
    {
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// frameCount and time are read-only in Unity; here they have setters so the host can step
        /// frames.
        /// </summary>
        public static int frameCount { get; set; }
        public static float time { get; set; }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; }
        public float priority { get; set; }
        public VolumeProfile profile { get; set; }
    }

    public class VolumeProfile : ScriptableObject
    {
        private readonly List<VolumeComponent> _components = new List<VolumeComponent>();

        public bool Has<T>() where T : VolumeComponent => _components.OfType<T>().Any();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = _components.OfType<T>().FirstOrDefault();
            return component != null;
        }

        /// <summary>
        /// overrides is ignored, and a second component of the same type is simply added. In Unity,
        /// Add throws when the profile already has that type, and overrides sets every parameter's
        /// override state.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            var component = CreateInstance<T>();
            _components.Add(component);
            return component;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public class VolumeParameter<T>
    {
        public T value { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> saturation = new VolumeParameter<float>();
        public VolumeParameter<float> contrast = new VolumeParameter<float>();
        public VolumeParameter<float> postExposure = new VolumeParameter<float>();
        public VolumeParameter<Color> colorFilter = new VolumeParameter<Color> { value = Color.white };
    }

    public class Bloom : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>();
        public VolumeParameter<float> threshold = new VolumeParameter<float>();
        public VolumeParameter<float> scatter = new VolumeParameter<float>();
        public VolumeParameter<Color> tint = new VolumeParameter<Color>();
    }

    public class Vignette : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>();
        public VolumeParameter<float> smoothness = new VolumeParameter<float>();
        public VolumeParameter<Color> color = new VolumeParameter<Color>();
    }

    public class ChromaticAberration : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>();
    }
}
