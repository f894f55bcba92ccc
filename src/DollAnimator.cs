/*
 * Poses a bone hierarchy each frame from clip data. Tick builds a source pose from one of two
 * places: an idle base blended toward walk or run by a speed-driven weight, or the current
 * one-shot action clip. If an overlay clip is set, it then replaces the upper-body bones with the
 * overlay's pose, and finally crossfades from the snapshot taken at the last transition. Every
 * transition method goes through BeginFade, which copies the pose last written to the bones into
 * fadeFrom, so a switch starts from where the limbs are. current and currentHips carry the posed
 * result from one Tick to the next; the scratch arrays are reused working buffers.
 */
using System;
using UnityEngine;

namespace OGWoodenDoll
{
    // Plays the precomputed clips as a locomotion blend (idle / walk or run, weighted by ground
    // speed), a one-shot action clip (plus an upper-body overlay clip such as swinging a pipe),
    // and a crossfade between whatever was last posed and the new source.
    internal sealed class DollAnimator
    {
        private readonly DollData data;
        /// <summary>
        /// Indexed in the same order as data.BoneNames and each frame's rotation block; bones[0]
        /// also receives the hips position.
        /// </summary>
        private readonly Transform[] bones;
        private readonly int boneCount;
        private readonly ClipData idle, walk, run;
        /// <summary>
        /// True only for the spine, neck, shoulder, arm and hand bones; only these bones take the
        /// overlay clip's rotations.
        /// </summary>
        private readonly bool[] overlayMask;

        private bool running;
        /// <summary>
        /// Fade progress from 0 to 1; starting at 1 means no fade runs until a transition calls
        /// BeginFade.
        /// </summary>
        private float fade = 1f;
        private float fadeDuration = 0.2f;
        private bool locomotion = true;
        private ClipData action;
        private float actionTime;
        private ClipData overlay;
        private float overlayTime;

        // idle time and walk phase for the locomotion blend
        private float idleTime;
        /// <summary>
        /// Grows by ground speed over stride length per second and is passed to Sample directly as
        /// the walk or run clip time.
        /// </summary>
        private float walkPhase;
        private float walkWeight;

        /// <summary>
        /// The argument is 0 or 1, the parity of the half-cycle beat just entered.
        /// </summary>
        public event Action<int> Footstep;

        public DollAnimator(DollData data, Transform[] bones)
        {
            this.data = data;
            this.bones = bones;
            boneCount = bones.Length;
            // Each of these clip names must be in the data, or the dictionary lookup throws.
            idle = data.Clips["idle"];
            walk = data.Clips["walk"];
            run = data.Clips["run"];
            overlayMask = new bool[boneCount];
            for (int i = 0; i < boneCount; i++)
            {
                var name = data.BoneNames[i];
                overlayMask[i] = name == "Spine" || name == "Neck" || name.StartsWith("Shoulder") ||
                                 name.StartsWith("UpperArm") || name.StartsWith("Forearm") || name.StartsWith("Hand");
            }
            // Allocated once at bone count and reused each Tick, so Tick allocates no arrays.
            current = new Quaternion[boneCount];
            fadeFrom = new Quaternion[boneCount];
            scratchA = new Quaternion[boneCount];
            scratchB = new Quaternion[boneCount];
            // Seeds the posed state with idle's first frame so the first BeginFade has a real pose
            // to fade from.
            Sample(idle, 0f, current, out currentHips);
            // A random start point in the idle clip keeps dolls created together from idling in
            // step.
            idleTime = UnityEngine.Random.value * idle.Length;
        }

        public bool InLocomotion => locomotion;
        public float ActionTime => actionTime;

        public float ClipLength(string clip) => data.Clips[clip].Length;

        // Returning to locomotion is a fade from wherever the limbs are now
        public void PlayLocomotion(float fadeTime)
        {
            // Already in locomotion means nothing to do, so repeated calls do not restart the
            // fade.
            if (locomotion) return;
            BeginFade(fadeTime);
            locomotion = true;
            action = null;
            // The walk blend ramps up again from zero, so the doll starts from idle.
            walkWeight = 0f;
            // the walk cycle restarts a quarter of the way in
            walkPhase = 0.25f;
        }

        // Switching between walk and run fades while in locomotion.
        public void SetRunning(bool value)
        {
            if (running == value) return;
            // Outside locomotion only the flag changes, and the walk or run choice applies on the
            // next return to locomotion.
            if (locomotion) BeginFade(0.2f);
            running = value;
        }

        public void PlayOverlay(string clip, float fadeTime)
        {
            BeginFade(fadeTime);
            overlay = data.Clips[clip];
            overlayTime = 0f;
        }

        public void StopOverlay(float fadeTime)
        {
            if (overlay == null) return;
            BeginFade(fadeTime);
            overlay = null;
        }

        public void Play(string clip, float fadeTime)
        {
            BeginFade(fadeTime);
            overlay = null;
            locomotion = false;
            action = data.Clips[clip];
            actionTime = 0f;
        }

        /// <summary>
        /// Overrides one bone's fade start; it must follow the Play or BeginFade call, because
        /// BeginFade overwrites all of fadeFrom.
        /// </summary>
        public void SetFadeStartRotation(int bone, Quaternion localRotation) => fadeFrom[bone] = localRotation;

        // ---- state ----
        private readonly Quaternion[] current;
        private readonly Quaternion[] fadeFrom;
        private readonly Quaternion[] scratchA;
        private readonly Quaternion[] scratchB;
        private Vector3 currentHips;
        private Vector3 fadeFromHips;

