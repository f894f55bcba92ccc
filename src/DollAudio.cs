using UnityEngine;

namespace OGWoodenDoll
{
    // Sounds played on three sources:
    //   attack loop = body
    //   hit, grab, walking and death = voice
    //   footsteps = steps
    internal sealed class DollAudio
    {
        public const string FootstepObjectName = "Footsteps";

        private readonly AudioSource body;     // body sounds
        private readonly AudioSource voice;    // vocal sounds
        private readonly AudioSource steps;    // footsteps, on their own source

        private bool attackPlaying;
        private float attackRemaining;
        private float nextAttackRepeat;
        private bool deathPlayed;
        private float attackVolume = 0.35f;

        public DollAudio(AudioSource body, AudioSource voice, AudioSource steps)
        {
            this.body = body;
            this.voice = voice;
            this.steps = steps;
        }

        // `foot` picks a slightly different pitch for each foot, with a small random jitter per step.
        public void PlayFootstep(int foot)
        {
            if (steps == null || DollAssets.StepClip == null) return;
            // Pitch is set on the shared steps source, so it also applies to a step still sounding
            // there.
            steps.pitch = (foot == 0 ? 0.96f : 1.04f) + Random.Range(-0.04f, 0.04f);
            steps.PlayOneShot(DollAssets.StepClip, 1f);
        }

        public void StartAttack(float sequenceLength, float volume)
        {
            attackVolume = Mathf.Clamp01(volume);
            if (body == null || DollAssets.AttackClip == null) return;
            body.Stop();
            body.clip = DollAssets.AttackClip;
            // The source is not set to loop. Tick replays the clip itself so the last 0.25 s of
            // the sequence can fade out.
            body.loop = false;
            body.pitch = 1f;
            body.volume = attackVolume;
            body.Play();
            attackPlaying = true;
            attackRemaining = sequenceLength;
            nextAttackRepeat = DollAssets.AttackClip.length;
        }

        public void Tick(float deltaTime)
        {
            if (!attackPlaying) return;
            attackRemaining -= deltaTime;
            nextAttackRepeat -= deltaTime;
            if (attackRemaining <= 0.25f)
            {
                // The fade scales by the starting volume so it takes the same time at any level.
                body.volume = Mathf.MoveTowards(body.volume, 0f, deltaTime * 5f * attackVolume);
                if (attackRemaining <= 0f) { StopAttack(); return; }
            }
            else if (nextAttackRepeat <= 0f && !body.isPlaying)
            {
                // replay the clip if it ended before the attack sequence did
                body.volume = attackVolume;
                body.Play();
                nextAttackRepeat = DollAssets.AttackClip.length;
            }
        }

        public void StopAttack()
        {
            if (!attackPlaying) return;
            attackPlaying = false;
            // Restores the volume that StartAttack and the fade changed.
            if (body != null) { body.Stop(); body.volume = 1f; }
        }

        public void PlayHit()
        {
            // The hit reuses the footstep clip at a raised pitch.
            if (voice == null || DollAssets.StepClip == null) return;
            voice.pitch = 1.45f;
            voice.PlayOneShot(DollAssets.StepClip, 1f);
        }

        public void PlayGrab()
        {
            if (voice == null || DollAssets.GrabClip == null) return;
            // Resets the 1.45 pitch that PlayHit leaves on the voice source.
            voice.pitch = 1f;
            voice.PlayOneShot(DollAssets.GrabClip, 0.6f);
        }

        // One-shot walking sound; suppressed once the death clip has played.
        public void PlayWalking()
        {
            if (voice == null || DollAssets.WalkingClip == null || deathPlayed) return;
            voice.pitch = 1f;
            voice.PlayOneShot(DollAssets.WalkingClip, 0.6f);
        }

        public void PlayDeath()
        {
            // Death plays only once. The flag also silences later PlayWalking calls.
            if (deathPlayed) return;
            deathPlayed = true;
            StopAttack();
            if (steps != null) steps.Stop();
            if (voice == null || DollAssets.DeathClip == null) return;
            // Stop cuts any hit, grab or walking one-shot still playing on the voice source.
            voice.Stop();
            voice.pitch = 1f;
            voice.clip = DollAssets.DeathClip;
            voice.loop = false;
            voice.Play();
        }

        public void StopAll()
        {
            StopAttack();
            if (steps != null) steps.Stop();
            if (voice != null) voice.Stop();
        }
    }
}
