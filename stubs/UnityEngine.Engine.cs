// Stand-in for the Unity engine: the player loop. Not a Unity API: the host and the tests step it
// with each frame's delta time, and reset it between tests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.AI;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// One frame: Start for scripts not yet started, Update, the navigation agents' move, then LateUpdate.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            MonoBehaviour[] scripts = Object.live.OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour script in scripts.Where(Running))
            {
                if (!script.started)
                {
                    script.started = true;
                    Call(script, "Start");
                }
            }
            foreach (MonoBehaviour script in scripts.Where(Running))
            {
                Call(script, "Update");
            }
            foreach (NavMeshAgent agent in Object.live.OfType<NavMeshAgent>().ToArray())
            {
                agent.Tick(deltaTime);
            }
            foreach (MonoBehaviour script in scripts.Where(Running))
            {
                Call(script, "LateUpdate");
            }
        }

        /// <summary>
        /// Destroys every object not kept across scenes, and the scene's shaders, and sets the clock
        /// and random numbers back.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject go in Object.live.OfType<GameObject>().Where(go => go.transform.parent == null && !go.kept).ToList())
            {
                Object.Destroy(go);
            }
            foreach (Shader shader in Object.live.OfType<Shader>().Where(shader => !shader.kept).ToList())
            {
                Object.Destroy(shader);
            }
            Time.time = 0f;
            Time.deltaTime = 0f;
            Random.InitState(0);
        }

        private static bool Running(MonoBehaviour script) =>
            !script.destroyed && script.enabled && script.gameObject.activeInHierarchy;

        internal static void Awake(Component component)
        {
            if (component is MonoBehaviour script && !script.awoken)
            {
                script.awoken = true;
                Call(script, "Awake");
            }
        }

        internal static void Activate(GameObject go)
        {
            if (!go.activeInHierarchy)
            {
                return;
            }
            foreach (Component component in go.transform.GetComponentsInChildren<Component>())
            {
                Awake(component);
            }
        }

        // Every script hears OnDestroy while the whole hierarchy is still there, as in Unity.
        internal static void DestroyTree(GameObject go)
        {
            Component[] components = go.transform.GetComponentsInChildren<Component>(true);
            foreach (MonoBehaviour script in components.OfType<MonoBehaviour>().Where(script => script.awoken))
            {
                Call(script, "OnDestroy");
            }
            foreach (Component component in components)
            {
                component.destroyed = component.gameObject.destroyed = true;
                Object.live.Remove(component);
                Object.live.Remove(component.gameObject);
            }
        }

        // Messages are found by name, public or not, as Unity finds them.
        internal static void Call(Component component, string message)
        {
            Type type = component.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                // An exception thrown by a message escapes Step and skips the rest of the frame.
                // Unity instead logs the exception and goes on calling the other scripts.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Random
    {
        private static System.Random generator = new System.Random();

        public static void InitState(int seed)
        {
            generator = new System.Random(seed);
        }

        /// <summary>
        /// Drawn from System.Random's NextDouble, so this never returns 1. Unity's Random.value can
        /// return 1.
        /// </summary>
        public static float value => (float)generator.NextDouble();

        /// <summary>
        /// Likewise, max itself is never returned here, while Unity's float Range includes max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)generator.NextDouble() * (max - min);
    }
}
