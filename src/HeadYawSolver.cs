using System;

namespace OGWoodenDoll
{
    /// <summary>
    /// Pure yaw arithmetic for the head tracker - no Unity, no game state.
    ///
    /// <para>All angles are degrees, wrapped into (-180, 180].</para>
    /// </summary>
    public static class HeadYawSolver
    {
        /// <summary>
        /// How close a target has to be to the ±180° seam before the turn keeps to the side the
        /// yaw is already on instead of crossing to the opposite limit.
        /// </summary>
        public const float SeamHysteresis = 25f;

        /// <summary>
        /// Rotate <paramref name="current"/> toward <paramref name="target"/> by at most
        /// <paramref name="maxStep"/>, both held inside ±<paramref name="maxYaw"/>.
        /// </summary>
        public static float Step(float current, float target, float maxYaw, float maxStep)
        {
            // Limits beyond 180° are meaningless once angles wrap, so the range is held to 0 to
            // 180.
            maxYaw = Clamp(maxYaw, 0f, 180f);

            target = Clamp(WrapSigned(target), -maxYaw, maxYaw);
            // Clamping current makes a lowered MaxYaw pull the head back in.
            current = Clamp(current, -maxYaw, maxYaw);

            // Near the seam, for a near-full range: hold the target at the current side's limit
            // rather than letting it hop to the opposite one.
            if (maxYaw >= 179f && Math.Abs(target - current) > 180f
                && 180f - Math.Abs(target) < SeamHysteresis)
            {
                target = current >= 0f ? maxYaw : -maxYaw;
            }

            float delta = target - current;
            if (Math.Abs(delta) <= maxStep)
            {
                return target;
            }
            // Never overshoots: the last partial step lands exactly on target.
            return current + Math.Sign(delta) * maxStep;
        }

        /// <summary>
        /// The same turn rate, with no 180° wrap - for the pitch axis, whose limits are a plain
        /// +/- angle.
        /// </summary>
        public static float StepPitch(float current, float target, float maxPitch, float maxStep)
        {
            // Only the target is clamped; a current pitch outside the range returns at the capped
            // rate.
            target = Clamp(target, -maxPitch, maxPitch);

            float delta = target - current;
            if (Math.Abs(delta) <= maxStep)
            {
                return target;
            }
            return current + Math.Sign(delta) * maxStep;
        }

        /// <summary>Wrap a degree value into (-180, 180].</summary>
        public static float WrapSigned(float degrees)
        {
            // C# % keeps the dividend's sign: -370 becomes -10, 540 becomes 180, and -540 gives
            // -180, then +180.
            degrees %= 360f;
            if (degrees > 180f)
            {
                degrees -= 360f;
            }
            if (degrees <= -180f)
            {
                degrees += 360f;
            }
            return degrees;
        }

        /// <summary>
        /// Nearest valid candidate, but the current one is kept unless the nearest is closer by
        /// at least <paramref name="switchMargin"/> and the current one is still valid.
        /// </summary>
        /// <param name="distances">One entry per candidate, -1 meaning not a candidate.</param>
        /// <param name="current">Index currently watched, or -1.</param>
        /// <param name="switchMargin">Metres - how much better a challenger has to be.</param>
        /// <returns>Index to watch, or -1 for nobody.</returns>
        public static int ChooseTarget(float[] distances, int current, float switchMargin)
        {
            int best = -1;
            for (int i = 0; i < distances.Length; i++)
            {
                // Strict <, so on a tie the lower index wins.
                if (IsValid(distances[i]) && (best < 0 || distances[i] < distances[best]))
                {
                    best = i;
                }
            }
            if (best < 0)
            {
                return -1;
            }
            // Example: current at 5 m, best at 4.5 m, margin 0.75. The gap of 0.5 is under the
            // margin, so current is kept. An invalid current loses at once.
            if (current >= 0 && current < distances.Length
                && IsValid(distances[current])
                && distances[current] - distances[best] < switchMargin)
            {
                return current;
            }
            return best;
        }

        static bool IsValid(float d)
        {
            // -1 marks a non-candidate; NaN and infinity are rejected as well.
            return d >= 0f && !float.IsInfinity(d) && !float.IsNaN(d);
        }

        static float Clamp(float v, float lo, float hi)
        {
            return v < lo ? lo : v > hi ? hi : v;
        }
    }
}
