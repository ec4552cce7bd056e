// Stand-in for Unity's engine (UnityEngine): objects, components with Awake and Start,
// coroutines stepped once a frame, real-time clock and the log. Only what LoadFix and its host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        public static void DontDestroyOnLoad(Object target) { } // scenes never unload here
        public static void DestroyImmediate(Object obj) { }
    }

    public class GameObject : Object
    {
        public string name;
        public GameObject(string name) { this.name = name; }

        // Creates the component and calls its Awake now; Start follows before its first frame.
        public MonoBehaviour AddComponent(Type componentType)
        {
            var component = (MonoBehaviour)Activator.CreateInstance(componentType, true);
            MonoBehaviour.Call(component, "Awake");
            MonoBehaviour.Unstarted.Add(component);
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        internal static readonly List<MonoBehaviour> Unstarted = new List<MonoBehaviour>();
        static readonly List<Coroutine> Running = new List<Coroutine>();

        internal static void Call(MonoBehaviour component, string message) =>
            component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(component, null);

        // Runs the coroutine to its first yield, as Unity does, then steps it once a frame.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            if (coroutine.Step()) Running.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => Running.Remove(routine);

        // The host's main loop: one frame (about 1/60 s). Returns how many coroutines are still running.
        public static int RunFrame()
        {
            MonoBehaviour[] starting = Unstarted.ToArray();
            Unstarted.Clear();
            foreach (MonoBehaviour component in starting) Call(component, "Start");
            foreach (Coroutine coroutine in Running.ToArray())
                if (Running.Contains(coroutine) && coroutine.resumeAt <= Time.realtimeSinceStartup && !coroutine.Step())
                    Running.Remove(coroutine);
            Thread.Sleep(16);
            return Running.Count;
        }
    }

    public sealed class Coroutine
    {
        readonly IEnumerator routine;
        internal float resumeAt;
        internal Coroutine(IEnumerator routine) { this.routine = routine; }

        internal bool Step()
        {
            if (!routine.MoveNext()) return false;
            if (routine.Current is WaitForSecondsRealtime wait) resumeAt = Time.realtimeSinceStartup + wait.waitTime;
            return true;
        }
    }

    public class WaitForSecondsRealtime
    {
        public float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }
}
