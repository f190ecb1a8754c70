// Stand-in for the Unity engine: objects, behaviours, coroutines and the real-time clock that the frame loop advances.
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int lastInstanceId;
        private readonly int instanceId = ++lastInstanceId;

        public int GetInstanceID()
        {
            return instanceId;
        }
    }

    public class MonoBehaviour : Object
    {
        public void StartCoroutine(IEnumerator routine)
        {
            Time.Resume(routine);
        }

        // Calls a method of this behaviour by name, as the engine calls Awake, Update and OnDestroy.
        public void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(this, null);
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float Seconds;

        public WaitForSecondsRealtime(float time)
        {
            Seconds = time;
        }
    }

    public static class Time
    {
        private static readonly List<KeyValuePair<float, IEnumerator>> waiting = new List<KeyValuePair<float, IEnumerator>>();

        public static float realtimeSinceStartup { get; private set; }

        // One frame of the engine's loop: the clock moves on and each coroutine whose wait is over runs to its next yield.
        public static void Advance(float seconds)
        {
            realtimeSinceStartup += seconds;
            List<KeyValuePair<float, IEnumerator>> due = waiting.FindAll(entry => entry.Key <= realtimeSinceStartup);
            waiting.RemoveAll(entry => entry.Key <= realtimeSinceStartup);
            foreach (KeyValuePair<float, IEnumerator> entry in due)
            {
                Resume(entry.Value);
            }
        }

        internal static void Resume(IEnumerator routine)
        {
            if (!routine.MoveNext()) return;
            WaitForSecondsRealtime wait = routine.Current as WaitForSecondsRealtime;
            float resumeAt = realtimeSinceStartup + (wait != null ? wait.Seconds : 0f);
            waiting.Add(new KeyValuePair<float, IEnumerator>(resumeAt, routine));
        }
    }
}