        private void BeginFade(float duration)
        {
            Array.Copy(current, fadeFrom, boneCount);
            fadeFromHips = currentHips;
            fade = 0f;
            // The floor keeps deltaTime / fadeDuration finite; a zero fade time completes in a
            // single Tick.
            fadeDuration = Mathf.Max(duration, 1e-4f);
        }

        public static float StrideLength(float speed, bool running)
        {
            // Outside each speed range the stride clamps to its end value. Walking at speed 2:
            // InverseLerp gives 1 / 3.6 = 0.278, so stride = 1.2 + 0.7 × 0.278 ≈ 1.39.
            return running
                ? Mathf.Lerp(1.9f, 2.5f, Mathf.InverseLerp(4f, 7f, speed))
                : Mathf.Lerp(1.2f, 1.9f, Mathf.InverseLerp(1f, 4.6f, speed));
        }

        public void Tick(float deltaTime, float groundSpeed, bool allowFootsteps)
        {
            Vector3 sourceHips;
            if (locomotion)
            {
                // Walk weight follows ground speed and ramps towards it, so starting and
                // stopping blend smoothly
                float target = Mathf.Clamp01((groundSpeed - 0.15f) / 0.6f);
                // Changes by at most 5 per second, so a full ramp takes 0.2 s.
                walkWeight = Mathf.MoveTowards(walkWeight, target, deltaTime * 5f);

                idleTime += deltaTime; // idle runs continuously, never backwards

                float previousPhase = walkPhase;
                // At walking speed 2 with stride 1.39, the phase advances about 1.44 per second.
                walkPhase += (groundSpeed / StrideLength(groundSpeed, running)) * deltaTime;

                // two footsteps per cycle, only while the walk is the dominant pose
                int previousBeat = Mathf.FloorToInt(previousPhase * 2f);
                int newBeat = Mathf.FloorToInt(walkPhase * 2f);
                if (newBeat != previousBeat && walkWeight > 0.5f && allowFootsteps)
                    Footstep?.Invoke(newBeat & 1);
                // Wrapping happens after beat detection, and since 64 is even, the beat parity and
                // the next comparison are unchanged.
                if (walkPhase > 64f) walkPhase -= 64f;

                // idle supplies the base pose; walk or run is blended over it by walkWeight
                Sample(idle, idleTime, scratchA, out sourceHips);
                // A negligible weight skips the second clip sample entirely.
                if (walkWeight > 0.001f)
                {
                    Vector3 walkHips;
                    var locomotionClip = running ? run : walk;
                    Sample(locomotionClip, walkPhase, scratchB, out walkHips);
                    for (int i = 0; i < boneCount; i++)
                        scratchA[i] = Quaternion.Slerp(scratchA[i], scratchB[i], walkWeight);
                    sourceHips = Vector3.Lerp(sourceHips, walkHips, walkWeight);
                }
            }
            else
            {
                // Action time is unbounded; for a non-looping clip Sample clamps to the last
                // frame, so the final pose holds until another Play or PlayLocomotion.
                actionTime += deltaTime;
                Sample(action, actionTime, scratchA, out sourceHips);
            }

            if (overlay != null)
            {
                overlayTime += deltaTime;
                // Overlay hips are discarded, so the overlay changes only the masked bones'
                // rotations.
                Sample(overlay, overlayTime, scratchB, out _);
                for (int i = 0; i < boneCount; i++)
                    if (overlayMask[i]) scratchA[i] = scratchB[i];
            }

            // fade from the pose the limbs are in now to the new source. Idle keeps
            // playing underneath even while a fade is in progress
            if (fade < 1f)
            {
                fade = Mathf.Min(1f, fade + deltaTime / fadeDuration);
                // Smoothstep easing 3f² − 2f³: fade 0.25 gives 0.156, and fade 0.5 gives 0.5.
                float b = fade * fade * (3f - 2f * fade);
                for (int i = 0; i < boneCount; i++)
                    current[i] = Quaternion.Slerp(fadeFrom[i], scratchA[i], b);
                currentHips = Vector3.Lerp(fadeFromHips, sourceHips, b);
            }
            else
            {
                // Storing the pose in current gives the next BeginFade something to snapshot.
                Array.Copy(scratchA, current, boneCount);
                currentHips = sourceHips;
            }

            // Only the root bone is moved; the others keep their local positions and change only
            // rotation.
            bones[0].localPosition = currentHips;
            for (int i = 0; i < boneCount; i++)
                bones[i].localRotation = current[i];
        }

        private void Sample(ClipData clip, float time, Quaternion[] rotations, out Vector3 hips)
        {
            clip.GetFramePair(time, out int a, out int b, out float blend);
            var positions = clip.HipsPositions;
            hips = Vector3.Lerp(new Vector3(positions[a * 3], positions[a * 3 + 1], positions[a * 3 + 2]),
                                new Vector3(positions[b * 3], positions[b * 3 + 1], positions[b * 3 + 2]), blend);
            var rotationData = clip.Rotations;
            // Each frame holds boneCount quaternions of 4 floats; with 20 bones, frame 2 starts at
            // float 160.
            int offsetA = a * boneCount * 4;
            int offsetB = b * boneCount * 4;
            for (int i = 0; i < boneCount; i++)
            {
                var ra = new Quaternion(rotationData[offsetA], rotationData[offsetA + 1],
                                        rotationData[offsetA + 2], rotationData[offsetA + 3]);
                var rb = new Quaternion(rotationData[offsetB], rotationData[offsetB + 1],
                                        rotationData[offsetB + 2], rotationData[offsetB + 3]);
                rotations[i] = Quaternion.Slerp(ra, rb, blend);
                offsetA += 4;
                offsetB += 4;
            }
        }
    }
}
