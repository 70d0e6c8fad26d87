// Stand-in for Unity (UnityEngine and its AI, Audio, Rendering and Networking modules): the
// members the plug-in and the other stand-ins call, doing their plain work without an engine,
// a renderer or a sound device. StandIn.Engine.Step runs the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float magnitude => Mathf.Sqrt(x * x + y * y);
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
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);

        public Vector3 normalized
        {
            get
            {
                float m = magnitude;
                return m > 1e-5f ? this / m : zero;
            }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            Vector3 d = target - current;
            float m = d.magnitude;
            return m <= maxDistanceDelta || m == 0f ? target : current + d / m * maxDistanceDelta;
        }

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float s = Dot(planeNormal, planeNormal);
            return s < 1e-12f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / s);
        }

        public static float Angle(Vector3 from, Vector3 to)
        {
            float d = Mathf.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            return d < 1e-15f ? 0f : Mathf.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    /// <summary>Rotations as Unity keeps them: Euler angles apply Z, then X, then Y.</summary>
    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float h = angle * Mathf.Deg2Rad * 0.5f;
            Vector3 a = axis.normalized * Mathf.Sin(h);
            return new Quaternion(a.x, a.y, a.z, Mathf.Cos(h));
        }

        public static Quaternion Euler(float x, float y, float z)
        {
            return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        }

        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        public Vector3 eulerAngles
        {
            get
            {
                Vector3 f = this * Vector3.forward, r = this * Vector3.right, u = this * Vector3.up;
                float ex = Mathf.Asin(Mathf.Clamp(-f.y, -1f, 1f));
                // Looking straight up or down leaves Y and Z on one axis: Z is taken as 0.
                bool gimbal = Mathf.Abs(f.y) > 0.9999f;
                float ey = gimbal ? Mathf.Atan2(-r.z, r.x) : Mathf.Atan2(f.x, f.z);
                float ez = gimbal ? 0f : Mathf.Atan2(r.y, u.y);
                return new Vector3(Wrap(ex * Mathf.Rad2Deg), Wrap(ey * Mathf.Rad2Deg), Wrap(ez * Mathf.Rad2Deg));
            }
        }

        static float Wrap(float a) => (a % 360f + 360f) % 360f;

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static float Angle(Quaternion a, Quaternion b)
        {
            return Mathf.Acos(Mathf.Min(Mathf.Abs(Dot(a, b)), 1f)) * 2f * Mathf.Rad2Deg;
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude < 1e-10f) return identity;
            Vector3 r = Vector3.Cross(upwards, f).normalized;
            if (r.sqrMagnitude < 1e-10f) r = Vector3.Cross(Mathf.Abs(f.x) < 0.9f ? Vector3.right : Vector3.forward, f).normalized;
            Vector3 u = Vector3.Cross(f, r);
            // The rotation whose matrix columns are right, up and forward.
            float t = r.x + u.y + f.z, s;
            if (t > 0f)
            {
                s = Mathf.Sqrt(t + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                s = Mathf.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                s = Mathf.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            s = Mathf.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / s, (f.y + u.z) / s, 0.25f * s, (r.y - u.x) / s);
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float d = Dot(a, b);
            if (d < 0f)
            {
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
                d = -d;
            }
            float wa = 1f - t, wb = t;
            if (d < 0.9995f)
            {
                float th = Mathf.Acos(d), sn = Mathf.Sin(th);
                wa = Mathf.Sin(wa * th) / sn;
                wb = Mathf.Sin(wb * th) / sn;
            }
            Quaternion q = new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
            float n = Mathf.Sqrt(Dot(q, q));
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float angle = Angle(from, to);
            // Slerp clamps its t to 0..1, so a negative maxDegreesDelta leaves the result at from,
            // whereas Unity's RotateTowards uses an unclamped slerp there and turns away from to.
            return angle == 0f ? to : Slerp(from, to, maxDegreesDelta / angle);
        }
    }

    /// <summary>Unity's column-vector matrix over System.Numerics' row-vector one.</summary>
    public struct Matrix4x4
    {
        internal System.Numerics.Matrix4x4 m;

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4 { m = b.m * a.m };
    }

    public struct BoneWeight
    {
        public int boneIndex0;
        public float weight0;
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

        public static Color white => new Color(1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Rad2Deg = 180f / PI;
        public const float Deg2Rad = PI / 180f;

        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Asin(float f) => (float)Math.Asin(f);
        public static float Acos(float f) => (float)Math.Acos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Exp(float f) => (float)Math.Exp(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return Math.Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;
        }

        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
        }
    }

    public static class Random
    {
        static readonly System.Random _rng = new System.Random();

        /// <summary>Both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (float)_rng.NextDouble() * (maxInclusive - minInclusive);
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            return maxExclusive <= minInclusive ? minInclusive : _rng.Next(minInclusive, maxExclusive);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class Object
    {
        [NonSerialized] internal bool destroyed;
        string _name = "";

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!Alive(a) && !Alive(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static void Destroy(Object obj) => StandIn.Engine.Destroy(obj);

        /// <summary>The stand-in has one scene that is never unloaded, so everything stays.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T Instantiate<T>(T original) where T : Object => (T)StandIn.Engine.Clone(original);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            return GameObject.All.Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<T>().Concat(new[] { g }.OfType<T>())).ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            Attach(new Transform());
            All.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            active = value;
            // Only Awake is sent, and only to behaviours that never had it; Unity also sends
            // OnEnable to each enabled behaviour when its object becomes active and OnDisable when
            // it goes inactive, and this stub sends neither.
            if (!was && activeInHierarchy) StandIn.Engine.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component
        {
            T c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            // Awake is the only message sent here; Unity also sends OnEnable right after Awake
            // when the component is enabled and its object is active.
            if (activeInHierarchy) StandIn.Engine.Awake(c);
            return c;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is Behaviour b) StandIn.Engine.Behaviours.Add(b);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>().Concat(transform.children.SelectMany(
                c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        public T GetComponentInParent<T>()
        {
            T c = GetComponent<T>();
            return c != null || transform.parent == null ? c : transform.parent.gameObject.GetComponentInParent<T>();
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

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? v : _parent.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Quaternion q = localRotation;
                Vector3 s = localScale, p = localPosition;
                System.Numerics.Matrix4x4 local = System.Numerics.Matrix4x4.CreateScale(s.x, s.y, s.z)
                    * System.Numerics.Matrix4x4.CreateFromQuaternion(new System.Numerics.Quaternion(q.x, q.y, q.z, q.w))
                    * System.Numerics.Matrix4x4.CreateTranslation(p.x, p.y, p.z);
                return new Matrix4x4 { m = _parent == null ? local : local * _parent.localToWorldMatrix.m };
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                System.Numerics.Matrix4x4.Invert(localToWorldMatrix.m, out System.Numerics.Matrix4x4 inverse);
                return new Matrix4x4 { m = inverse };
            }
        }

        /// <summary>
        /// Only direct children are searched, by exact name; Unity's Transform.Find also takes a
        /// slash-separated path such as "arm/hand" and walks it down the hierarchy.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        [NonSerialized] internal bool awoken, started;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        /// <summary>Runs to the first yield now and one step a frame after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Whatever the routine yields, null or not, means wait one frame; Unity honours yield
            // instructions such as WaitForSeconds or a yielded Coroutine, which this stub treats
            // like null.
            if (routine.MoveNext()) coroutines.Add(routine);
            return new Coroutine();
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    /// <summary>No physics: a move goes where it is told.</summary>
    public sealed class CharacterController : Collider
    {
        public void Move(Vector3 motion) => transform.position += motion;
    }

    public sealed class Camera : Behaviour
    {
    }

    public sealed class Mesh : Object
    {
        readonly List<int[]> _triangles = new List<int[]>();
        /// <summary>
        /// These are fields, so reading vertices, normals or uv gives the mesh's own array, whereas
        /// Unity's Mesh properties return a copy each time; writing into the array here changes
        /// this mesh at once.
        /// </summary>
        public Vector3[] vertices, normals;
        public Vector2[] uv;
        public BoneWeight[] boneWeights;
        public Matrix4x4[] bindposes;

        public int subMeshCount
        {
            get => _triangles.Count;
            set
            {
                while (_triangles.Count < value) _triangles.Add(new int[0]);
                _triangles.RemoveRange(value, _triangles.Count - value);
            }
        }

        public void SetTriangles(int[] triangles, int submesh) => _triangles[submesh] = triangles;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        /// <summary>
        /// Reading sharedMaterials gives the renderer's own array, whereas Unity returns a copy, so
        /// writing one element changes the renderer here but would not in Unity.
        /// </summary>
        public Material[] sharedMaterials = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
    }

    /// <summary>Shaders are names with property sets; Find knows those the host registered.</summary>
    public sealed class Shader : Object
    {
        internal static readonly Dictionary<string, Shader> Registered = new Dictionary<string, Shader>();
        internal HashSet<string> properties;

        public static Shader Find(string name) => Registered.TryGetValue(name, out Shader s) ? s : null;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _values;
        public string[] shaderKeywords = new string[0];

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            _values = new Dictionary<string, object>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            shaderKeywords = source.shaderKeywords;
            _values = new Dictionary<string, object>(source._values);
        }

        public Shader shader { get; }

        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetFloat(string name, float value) => _values[name] = value;
        public Texture GetTexture(string name) => _values.TryGetValue(name, out object v) ? v as Texture : null;
        public Color GetColor(string name) => _values.TryGetValue(name, out object v) ? (Color)v : default;
        public void DisableKeyword(string keyword) => shaderKeywords = shaderKeywords.Where(k => k != keyword).ToArray();
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear,
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int anisoLevel;
    }

    public sealed class Texture2D : Texture
    {
        internal byte[] pixels;

        /// <summary>
        /// textureFormat and mipChain are ignored: every texture keeps four bytes a pixel and has
        /// no mip levels, whereas Unity honours both.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 4];
        }

        public static Texture2D whiteTexture { get; } = Flat(255);
        public static Texture2D grayTexture { get; } = Flat(128);

        static Texture2D Flat(byte level)
        {
            Texture2D t = new Texture2D(4, 4);
            for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = (i & 3) == 3 ? (byte)255 : level;
            return t;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPEG into the texture, which takes the image's size.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            try
            {
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                tex.width = image.Width;
                tex.height = image.Height;
                tex.pixels = image.Data;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public enum AudioType
    {
        MPEG = 13,
        OGGVORBIS = 14,
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
    }

    public sealed class AudioClip : Object
    {
        float[] _data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("Length, channels and frequency of a created clip must be larger than 0");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[lengthSamples * channels],
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            Array.Copy(data, 0, _data, at, Math.Min(data.Length, _data.Length - at));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            Array.Copy(_data, at, data, 0, Math.Min(data.Length, _data.Length - at));
            return true;
        }
    }

    /// <summary>Plays nothing aloud; it keeps what it was asked to play.</summary>
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public float pitch = 1f, volume = 1f, time, spatialBlend, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        [NonSerialized] public readonly List<AudioClip> played = new List<AudioClip>();
        bool _playing;
        float _startedAt;

        public bool isPlaying => _playing && clip != null
            && (loop || Time.time < _startedAt + clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));

        public void Play()
        {
            _playing = true;
            _startedAt = Time.time;
            played.Add(clip);
        }

        public void Stop() => _playing = false;
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => played.Add(clip);
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine.AI
{
    /// <summary>No navigation mesh: the agent walks straight at its destination, facing its way.</summary>
    public sealed class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f, radius = 0.5f, height = 2f;

        public Vector3 destination { get; private set; }
        public bool hasPath { get; private set; }
        public bool isOnNavMesh => enabled;

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            // This always succeeds; Unity's SetDestination returns false when the agent is not
            // placed on a navigation mesh.
            hasPath = true;
            return true;
        }

        public void ResetPath() => hasPath = false;

        void Update()
        {
            if (!hasPath) return;
            Vector3 from = transform.position;
            Vector3 to = Vector3.MoveTowards(from, destination, speed * Time.deltaTime);
            Vector3 way = to - from;
            way.y = 0f;
            // The agent faces its way at once; a Unity agent turns at its angular speed and also
            // speeds up and slows down by its acceleration and stopping distance, none of which
            // this stub has.
            if (way.sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(way);
            transform.position = to;
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;

        internal static void BeginCamera(Camera camera) => beginCameraRendering?.Invoke(default, camera);
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        public bool streamAudio, compressed;
        internal AudioClip clip;

        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).clip;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, audioType) { downloadHandler = new DownloadHandlerAudioClip() };
        }
    }

    /// <summary>Reads file URIs only, and decodes .ogg with NVorbis and .mp3 with NLayer.</summary>
    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        readonly string _uri;
        readonly AudioType _type;

        internal UnityWebRequest(string uri, AudioType type)
        {
            _uri = uri;
            _type = type;
        }

        public DownloadHandler downloadHandler { get; set; }
        public bool isDone { get; private set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>
        /// The whole read and decode happens inside this call, so isDone is already true when it
        /// returns; Unity's SendWebRequest only starts the work, returns an asynchronous operation
        /// and finishes on a later frame.
        /// </summary>
        public void SendWebRequest()
        {
            try
            {
                string path = new Uri(_uri).LocalPath;
                float[] data;
                int channels, rate;
                if (_type == AudioType.OGGVORBIS)
                {
                    using (NVorbis.VorbisReader r = new NVorbis.VorbisReader(path))
                    {
                        channels = r.Channels;
                        rate = r.SampleRate;
                        data = ReadAll(r.ReadSamples);
                    }
                }
                else
                {
                    using (NLayer.MpegFile r = new NLayer.MpegFile(path))
                    {
                        channels = r.Channels;
                        rate = r.SampleRate;
                        data = ReadAll(r.ReadSamples);
                    }
                }
                AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), data.Length / channels, channels, rate, false);
                clip.SetData(data, 0);
                ((DownloadHandlerAudioClip)downloadHandler).clip = clip;
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = e is IOException ? Result.ConnectionError : Result.DataProcessingError;
                error = e.Message;
            }
            isDone = true;
        }

        static float[] ReadAll(Func<float[], int, int, int> read)
        {
            List<float> all = new List<float>();
            float[] buffer = new float[4096];
            for (int n; (n = read(buffer, 0, buffer.Length)) > 0;)
                all.AddRange(buffer.Take(n));
            return all.ToArray();
        }

        public void Dispose()
        {
        }
    }
}

