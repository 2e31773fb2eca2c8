using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace PhaseSteer.Tests
{
    // The mod's four jobs, run as the host runs them: found through MelonInfo, frames played with the
    // Time stand-in, F10 pressed through the user32 stand-in, log read from standard output. All tests
    // that touch the static Time or the cfg file stay in this class so they never run in parallel.
    public sealed class CoreTests : IDisposable
    {
        private const int VkF10 = 0x79;
        private const float BaseStep = 1f / 120f;
        private static readonly string Cfg = Path.Combine("UserData", "MelonPreferences.cfg");

        [DllImport("user32.dll")]
        private static extern void SetKeyHeld(int vKey, int down);

        private readonly TextWriter _stdout = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        private MelonMod _mod;

        public CoreTests()
        {
            Console.SetOut(_log);
            Time.fixedDeltaTime = BaseStep;
            Time.timeScale = 1f;
            Directory.CreateDirectory("UserData");
        }

        public void Dispose()
        {
            Console.SetOut(_stdout);
            File.Delete(Cfg);
        }

        private void Load(string prefs)
        {
            File.WriteAllText(Cfg, "[PhaseSteer]\n" + prefs);
            var info = typeof(Core).Assembly.GetCustomAttribute<MelonInfoAttribute>();
            _mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            _mod.OnInitializeMelon();
        }

        // 59.94 fps frames over the 1/120 s fixed step: two physics steps per frame.
        private void Play(double seconds)
        {
            for (double t = 0; t < seconds; t += 1 / 59.94)
                Time.PlayFrame(1 / 59.94, _mod.OnFixedUpdate, _mod.OnLateUpdate);
        }

        private static int Count(string text, string part) => text.Split(part).Length - 1;

        [Fact]
        public void Load_ClampsPreferencesIntoTheLoadLine()
        {
            Load("Kp = -1\nMaxAdjustPercent = 10\nTargetPhase = 0.95\n");
            Assert.Contains("[PhaseSteer] PhaseSteer loaded. Steering ON (Kp=0, max +/-5%, hotkey vk=121).", _log.ToString());
        }

        [Fact]
        public void Steering_EngagesOnceAndMovesTheFixedStep()
        {
            Load("");
            Play(14);
            Assert.Equal(1, Count(_log.ToString(), "Steering engaged (physics steps per frame = 2, base step 8.3333 ms)."));
            Assert.NotEqual(BaseStep, Time.fixedDeltaTime);
        }

        [Fact]
        public void Hotkey_TogglesOffAndHandsBackTheBaseStep_UnlessTheKeyIsZero()
        {
            Load("");
            Play(14);
            SetKeyHeld(VkF10, 1);
            Play(0.05);
            SetKeyHeld(VkF10, 0);
            Play(0.05);
            Assert.Equal(1, Count(_log.ToString(), "Steering OFF (hotkey)."));
            Assert.Equal(BaseStep, Time.fixedDeltaTime);

            Load("ToggleKey = 0\n");
            SetKeyHeld(VkF10, 1);
            Play(0.05);
            SetKeyHeld(VkF10, 0);
            Assert.Equal(1, Count(_log.ToString(), "(hotkey)."));
        }

        [Fact]
        public void Summary_ComesEveryTenSecondsAtTheSoonestAndRestartsItsCounters()
        {
            Load("SummarySeconds = 1\n");
            Play(9.9);
            Assert.DoesNotContain("[summary]", _log.ToString());
            Play(20.3);
            Assert.Equal(3, Count(_log.ToString(), "[PhaseSteer] [summary] mode="));
            Assert.Equal(3, Count(_log.ToString(), "stalls (>2x) 0 of 600 frames"));
            // Steering engaged after 12 s; its steps-per-frame count held on every counted frame.
            Assert.Contains("[summary] mode=Steering | steering ON: 0.00/1000 over 482 frames", _log.ToString());
            Assert.Contains("[summary] mode=Steering | steering ON: 0.00/1000 over 600 frames", _log.ToString());
        }
    }
}
