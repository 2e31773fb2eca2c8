// The host's part, in short: loads the mod as MelonLoader does, plays frames through the Time stand-in
// and presses F10 through the user32 stand-in.
// Arguments: frame rate (Hz), physics rate (Hz), seconds to play, then the times (s) at which F10 is pressed.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using MelonLoader;
using UnityEngine;

static class Program
{
    [DllImport("user32.dll")]
    private static extern void SetKeyHeld(int vKey, int down);

    private const int VkF10 = 0x79;

    private static void Main(string[] args)
    {
        double[] a = args.Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        double framePeriod = 1.0 / a[0], seconds = a[2];
        Time.fixedDeltaTime = (float)(1.0 / a[1]);

        var info = Assembly.Load("PhaseSteer").GetCustomAttribute<MelonInfoAttribute>();
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        mod.OnInitializeMelon();

        // A real game's frames are never exact: each lasts the frame period +/-2%, from a fixed seed.
        var rng = new Random(1);
        int press = 3;
        while (Time.realtimeSinceStartup < seconds)
        {
            bool down = press < a.Length && Time.realtimeSinceStartup >= a[press];
            SetKeyHeld(VkF10, down ? 1 : 0);
            if (down) press++;
            Time.PlayFrame(framePeriod * (1 + 0.04 * (rng.NextDouble() - 0.5)), mod.OnFixedUpdate, mod.OnLateUpdate);
        }
        SetKeyHeld(VkF10, 0);
        Console.WriteLine($"Fixed step at the end: {Time.fixedDeltaTime * 1000:F4} ms");
    }
}
