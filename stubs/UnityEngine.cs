// Stand-in for the Unity engine (UnityEngine with its EventSystems, InputSystem and UI parts, TMPro and
// Unity.Collections), which can't run here. Objects clone, destroy and compare to null as in the engine;
// Engine.Frame() runs one frame: it advances Time, starts new behaviours, handles what the network
// brought and steps every running coroutine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<GameObject> live = new();
        private bool destroyed;
        public string name;

        private static bool Alive(Object o) => o is not null && !o.destroyed;
        // A destroyed object equals null, as in the engine.
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        /// <summary>
        /// Equals compares references here, so a destroyed object is not Equals(null), unlike
        /// Unity, whose Equals follows the same null rule as ==.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            // Clones are shallow member copies that get no Awake, whereas Unity copies serialized
            // values, lists included, and calls Awake on the new components.
            var copy = new GameObject(original.name);
            foreach (var c in original.components.Where(c => c is not Transform))
            {
                var clone = (Component)c.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            copy.transform.position = position;
            copy.transform.SetParent(parent, true);
            return copy;
        }

        /// <summary>
        /// Destruction and OnDestroy happen at once in this stub, while Unity destroys the object
        /// only after the current frame's updates.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject g)
            {
                foreach (var c in g.components.ToList()) Destroy(c);
                live.Remove(g);
            }
            else if (obj is Component c) c.gameObject?.components.Remove(c);
            obj.destroyed = true;
            (obj as MonoBehaviour)?.Call("OnDestroy");
        }

        public static T FindObjectOfType<T>() where T : Object => live.SelectMany(g => g.components).OfType<T>().FirstOrDefault();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)components[0];
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            (c as MonoBehaviour)?.Call("Awake");
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Transform parent { get; private set; }
        public void SetParent(Transform p, bool worldPositionStays) => parent = p;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        // As in the engine, the routine runs at once up to its first yield.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this, routine = routine };
            if (c.Step()) Engine.running.Add(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine) => routine.stopped = true;

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool stopped;
        internal float resumeAt;

        // Runs to the next yield; false once the routine has ended, was stopped or lost its owner.
        internal bool Step()
        {
            if (stopped || owner == null || !routine.MoveNext()) return false;
            resumeAt = routine.Current is WaitForSecondsRealtime w ? Time.realtimeSinceStartup + w.seconds : 0f;
            return true;
        }
    }

    public static class Engine
    {
        internal static readonly List<Coroutine> running = new();

        public static void Frame()
        {
            Time.Advance();
            // Start runs for every behaviour not yet started, enabled or not, while Unity calls
            // Start only once a behaviour is enabled.
            foreach (var m in Object.live.ToList().SelectMany(g => g.components.ToList()).OfType<MonoBehaviour>().Where(m => !m.started))
            {
                m.started = true;
                m.Call("Start");
            }
            Unity.Netcode.NetworkManager.Singleton?.Poll();
            foreach (var c in running.ToList())
                if (Time.realtimeSinceStartup >= c.resumeAt && !c.Step()) running.Remove(c);
        }
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static float last;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static float deltaTime { get; private set; }

        internal static void Advance()
        {
            var now = realtimeSinceStartup;
            deltaTime = now - last;
            last = now;
        }
    }

    public class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) => seconds = time;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public static class Mathf
    {
        /// <summary>
        /// Math.Clamp throws ArgumentException when min exceeds max, while Unity's Mathf.Clamp does
        /// not throw.
        /// </summary>
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> parameters = new();
        public void SetBool(string name, bool value) => parameters[name] = value;
        public void ResetTrigger(string name) => parameters.Remove(name);
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }
        private void Awake() => current = this;
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public struct CallbackContext
        {
            public bool performed { get; init; }
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour { }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public string text = "";
    }

    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text = "";
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp, TempJob, Persistent }
}
