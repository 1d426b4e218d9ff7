// Stand-in for the Unity engine: only the members that the plug-in and the example's host call.
// There is no engine loop here; the host sets Time.deltaTime and calls Update itself.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Component
    {
        public GameObject gameObject;
    }

    public class MonoBehaviour : Component { }

    public class GameObject
    {
        public string name;
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name) => this.name = name;

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        // Runs the new component's Awake, as the engine does when a component is added.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
            return component;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) =>
            new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public static class Time
    {
        // Set by the host's frame loop before each Update.
        public static float deltaTime;
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        public static float Range(float min, float max) => min + (float)s_random.NextDouble() * (max - min);
    }
}
