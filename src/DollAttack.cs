using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace OGWoodenDoll
{
    // Runs one "attack" sequence: the animation, the strikes drawn from its events, the
    // line-of-sight check against a hit, and the cooldown afterwards. Every strike checks the
    // state so a death or state change earlier in the frame cannot be overridden.
    internal sealed class DollAttack
    {
        private const float StrikeArc = 80f;  // degrees either side of forward that count as "in front"
        // extra reach a strike allows beyond the configured attack range
        private const float ReachSlack = 0.35f;

        private readonly List<float> strikeTimes = new List<float>();
        private readonly OGWoodenDollAI ai;
        private readonly ModConfig cfg;
        private readonly DollMovement movement;
        private readonly ClipData clip;

        private int nextStrike;
        private float elapsed;

        public DollAttack(OGWoodenDollAI ai, ModConfig cfg, DollMovement movement, ClipData clip)
        {
            this.ai = ai;
            this.cfg = cfg;
            this.movement = movement;
            this.clip = clip;
        }

        public float CooldownUntil { get; private set; }
        public float Length => clip.Length;
        public bool Finished => elapsed >= clip.Length;
        public bool Ready => UnityEngine.Time.time >= CooldownUntil;

        public bool InRange(PlayerControllerB player)
        {
            if (!DollMovement.IsAlive(player)) return false;
            var offset = player.transform.position - ai.transform.position;
            // Players more than 2.2 above or below are ignored. The remaining range check is
            // horizontal only.
            if (Mathf.Abs(offset.y) > 2.2f) return false;
            offset.y = 0f;
            return offset.magnitude <= cfg.AttackRange.Value &&
                   movement.HasLineOfSight(ai.transform.position + Vector3.up * 1.2f, player.transform.position + Vector3.up * 1.0f);
        }

        // Strike times come from the clip's strike events, thinned evenly down to at most
        // the configured number of hits per attack.
        public void Begin()
        {
            elapsed = 0f;
            nextStrike = 0;
            strikeTimes.Clear();

            var sourceSwings = new List<float>();
            foreach (var entry in clip.Events)
                if (entry.Kind == 2)
                    sourceSwings.Add(entry.Time);

            // A MaxHitsPerAttack of zero or less gives no strikes. Example: 6 swing events with a
            // maximum of 3 picks indices 0, 2 and 4.
            int swings = Mathf.Min(cfg.MaxHitsPerAttack.Value, sourceSwings.Count);
            for (int k = 0; k < swings; k++)
            {
                int index = Mathf.Clamp(Mathf.RoundToInt(k * sourceSwings.Count / (float)swings), 0, sourceSwings.Count - 1);
                float time = sourceSwings[index];
                // keep each strike time only once
                if (!strikeTimes.Contains(time)) strikeTimes.Add(time);
            }
        }

        public void Tick(float deltaTime)
        {
            elapsed += deltaTime;
            // A long frame can pass several strike times and resolve them all in one Tick.
            while (nextStrike < strikeTimes.Count && elapsed >= strikeTimes[nextStrike])
            {
                nextStrike++;
                ResolveStrike();
            }
        }

        public void End()
        {
            CooldownUntil = UnityEngine.Time.time + cfg.AttackCooldown.Value;
            // Marks every strike as spent, so a Tick after End resolves nothing.
            nextStrike = strikeTimes.Count;
        }

        private void ResolveStrike()
        {
            if (ai.isEnemyDead || ai.State != DollState.Attacking) return;
            Vector3 position = ai.transform.position;
            Vector3 head = position + Vector3.up * 1.2f;
            int damage = cfg.StrikeDamage.Value;
            // Strikes reach 0.35 further than the range InRange uses to start an attack.
            float reach = cfg.AttackRange.Value + ReachSlack;
            foreach (var player in StartOfRound.Instance.allPlayerScripts)
            {
                if (!DollMovement.IsAlive(player)) continue;
                var toPlayer = player.transform.position - position;
                if (Mathf.Abs(toPlayer.y) > 2.2f) continue;
                toPlayer.y = 0f;
                if (toPlayer.magnitude > reach) continue;
                // Within 0.2 m horizontally the facing test is skipped, since the angle to the
                // player is unstable there. The 80 degrees either side make a 160-degree arc.
                if (toPlayer.sqrMagnitude > 0.04f && Vector3.Angle(ai.transform.forward, toPlayer) > StrikeArc) continue;
                if (!movement.HasLineOfSight(head, player.transform.position + Vector3.up * 1.0f)) continue;

                // A player exactly on the doll's position is flung along the doll's facing.
                Vector3 direction = toPlayer.sqrMagnitude > 1e-4f ? toPlayer.normalized : ai.transform.forward;
                Plugin.Debug($"strike hits player {player.playerClientId} for {damage}");
                // Every player passing the checks is struck, not only the one that started the
                // attack.
                ai.StrikePlayerClientRpc(
                    (int)player.playerClientId,
                    damage,
                    direction * cfg.FlingForce.Value + Vector3.up * cfg.FlingUpForce.Value);
            }
        }
    }
}
