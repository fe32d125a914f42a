// Stand-in for the Unity engine's object model (Object, GameObject, Component, Transform,
// MonoBehaviour). Not the engine: no scene, no rendering, no activation; just what the plug-in
// and the host stand-ins call.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        // Unity treats a missing object as false.
        public static implicit operator bool(Object value)
        {
            // Only a null reference is false here, while Unity also counts a destroyed object as
            // false.
            return !ReferenceEquals(value, null);
        }

        // Instantiate copies the object and names the copy "<name>(Clone)", as the engine does.
        public static T Instantiate<T>(T original) where T : Object
        {
            // Unlike the engine, each component in the copy is a member-wise clone whose Awake is
            // not run. References such as a skinned renderer's bones still point into the original
            // hierarchy instead of into the clone.
            T copy = (T)original.Copy();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        internal virtual Object Copy()
        {
            return (Object)MemberwiseClone();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                if (parentTransform) parentTransform.children.Remove(this);
                parentTransform = value;
                if (value) value.children.Add(this);
            }
        }

        public int childCount
        {
            get { return children.Count; }
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform
        {
            get { return (Transform)components[0]; }
        }

        // The engine runs Awake as soon as a component is added; it is called by reflection, so
        // patches on Awake run too.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = Attach(new T());
            for (Type type = typeof(T); type != null; type = type.BaseType)
            {
                MethodInfo awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (awake == null) continue;
                try
                {
                    awake.Invoke(component, null);
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
                break;
            }
            return component;
        }

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in components)
                if (component is T found) return found;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            List<T> found = new List<T>();
            Collect(this, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject node, List<T> found) where T : Component
        {
            foreach (Component component in node.components)
                if (component is T match) found.Add(match);
            for (int i = 0; i < node.transform.childCount; i++)
                Collect(node.transform.GetChild(i).gameObject, found);
        }

        // A copy holds a copy of each component, and a copy of each child under its own transform.
        internal override Object Copy()
        {
            GameObject copy = new GameObject(name);
            foreach (Component component in components)
                if (!(component is Transform)) copy.Attach((Component)component.Copy());
            for (int i = 0; i < transform.childCount; i++)
                ((GameObject)transform.GetChild(i).gameObject.Copy()).transform.parent = copy.transform;
            return copy;
        }
    }
}
