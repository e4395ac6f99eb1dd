// Stand-in for the Unity engine (UnityEngine), which can't be had outside the game: objects and
// components, transforms, math with Unity's conventions, the frame loop, input, GUI boxes, scenes,
// audio, meshes and renderers, and physics for a level that is a flat ground at height 0.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;

namespace UnityEngine {

public enum KeyCode {
    None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
    UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15
}

public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
public enum RigidbodyConstraints { None = 0, FreezeAll = 126 }
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public enum AudioRolloffMode { Logarithmic, Linear, Custom }

public struct Vector3 : IEquatable<Vector3> {
    public float x, y, z;

    public Vector3(float x, float y, float z) {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 zero => default;
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 down => new(0, -1, 0);
    public static Vector3 right => new(1, 0, 0);
    public static Vector3 forward => new(0, 0, 1);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    // Unity compares vectors approximately; Equals stays exact.
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
    public override bool Equals(object other) => other is Vector3 vector && Equals(vector);
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");

    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    public static Vector3 ClampMagnitude(Vector3 vector, float max) =>
        vector.sqrMagnitude > max * max ? vector.normalized * max : vector;
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Cross(Vector3 a, Vector3 b) =>
        new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
}

public struct Quaternion {
    public float x, y, z, w;

    public Quaternion(float x, float y, float z, float w) {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static Quaternion identity => new(0, 0, 0, 1);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v) {
        var axis = new Vector3(q.x, q.y, q.z);
        var t = 2f * Vector3.Cross(axis, v);
        return v + q.w * t + Vector3.Cross(axis, t);
    }

    /// Rotates z degrees around the z axis, then x around the x axis, then y around the y axis.
    public static Quaternion Euler(float x, float y, float z) =>
        Axis(new Vector3(0, 1, 0), y) * Axis(new Vector3(1, 0, 0), x) * Axis(new Vector3(0, 0, 1), z);

    private static Quaternion Axis(Vector3 axis, float degrees) {
        var half = degrees * Mathf.Deg2Rad / 2;
        var sin = MathF.Sin(half);
        return new(axis.x * sin, axis.y * sin, axis.z * sin, MathF.Cos(half));
    }

    /// The angles that Euler takes back, each in 0..360.
    public Vector3 eulerAngles {
        get {
            var sinPitch = -2 * (y * z - w * x);
            var pitch = MathF.Asin(Math.Clamp(sinPitch, -1f, 1f));
            float yaw, roll = 0;
            if (MathF.Abs(sinPitch) < 0.9999f) {
                yaw = MathF.Atan2(2 * (x * z + w * y), 1 - 2 * (x * x + y * y));
                roll = MathF.Atan2(2 * (x * y + w * z), 1 - 2 * (x * x + z * z));
            } else {
                yaw = MathF.Atan2(-2 * (x * z - w * y), 1 - 2 * (y * y + z * z));
            }
            return new(Wrap(pitch), Wrap(yaw), Wrap(roll));
        }
    }

    private static float Wrap(float radians) {
        var degrees = radians * Mathf.Rad2Deg % 360f;
        return degrees < 0 ? degrees + 360f : degrees;
    }

    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
    public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
    public static float Angle(Quaternion a, Quaternion b) =>
        MathF.Acos(MathF.Min(MathF.Abs(Dot(a, b)), 1f)) * 2f * Mathf.Rad2Deg;

    /// Faces along forward with no roll, up being the world's up.
    public static Quaternion LookRotation(Vector3 forward) {
        if (forward.sqrMagnitude < 1e-10f)
            return identity;
        var flat = MathF.Sqrt(forward.x * forward.x + forward.z * forward.z);
        return Euler(-MathF.Atan2(forward.y, flat) * Mathf.Rad2Deg, MathF.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 0);
    }

    public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));

