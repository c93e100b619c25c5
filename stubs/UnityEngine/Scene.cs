// Stands in for Unity's scene: UnityEngine.Object, GameObject and the components the project uses;
// not Unity's code. Every new GameObject is in the scene until Object.DestroyImmediate.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ExecuteInEditMode : Attribute
    {
    }

    public class Object
    {
        public string name;

        /// <summary>
        /// A copy of original; the stand-in's objects replace their arrays rather than change them,
        /// so the copy shares none of its state.
        /// </summary>
        static public T Instantiate<T>(T original) where T : Object => (T)original.MemberwiseClone();

        static public void DestroyImmediate(Object obj)
        {
            GameObject.scene.Remove(obj as GameObject);
        }
    }

    public class GameObject : Object
    {
        static internal readonly List<GameObject> scene = new List<GameObject>();

        readonly List<Component> components = new List<Component>();

        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            scene.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in components)
            {
                if (component is T found)
                    return found;
            }
            return default;
        }

        /// <summary>
        /// Calls the method of that name, public or not, on each component that has one, as Unity
        /// sends its messages.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (var component in components.ToArray())
            {
                for (var type = component.GetType(); type != null; type = type.BaseType)
                {
                    var method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                    if (method != null)
                    {
                        method.Invoke(component, null);
                        break;
                    }
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        Vector3 localPosition;

        /// <summary>
        /// True at first and after each change of position.
        /// </summary>
        public bool hasChanged = true;

        public Vector3 position
        {
            get => localPosition;
            set
            {
                localPosition = value;
                hasChanged = true;
            }
        }

        public Matrix4x4 localToWorldMatrix => Matrix4x4.Translate(localPosition);
    }

    public class MonoBehaviour : Component
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshCollider : Component
    {
        public Mesh sharedMesh;
    }
}
