using System;

namespace PhaseSteer
{
    // Pure logic, no Unity/MelonLoader dependencies, so it is easy to unit test.
    //
    // What we measure: p = (Time.time - Time.fixedTime) / Time.fixedDeltaTime, read once per frame in
    // LateUpdate. Once the frame period is a stable integer multiple of the physics step, a calibration
    // picks a constant phase offset, and then the fixed step is scaled by Kp * (p - TargetPhase),
    // clamped to +/-MaxAdjust.
    internal sealed class PhaseSteerController
    {
        public enum Phase { Idle, Calibrating, Steering, Disabled }

        // tunables (set by the mod from its preferences; validated below)
        public double Kp = 0.01;
        public double MaxAdjust = 0.01;     // fraction applied to the step (0.01 = up to +/-1%)
        public double TargetPhase = 0.3;
        public double RatioTolerance = 0.03;
        public int MaxRatio = 4;
        public int EngageAfterFrames = 120; // hold off until the ratio estimate is stably integer
        public int CalibrationFrames = 600; // sample to identify a constant phase offset (0, +1, -1)

        public Phase Mode { get; private set; } = Phase.Idle;
        public string DisabledReason { get; private set; }
        public double BaseDt { get; private set; }       // the undisturbed fixed step we steer from
        public int Ratio { get; private set; } = 1;      // steps per frame, as last measured
        public double LastPhase { get; private set; }    // phase, after calibration offset
        public double LastAdjust { get; private set; }   // fraction we applied last frame
        public double FrameEma { get; private set; }     // typical unscaled frame period

        // anything within this of the last value we wrote is our own write (or a rounding copy of it);
        // anything else is an external change we adopt as the new base step
        private double _lastWritten;
        private bool _haveBase;
        private int _stable;          // consecutive frames with an integer ratio
        private int _outliers;        // consecutive frames far from the EMA (probably a genuine rate change)

        // phase calibration: count how often (p+o) lands in [0,1) (with a small margin) for each
        // candidate offset o. On a tie the earlier entry wins.
        private static readonly double[] Offsets = { 0.0, 1.0, -1.0 };
        private readonly int[] _inRange = new int[3];
        private int _calibCount;
        private double _phaseOffset;
        private bool _calibrated;

        // once calibrated, watch every 600 frames how often the offset phase leaves [0, 1).
        // If more than a fifth of the frames are out of range we disable and hand back the base step.
        private int _monitorCount;
        private int _monitorBad;

