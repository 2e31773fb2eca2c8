/*
 * A MelonLoader mod that counts physics steps in OnFixedUpdate and, in each OnLateUpdate, passes
 * the frame's time values to the shared PhaseSteerController, writing any returned step back to
 * Time.fixedDeltaTime. The step counter is cleared at the end of every LateUpdate, so it covers
 * the steps run since the previous frame. That count is checked against the controller's measured
 * ratio. Frames spent in Steering mode feed rolling statistics, which WriteSummary logs and clears
 * every SummarySeconds. The hotkey toggles whether adjustments are applied, and the controller
 * keeps measuring while steering is off.
 */
using System;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(PhaseSteer.Core), "PhaseSteer", "1.0.0", "PhaseSteer developers")]

// Steers the phase between physics steps and rendered frames. Each frame, in LateUpdate, the mod hands
// the time values to PhaseSteerController. The controller reads the phase
// (Time.time - Time.fixedTime)/Time.fixedDeltaTime and nudges Time.fixedDeltaTime towards a target phase.
// Toggle: hotkey (F10 by default).
namespace PhaseSteer
{
    public class Core : MelonMod
    {
        private readonly PhaseSteerController _ctl = new PhaseSteerController();

        private MelonLoader.MelonPreferences_Entry<bool> _prefEnabled;
        private MelonLoader.MelonPreferences_Entry<float> _prefKp, _prefMaxPercent, _prefTarget;
        private MelonLoader.MelonPreferences_Entry<int> _prefToggleKey, _prefSummarySeconds;

        private bool _steerOn = true;
        private bool _prevKey;

        // Fixed steps counted since the last LateUpdate.
        private int _stepsThisFrame;
        /// <summary>
        /// Mode changes are logged only when the controller's Mode differs from this cached value.
        /// </summary>
        private PhaseSteerController.Phase _lastMode = PhaseSteerController.Phase.Idle;

        // --- periodic summary ----------------------------------------------------
        private long _onFrames, _onAnom, _offFrames, _offAnom;
        /// <summary>
        /// The 9 and -9 sentinels ensure the first counted phase replaces both the min and max;
        /// WriteSummary restores the same sentinels.
        /// </summary>
        private double _phaseSum, _phaseMin = 9, _phaseMax = -9, _dtMax;
        private double _dtMin = double.MaxValue;
        private long _phaseN;
        private long _anomGlitch, _anomEdge, _anomOther;   // ON-anomaly cause buckets
        private long _late, _stalls, _paceFrames;          // pacing health: frames >15%/>2x over EMA
        private double _prevPhase = 0.5;                   // ON: phase of the last counted frame
        private bool _prevGlitchy;                         // ON: previous frame broke pacing too
        private float _nextSummary;

        public override void OnInitializeMelon()
        {
            var cat = MelonLoader.MelonPreferences.CreateCategory("PhaseSteer");
            _prefEnabled        = cat.CreateEntry("Enabled", true);
            _prefKp             = cat.CreateEntry("Kp", 0.01f);
            _prefMaxPercent     = cat.CreateEntry("MaxAdjustPercent", 1.0f);
            _prefTarget         = cat.CreateEntry("TargetPhase", 0.3f);
            // 0x79 is the Windows virtual-key code for F10; a value of zero or less turns the
            // hotkey off in PollHotkey.
            _prefToggleKey      = cat.CreateEntry("ToggleKey", 0x79);
            _prefSummarySeconds = cat.CreateEntry("SummarySeconds", 60);

            _steerOn = _prefEnabled.Value;
            // A negative Kp becomes 0. MaxAdjustPercent is converted from percent to a fraction
            // and clamped to [0, 0.05], so 1.0 gives 0.01 and 10 gives 0.05.
            _ctl.Kp = Math.Max(0.0, _prefKp.Value);
            _ctl.MaxAdjust = Math.Min(0.05, Math.Max(0.0, _prefMaxPercent.Value / 100.0));
            // TargetPhase is kept within [0.1, 0.9]; for example, 0.95 becomes 0.9.
            _ctl.TargetPhase = Math.Min(0.9, Math.Max(0.1, _prefTarget.Value));

            LoggerInstance.Msg($"PhaseSteer loaded. Steering {(_steerOn ? "ON" : "OFF")}" +
                           $" (Kp={_ctl.Kp}, max +/-{_ctl.MaxAdjust * 100}%, hotkey vk={_prefToggleKey.Value}).");
            // The summary interval never drops below 10 seconds, so SummarySeconds = 5 still waits
            // 10 seconds.
            _nextSummary = Time.realtimeSinceStartup + Math.Max(10, _prefSummarySeconds.Value);
        }