namespace StandIn
{
    using System.Reflection;
    using System.Runtime.ExceptionServices;
    using UnityEngine;
    using UnityEngine.Rendering;
    using Object = UnityEngine.Object;

    /// <summary>
    /// The stand-in's own entry, what the Unity player does between frames: the host's part calls
    /// Step to run one frame.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        static readonly List<Object> _doomed = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Makes a shader that Shader.Find answers, with the properties it has.</summary>
        public static void AddShader(string name, params string[] properties)
        {
            Shader.Registered[name] = new Shader { name = name, properties = new HashSet<string>(properties) };
        }

        /// <summary>
        /// One frame: Start for behaviours that have not started, then Update, coroutines and
        /// LateUpdate, then each camera's beginCameraRendering, then the end of what was destroyed.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Behaviour[] live = Behaviours.ToArray();
            foreach (Behaviour b in live.Where(b => b.isActiveAndEnabled && !b.started))
            {
                b.started = true;
                Call(b, "Start");
            }
            foreach (Behaviour b in live.Where(b => b.started && b.isActiveAndEnabled))
                Call(b, "Update");
            // A coroutine on an inactive object is only paused here and goes on once the object is
            // active again; Unity stops a behaviour's coroutines when its object is deactivated,
            // so they never resume.
            foreach (MonoBehaviour m in live.OfType<MonoBehaviour>().Where(m => m.gameObject.activeInHierarchy))
                m.coroutines.RemoveAll(c => !c.MoveNext());
            foreach (Behaviour b in live.Where(b => b.started && b.isActiveAndEnabled))
                Call(b, "LateUpdate");
            foreach (Camera c in Object.FindObjectsOfType<Camera>().Where(c => c.enabled))
                RenderPipelineManager.BeginCamera(c);
            while (_doomed.Count > 0)
            {
                Object[] doomed = _doomed.ToArray();
                _doomed.Clear();
                foreach (Object o in doomed) End(o);
            }
        }

        static void Call(Behaviour b, string method)
        {
            if (!_methods.TryGetValue((b.GetType(), method), out MethodInfo m))
            {
                for (Type t = b.GetType(); m == null && t != typeof(Behaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _methods[(b.GetType(), method)] = m;
            }
            try
            {
                m?.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        internal static void Awake(Component c)
        {
            if (!(c is Behaviour b) || b.awoken) return;
            b.awoken = true;
            Call(b, "Awake");
        }

        internal static void AwakeTree(GameObject g)
        {
            foreach (Component c in g.GetComponentsInChildren<Component>()) Awake(c);
        }

        /// <summary>Ended at the end of the frame, as in Unity.</summary>
        internal static void Destroy(Object o)
        {
            if (o && !_doomed.Contains(o)) _doomed.Add(o);
        }

        static void End(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (Transform child in g.transform) End(child.gameObject);
                foreach (Component c in g.components.ToArray()) End(c);
                g.transform.SetParent(null, false);
                GameObject.All.Remove(g);
            }
            else if (o is Component c)
            {
                if (c is Behaviour b)
                {
                    if (b.awoken) Call(b, "OnDestroy");
                    Behaviours.Remove(b);
                }
                if (!(c is Transform)) c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }

        /// <summary>
        /// Copies the whole tree: new components (their field initialisers run), public and
        /// [SerializeField] fields copied (every field of the engine's own components), references
        /// into the tree pointed at the copy's, assets shared; then Awake.
        /// </summary>
        internal static Object Clone(Object original)
        {
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, null, map);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (!(pair.Key is Component from) || from is Transform) continue;
                for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance
                        | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (!f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))
                            || !typeof(MonoBehaviour).IsAssignableFrom(t)))
                            f.SetValue(pair.Value, Map(f.GetValue(from), map));
                    }
                }
            }
            if (copy.activeInHierarchy) AwakeTree(copy);
            return map[original];
        }

        static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject g = new GameObject(source.name) { active = source.active };
            Transform t = g.transform;
            t.SetParent(parent, false);
            t.localPosition = source.transform.localPosition;
            t.localRotation = source.transform.localRotation;
            t.localScale = source.transform.localScale;
            map[source] = g;
            map[source.transform] = t;
            foreach (Component c in source.components.Where(c => !(c is Transform)))
            {
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                g.Attach(n);
                map[c] = n;
            }
            foreach (Transform child in source.transform) CopyTree(child.gameObject, t, map);
            return g;
        }

        /// <summary>
        /// Lists, arrays other than Object[] and values of plain serializable classes come back as
        /// the same reference, so the clone and the original share them; Unity's Instantiate gives
        /// the clone its own copies, and it also remaps object references held in lists, which this
        /// method does only for arrays.
        /// </summary>
        static object Map(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object copy) ? copy : o;
            if (!(value is Object[] array)) return value;
            Object[] mapped = (Object[])Array.CreateInstance(array.GetType().GetElementType(), array.Length);
            for (int i = 0; i < array.Length; i++) mapped[i] = (Object)Map(array[i], map);
            return mapped;
        }
    }
}
