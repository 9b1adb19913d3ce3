// Stand-in for UnityEngine's Object, GameObject, Component and MonoBehaviour: components are plain objects
// on a GameObject; AddComponent runs Awake, SendMessage runs a named message, Destroy runs OnDestroy.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// Destruction happens at once in this stub, unlike Unity, which waits until the end of the
        /// current frame; destroying a GameObject removes only its components and leaves the object
        /// itself.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject;
            if (go != null)
            {
                foreach (Component component in go.components.ToArray()) Destroy(component);
                return;
            }
            Component c = obj as Component;
            if (c == null || c.gameObject == null) return;
            c.gameObject.components.Remove(c);
            Message.Send(c, "OnDestroy");
        }

        /// <summary>
        /// Empty in this stub, unlike Unity, which keeps the target alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        /// <summary>
        /// The name is ignored in this stub, unlike Unity, which gives the new object that name.
        /// </summary>
        public GameObject(string name) { }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            Message.Send(component, "Awake");
            return component;
        }

        /// <summary>Calls the named method on every component that has it.</summary>
        public void SendMessage(string methodName)
        {
            foreach (Component c in components.ToArray()) Message.Send(c, methodName);
        }
    }

    internal static class Message
    {
        internal static void Send(object target, string methodName)
        {
            MethodInfo method = target.GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method != null) method.Invoke(target, null);
        }
    }
}
