// Stand-in for the UnityEngine engine, not the engine itself: named objects, the GameObject and
// Transform hierarchy with components, Instantiate / Destroy, and MonoBehaviour coroutines. It has
// no frame loop and renders nothing; it only lets the plug-in's code run outside the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private string _name = string.Empty;
        internal bool destroyed;
        /// <summary>The bundle an asset was loaded from, so Resources.UnloadAsset can release it.</summary>
        internal AssetBundle sourceBundle;

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object left, Object right) =>
            IsNull(left) ? IsNull(right) : !IsNull(right) && ReferenceEquals(left, right);

        public static bool operator !=(Object left, Object right) => !(left == right);

        private static bool IsNull(Object value) => value is null || value.destroyed;

        public override bool Equals(object other) => other is Object value && this == value;

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);

        /// <summary>
        /// This takes effect at once, so the object compares equal to null as soon as the call
        /// returns; Unity waits until the end of the current frame. A GameObject is detached and
        /// its own components are marked destroyed, but its child objects stay under it unmarked,
        /// whereas Unity destroys the children too. A Transform passed here is removed from its
        /// object's component list, which Unity refuses to do.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                gameObject.transform.AttachTo(null);
                foreach (var component in gameObject.components)
                {
                    component.destroyed = true;
                }
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
            }

            if (obj is not null)
            {
                obj.destroyed = true;
            }
        }

        private static Object Clone(Object original, Transform parent)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            if (original is GameObject gameObject)
            {
                return CloneHierarchy(gameObject, parent);
            }

            if (original is Component component)
            {
                var copy = CloneHierarchy(component.gameObject, parent);
                return copy.components[component.gameObject.components.IndexOf(component)];
            }

            var asset = (Object)original.MemberwiseClone();
            asset.name = original.name + "(Clone)";
            asset.sourceBundle = null;
            return asset;
        }

        /// <summary>
        /// Copies the object tree, then points every reference that one copied component holds to
        /// another part of the original tree at the matching part of the copy.
        /// </summary>
        private static GameObject CloneHierarchy(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (var component in map.Values.OfType<Component>())
            {
                for (var type = component.GetType(); type != typeof(Component); type = type.BaseType!)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (typeof(Object).IsAssignableFrom(field.FieldType) &&
                            field.GetValue(component) is Object value &&
                            map.TryGetValue(value, out var mapped))
                        {
                            field.SetValue(component, mapped);
                        }
                    }
                }
            }

            copy.transform.AttachTo(parent);
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name);
            copy.SetActive(source.activeSelf);
            copy.components.Clear();
            foreach (var component in source.components)
            {
                var componentCopy = (Component)component.MemberwiseClone();
                componentCopy.gameObject = copy;
                copy.components.Add(componentCopy);
                map[component] = componentCopy;
            }

            map[source] = copy;
            copy.transform = (Transform)map[source.transform];
            copy.transform.parentTransform = null;
            copy.transform.children = new List<Transform>();
            foreach (var child in source.transform.children)
            {
                CopyTree(child.gameObject, map).transform.AttachTo(copy.transform);
            }

            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var type in components.Where(type => !typeof(Transform).IsAssignableFrom(type)))
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; internal set; }

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// This only stores the flag. No OnEnable or OnDisable runs on the object's behaviours as
        /// it would in Unity.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// This only calls the parameterless constructor and attaches the result. No Awake or
        /// OnEnable runs here, unlike in Unity.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType)!;
            Attach(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return default;
            }

            var own = GetComponent<T>();
            if (own != null)
            {
                return own;
            }

            foreach (var child in transform.children)
            {
                var found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null)
                {
                    return found;
                }
            }

            return default;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set
            {
                if (gameObject != null)
                {
                    gameObject.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this runs no OnEnable or OnDisable here, unlike in Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// The stand-in has no frame loop, so the routine runs to its end at once: a nested routine
        /// runs in place, an operation is waited for, and any other yield counts as a frame passed.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine runs even when the object is inactive. Unity refuses to start a
            // coroutine on an inactive GameObject.
            Run(routine);
            return new Coroutine();
        }

        private static void Run(IEnumerator routine)
        {
            while (routine.MoveNext())
            {
                if (routine.Current is IEnumerator nested)
                {
                    Run(nested);
                }
                else if (routine.Current is AsyncOperation operation)
                {
                    SpinWait.SpinUntil(() => operation.isDone);
                }
            }
        }
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new();

        public Vector3 localPosition { get; set; } = Vector3.zero;

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(child => child.name == part);
                if (current == null)
                {
                    return null;
                }
            }

            return current;
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent == null ? inParent : parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var inParent = parent == null ? point : parent.InverseTransformPoint(point);
            var local = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        /// <summary>Moves this transform under another one, keeping its local values.</summary>
        internal void AttachTo(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }

        public Vector2 anchorMin { get; set; }

        public Vector2 anchorMax { get; set; }
    }
}
