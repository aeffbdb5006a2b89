// Stand-in for the Unity engine's player loop, clock and application (UnityEngine core module).
// EngineLoop.Step runs one frame; the example advances it by real time, a test by its own step.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    internal static class EngineLoop
    {
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static long frameCount;
        static readonly object gate = new object();
        static readonly List<Action> posted = new List<Action>();

        /// <summary>Runs at the start of each frame, before any Update (input, network, world).</summary>
        public static event Action FrameStart;
        /// <summary>Runs after every OnGUI of the frame (the screen's text).</summary>
        public static event Action FrameEnd;

        public static long Frame => frameCount;
        public static bool Quitting { get; private set; }

        /// <summary>Hands work from another thread to the next frame's start.</summary>
        public static void Post(Action a) { lock (gate) posted.Add(a); }

        public static void Step(double seconds)
        {
            Time.Advance(seconds);
            frameCount++;
            List<Action> now;
            lock (gate) { now = posted.ToList(); posted.Clear(); }
            foreach (var a in now) Safe(a);
            FrameStart?.Invoke();
            foreach (var b in Live())
            {
                if (!b.isActiveAndEnabled) continue;
                if (!b.started) { b.started = true; b.Send("Start"); }
                if (b.isActiveAndEnabled) b.Send("Update");
            }
            foreach (var b in Live())
                if (b.gameObject.activeInHierarchy)
                    foreach (var c in b.coroutines.ToList()) c.Tick();
            foreach (var b in Live()) if (b.isActiveAndEnabled) b.Send("LateUpdate");
            GUI.BeginFrame();
            foreach (var b in Live()) if (b.isActiveAndEnabled && b.Has("OnGUI")) b.Send("OnGUI");
            GUI.EndFrame();
            FrameEnd?.Invoke();
            Flush();
        }

        /// <summary>Runs frames of the given length until the clock has moved by seconds.</summary>
        public static void Run(double seconds, double frame = 1 / 60.0)
        {
            for (double t = 0; t < seconds - 1e-9; t += frame) Step(frame);
        }

        /// <summary>Ends the game: OnApplicationQuit, Application.quitting, then every object goes.</summary>
        public static void Quit()
        {
            if (Quitting) return;
            Quitting = true;
            foreach (var b in Live()) b.Send("OnApplicationQuit");
            Application.RaiseQuitting();
            foreach (var go in GameObject.all.ToList()) if (go.transform.parent == null) Object.Destroy(go);
            Flush();
        }

        /// <summary>Destroys every scene object not kept by DontDestroyOnLoad, as a scene load does.</summary>
        public static void UnloadScene()
        {
            foreach (var go in GameObject.all.ToList())
                if (go.transform.parent == null && !go.keep) Object.Destroy(go);
            Flush();
        }

        static void Flush()
        {
            while (destroyQueue.Count > 0)
            {
                var list = destroyQueue.ToList();
                destroyQueue.Clear();
                foreach (var o in list)
                {
                    if (o is GameObject go) go.DestroyNow();
                    else if (o is Component c) c.DestroyNow();
                    else o.destroyed = true;
                }
            }
        }

        static List<Behaviour> Live() =>
            GameObject.all.ToList().Where(g => !g.destroyed)
                .SelectMany(g => g.components.OfType<Behaviour>()).Where(b => !b.destroyed).ToList();

        static void Safe(Action a)
        {
            try { a(); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    public static class Time
    {
        static double clock;
        static float delta;
        internal static void Advance(double seconds) { clock += seconds; delta = (float)seconds; }
        public static double realtimeSinceStartupAsDouble => clock;
        public static float realtimeSinceStartup => (float)clock;
        public static float unscaledTime => (float)clock;
        public static double unscaledTimeAsDouble => clock;
        public static float unscaledDeltaTime => delta;
        internal static float deltaTime => delta * timeScale;
        public static float timeScale { get; set; } = 1f;
    }

    public static class Application
    {
        public static event Action quitting;
        internal static void RaiseQuitting() => quitting?.Invoke();
        internal static void Quit() => EngineLoop.Quit();
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class ScreenCapture
    {
        // The renderer is not rebuilt: the capture is a blank image of the screen's shape.
        public static void CaptureScreenshot(string filename)
        {
            System.IO.File.WriteAllBytes(filename, Texture2D.BlankPng(16, 9));
            Console.WriteLine("[ekran] görüntü kaydedildi (boş): " + filename);
        }
    }
}
