// A plain stand-in for the Unity engine, which is not on these machines: only the members that
// FaceMove, its example and its tests call, so the scripts build and run without Unity.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {

    public class SerializeField : Attribute {
    }

    public static class Debug {

        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public struct Vector3 {

        public static readonly Vector3 zero = new Vector3(0, 0, 0);

        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Quaternion {

        public System.Numerics.Quaternion value;

        /// <summary>
        /// Degrees, applied z first, then x, then y.
        /// </summary>
        public static Quaternion Euler(Vector3 euler)
        {
            const float toRadians = MathF.PI / 180;
            return new Quaternion { value = System.Numerics.Quaternion.CreateFromYawPitchRoll(euler.y * toRadians, euler.x * toRadians, euler.z * toRadians) };
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion { value = a.value * b.value };
        }
    }

    public class Component {

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component {
    }

    public class SkinnedMeshRenderer : Component {

        readonly Dictionary<int, float> weights = new Dictionary<int, float>();

        public void SetBlendShapeWeight(int index, float value)
        {
            weights[index] = value;
        }

        public float GetBlendShapeWeight(int index)
        {
            return weights.GetValueOrDefault(index);
        }
    }

    public class Transform : Component {

        internal readonly List<Transform> children = new List<Transform>();
        Transform parent;

        public Quaternion rotation { get; set; } = new Quaternion { value = System.Numerics.Quaternion.Identity };

        public void SetParent(Transform parent)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent.children.Add(this);
        }

        /// <summary>
        /// Follows '/'-separated child names from this transform; null when one is missing.
        /// </summary>
        public Transform Find(string path)
        {
            var found = this;
            foreach (var name in path.Split('/'))
            {
                found = found?.children.Find(child => child.gameObject.name == name);
            }
            return found;
        }
    }

    public class GameObject {

        static readonly List<GameObject> scene = new List<GameObject>();

        readonly List<Component> components = new List<Component>();

        public string name;
        public string tag;
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            scene.Add(this);
        }

        /// <summary>
        /// Finds only active objects, as the engine does.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            return scene.Find(o => o.activeSelf && o.tag == tag);
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        /// <summary>
        /// Searches this object, then its children, depth first.
        /// </summary>
        public T GetComponentInChildren<T>() where T : Component
        {
            foreach (var component in components)
            {
                if (component is T found) return found;
            }
            foreach (var child in transform.children)
            {
                var found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Calls the method of that name, private ones too, on each component, as the engine calls
        /// Start, Update and OnApplicationPause.
        /// </summary>
        public void SendMessage(string methodName, object value = null)
        {
            foreach (var component in components)
            {
                var method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                method?.Invoke(component, method.GetParameters().Length == 0 ? null : new[] { value });
            }
        }
    }
}
