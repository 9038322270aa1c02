// Stand-in for the Unity engine's clock, its application state and its frame loop, which a host
// or a test drives one frame at a time.
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }

        internal static void Advance(float step)
        {
            deltaTime = step;
            time += step;
            unscaledTime += step;
        }
    }

    public static class Application
    {
        // True where the process was started with -batchmode, as the game's dedicated server is;
        // a host or a test may set it.
        public static bool isBatchMode { get; set; } = Environment.GetCommandLineArgs().Contains("-batchmode");
    }

    public static class EngineLoop
    {
        // One frame: the clock moves on by the step, then every enabled script of every active
        // object runs its due repeating invokes and its Update, and particles age.
        public static void RunFrame(float step)
        {
            Time.Advance(step);
            foreach (GameObject gameObject in GameObject.all.ToArray())
                foreach (Component component in gameObject.components.ToArray())
                {
                    if (component == null || !gameObject.activeInHierarchy) continue;
                    if (component is MonoBehaviour behaviour && behaviour.enabled) behaviour.RunFrame();
                    else if (component is ParticleSystem particles) particles.Simulate(step);
                }
        }
    }
}
