using Xunit;

namespace PhaseSteer.Tests
{
    // The controller's rules, fed frames whose phase is set directly: 1/60 s frames over a 1/120 s
    // base step, two steps a frame.
    public sealed class PhaseSteerControllerTests
    {
        private const float BaseStep = 1f / 120f;

        // Engages after one integer-ratio frame and calibrates over ten.
        private static PhaseSteerController Quick() =>
            new PhaseSteerController { EngageAfterFrames = 1, CalibrationFrames = 10 };

        private static PhaseSteerController Engaged(ref float dt)
        {
            var c = Quick();
            // Ten frames at mid-phase are enough for Quick's settings to reach Steering, which the
            // next line checks.
            Run(c, 10, 0.5, ref dt);
            Assert.Equal(PhaseSteerController.Phase.Steering, c.Mode);
            return c;
        }

        // Plays frames as the mod does: only a true return writes the step.
        private static bool Run(PhaseSteerController c, int frames, double phase, ref float dt,
                                double frame = 1 / 60.0, double timeScale = 1)
        {
            bool wrote = false;
            for (int i = 0; i < frames; i++)
            {
                // Time sits phase steps past FixedTime: with dt = 1/120 and phase 0.5 the gap is
                // 1/240 s, and DeltaTime is the real frame scaled by timeScale.
                var f = new PhaseSteerController.FrameInput
                {
                    Time = 100 + phase * dt, FixedTime = 100, FixedDt = dt,
                    DeltaTime = frame * timeScale, UnscaledDt = frame, TimeScale = timeScale,
                };
                if (c.Step(f, true, out double next)) { dt = (float)next; wrote = true; }
            }
            return wrote;
        }

        [Fact]
        public void RatioOffAnInteger_GoesIdleWithTheBaseStep_ThenReengagesWithoutRecalibrating()
        {
            float dt = BaseStep;
            var c = Engaged(ref dt);
            // Phase 0.8 lies past the 0.5 that Engaged used, and the written step comes out
            // exactly 0.5% longer than the base.
            Assert.True(Run(c, 1, 0.8, ref dt));
            Assert.Equal((float)(BaseStep * 1.005), dt);

            // At timeScale 1.25 a 1/60 s frame moves game time by 1/48 s, which is 2.5 base steps,
            // so the ratio is no longer whole.
            Assert.True(Run(c, 1, 0.8, ref dt, timeScale: 1.25));
            Assert.Equal(PhaseSteerController.Phase.Idle, c.Mode);
            Assert.Equal(BaseStep, dt);

            // Back at scale 1, a single frame re-engages with no new ten-frame calibration.
            Run(c, 1, 0.8, ref dt);
            Assert.Equal(PhaseSteerController.Phase.Steering, c.Mode);
        }

        [Fact]
        public void Calibration_PicksTheOffsetThatFits_AndDisablesWhenNoneDoes()
        {
            float dt = BaseStep;
            var c = Quick();
            // Phase -0.6 fits only when read one step later, as 0.4.
            Run(c, 11, -0.6, ref dt);
            Assert.Equal(0.4, c.LastPhase, 6);

            c = Quick();
            Run(c, 11, 0.01, ref dt);   // fits offsets 0 and +1 alike: the earlier wins
            Assert.Equal(0.01, c.LastPhase, 6);

            c = Quick();
            // Alternating 0.5 and 2.5 leaves only half the frames fitting any one offset, and that
            // is enough to disable.
            for (int i = 0; i < 5; i++)
            {
                Run(c, 1, 0.5, ref dt);
                Run(c, 1, 2.5, ref dt);
            }
            Assert.Equal(PhaseSteerController.Phase.Disabled, c.Mode);
            Assert.StartsWith("phase model does not match this game (only 50%", c.DisabledReason);
            Assert.False(Run(c, 10, 0.5, ref dt));
        }

        [Fact]
        public void RangeWatch_DisablesPastAFifthOutOfRange_AndHandsBackTheBaseStep()
        {
            float dt = BaseStep;
            var c = Engaged(ref dt);
            // 120 out-of-range frames in 600 is exactly a fifth and keeps steering, while the 121
            // below tip it over.
            Run(c, 120, 1.2, ref dt);
            Run(c, 480, 0.5, ref dt);
            Assert.Equal(PhaseSteerController.Phase.Steering, c.Mode);

            Run(c, 121, 1.2, ref dt);
            Run(c, 479, 0.5, ref dt);
            Assert.Equal(PhaseSteerController.Phase.Disabled, c.Mode);
            Assert.Equal("phase left the expected range too often (121 of 600 frames)", c.DisabledReason);
            Assert.Equal(BaseStep, dt);
        }

        [Fact]
        public void StepChangedBySomeoneElse_BecomesTheNewBase()
        {
            float dt = BaseStep;
            var c = Engaged(ref dt);
            Run(c, 5, 0.8, ref dt);
            Assert.Equal(BaseStep, c.BaseDt);

            // A step set from outside, 1/60 s, is taken as the new base, which gives one step per
            // 1/60 s frame.
            dt = 1f / 60f;
            Run(c, 1, 0.5, ref dt);
            Assert.Equal(1f / 60f, c.BaseDt);
            Assert.Equal(1, c.Ratio);
        }

        [Fact]
        public void Release_HandsBackTheBaseStepOnlyWhenAnotherIsInPlace()
        {
            var c = new PhaseSteerController();
            Assert.False(c.Release(0.01, out double restore));
            Assert.Equal(0.01, restore);

            float dt = BaseStep;
            c = Engaged(ref dt);
            Assert.False(c.Release(dt, out _));
            Run(c, 1, 0.8, ref dt);
            Assert.True(c.Release(dt, out restore));
            Assert.Equal(BaseStep, restore);
            Assert.Equal(0, c.LastAdjust);
        }

        [Fact]
        public void FrameEma_AbsorbsSmallChanges_AndAdoptsOnlyThirtyPlausibleOutliersInARow()
        {
            float dt = BaseStep;
            var c = new PhaseSteerController();
            Run(c, 1, 0.5, ref dt);
            // A 10% longer frame moves the average a fiftieth of the way: 1/60 + 0.02 × 0.1/60 =
            // 1.002/60.
            Run(c, 1, 0.5, ref dt, frame: 1.1 / 60);
            Assert.Equal(1.002 / 60, c.FrameEma, 9);

            Run(c, 29, 0.5, ref dt, frame: 1 / 30.0);
            // One normal frame breaks the run of 29 doubled frames, so the next 29 still leave the
            // average near 1/60.
            Run(c, 1, 0.5, ref dt);
            Run(c, 29, 0.5, ref dt, frame: 1 / 30.0);
            Assert.InRange(c.FrameEma, 1 / 61.0, 1 / 59.0);
            // The thirtieth doubled frame in a row is adopted outright rather than averaged.
            Run(c, 1, 0.5, ref dt, frame: 1 / 30.0);
            Assert.Equal(1 / 30.0, c.FrameEma);

            // Thirty 1/10 s frames, three times the adopted average, are not adopted.
            Run(c, 30, 0.5, ref dt, frame: 1 / 10.0);
            Assert.Equal(1 / 30.0, c.FrameEma);
        }
    }
}