        // Called once per frame with the live time values. Returns true on change of the fixed step to
        // apply (and writes newFixedDt); false leaves the game alone this frame. `apply`=false still
        // updates internal state and detection but writes no adjustment.
        public bool Step(in FrameInput f, bool apply, out double newFixedDt)
        {
            // Default out value keeps the current step, so a false return never carries a
            // different value.
            newFixedDt = f.FixedDt;
            if (Mode == Phase.Disabled) return false;

            // bad or odd input, skip frame
            if (!(f.FixedDt > 1e-5) || !(f.DeltaTime > 0) || !(f.UnscaledDt > 0) || !(f.TimeScale > 0))
                return false;

            // base step: adopt it, and re-adopt it if it changed without us having written it
            if (!_haveBase || Math.Abs(f.FixedDt - _lastWritten) > 1e-9 + 1e-6 * _lastWritten)
            {
                BaseDt = f.FixedDt;
                _lastWritten = f.FixedDt;
                _haveBase = true;
            }

            UpdateFrameEma(f.UnscaledDt);
            if (FrameEma <= 0) return false;

            // ratio = steps per frame this frame = frame / step, with the effective step = fixedDt*timeScale
            double ratio = FrameEma * f.TimeScale / BaseDt;
            double rounded = Math.Round(ratio);
            // Ratio must round to 1..MaxRatio and sit within 0.03 of that integer; anything else
            // resets the stability count and calibration progress.
            if (rounded < 1 || rounded > MaxRatio || Math.Abs(ratio - rounded) > RatioTolerance)
            {
                _stable = 0;
                // ratio is not a usable integer: go idle and hand back the base step if we were engaged
                bool wasEngaged = Mode != Phase.Idle;
                Mode = Phase.Idle;
                _calibCount = 0;
                Array.Clear(_inRange, 0, _inRange.Length);
                // The base step is written back only if we were engaged and the live step still
                // differs from it.
                if (wasEngaged && apply && Math.Abs(f.FixedDt - BaseDt) > 1e-12)
                {
                    _lastWritten = BaseDt;
                    newFixedDt = BaseDt;
                    return true;
                }
                return false;
            }
            Ratio = (int)rounded;
            if (_stable < int.MaxValue) _stable++;
            // Needs EngageAfterFrames consecutive integer-ratio frames (120 by default) before any
            // phase is read.
            if (_stable < EngageAfterFrames) return false;

            double phase = (f.Time - f.FixedTime) / f.FixedDt;

            // First engage frame: either reuse the result of an earlier calibration or start measuring.
            if (Mode == Phase.Idle)
            {
                // A previous successful calibration is reused after a pause, so the offset is
                // measured only once per session.
                if (_calibrated)
                {
                    Mode = Phase.Steering;
                    _monitorCount = 0;          // fresh range watch
                    _monitorBad = 0;
                }
                else
                {
                    Mode = Phase.Calibrating;
                    _calibCount = 0;
                    Array.Clear(_inRange, 0, _inRange.Length);
                }
            }

            if (Mode == Phase.Calibrating)
            {
                _calibCount++;
                for (int i = 0; i < Offsets.Length; i++)
                {
                    double v = phase + Offsets[i];
                    // The 0.02 margin lets phases that land just outside [0,1) through rounding
                    // still count for their offset.
                    if (v >= -0.02 && v <= 1.02) _inRange[i]++;
                }
                if (_calibCount >= CalibrationFrames)
                {
                    int best = 0;
                    for (int i = 1; i < Offsets.Length; i++)
                        if (_inRange[i] > _inRange[best]) best = i;
                    double support = (double)_inRange[best] / _calibCount;

                    // At least 97% of calibration frames must fit one offset; with 600 frames that
                    // is 582.
                    if (support >= 0.97)
                    {
                        _phaseOffset = Offsets[best];
                        _calibrated = true;
                        Mode = Phase.Steering;
                        _monitorCount = 0;
                        _monitorBad = 0;
                    }
                    else
                    {
                        Disable("phase model does not match this game (only " +
                                ((int)(support * 100)) + "% of frames had phase in [0,1))");
                    }
                }
                return false; // never adjust while measuring
            }

            phase += _phaseOffset;        // Steering onwards: the calibrated offset is applied
            LastPhase = phase;

            // watch whether the offset phase stays in [0, 1); if it leaves too often, disable rather than steer on garbage
            _monitorCount++;
            if (phase < -0.05 || phase > 1.05) _monitorBad++;
            // The range watch is judged in windows of 600 Steering frames; more than 120
            // out-of-range frames in a window disables steering.
            if (_monitorCount >= 600)
            {
                if (_monitorBad > 0.2 * _monitorCount)
                {
                    Disable("phase left the expected range too often (" + _monitorBad + " of " + _monitorCount + " frames)");
                    // write back BaseDt if an adjusted step is still in place
                    if (apply && Math.Abs(f.FixedDt - BaseDt) > 1e-12)
                    {
                        _lastWritten = BaseDt;
                        newFixedDt = BaseDt;
                        return true;
                    }
                    return false;
                }
                _monitorCount = 0;
                _monitorBad = 0;
            }

            // A wildly wrong phase skips the frame without writing, so the previous step stays in
            // place this frame.
            if (phase < -0.5 || phase > 1.5) return false;  // broken measurement

            if (!apply)
            {
                LastAdjust = 0;
                return false;
            }

            // Example with Kp 0.01 and target 0.3: phase 0.8 gives +0.005, a 0.5% longer step; the
            // clamp then caps it at MaxAdjust.
            double adjust = Kp * (phase - TargetPhase);
            if (adjust > MaxAdjust) adjust = MaxAdjust;
            else if (adjust < -MaxAdjust) adjust = -MaxAdjust;
            LastAdjust = adjust;

            // Rounded to float first so _lastWritten matches what Unity will store and the next
            // frame sees it as our own write.
            float next = (float)(BaseDt * (1.0 + adjust));
            _lastWritten = next;
            newFixedDt = next;
            return true;
        }

        // Turning steering off mid-game: hand the base step back if an adjusted one is in place.
        public bool Release(double currentFixedDt, out double restoreDt)
        {
            restoreDt = currentFixedDt;
            // Without a known base there is nothing to restore, so the current step is kept.
            if (_haveBase && Math.Abs(currentFixedDt - BaseDt) > 1e-12)
            {
                _lastWritten = BaseDt;
                restoreDt = BaseDt;
                LastAdjust = 0;
                return true;
            }
            return false;
        }

        private void Disable(string reason)
        {
            // Disabled is final: Step returns at once from now on and nothing here leaves this
            // mode.
            Mode = Phase.Disabled;
            DisabledReason = reason;
        }

        // Smoothed typical frame period, from unscaled time.
        // Frames within +/-15% of the average are absorbed into it; larger jumps are outliers that
        // are ignored until 30 of them in a row, after which a plausible new period is adopted.
        private void UpdateFrameEma(double unscaledDt)
        {
            if (FrameEma <= 0)
            {
                FrameEma = unscaledDt;
                _outliers = 0;
                return;
            }
            if (unscaledDt > 0.85 * FrameEma && unscaledDt < 1.15 * FrameEma)
            {
                // A 2% weight gives a time constant of about 50 frames, so single jitters move the
                // average little.
                FrameEma += 0.02 * (unscaledDt - FrameEma);
                _outliers = 0;
                return;
            }
            // Outlier: only a plausible period (between 360 fps and 24 fps) is adopted.
            if (++_outliers >= 30)
            {
                // Thirty consecutive outliers are needed; a period outside 1/360..1/24 s is not
                // adopted and the count starts over.
                if (unscaledDt >= 1.0 / 360.0 && unscaledDt <= 1.0 / 24.0)
                    FrameEma = unscaledDt;
                _outliers = 0;
            }
        }

        public struct FrameInput
        {
            public double Time;        // Time.timeAsDouble: simulated clock (= fixedTime + phase*fixedDt)
            public double FixedTime;   // Time.fixedTimeAsDouble
            public double FixedDt;     // Time.fixedDeltaTime: the current fixed step we hijack
            public double DeltaTime;   // Time.deltaTime
            public double UnscaledDt;  // Time.unscaledDeltaTime: wall period of the real frame
            public double TimeScale;   // Time.timeScale
        }
    }
}