    public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta) {
        var angle = Angle(from, to);
        return angle == 0 ? to : SlerpUnclamped(from, to, MathF.Min(1f, maxDegreesDelta / angle));
    }

    private static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t) {
        var dot = Dot(a, b);
        // The shorter way round.
        if (dot < 0) {
            b = new(-b.x, -b.y, -b.z, -b.w);
            dot = -dot;
        }
        float weightA = 1 - t, weightB = t;
        if (dot < 0.9995f) {
            var theta = MathF.Acos(dot);
            weightA = MathF.Sin(weightA * theta) / MathF.Sin(theta);
            weightB = MathF.Sin(t * theta) / MathF.Sin(theta);
        }
        var q = new Quaternion(a.x * weightA + b.x * weightB, a.y * weightA + b.y * weightB,
            a.z * weightA + b.z * weightB, a.w * weightA + b.w * weightB);
        var length = MathF.Sqrt(Dot(q, q));
        return new(q.x / length, q.y / length, q.z / length, q.w / length);
    }
}

public static class Mathf {
    public const float Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
    public static float Abs(float value) => MathF.Abs(value);
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0, 1);
    public static float Exp(float power) => MathF.Exp(power);
    public static float Sin(float radians) => MathF.Sin(radians);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static int RoundToInt(float value) => (int)MathF.Round(value);
    public static float MoveTowards(float current, float target, float maxDelta) =>
        MathF.Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;

    /// The shortest signed angle from current to target, in -180..180.
    public static float DeltaAngle(float current, float target) {
        var delta = (target - current) % 360f;
        if (delta < 0)
            delta += 360f;
        return delta > 180f ? delta - 360f : delta;
    }
}

public static class Random {
    private static readonly System.Random Source = new();
    public static float Range(float min, float max) => min + (float)Source.NextDouble() * (max - min);
    public static int Range(int min, int max) => max > min ? Source.Next(min, max) : min;
}

public struct Color {
    public float r, g, b, a;

    public Color(float r, float g, float b, float a = 1) {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }
}

public struct Rect {
    public float x, y, width, height;

    public Rect(float x, float y, float width, float height) {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
    }
}

public static class Time {
    /// <summary>
    /// deltaTime is always set equal to unscaledDeltaTime in this stub; there is no timeScale as in
    /// Unity.
    /// </summary>
    public static float deltaTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
    public static float unscaledTime { get; internal set; }
}

/// The keyboard. The host presses and releases keys between frames; a press reads as down in the
/// next frame only.
public static class Input {
    private static readonly HashSet<KeyCode> Held = new(), Pressed = new(), Down = new();
    public static bool GetKey(KeyCode key) => Held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

    public static void Press(KeyCode key) {
        if (Held.Add(key))
            Pressed.Add(key);
    }

    public static void Release(KeyCode key) => Held.Remove(key);

    internal static void NextFrame() {
        Down.Clear();
        Down.UnionWith(Pressed);
        Pressed.Clear();
    }
}

public static class GUI {
    /// The text of each box drawn in this frame's OnGUI.
    public static readonly List<string> Boxes = new();
    /// <summary>
    /// Only records the text for the host to print; unlike Unity's GUI.Box, nothing is drawn.
    /// </summary>
    public static void Box(Rect position, string text) => Boxes.Add(text);
}

public static class Screen {
    /// <summary>
    /// Fixed at 1920 by 1080 in this stub; Unity reports the real window size.
    /// </summary>
    public static int width => 1920;
    public static int height => 1080;
}

/// The host's frame loop as Unity runs it: Update, then LateUpdate, then OnGUI on the enabled
/// behaviours of active objects, found by name; objects destroyed in the frame go at its end.
public static class Engine {
    private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

    /// <summary>
    /// Each frame this stub sends only Update, LateUpdate and OnGUI. Unlike Unity, it never calls
    /// Start, FixedUpdate or OnEnable, and it has no physics step.
    /// </summary>
    public static void Frame(float deltaTime) {
        Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
        Time.unscaledTime += deltaTime;
        Input.NextFrame();
        Broadcast("Update");
        Broadcast("LateUpdate");
        GUI.Boxes.Clear();
        Broadcast("OnGUI");
        Object.DestroyPending();
    }

    private static void Broadcast(string message) {
        foreach (var target in GameObject.Live.ToArray().Where(item => item.activeInHierarchy)
                     .SelectMany(item => item.Components.ToArray()).OfType<Behaviour>())
            if (target.enabled && !target.Destroyed)
                Send(target, message);
    }

    internal static void Send(Component target, string message) {
        var key = (target.GetType(), message);
        if (!Messages.TryGetValue(key, out var method))
            Messages[key] = method = key.Item1.GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        try {
            method?.Invoke(target, null);
        } catch (TargetInvocationException error) {
            // Unity logs what a message throws and goes on with the frame.
            Console.WriteLine($"[Error  :Unity] {error.InnerException}");
        }
    }
}

