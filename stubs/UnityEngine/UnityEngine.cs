// Stand-in for the Unity engine's object model: game objects, their components and transforms.
// Nothing is drawn; a parent's children keep their order, as in a menu's layout. Only the members
// that the plug-in, the other stand-ins, the example and the tests call; written from those callers.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>A new game object under parent with a new component of the original's type.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = (Component)(Object)original;
            var copy = new GameObject(source.gameObject.name + "(Clone)");
            copy.transform.SetParent(parent);
            return (T)(Object)copy.AddComponent(original.GetType());
        }

        /// <summary>Detaches a game object and calls OnDestroy on its components and children's.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is not GameObject gameObject)
            {
                return;
            }

            gameObject.transform.SetParent(null);
            foreach (var child in gameObject.transform.Children.ToArray())
            {
                Destroy(child.gameObject);
            }

            foreach (var component in gameObject.Components)
            {
                CallMessage(component, "OnDestroy");
            }
        }

        /// <summary>Calls a message method such as Awake, public or not, as Unity does.</summary>
        internal static void CallMessage(Component component, string message) =>
            component.GetType()
                .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(Transform));
        }

        public Transform transform { get; }

        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and calls its Awake, as Unity does.</summary>
        internal Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            Components.Add(component);
            CallMessage(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in Components)
            {
                if (component is T match)
                {
                    return match;
                }
            }

            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new();

        public Transform parent { get; private set; }

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        /// <summary>Moves this transform to index among its siblings.</summary>
        public void SetSiblingIndex(int index)
        {
            var siblings = parent.Children;
            siblings.Remove(this);
            siblings.Insert(Math.Max(0, Math.Min(index, siblings.Count)), this);
        }

        /// <summary>Makes this the last child of newParent, or a root with null.</summary>
        public void SetParent(Transform newParent)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }
    }
}
