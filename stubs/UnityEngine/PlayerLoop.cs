// Stand-in for Unity's player loop: one Step is one frame of one fixed step.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> coroutines = new List<(MonoBehaviour, IEnumerator)>();

        public static void Step()
        {
            Time.time += Time.fixedDeltaTime;
            var components = GameObject.all.SelectMany(g => g.components).ToList();
            var routines = coroutines.ToList();
            foreach (var c in components.Where(c => !c.started)) { c.started = true; if (!c.destroyed) c.Call("Start"); }
            foreach (var c in components) if (!c.destroyed) c.Call("FixedUpdate");
            // Bodies move only by their velocity here, with no gravity, angular velocity or
            // collisions, unlike Unity's physics step.
            foreach (var body in components.OfType<Rigidbody>()) body.position += body.velocity * Time.fixedDeltaTime;
            foreach (var c in components) if (!c.destroyed) c.Call("Update");
            foreach (var r in routines)
                if (r.owner.destroyed || !r.routine.MoveNext()) coroutines.Remove(r);
        }

        /// Empties the scene without running OnDestroy, for a new one.
        public static void Clear()
        {
            GameObject.all.Clear();
            coroutines.Clear();
            Time.time = 0;
        }
    }

    public static class Time
    {
        public static float time;
        public static float fixedDeltaTime = 0.02f;
    }

    public static class Debug
    {
        public static void Log(object message) { System.Console.WriteLine(message); }
        public static void Log(object message, Object context) { Log(message); }
        public static void LogWarning(object message) { Log("Warning: " + message); }
        public static void LogError(object message) { Log("Error: " + message); }
    }
}
