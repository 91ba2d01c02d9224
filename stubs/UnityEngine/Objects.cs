// Stand-in for Unity's scene objects: GameObject and its components, MonoBehaviour, Transform and Rigidbody.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        /// <summary>
        /// Destruction happens at once here, and a Component passed in is left as it is; Unity
        /// defers destruction to the end of the frame and removes a destroyed component from its
        /// object.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.DestroyNow();
        }

        internal virtual void DestroyNow() { }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public string name;
        public readonly Transform transform = new Transform();

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            component.Call("Awake");
            component.Call("OnEnable");
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>() where T : class
        {
            return components.OfType<T>().ToArray();
        }

        public void SendMessage(string methodName, SendMessageOptions options)
        {
            var received = components.ToList().Count(c => c.Call(methodName));
            if (received == 0 && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        internal override void DestroyNow()
        {
            if (!all.Remove(this)) return;
            foreach (var component in components.ToList()) component.Call("OnDestroy");
            foreach (var component in components) component.destroyed = true;
            components.Clear();
        }

        public override string ToString()
        {
            return name;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        internal bool started, destroyed;

        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : class
        {
            return gameObject.GetComponent<T>();
        }

        public void SendMessage(string methodName, SendMessageOptions options)
        {
            gameObject.SendMessage(methodName, options);
        }

        // Runs the parameterless method of that name, public or not, declared on this type or a base.
        internal bool Call(string methodName)
        {
            for (var type = GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return true;
                }
            }
            return false;
        }
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) PlayerLoop.coroutines.Add((this, routine));
        }
    }

    /// A transform without parents: position is localPosition, and rotation and localEulerAngles are one rotation.
    public class Transform
    {
        /// <summary>
        /// Transform is not a Component here and is not in the components list, so
        /// GetComponent&lt;Transform&gt; gives null, unlike Unity, which returns the object's
        /// transform.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        public Vector3 localPosition { get { return position; } set { position = value; } }
        public Quaternion localRotation { get { return rotation; } set { rotation = value; } }

        public Vector3 localEulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;

        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        public void MoveRotation(Quaternion rot)
        {
            rotation = rot;
        }
    }
}
