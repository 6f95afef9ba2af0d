// Stand-in for the engine (UnityEngine): a plain scene of objects and components, not an engine.
// Nothing is drawn. A host plays frames with Time.PlayFrame and reads the scene back with
// Object.FindObjectsOfType. Every object carries a RectTransform, and positions are world positions
// that a parent's move does not carry to its children.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastInstanceId;
        private static readonly List<Object> DestroyedAtFrameEnd = new();
        internal static readonly List<GameObject> Scene = new();
        internal static bool InFrame;

        private readonly int _instanceId = ++_lastInstanceId;
        private bool _destroyed;

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => _instanceId;

        /// <summary>Inside a frame the object goes at that frame's end, as in the engine; else at once.</summary>
        public static void Destroy(Object obj)
        {
            if (InFrame) DestroyedAtFrameEnd.Add(obj);
            else obj.DestroyNow();
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Scene.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();

        internal void DestroyNow()
        {
            if (_destroyed) return;
            _destroyed = true;
            OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        internal static void PlayFrame()
        {
            InFrame = true;
            foreach (MonoBehaviour behaviour in FindObjectsOfType<MonoBehaviour>())
            {
                if (!behaviour.Started)
                {
                    behaviour.Started = true;
                    behaviour.SendMessage("Start");
                }
                // Only Start and LateUpdate are sent here. Unity also calls Update and FixedUpdate
                // each frame, which no script gets in this stub.
                behaviour.SendMessage("LateUpdate");
            }
            InFrame = false;
            foreach (Object obj in DestroyedAtFrameEnd.ToArray()) obj.DestroyNow();
            DestroyedAtFrameEnd.Clear();
        }

        // The engine's null check: a destroyed object equals null.
        public static bool operator ==(Object a, Object b)
        {
            bool aIsNull = a is null || a._destroyed;
            bool bIsNull = b is null || b._destroyed;
            return aIsNull || bIsNull ? aIsNull && bIsNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object obj && this == obj;

        public override int GetHashCode() => _instanceId;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();

        public GameObject(string name)
        {
            this.name = name;
            // Every object carries a RectTransform here, so UI components find theirs.
            transform = new RectTransform { gameObject = this };
            Components.Add(transform);
            Scene.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Runs the component's Awake at once.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            // Awake runs here even when the object is inactive, and OnEnable is never sent. Unity
            // waits for an active object and follows Awake with OnEnable.
            T component = new() { gameObject = this };
            Components.Add(component);
            (component as MonoBehaviour)?.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            if (activeSelf && !value)
            {
                foreach (MonoBehaviour behaviour in Components.OfType<MonoBehaviour>().ToArray()) behaviour.SendMessage("OnDisable");
            }
            // Turning an object back on sends nothing here, whereas Unity calls OnEnable.
            activeSelf = value;
        }

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeSelf) return Enumerable.Empty<GameObject>();
            return transform.Children.ToArray().SelectMany(child => child.gameObject.SelfAndDescendants(includeInactive)).Prepend(this);
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component component in Components.ToArray()) component.DestroyNow();
            transform.SetParent(null);
            Scene.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            gameObject.SelfAndDescendants(includeInactive).SelectMany(g => g.Components.OfType<T>()).ToArray();

        internal override void OnDestroyed() => gameObject.Components.Remove(this);
    }

    public class MonoBehaviour : Component
    {
        internal bool Started;

        /// <summary>Calls the engine message of that name (Awake, Start, LateUpdate, ...) if the script has one.</summary>
        internal void SendMessage(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);

        internal override void OnDestroyed()
        {
            if (gameObject.activeSelf) SendMessage("OnDisable");
            SendMessage("OnDestroy");
            base.OnDestroyed();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();

        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored and positions never change. In Unity, false keeps the
        /// local position, so the world position moves with the new parent.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 offsetMin;
        public Vector2 offsetMax;
        public Vector2 anchoredPosition;
    }

    public static class Time
    {
        public static float time { get; private set; }

        public static float deltaTime { get; private set; }

        /// <summary>Stand-in only: advances the clock and plays one frame of every active script.</summary>
        public static void PlayFrame(float frameSeconds)
        {
            deltaTime = frameSeconds;
            time += frameSeconds;
            Object.PlayFrame();
        }
    }

    public sealed class Camera : Component
    {
        /// <summary>
        /// Any active camera counts here, unlike Unity, which returns the first enabled camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault();
    }

    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    public sealed class Canvas : Component
    {
        public RenderMode renderMode;
    }

    /// <summary>World bounds are whatever the host sets.</summary>
    public class Renderer : Component
    {
        public Bounds bounds;
    }

    public class Collider : Component
    {
        public Bounds bounds;
        public bool isTrigger;
    }

    public sealed class Texture2D : Object
    {
        public static Texture2D whiteTexture { get; } = new() { width = 4, height = 4 };

        public int width { get; private set; }

        public int height { get; private set; }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// Every argument is ignored and an empty sprite comes back. Unity builds the sprite from
        /// that region of the texture, with the given pivot and pixels per unit.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new();
    }
}