public class Object : Il2CppSystem.Object {
    private static readonly List<Object> Doomed = new();
    internal bool Destroyed;

    public Object() : base(IntPtr.Zero) { }
    public Object(IntPtr pointer) : base(pointer) { }

    public string name { get; set; } = "";

    /// Deferred to the end of the frame, as in Unity.
    public static void Destroy(Object target) {
        if (target is not null && !Doomed.Contains(target))
            Doomed.Add(target);
    }

    public static void DontDestroyOnLoad(Object target) =>
        ((target as Component)?.gameObject ?? (GameObject)target).transform.root.gameObject.Kept = true;

    public static T[] FindObjectsOfType<T>() where T : Component =>
        GameObject.Live.Where(item => item.activeInHierarchy).SelectMany(item => item.Components.OfType<T>()).ToArray();

    internal static void DestroyPending() {
        while (Doomed.Count > 0) {
            var target = Doomed[0];
            Doomed.RemoveAt(0);
            if (!target.Destroyed)
                target.Remove();
        }
    }

    internal virtual void Remove() => Destroyed = true;

    // A destroyed object compares equal to null, as in Unity.
    private static bool IsNull(Object target) => target is null || target.Destroyed;
    public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => base.GetHashCode();
}

public sealed class GameObject : Object {
    internal static readonly List<GameObject> Live = new();
    private static readonly Material DefaultMaterial = new("Default-Material");
    internal readonly List<Component> Components = new();
    internal bool Kept;
    private bool _active = true;

    public GameObject(string name) {
        this.name = name;
        transform = new Transform(this);
        Live.Add(this);
    }

    public Transform transform { get; }
    public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    /// <summary>
    /// Sets the flag only; Unity would also send OnEnable or OnDisable to the object's behaviours.
    /// </summary>
    public void SetActive(bool value) => _active = value;

    public T AddComponent<T>() where T : Component {
        var type = typeof(T);
        // A plugin's own type exists in Il2Cpp only once registered, so adding it fails before that.
        if (type.Assembly != typeof(GameObject).Assembly && !ClassInjector.Registered.Contains(type))
            throw new InvalidOperationException($"{type.FullName} is not registered in Il2Cpp.");
        var pointer = type.GetConstructor(new[] { typeof(IntPtr) });
        var component = (T)(pointer != null ? pointer.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(type, true));
        component.gameObject = this;
        Components.Add(component);
        Engine.Send(component, "Awake");
        return component;
    }

    public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

    /// A primitive comes with its mesh, a renderer with the default material and its collider.
    public static GameObject CreatePrimitive(PrimitiveType type) {
        var shape = new GameObject(type.ToString());
        // Every primitive gets the same 24-vertex mesh, with every vertex at the origin, and a
        // plain Collider. Unity's primitives differ in shape and carry a matching collider type.
        shape.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), vertices = new Vector3[24] };
        shape.AddComponent<MeshRenderer>().sharedMaterials = new[] { DefaultMaterial };
        shape.AddComponent<Collider>();
        return shape;
    }

    internal override void Remove() {
        for (var index = transform.childCount - 1; index >= 0; index--)
            transform.GetChild(index).gameObject.Remove();
        foreach (var component in Components.ToArray())
            component.Remove();
        transform.SetParent(null, false);
        Live.Remove(this);
        base.Remove();
    }
}

public class Component : Object {
    public Component() { }
    public Component(IntPtr pointer) : base(pointer) { }

    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

    internal override void Remove() {
        Engine.Send(this, "OnDestroy");
        gameObject.Components.Remove(this);
        base.Remove();
    }
}

public class Behaviour : Component {
    public Behaviour() { }
    public Behaviour(IntPtr pointer) : base(pointer) { }
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour {
    public MonoBehaviour() { }
    public MonoBehaviour(IntPtr pointer) : base(pointer) { }
}

/// Local position, rotation and scale under a parent; the world values are composed from them.
public sealed class Transform : Component {
    private readonly List<Transform> _children = new();

    internal Transform(GameObject owner) => gameObject = owner;

