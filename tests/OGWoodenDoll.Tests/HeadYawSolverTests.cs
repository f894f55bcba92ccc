/*
 * Pins down HeadYawSolver's angle helpers with worked values: stepping yaw and pitch toward a
 * target under a limit, wrapping angles into a signed range and picking a target index.
 */
using Xunit;

namespace OGWoodenDoll.Tests
{
    public class HeadYawSolverTests
    {
        [Fact]
        public void StepTurnsAtMostMaxStepInsideTheYawLimit()
        {
            Assert.Equal(10f, HeadYawSolver.Step(0f, 50f, 180f, 10f));
            Assert.Equal(45f, HeadYawSolver.Step(40f, 50f, 45f, 10f));
            // A lowered limit pulls the head back in.
            Assert.Equal(44f, HeadYawSolver.Step(90f, 0f, 45f, 1f));
        }

        [Fact]
        public void NearTheSeamTheTurnKeepsToItsSide()
        {
            // From 170, the target -170 is reached by stepping up to 175, while the target -150
            // sends the head down to 165.
            Assert.Equal(175f, HeadYawSolver.Step(170f, -170f, 180f, 5f));
            Assert.Equal(165f, HeadYawSolver.Step(170f, -150f, 180f, 5f));
        }

        [Fact]
        public void StepPitchHoldsTheTargetInsideItsLimit()
        {
            Assert.Equal(30f, HeadYawSolver.StepPitch(0f, 50f, 30f, 100f));
            // Unlike yaw, where 90 under a limit of 45 became 44, pitch 40 under a limit of 30
            // eases back by the step of 5 to 35 rather than jumping to the limit.
            Assert.Equal(35f, HeadYawSolver.StepPitch(40f, 0f, 30f, 5f));
        }

        [Fact]
        public void WrapSignedWrapsIntoMinus180To180()
        {
            // -540 lands on 180, not -180, so the wrapped range includes +180.
            Assert.Equal(new[] { -10f, -170f, 180f },
                new[] { HeadYawSolver.WrapSigned(-370f), HeadYawSolver.WrapSigned(190f), HeadYawSolver.WrapSigned(-540f) });
        }

        [Fact]
        public void ChooseTargetKeepsTheCurrentOneWithinTheMarginAndSkipsInvalidDistances()
        {
            // 4.5 is only 0.5 closer than the current 5, inside the 0.75 margin, so index 0 stays;
            // 4 is 1 closer and wins.
            Assert.Equal(0, HeadYawSolver.ChooseTarget(new[] { 5f, 4.5f }, 0, 0.75f));
            Assert.Equal(1, HeadYawSolver.ChooseTarget(new[] { 5f, 4f }, 0, 0.75f));
            Assert.Equal(1, HeadYawSolver.ChooseTarget(new[] { -1f, 4f }, 0, 0.75f));
            Assert.Equal(-1, HeadYawSolver.ChooseTarget(new[] { float.NaN, float.PositiveInfinity, -1f }, -1, 0.75f));
        }
    }
}
