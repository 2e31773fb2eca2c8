// Stand-in for Unity's UnityEngine.Time: not the engine, only the clock members the mod reads and
// writes, and PlayFrame, which plays one frame of the player loop for a host (example, tests).
using System;

namespace UnityEngine
{
    public static class Time
    {
        private static double _realtime;

        public static double timeAsDouble { get; private set; }
        public static double fixedTimeAsDouble { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => (float)_realtime;

        // One frame lasting wallPeriod seconds of real time: the clocks move, each fixed step that is
        // due runs fixedUpdate, then lateUpdate runs.
        public static void PlayFrame(double wallPeriod, Action fixedUpdate, Action lateUpdate)
        {
            _realtime += wallPeriod;
            unscaledDeltaTime = (float)wallPeriod;
            deltaTime = (float)(wallPeriod * timeScale);
            timeAsDouble += deltaTime;
            while (fixedTimeAsDouble + fixedDeltaTime <= timeAsDouble)
            {
                fixedTimeAsDouble += fixedDeltaTime;
                fixedUpdate();
            }
            lateUpdate();
        }
    }
}