    public Transform parent { get; private set; }
    public Transform root => parent == null ? this : parent.root;
    public int childCount => _children.Count;
    public Transform GetChild(int index) => _children[index];
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = new(1, 1, 1);
    public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
    public Vector3 eulerAngles => rotation.eulerAngles;

    public Vector3 position {
        get => parent == null ? localPosition : parent.TransformPoint(localPosition);
        set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
    }

    public Quaternion rotation {
        get => parent == null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }

    public Vector3 TransformPoint(Vector3 point) {
        var local = localPosition + localRotation * Vector3.Scale(localScale, point);
        return parent == null ? local : parent.TransformPoint(local);
    }

    public Vector3 InverseTransformPoint(Vector3 point) {
        var local = Quaternion.Inverse(localRotation) * ((parent == null ? point : parent.InverseTransformPoint(point)) - localPosition);
        return new(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) {
        this.position = position;
        this.rotation = rotation;
    }

    public void SetParent(Transform newParent, bool worldPositionStays) {
        var (worldPosition, worldRotation) = (position, rotation);
        parent?._children.Remove(this);
        parent = newParent;
        newParent?._children.Add(this);
        if (worldPositionStays)
            SetPositionAndRotation(worldPosition, worldRotation);
    }

    public bool IsChildOf(Transform other) => ReferenceEquals(this, other) || parent != null && parent.IsChildOf(other);
}

public sealed class Mesh : Object {
    public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
    public int vertexCount => vertices.Length;
}

public sealed class Material : Object {
    public Material(string name) => this.name = name;
    public Material(Material source) : this(source.name + " (Instance)") => color = source.color;
    public Color color { get; set; }
}

/// Per-renderer shader values. Nothing in this world sets any, so a block carries none.
public sealed class MaterialPropertyBlock { }

public class Renderer : Component {
    private Material[] _materials = Array.Empty<Material>();
    private bool _instanced;

    public bool enabled { get; set; } = true;

    public Material[] sharedMaterials {
        get => (Material[])_materials.Clone();
        set => _materials = (Material[])value.Clone();
    }

    /// Reading material gives this renderer its own copy of its first material, as in Unity.
    public Material material {
        get {
            if (!_instanced)
                _materials[0] = new Material(_materials[0]);
            _instanced = true;
            return _materials[0];
        }
    }

    /// <summary>
    /// Both do nothing here: SetPropertyBlock stores no values and GetPropertyBlock leaves the
    /// block as it is, whereas Unity keeps per-renderer values.
    /// </summary>
    public void GetPropertyBlock(MaterialPropertyBlock properties) { }
    public void SetPropertyBlock(MaterialPropertyBlock properties) { }
}

public sealed class MeshRenderer : Renderer { }

public sealed class SkinnedMeshRenderer : Renderer {
    public Mesh sharedMesh { get; set; }
    /// The mesh in its current pose; this rig has no bones, so the pose is the rest pose.
    public void BakeMesh(Mesh mesh) => mesh.vertices = (Vector3[])sharedMesh.vertices.Clone();
}

public sealed class MeshFilter : Component {
    public Mesh sharedMesh { get; set; }
}

public class Collider : Component {
    public bool enabled { get; set; } = true;
}

/// <summary>
/// Only holds constraints; unlike Unity's Rigidbody, this body is never simulated, so nothing moves
/// or falls because of it.
/// </summary>
public sealed class Rigidbody : Component {
    public RigidbodyConstraints constraints { get; set; }
}

public sealed class Camera : Behaviour {
    /// <summary>
    /// Returns the first enabled camera on an active object, whatever its tag; Unity's main is the
    /// first enabled camera tagged MainCamera.
    /// </summary>
    public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(camera => camera.enabled);
}

/// A capsule moved by Move; the ground stops it, and it is grounded while it stands there.
public sealed class CharacterController : Collider {
    public float height = 2, radius = 0.5f, stepOffset = 0.3f, slopeLimit = 45, minMoveDistance = 0.001f;
    public Vector3 center;
    public bool isGrounded { get; private set; }

