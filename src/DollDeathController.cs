using UnityEngine;

namespace OGWoodenDoll
{
    // Death presentation: plays the death sound and animation, turns off the collision and
    // scan colliders, and marks the doll dead once the clip has run its length.
    internal sealed class DollDeathController
    {
        private readonly OGWoodenDollAI ai;
        private float elapsed;

        public bool Started { get; private set; }

        public DollDeathController(OGWoodenDollAI ai) => this.ai = ai;

        public void Begin(DollAnimator animator, DollAudio audio, int headBone, Transform headPivot)
        {
            // Only the first call does anything. Later calls are ignored.
            if (Started) return;
            Started = true;
            elapsed = 0f;
            ai.SetLocalState(DollState.Dying);
            if (audio != null) audio.PlayDeath();
            if (animator != null)
            {
                animator.Play("death", 0.15f);
                // This must come after Play, because Play's fade snapshot would overwrite it. The
                // head fades from where the pivot has turned it.
                if (headPivot != null) animator.SetFadeStartRotation(headBone, headPivot.localRotation);
            }
            if (ai.collisionCollider != null) ai.collisionCollider.enabled = false;
            if (ai.scanCollider != null) ai.scanCollider.enabled = false;
        }

        public void Tick(float deltaTime, float clipLength)
        {
            if (!Started || ai.State == DollState.Dead) return;
            elapsed += deltaTime;
            // Dead is set once the clip length has elapsed, and the check at the top of Tick stops
            // further ticking.
            if (elapsed >= clipLength) ai.SetLocalState(DollState.Dead);
        }
    }
}
