// Stand-in for UnityEngine and Il2CppInterop (the game engine and its interop layer), which cannot be
// had here. It holds only what the mod, the other stand-ins and the game loop use: objects with a
// transform hierarchy, components, a clock, a floor plane at y = 0 for rays, and audio clips and
// sources that keep real samples and play them on the game clock.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppInterop.Runtime
{
    // Hands out the native pointers and instance ids that Il2Cpp objects carry.
    public static class Il2CppHandles
    {
        private static long _next = 0x1000;
        public static long Next() { return ++_next; }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public IntPtr Pointer { get; } = new IntPtr(Il2CppHandles.Next());

        public T TryCast<T>() where T : class
        {
            return this as T;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : struct
    {
        private readonly T[] _items;

        public Il2CppStructArray(int length) { _items = new T[length]; }

        public int Length { get { return _items.Length; } }

        public T this[int i] { get { return _items[i]; } set { _items[i] = value; } }
    }
}

namespace UnityEngine.SceneManagement
{
    // Loading a scene destroys every object of the old one but those kept across loads.
    public static class SceneManager
    {
        public static string ActiveScene { get; private set; } = "";

        public static event Action<string> sceneLoaded;

        /// <summary>
        /// Old objects are destroyed and sceneLoaded fires before the call returns. Unity finishes
        /// a LoadScene on the next frame and passes the handler a Scene and a load mode.
        /// </summary>
        public static void LoadScene(string name)
        {
            foreach (var go in GameObject.All.ToList())
                if (!go.KeepOnLoad && go.transform.parent == null) Object.Destroy(go);
            ActiveScene = name;
            sceneLoaded?.Invoke(name);
        }
    }
}

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        /// <summary>
        /// Both clocks move only by the step given, so realtimeSinceStartup stays equal to time; in
        /// Unity it follows the wall clock.
        /// </summary>
        public static void Advance(float dt)
        {
            time += dt;
            realtimeSinceStartup += dt;
        }
    }

    public class Object : Il2CppObjectBase
    {
        private static readonly List<KeyValuePair<float, Object>> _doomed = new List<KeyValuePair<float, Object>>();
        private readonly int _id = (int)Il2CppHandles.Next();
        internal bool Destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() { return _id; }

        // A destroyed object compares equal to null, as in Unity.
        private static bool Alive(Object o) { return (object)o != null && !o.Destroyed; }
        public static bool operator ==(Object a, Object b) { return Alive(a) ? Alive(b) && ReferenceEquals(a, b) : !Alive(b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return ReferenceEquals(this, o); }
        public override int GetHashCode() { return _id; }

        /// <summary>
        /// Destruction is immediate, so the object equals null right after the call, whereas Unity
        /// keeps it alive until the end of the current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!Alive(o)) return;
            o.OnDestroy();
        }

        public static void Destroy(Object o, float delay)
        {
            _doomed.Add(new KeyValuePair<float, Object>(Time.time + delay, o));
        }

        // The game loop calls this each frame to carry out delayed destroys.
        public static void DestroyDue()
        {
            for (int i = _doomed.Count - 1; i >= 0; i--)
            {
                if (Time.time < _doomed[i].Key) continue;
                var o = _doomed[i].Value;
                _doomed.RemoveAt(i);
                Destroy(o);
            }
        }

        internal virtual void OnDestroy() { Destroyed = true; }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.All.SelectMany(g => g.Components.OfType<T>()).ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        // The player's rig survives level loads.
        public bool KeepOnLoad;

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.gameObject = this;
            Components.Add(t);
            All.Add(this);
        }

        public Transform transform { get { return (Transform)Components[0]; } }

        /// <summary>
        /// No Awake or OnEnable runs on the new component, whereas Unity calls them as it is added.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.gameObject = this;
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            return Components.OfType<T>().FirstOrDefault(c => c != null);
        }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            All.Remove(this);
            foreach (var c in Components) c.Destroyed = true;
            foreach (var child in transform.Children.ToList()) Destroy(child.gameObject);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        /// <summary>
        /// includeInactive is ignored, since nothing here is ever inactive; every component in the
        /// subtree, this object's own included, is returned.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        {
            var list = new List<T>();
            Collect(transform, list);
            return list.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> list) where T : Component
        {
            list.AddRange(t.gameObject.Components.OfType<T>().Where(c => c != null));
            foreach (var child in t.Children) Collect(child, list);
        }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            if (gameObject != null) gameObject.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition); }
            set { localPosition = parent == null ? value : Vector3.Scale(Inverse(parent.lossyScale), Quaternion.Inverse(parent.rotation) * (value - parent.position)); }
        }

        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }

        public Vector3 lossyScale { get { return parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        private static Vector3 Inverse(Vector3 s) { return new Vector3(1f / s.x, 1f / s.y, 1f / s.z); }

        /// <summary>
        /// Only position and rotation are kept when worldPositionStays is true and localScale is
        /// left alone, whereas Unity also adjusts it so the world scale stays.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (parent != null) parent.Children.Remove(this);
            parent = p;
            if (p != null) p.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            position = pos;
            rotation = rot;
        }

        /// <summary>
        /// Only direct children with exactly that name match, whereas Unity's Find also takes a
        /// path with slashes.
        /// </summary>
        public Transform Find(string n) { return Children.FirstOrDefault(c => c.name == n); }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// The first Camera found is returned, with no check of tag or enabled, whereas Unity's
        /// main is the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main { get { return GameObject.All.SelectMany(g => g.Components.OfType<Camera>()).FirstOrDefault(); } }
    }

    /// <summary>
    /// Nothing integrates velocity or gravity, so a body stays where it is put unless code moves
    /// its transform, unlike a non-kinematic Unity body.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
    }

    // A box collider of local size Size around its transform.
    public class Collider : Component
    {
        public bool isTrigger;
        public Vector3 Size = Vector3.one;

        public Bounds bounds
        {
            get
            {
                Vector3 half = Vector3.Scale(Size, transform.lossyScale) * 0.5f;
                Quaternion r = transform.rotation;
                Vector3 ext = Vector3.zero;
                foreach (var axis in new[] { new Vector3(half.x, 0, 0), new Vector3(0, half.y, 0), new Vector3(0, 0, half.z) })
                {
                    Vector3 w = r * axis;
                    ext += new Vector3(Mathf.Abs(w.x), Mathf.Abs(w.y), Mathf.Abs(w.z));
                }
                return new Bounds { center = transform.position, extents = ext };
            }
        }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    // The only thing a ray can hit is the floor, the plane y = 0.
    public static class Physics
    {
        /// <summary>
        /// layerMask and query are ignored. The hit distance is origin.y divided by the ray's
        /// downward share, so from y = 2 at 45 degrees it is about 2.83.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hit = default;
            Vector3 d = direction.normalized;
            if (origin.y < 0f || d.y >= 0f) return false;
            float t = origin.y / -d.y;
            if (t > maxDistance) return false;
            hit = new RaycastHit { point = origin + d * t, distance = t };
            return true;
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask, QueryTriggerInteraction query)
        {
            Vector3 d = end - start;
            // Unity measures a linecast's distance from start. When start is below the floor, this
            // fallback casts from end back towards start, so the hit's distance counts from end.
            return Raycast(start, d, out hit, d.magnitude, layerMask, query) || (start.y < 0f && end.y >= 0f && Raycast(end, start - end, out hit, d.magnitude, layerMask, query));
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public static class AudioSettings
    {
        /// <summary>
        /// Fixed at 48000, whereas Unity reports the output device's rate.
        /// </summary>
        public static int outputSampleRate { get { return 48000; } }
    }

    public class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return samples / (float)frequency; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            for (int i = 0; i < data.Length && offsetSamples * channels + i < _data.Length; i++) data[i] = _data[offsetSamples * channels + i];
            return true;
        }

        internal float Sample(int frame, int channel) { return frame >= 0 && frame < samples ? _data[frame * channels + channel] : 0f; }
    }

    // Plays one clip at a time on the game clock.
    public class AudioSource : Behaviour
    {
        private float _start, _volume;
        public AudioClip clip { get; private set; }
        public float pitch = 1f;
        /// <summary>
        /// These are stored but read by nothing, so GetOutputData does not fade with distance as a
        /// 3D source would in Unity.
        /// </summary>
        public float spatialBlend, minDistance, maxDistance;
        public AudioRolloffMode rolloffMode;
        public bool playOnAwake = true;

        public bool isPlaying { get { return !Destroyed && clip != null && Time.time - _start < clip.length / Mathf.Max(0.01f, pitch); } }
        public float time { get { return isPlaying ? (Time.time - _start) * pitch : 0f; } }
        public int timeSamples { get { return isPlaying ? (int)(time * clip.frequency) : 0; } }

        /// <summary>
        /// The one-shot replaces whatever was playing and becomes clip. In Unity, PlayOneShot
        /// leaves clip as it was and lets one-shots overlap.
        /// </summary>
        public void PlayOneShot(AudioClip c, float volumeScale)
        {
            clip = c;
            _volume = volumeScale;
            _start = Time.time;
        }

        // The samples playing now: the last samples.Length frames up to the play position.
        public void GetOutputData(Il2CppStructArray<float> samples, int channel)
        {
            int end = timeSamples;
            for (int i = 0; i < samples.Length; i++)
                samples[i] = isPlaying ? clip.Sample(end - samples.Length + i, Math.Min(channel, clip.channels - 1)) * _volume : 0f;
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static int Min(int a, int b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Clamp(float v, float lo, float hi) { return v < lo ? lo : v > hi ? hi : v; }
        public static int Clamp(int v, int lo, int hi) { return v < lo ? lo : v > hi ? hi : v; }
        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
        public static int RoundToInt(float v) { return (int)Math.Round(v, MidpointRounding.ToEven); }
        public static float Round(float v) { return (float)Math.Round(v, MidpointRounding.ToEven); }
        public static float Abs(float v) { return Math.Abs(v); }
        public static float Pow(float a, float b) { return (float)Math.Pow(a, b); }
        public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator *(Vector2 a, float f) { return new Vector2(a.x * f, a.y * f); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
        public static Vector3 up { get { return new Vector3(0, 1, 0); } }
        public static Vector3 down { get { return new Vector3(0, -1, 0); } }
        public static Vector3 forward { get { return new Vector3(0, 0, 1); } }
        public static Vector3 right { get { return new Vector3(1, 0, 0); } }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.x * f, a.y * f, a.z * f); }
        public static Vector3 operator /(Vector3 a, float f) { return new Vector3(a.x / f, a.y / f, a.z / f); }

        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 n) { n = n.normalized; return v - n * Dot(v, n); }

        public static float Angle(Vector3 a, Vector3 b)
        {
            float d = a.magnitude * b.magnitude;
            return d < 1e-10f ? 0f : (float)(Math.Acos(Mathf.Clamp(Dot(a, b) / d, -1f, 1f)) * Mathf.Rad2Deg);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            axis = axis.normalized;
            double h = degrees * Mathf.Deg2Rad / 2;
            float s = (float)Math.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(h));
        }

        // Unity's order: z first, then x, then y.
        public static Quaternion Euler(float x, float y, float z)
        {
            return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        }

        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Vector3 a = from.normalized, b = to.normalized;
            Vector3 axis = Vector3.Cross(a, b);
            if (axis.sqrMagnitude < 1e-10f)
            {
                if (Vector3.Dot(a, b) > 0f) return identity;
                axis = Vector3.Cross(a, Mathf.Abs(a.x) < 0.9f ? Vector3.right : Vector3.up);
            }
            return AngleAxis(Vector3.Angle(a, b), axis);
        }

        public static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white { get { return new Color(1, 1, 1, 1); } }
        public static Color cyan { get { return new Color(0, 1, 1, 1); } }
        public static Color red { get { return new Color(1, 0, 0, 1); } }

        /// <summary>
        /// Components are compared exactly, whereas Unity's Color == goes through Vector4 and
        /// counts nearly equal colours as equal.
        /// </summary>
        public static bool operator ==(Color x, Color y) { return x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a; }
        public static bool operator !=(Color x, Color y) { return !(x == y); }
        public override bool Equals(object o) { return o is Color c && c == this; }
        public override int GetHashCode() { return HashCode.Combine(r, g, b, a); }

        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }

        public static Color HSVToRGB(float h, float s, float v)
        {
            float c = v * s, hp = (h % 1f) * 6f, x = c * (1f - Math.Abs(hp % 2f - 1f)), m = v - c;
            float r = 0, g = 0, b = 0;
            if (hp < 1) { r = c; g = x; } else if (hp < 2) { r = x; g = c; } else if (hp < 3) { g = c; b = x; }
            else if (hp < 4) { g = x; b = c; } else if (hp < 5) { r = x; b = c; } else { r = c; b = x; }
            return new Color(r + m, g + m, b + m, 1f);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "RGBA({0:0.00}, {1:0.00}, {2:0.00}, {3:0.00})", r, g, b, a);
        }
    }
}