    /// <summary>
    /// Only the ground at height 0 stops the capsule. radius, stepOffset, slopeLimit and
    /// minMoveDistance are ignored, and other colliders are passed through, unlike Unity. With
    /// height 2 and center 0, a move ending at y 0.5 puts the foot at -0.5, so the capsule is
    /// raised to y 1.
    /// </summary>
    public void Move(Vector3 motion) {
        var position = transform.position + motion;
        var foot = position.y + center.y - height / 2;
        isGrounded = foot <= 0;
        if (isGrounded)
            position.y -= foot;
        transform.position = position;
    }
}

public struct RaycastHit {
    public Vector3 point, normal;
    public float distance;
    public Collider collider;
}

/// The level is a flat ground at height 0, solid below it, and nothing else.
public static class Physics {
    public const int DefaultRaycastLayers = -5;
    private static Collider _ground;

    private static Collider Ground {
        get {
            if (_ground == null) {
                var ground = new GameObject("Ground");
                Object.DontDestroyOnLoad(ground);
                _ground = ground.AddComponent<Collider>();
            }
            return _ground;
        }
    }

    /// <summary>
    /// layerMask and query are ignored by every cast here; Unity filters hits by them.
    /// </summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query) =>
        SphereCast(origin, 0, direction, out _, maxDistance, layerMask, query);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask,
            QueryTriggerInteraction query) =>
        SphereCast(origin, 0, direction, out hit, maxDistance, layerMask, query);

    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance,
            int layerMask, QueryTriggerInteraction query) {
        hit = default;
        direction = direction.normalized;
        // A cast that starts touching the ground, or heads away from it, never meets it.
        if (origin.y <= radius || direction.y >= 0)
            return false;
        var distance = (origin.y - radius) / -direction.y;
        if (distance > maxDistance)
            return false;
        var center = origin + direction * distance;
        hit = new RaycastHit { point = new(center.x, 0, center.z), normal = Vector3.up, distance = distance, collider = Ground };
        return true;
    }

    /// <summary>
    /// Tests only against the ground: true when the capsule's lowest point is below 0. For example,
    /// start y 0.3 with radius 0.5 gives -0.2, so the result is true.
    /// </summary>
    public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction query) =>
        MathF.Min(start.y, end.y) - radius < 0;
}

public sealed class AudioClip : Object {
    private float[] _data;

    public int channels { get; private set; }
    public int frequency { get; private set; }
    public int samples => _data.Length / channels;
    public float length => (float)samples / frequency;

    /// <summary>
    /// stream is ignored in this stub.
    /// </summary>
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new() { name = name, _data = new float[lengthSamples * channels], channels = channels, frequency = frequency };

    public bool SetData(float[] data, int offsetSamples) {
        if (offsetSamples * channels + data.Length > _data.Length)
            return false;
        data.CopyTo(_data, offsetSamples * channels);
        return true;
    }

    public bool GetData(float[] data, int offsetSamples) {
        Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
        return true;
    }
}

public sealed class AudioSource : Behaviour {
    public bool playOnAwake = true;
    public float spatialBlend, minDistance = 1, maxDistance = 500, dopplerLevel = 1;
    public AudioRolloffMode rolloffMode;
    private float _until;

    /// The speaker: told of each sound that starts, and (with no clip) of each one cut short.
    public static event Action<AudioSource, AudioClip> Speaker;

    /// <summary>
    /// Makes no sound here: the clip is handed to Speaker, and _until records when it would end so
    /// Stop can tell whether it cut one short. The spatial settings above are unused.
    /// </summary>
    public void PlayOneShot(AudioClip clip) {
        _until = Time.unscaledTime + clip.length;
        Speaker?.Invoke(this, clip);
    }

    public void Stop() {
        if (Time.unscaledTime < _until)
            Speaker?.Invoke(this, null);
        _until = 0;
    }
}
}

namespace UnityEngine.SceneManagement {

public struct Scene {
    public int handle { get; internal set; }
}

public static class SceneManager {
    private static int _handle = 1;

    public static Scene GetActiveScene() => new() { handle = _handle };

    /// The new scene gets a new handle, and every object that DontDestroyOnLoad didn't keep goes.
    public static void LoadScene(string sceneName) {
        // Unlike Unity, which finishes a load in the next frame, the old objects go at once, with
        // their OnDestroy run here. sceneName is ignored, so every load gives the same empty
        // scene.
        _handle++;
        foreach (var root in GameObject.Live.Where(item => item.transform.parent == null && !item.Kept).ToArray())
            Object.Destroy(root);
        Object.DestroyPending();
    }
}
}
