// Stand-in for the Unity engine (not Unity itself): the engine members that the scripts call,
// Unity's coroutine rules, and the engine's part of playing a scene (Awake, Start, frames).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Threading;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;

        public HeaderAttribute(string header)
        {
            this.header = header;
        }
    }

    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        LinuxPlayer = 13
    }

    public static class Application
    {
        internal static bool quitRequested;

        /// <summary>
        /// Any OS other than macOS or Windows reports LinuxPlayer here, and no editor value is ever
        /// returned, unlike Unity running in the editor.
        /// </summary>
        public static RuntimePlatform platform =>
            OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer
            : OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : RuntimePlatform.LinuxPlayer;

        /// <summary>
        /// Here Quit only logs and sets a flag that ends Scene.Run, unlike Unity, where it shuts
        /// down the player.
        /// </summary>
        public static void Quit()
        {
            Debug.Log("[Engine] Application.Quit()");
            quitRequested = true;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Out.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, Options);
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Mathf
    {
        public static float Clamp01(float value)
        {
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }
    }

    public class AsyncOperation
    {
        private volatile bool done;

        public bool isDone
        {
            get { return done; }
            internal set { done = value; }
        }
    }

    // -------------------------
    // Coroutines
    // -------------------------
    public sealed class Coroutine
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private AsyncOperation waitingFor;

        internal Coroutine(IEnumerator routine)
        {
            stack.Push(routine);
        }

        internal bool IsWaiting => waitingFor != null && !waitingFor.isDone;

        // Runs up to the next yield that waits; false when the coroutine has ended.
        internal bool Resume()
        {
            waitingFor = null;
            try
            {
                while (stack.Count > 0)
                {
                    IEnumerator top = stack.Peek();
                    if (!top.MoveNext())
                    {
                        stack.Pop();
                        continue;
                    }

                    if (top.Current is IEnumerator nested)
                    {
                        stack.Push(nested);
                        continue;
                    }

                    // A yielded value that is neither an IEnumerator nor an AsyncOperation, a
                    // Coroutine included, resumes on the next frame here, whereas Unity waits for
                    // a yielded Coroutine to finish.
                    waitingFor = top.Current as AsyncOperation;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError(ex);
            }
            return false;
        }
    }

    public class MonoBehaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            if (coroutine.Resume())
                Scene.running.Add(coroutine);
            return coroutine;
        }
    }

    // -------------------------
    // Scene: the engine's part of playing one
    // -------------------------
    public static class Scene
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();

        // Calls each component's Awake, then each one's Start, then runs frames (see Run).
        public static bool Play(params MonoBehaviour[] components)
        {
            running.Clear();
            Application.quitRequested = false;
            foreach (MonoBehaviour component in components)
                SendMessage(component, "Awake");
            foreach (MonoBehaviour component in components)
                SendMessage(component, "Start");
            return Run();
        }

        // Steps frames a few milliseconds apart until no coroutine is left or Application.Quit() was called;
        // true when it was quit.
        public static bool Run()
        {
            while (!Application.quitRequested && running.Count > 0)
            {
                Thread.Sleep(5);
                foreach (Coroutine coroutine in running.ToArray())
                {
                    if (!coroutine.IsWaiting && !coroutine.Resume())
                        running.Remove(coroutine);
                }
            }
            return Application.quitRequested;
        }

        private static void SendMessage(MonoBehaviour component, string name)
        {
            MethodInfo method = component.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogError(ex.InnerException);
            }
        }
    }
}
