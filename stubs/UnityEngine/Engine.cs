// Stands in for the Unity player loop (Time, Input, KeyCode, coroutine scheduling, script messages).
// `Engine` is not a Unity type: it is the host API the example program and the tests use to step frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Networking;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static DateTime startUtc = DateTime.UtcNow;
        static double skipped;
        static int frame;

        public static IEnumerable<GameObject> Objects => objects.Where(o => o).ToList();
        public static DateTime Now => startUtc.AddSeconds(Time.elapsed + skipped);
        public static bool QuitRequested { get; internal set; }
        // Exceptions thrown by scripts during messages and coroutines (logged, as Unity does, and kept for the host).
        public static readonly List<Exception> Errors = new List<Exception>();

        public static void Step(float dt = 0.1f)
        {
            Time.deltaTime = dt;
            Time.elapsed += dt;
            frame++;
            List<MonoBehaviour> live = Behaviours().ToList();
            foreach (MonoBehaviour b in live)
            {
                if (b.started || !b.enabledState || b.destroyed) continue;
                b.started = true;
                if (Send(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
            }
            foreach (MonoBehaviour b in live)
                if (b.started && b.enabledState && !b.destroyed) Send(b, "Update");
            UnityWebRequest.WaitForPending();
            foreach (Coroutine c in coroutines.ToList()) Advance(c, false);
            for (bool again = true; again;)
            {
                again = false;
                foreach (Coroutine c in coroutines.ToList())
                    if (!c.done && c.frame != frame && c.waiting is Coroutine other && other.done) { Advance(c, false); again = true; }
            }
            coroutines.RemoveAll(c => c.done);
            Input.pressed.Clear();
        }

        public static void Run(float seconds, float frame = 0.1f)
        {
            for (float t = 0f; t < seconds - frame / 2f; t += frame) Step(frame);
        }

        public static bool RunUntil(Func<bool> condition, float maxSeconds = 120f, float frame = 0.1f)
        {
            for (float t = 0f; t < maxSeconds; t += frame)
            {
                if (condition()) return true;
                Step(frame);
            }
            return condition();
        }

        public static void Skip(double seconds) { skipped += seconds; }

        // Host API: runs before the application loses focus or quits (the start lets pass the real time a phone would take).
        public static Action BeforeSuspend;

        public static void SendPause(bool pause) => Broadcast("OnApplicationPause", pause);
        public static void SendFocus(bool focus) { if (!focus) BeforeSuspend?.Invoke(); Broadcast("OnApplicationFocus", focus); }
        public static void SendQuit() { BeforeSuspend?.Invoke(); Broadcast("OnApplicationQuit"); }

        public static void Reset()
        {
            foreach (GameObject go in objects.ToList()) if (go && go.transform.parent == null) Object.Destroy(go);
            objects.Clear();
            coroutines.Clear();
            Input.pressed.Clear();
            startUtc = Now > DateTime.UtcNow ? Now : DateTime.UtcNow;
            skipped = 0;
            Time.elapsed = 0;
            Time.deltaTime = 0;
            QuitRequested = false;
            Errors.Clear();
            PlayerPrefs.Reload();
        }

        static IEnumerable<MonoBehaviour> Behaviours() =>
            objects.ToList().SelectMany(o => o.components.OfType<MonoBehaviour>().ToList());

        static void Broadcast(string message, params object[] args)
        {
            foreach (MonoBehaviour b in Behaviours().ToList())
                if (!b.destroyed && b.gameObject.activeInHierarchy) Send(b, message, args);
        }

        // Calls a Unity message by name (public or not, declared on the script or an ancestor), as the player does.
        internal static object Send(Component target, string message, params object[] args)
        {
            if (!(target is MonoBehaviour)) return null;
            Type type = target.GetType();
            MethodInfo m;
            if (!messages.TryGetValue((type, message), out m))
            {
                for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == message && x.GetParameters().Length == args.Length);
                messages[(type, message)] = m;
            }
            if (m == null) return null;
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Fail(e.InnerException); return null; }
        }

        static void Fail(Exception e)
        {
            Errors.Add(e);
            Debug.LogError(e.ToString());
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner };
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                c.done = true;
                return c;
            }
            c.stack.Push(routine);
            Advance(c, true);
            if (!c.done) coroutines.Add(c);
            return c;
        }


        // Runs a coroutine until its next wait that is not yet over.
        static void Advance(Coroutine c, bool first)
        {
            if (c.done) return;
            if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy) { c.done = true; return; }
            if (!first)
            {
                if (c.frame == frame) return;
                object w = c.waiting;
                if (w is WaitForSeconds && Time.time < c.until) return;
                if (w is UnityWebRequestAsyncOperation op && !op.isDone) return;
                if (w is Coroutine other && !other.done) return;
            }
            while (true)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Fail(e); c.done = true; return; }
                if (c.done) return;
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { c.done = true; return; }
                    continue;
                }
                object y = top.Current;
                c.waiting = y;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                if (y is Coroutine other) { if (other.done) continue; return; }
                if (y is WaitForSeconds wait) c.until = Time.time + wait.seconds;
                c.frame = frame;
                return;
            }
        }
    }

    public static class Time
    {
        internal static double elapsed;
        public static float deltaTime { get; internal set; }
        public static float time => (float)elapsed;
        /// <summary>
        /// Game time here, so it stands still between Step calls; in Unity it is real time since
        /// startup and keeps running.
        /// </summary>
        public static float realtimeSinceStartup => (float)elapsed;
    }

    public enum KeyCode
    {
        C, L, S, Escape, Plus, Minus, KeypadPlus, KeypadMinus,
        LeftControl, RightControl, LeftShift, RightShift, LeftAlt, LeftCommand, RightCommand
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        // Host API: the key counts as pressed (down and held) during the next frame only.
        public static void Press(KeyCode key) { pressed.Add(key); }

        /// <summary>
        /// GetKey and GetKeyDown both read the one-frame pressed set, so a held key cannot be
        /// modelled; Unity keeps GetKey true while the key is held and GetKeyDown only on its first
        /// frame.
        /// </summary>
        public static bool GetKey(KeyCode key) => pressed.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        /// <summary>
        /// Always zero here; Unity returns the axis value from the input settings.
        /// </summary>
        public static float GetAxis(string axisName) => 0f;
        /// <summary>
        /// Always the origin; Unity gives the pointer's current screen position.
        /// </summary>
        public static Vector3 mousePosition => Vector3.zero;
    }
}
