// A plain stand-in of the Unity engine (UnityEngine) for running CardBattle here, where Unity
// can't be had. It holds only the members that CardBattle, DraggableCard and the console start
// call. FrameLoop is the stand-in's own: it runs the frames that Unity's player loop would run.
// Positions are world positions with no hierarchy math, the canvas is not scaled and a
// RectTransform's pivot is its centre.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// Unity overloads == so that a destroyed object compares equal to null. Here a destroyed
        /// object still compares unequal to null, and only this flag marks it.
        /// </summary>
        internal bool destroyed;

        /// <summary>Clones the GameObject with its components and children, under parent.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            return original.Clone(parent);
        }

        /// <summary>A GameObject leaves its parent at once; a Component leaves its GameObject.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                // In Unity the object stays among its parent's children until the frame ends, so
                // childCount drops only then rather than right after this call.
                go.transform.SetParent(null);
                go.MarkDestroyed();
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        bool activeSelf = true;

        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] components)
        {
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform)) Attach((Component)Activator.CreateInstance(type));
            }
        }

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Only the flag changes. Unity also calls OnEnable or OnDisable on the object's
        /// behaviours, and nothing here does.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            Attach(component);
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            return components.Find(c => c is T) as T;
        }

        /// <summary>Searches this GameObject first, then its children depth first.</summary>
        public T GetComponentInChildren<T>() where T : class
        {
            T found = GetComponent<T>();
            foreach (Transform child in transform.children)
            {
                if (found != null) break;
                found = child.gameObject.GetComponentInChildren<T>();
            }
            return found;
        }

        void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) FrameLoop.unstarted.Add(behaviour);
        }

        internal GameObject Clone(Transform parent)
        {
            GameObject copy = (GameObject)MemberwiseClone();
            copy.components = new List<Component>();
            foreach (Component component in components)
            {
                // Each field is copied as it stands, so a reference into the original's own
                // hierarchy still points at the original. Unity's Instantiate retargets such
                // references to the matching copies.
                Component clone = component.Clone();
                copy.Attach(clone);
                if (component == transform) copy.transform = (Transform)clone;
            }
            copy.transform.SetParent(parent);
            foreach (Transform child in transform.children) child.gameObject.Clone(copy.transform);
            return copy;
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            foreach (Component component in components) component.destroyed = true;
            foreach (Transform child in transform.children) child.gameObject.MarkDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }

        public T GetComponentInChildren<T>() where T : class { return gameObject.GetComponentInChildren<T>(); }

        /// <summary>A copy with the same field values, for Instantiate.</summary>
        internal virtual Component Clone() { return (Component)MemberwiseClone(); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;

        public bool isActiveAndEnabled { get { return enabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Calls the method of that name, public or not, time seconds later.</summary>
        public void Invoke(string methodName, float time)
        {
            FrameLoop.invokes.Add(new FrameLoop.Invocation { owner = this, method = methodName, time = Time.time + time });
        }

        public void CancelInvoke() { FrameLoop.invokes.RemoveAll(i => i.owner == this); }

        /// <summary>Runs the routine at once up to its first yield.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            FrameLoop.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) { routine.finished = true; }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in FrameLoop.coroutines) if (c.owner == this) c.finished = true;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        readonly IEnumerator routine;
        internal bool finished;
        int yieldFrame;
        float resumeAt;
        Coroutine awaited;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        /// <summary>Due on a later frame, once its wait has passed or the coroutine it yielded has ended.</summary>
        internal bool Due
        {
            get { return FrameLoop.frame > yieldFrame && Time.time >= resumeAt && (awaited == null || awaited.finished); }
        }

        internal void Step()
        {
            if (!routine.MoveNext())
            {
                finished = true;
                return;
            }
            yieldFrame = FrameLoop.frame;
            resumeAt = Time.time;
            WaitForSeconds wait = routine.Current as WaitForSeconds;
            if (wait != null) resumeAt += wait.seconds;
            awaited = routine.Current as Coroutine;
        }
    }

    /// <summary>
    /// The stand-in's own frame loop: each frame runs the Start of new active behaviours, then the
    /// invokes and the coroutines that are due.
    /// </summary>
    public static class FrameLoop
    {
        internal class Invocation
        {
            public MonoBehaviour owner;
            public string method;
            public float time;
        }

        internal static readonly List<MonoBehaviour> unstarted = new List<MonoBehaviour>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static int frame;

        /// <summary>Whether an invoke or a coroutine is still waiting.</summary>
        public static bool Pending
        {
            get
            {
                invokes.RemoveAll(i => i.owner.destroyed);
                coroutines.RemoveAll(c => c.finished || c.owner.destroyed);
                return invokes.Count > 0 || coroutines.Count > 0;
            }
        }

        /// <summary>Advances the game by the given number of frames, Time.deltaTime each.</summary>
        public static void Run(int frames)
        {
            for (int f = 0; f < frames; f++)
            {
                frame++;
                Time.time += Time.deltaTime;
                unstarted.RemoveAll(b => b.destroyed);
                foreach (MonoBehaviour behaviour in unstarted.ToArray())
                {
                    if (!behaviour.isActiveAndEnabled) continue;
                    unstarted.Remove(behaviour);
                    Call(behaviour, "Start");
                }
                foreach (Invocation invocation in invokes.ToArray())
                {
                    if (invocation.time <= Time.time && invokes.Remove(invocation) && !invocation.owner.destroyed)
                    {
                        Call(invocation.owner, invocation.method);
                    }
                }
                foreach (Coroutine coroutine in coroutines.ToArray())
                {
                    if (!coroutine.finished && !coroutine.owner.destroyed && coroutine.Due) coroutine.Step();
                }
            }
        }

        static void Call(MonoBehaviour behaviour, string method)
        {
            MethodInfo info = behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // A name with no matching method is skipped silently here. Unity logs an error for an
            // Invoke it cannot call.
            if (info == null) return;
            try
            {
                info.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
        internal List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
        }

        public int childCount { get { return children.Count; } }

        public Transform GetChild(int index) { return children[index]; }

        /// <summary>Walks a copy of the children, so the loop may Destroy them as it goes.</summary>
        public IEnumerator GetEnumerator() { return new List<Transform>(children).GetEnumerator(); }

        internal override Component Clone()
        {
            Transform copy = (Transform)base.Clone();
            copy.parent = null;
            copy.children = new List<Transform>();
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;

        /// <summary>With no anchors here, this is the position's x and y.</summary>
        public Vector2 anchoredPosition
        {
            get { return position; }
            set { position = new Vector3(value.x, value.y, position.z); }
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            return Math.Abs(screenPoint.x - rect.position.x) <= rect.sizeDelta.x / 2
                && Math.Abs(screenPoint.y - rect.position.y) <= rect.sizeDelta.y / 2;
        }
    }

    public class Canvas : Behaviour
    {
        public float scaleFactor = 1f;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 operator /(Vector2 a, float d) { return new Vector2(a.x / d, a.y / d); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0f); }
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

        /// <summary>t is clamped to [0, 1].</summary>
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }
    }

    public static class Time
    {
        /// <summary>
        /// Every frame lasts exactly one sixtieth of a second here, whereas Unity measures
        /// deltaTime frame by frame.
        /// </summary>
        public static float deltaTime { get { return 1f / 60f; } }

        public static float time { get; internal set; }
    }

    public static class Random
    {
        static System.Random generator = new System.Random();

        /// <summary>max is excluded.</summary>
        public static int Range(int min, int max) { return generator.Next(min, max); }

        public static void InitState(int seed) { generator = new System.Random(seed); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }
}
