// Stand-in for the Unity engine: objects, the hierarchy, copying and the behaviour lifecycle, run as
// Unity runs them, for the members the plug-in and the start call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

#pragma warning disable CS0660, CS0661 // Equals stays reference equality, as in Unity.
    public class Object
    {
        public string name;
        public HideFlags hideFlags;
        internal bool destroyed;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed;
            bool bGone = b is null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        // Copies the whole hierarchy; references to objects inside the original point at their copies.
        public static GameObject Instantiate(GameObject original, Transform parent = null)
        {
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            GameObject copy = original.CopyTree(copies);
            copy.name = original.name + "(Clone)";
            foreach (Component target in copies.Values.OfType<Component>())
            {
                foreach (FieldInfo field in OwnFields(target.GetType()))
                {
                    if (field.GetValue(target) is Object inside && copies.TryGetValue(inside, out Object mapped))
                    {
                        field.SetValue(target, mapped);
                    }
                }
            }
            copy.transform.parent = parent;
            return copy;
        }

        // The fields a component's own classes declare; the engine's bookkeeping below them is not copied.
        internal static IEnumerable<FieldInfo> OwnFields(Type type)
        {
            for (; type != typeof(MonoBehaviour) && type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    yield return field;
                }
            }
        }

        public static void DestroyImmediate(Object target)
        {
            // A Transform passed here is removed like any other component in this stub, while
            // Unity refuses to destroy a Transform.
            if (target is GameObject gameObject)
            {
                gameObject.Destroy();
            }
            else if (target is Component component)
            {
                component.Remove();
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // This stub never checks hideFlags, while Unity leaves out objects marked DontSave;
            // only objects active in the hierarchy are searched.
            return GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(typeof(Transform));
            All.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
            Refresh();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component component = Attach(type);
            Refresh();
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            IEnumerable<T> found = includeInactive || activeInHierarchy ? components.OfType<T>() : Enumerable.Empty<T>();
            return found.Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        internal Component Attach(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        // Wakes, enables or disables each behaviour below this object to match its active state.
        internal void Refresh()
        {
            bool live = activeInHierarchy;
            foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToArray())
            {
                behaviour.SetLive(live);
            }
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.Refresh();
            }
        }

        internal GameObject CopyTree(Dictionary<Object, Object> copies)
        {
            GameObject copy = new GameObject(name);
            copy.activeSelf = activeSelf;
            copies[this] = copy;
            copies[transform] = copy.transform;
            foreach (Component component in components.Where(c => !(c is Transform)))
            {
                Component copied = copy.Attach(component.GetType());
                foreach (FieldInfo field in OwnFields(component.GetType()))
                {
                    // Every instance field declared above MonoBehaviour or Component is copied by
                    // reference in this stub, private and unserializable ones included, so a copy
                    // shares lists with its original; Unity copies only serialized fields and
                    // gives the copy its own lists.
                    field.SetValue(copied, field.GetValue(component));
                }
                copies[component] = copied;
            }
            foreach (Transform child in transform.children)
            {
                Transform childCopy = child.gameObject.CopyTree(copies).transform;
                childCopy.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy);
            }
            return copy;
        }

        internal void Destroy()
        {
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.Destroy();
            }
            foreach (Component component in components.ToArray())
            {
                component.Remove();
            }
            transform.parent = null;
            destroyed = true;
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentInChildren<T>(includeInactive);
        }

        internal virtual void Remove()
        {
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent
        {
            get
            {
                return parentTransform;
            }
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
                gameObject.Refresh();
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            return children[index];
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private bool awoken;

        // Runs the given number of frames: Update on every enabled behaviour.
        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                // This stub calls only Update, never Start or LateUpdate, unlike Unity, which
                // calls Start once before a behaviour's first Update.
                foreach (MonoBehaviour behaviour in Live.ToArray())
                {
                    if (Live.Contains(behaviour))
                    {
                        behaviour.Call("Update");
                    }
                }
            }
        }

        internal void SetLive(bool live)
        {
            if (live == Live.Contains(this))
            {
                return;
            }
            if (!live)
            {
                Live.Remove(this);
                Call("OnDisable");
                return;
            }
            Live.Add(this);
            if (!awoken)
            {
                awoken = true;
                Call("Awake");
            }
            Call("OnEnable");
        }

        internal override void Remove()
        {
            SetLive(false);
            // Unity calls OnDestroy only on behaviours that were ever awake.
            if (awoken)
            {
                Call("OnDestroy");
            }
            base.Remove();
        }

        private void Call(string method)
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
        }
    }
}
