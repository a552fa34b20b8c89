// Stand-in for Unity's player loop, clock and input. The host steps each game with Engine.Frame(); the clock is
// the one shared by every game (Wire.Clock).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> Doomed = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        public static readonly HashSet<KeyCode> Keys = new HashSet<KeyCode>();

        // What a renderer last drew with: fog on, its colour and density, and the ambient light.
        public static (bool fog, Color fogColor, float fogDensity, Color ambient) Rendered { get; private set; }

        public static void Frame()
        {
            foreach (var b in Behaviours.ToArray())
                if (Ready(b) && !b.started)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            // Each message is sent once per frame in this stub, whereas Unity may call FixedUpdate
            // zero or several times per frame depending on its fixed timestep.
            foreach (var message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (var b in Behaviours.ToArray())
                    if (Ready(b) && b.started) Send(b, message);
            foreach (var camera in Resources.FindObjectsOfTypeAll<Camera>().Where(c => c.isActiveAndEnabled))
            {
                var scripts = camera.GetComponents<MonoBehaviour>();
                foreach (var b in scripts) if (Ready(b)) Send(b, "OnPreCull");
                Rendered = (RenderSettings.fog, RenderSettings.fogColor, RenderSettings.fogDensity, RenderSettings.ambientLight);
                foreach (var b in scripts) if (Ready(b)) Send(b, "OnPostRender");
            }
            foreach (var source in Resources.FindObjectsOfTypeAll<AudioSource>()) if (source.isActiveAndEnabled) source.Advance(Time.deltaTime);
            Flush();
        }

        // Destroys every object of this game, as quitting does.
        public static void DestroyAll()
        {
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.transform.parent is null)) Object.Destroy(go);
            Flush();
            foreach (var asset in Object.All.ToArray()) asset.destroyed = true;
            Object.All.Clear();
        }

        private static bool Ready(MonoBehaviour b) => Object.Alive(b) && b.awoken && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Awake(MonoBehaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            Send(b, "Awake");
            if (b.enabled && Object.Alive(b)) Send(b, "OnEnable");
        }

        internal static void Awaken(GameObject root)
        {
            foreach (var go in root.Tree(false).ToArray())
                foreach (var b in go.components.OfType<MonoBehaviour>().ToArray())
                    if (b.awoken) { if (b.enabled) Send(b, "OnEnable"); }
                    else Awake(b);
        }

        internal static void Disable(GameObject root)
        {
            foreach (var go in root.Tree().ToArray())
                foreach (var b in go.components.OfType<MonoBehaviour>().ToArray())
                    if (b.awoken && b.enabled) Send(b, "OnDisable");
        }

        internal static void Send(MonoBehaviour b, string message)
        {
            var type = b.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method is null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method is null) return;
            try
            {
                method.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        private static void Flush()
        {
            while (Doomed.Count > 0)
            {
                var batch = Doomed.Distinct().Where(Object.Alive).ToArray();
                Doomed.Clear();
                foreach (var o in batch) Remove(o);
            }
        }

        private static void Remove(Object o)
        {
            if (!Object.Alive(o)) return;
            if (o is GameObject root)
            {
                var tree = root.Tree().ToArray();
                foreach (var go in tree)
                    foreach (var b in go.components.OfType<MonoBehaviour>().ToArray())
                        if (b.awoken && b.enabled && go.activeInHierarchy) Send(b, "OnDisable");
                foreach (var go in tree)
                    foreach (var b in go.components.OfType<MonoBehaviour>().ToArray())
                        if (b.awoken) Send(b, "OnDestroy");
                root.transform.p?.children.Remove(root.transform);
                root.transform.p = null;
                foreach (var go in tree)
                {
                    foreach (var c in go.components) Forget(c);
                    Forget(go);
                }
            }
            else if (o is Component c && !(c is Transform))
            {
                if (c is MonoBehaviour b && b.awoken)
                {
                    if (b.enabled && c.gameObject.activeInHierarchy) Send(b, "OnDisable");
                    Send(b, "OnDestroy");
                }
                c.gameObject.components.Remove(c);
                Forget(c);
            }
            else if (!(o is Component)) Forget(o);
        }

        private static void Forget(Object o)
        {
            o.destroyed = true;
            Object.All.Remove(o);
            if (o is MonoBehaviour b) Behaviours.Remove(b);
        }
    }

    public static class Time
    {
        public static float unscaledTime => (float)Wire.Clock.Now;
        public static float unscaledDeltaTime => Wire.Clock.Delta;
        /// <summary>
        /// There is no time scale in this stub, so scaled and unscaled time read the same shared
        /// clock; Unity's differ whenever Time.timeScale is not 1.
        /// </summary>
        public static float time => unscaledTime;
        public static float deltaTime => Wire.Clock.Delta;
    }

    public enum KeyCode
    {
        None = 0,
        E = 101,
        R = 114
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => Engine.Keys.Contains(key);
    }

    public static class Application
    {
        /// <summary>
        /// Always true in this stub; Unity reports whether the player window has focus.
        /// </summary>
        public static bool isFocused => true;
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Wire.Log.Write("[Error:Unity] " + e);
    }

    public static class LayerMask
    {
        /// <summary>
        /// Only "Default" is known in this stub; Unity also resolves its other built-in layers,
        /// such as "UI" to 5.
        /// </summary>
        public static int NameToLayer(string layerName) => layerName == "Default" ? 0 : -1;
    }
}