        public override void OnFixedUpdate()
        {
            _stepsThisFrame++;
        }
    

        public override void OnLateUpdate()
        {
            PollHotkey();

            var f = new PhaseSteerController.FrameInput
            {
                Time = Time.timeAsDouble,
                FixedTime = Time.fixedTimeAsDouble,
                FixedDt = Time.fixedDeltaTime,
                DeltaTime = Time.deltaTime,
                UnscaledDt = Time.unscaledDeltaTime,
                TimeScale = Time.timeScale,
            };

            double newDt;
            // apply is _steerOn, so with steering off the controller still calibrates and tracks
            // but returns false instead of a new step.
            if (_ctl.Step(f, _steerOn, out newDt))
                Time.fixedDeltaTime = (float)newDt;

            if (_ctl.Mode != _lastMode)
            {
                if (_ctl.Mode == PhaseSteerController.Phase.Steering)
                    LoggerInstance.Msg($"Steering engaged (physics steps per frame = {_ctl.Ratio}, base step {_ctl.BaseDt*1000:F4} ms).");
                else if (_ctl.Mode == PhaseSteerController.Phase.Disabled)
                    LoggerInstance.Warning($"Steering disabled for safety: {_ctl.DisabledReason}");
                else if (_lastMode == PhaseSteerController.Phase.Steering)
                    LoggerInstance.Msg("Steering paused (physics step and frame period no longer match).");
                _lastMode = _ctl.Mode;
            }

            bool paced = false;  // frame period within 50% of the average
            if (_ctl.FrameEma > 0 && f.DeltaTime > 0 && f.TimeScale > 0)
            {
                // Example: with FrameEma 16.67 ms and a 20 ms frame, dtRatio is 1.2, which counts
                // as late but not as a stall, and the frame is still paced because 20 < 25 ms.
                double dtRatio = f.UnscaledDt / _ctl.FrameEma;
                if (dtRatio > 1.15) _late++;
                if (dtRatio > 2.0) _stalls++;
                _paceFrames++;
                paced = f.UnscaledDt > 0.5 * _ctl.FrameEma && f.UnscaledDt < 1.5 * _ctl.FrameEma;
            }
            // Both ON and OFF statistics need the controller in Steering mode, so they compare
            // like with like; only whether the step was adjusted differs.
            if (_ctl.Mode == PhaseSteerController.Phase.Steering && _ctl.FrameEma > 0
                && f.DeltaTime > 0 && f.TimeScale > 0 && paced)
            {
                // Example: at Ratio 1, a frame that ran 0 or 2 fixed steps is an anomaly.
                bool anomaly = _stepsThisFrame != _ctl.Ratio;
                // Glitchy uses a tighter 12% band than the 50% paced band, so a frame can be
                // counted yet still be glitchy.
                bool glitchy = Math.Abs(f.UnscaledDt / _ctl.FrameEma - 1.0) > 0.12;

                if (_steerOn)
                {
                    _onFrames++;
                    if (anomaly)
                    {
                        _onAnom++;
                        // cause: pacing broke on this or the previous frame, phase near 0 or 1, or anything else
                        double edge = Math.Min(_prevPhase, 1.0 - _prevPhase);
                        if (glitchy || _prevGlitchy) _anomGlitch++;
                        else if (edge < 0.15) _anomEdge++;
                        else _anomOther++;
                    }
                }
                else
                {
                    _offFrames++;
                    if (anomaly) _offAnom++;
                }
                _phaseSum += _ctl.LastPhase;
                if (_ctl.LastPhase < _phaseMin) _phaseMin = _ctl.LastPhase;
                if (_ctl.LastPhase > _phaseMax) _phaseMax = _ctl.LastPhase;
                _phaseN++;
                double dt = f.FixedDt;
                if (dt < _dtMin) _dtMin = dt;
                if (dt > _dtMax) _dtMax = dt;
                // These values are carried into the next counted frame's cause classification, and
                // WriteSummary does not clear them.
                _prevGlitchy = glitchy;
                _prevPhase = _ctl.LastPhase;
            }
            // The reset runs on every path, including frames skipped by the statistics, so each
            // count covers exactly one frame.
            _stepsThisFrame = 0;

            if (Time.realtimeSinceStartup >= _nextSummary)
            {
                WriteSummary();
                _nextSummary = Time.realtimeSinceStartup + Math.Max(10, _prefSummarySeconds.Value);
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        private void PollHotkey()
        {
            int vk = _prefToggleKey.Value;
            if (vk <= 0) return;
            // The high bit of GetAsyncKeyState means the key is down now; comparing with _prevKey
            // toggles once per press even if the key is held.
            bool now = (GetAsyncKeyState(vk) & 0x8000) != 0;
            if (now && !_prevKey)
            {
                _steerOn = !_steerOn;
                double restore;
                // Only switching off restores the base step through Release; switching on leaves
                // the step to the next Step call.
                if (!_steerOn && _ctl.Release(Time.fixedDeltaTime, out restore))
                    Time.fixedDeltaTime = (float)restore;
                LoggerInstance.Msg($"Steering {(_steerOn ? "ON" : "OFF")} (hotkey).");
            }
            _prevKey = now;
        }

        private void WriteSummary()
        {
            // an anomaly is a counted frame whose fixed-step count differed from the measured ratio.
            // The cause line separates pacing glitches, frames near a phase boundary and anything else.
            string onRate  = _onFrames  > 0 ? $"{1000.0 * _onAnom  / _onFrames:F2}/1000 over {_onFrames} frames"  : "no data";
            string offRate = _offFrames > 0 ? $"{1000.0 * _offAnom / _offFrames:F2}/1000 over {_offFrames} frames" : "no data";
            string ph = _phaseN > 0 ? $"phase mean {_phaseSum/_phaseN:F2} [{_phaseMin:F2}..{_phaseMax:F2}]" : "phase n/a";
            // _dtMax is reset to 0, so a positive value means at least one step sample arrived in
            // this window.
            string st = _dtMax > 0 ? $"step {_dtMin*1000:F4}..{_dtMax*1000:F4} ms" : "step n/a";
            LoggerInstance.Msg(
                $"[summary] mode={_ctl.Mode} | steering ON: {onRate} | OFF: {offRate} | {ph} | {st}" +
                $" | ON anomalies by cause: late/early frame {_anomGlitch}, near boundary {_anomEdge}, other {_anomOther}" +
                $" | pacing: late frames (>15%) {_late}, stalls (>2x) {_stalls} of {_paceFrames} frames");
            // Counters start fresh for each window; the controller's mode and _lastMode carry
            // over.
            _onFrames = _onAnom = _offFrames = _offAnom = 0;
            _anomGlitch = _anomEdge = _anomOther = _late = _stalls = _paceFrames = 0;
            _phaseSum = 0; _phaseN = 0; _phaseMin = 9; _phaseMax = -9; _dtMin = double.MaxValue; _dtMax = 0;
        }
    }
}
