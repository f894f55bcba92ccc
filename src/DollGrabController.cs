using GameNetcodeStuff;
using UnityEngine;

namespace OGWoodenDoll
{
    // The non-attack interaction: a grabbed player is held above the doll and follows it.
    // It has its own cooldown, separate from the attack's.
    internal sealed class DollGrabController
    {
        private readonly OGWoodenDollAI ai;
        private float cooldownUntil;
        private float heldHeight;

        public DollGrabController(OGWoodenDollAI ai) => this.ai = ai;

        public PlayerControllerB Held { get; private set; }

        public bool Available(ModConfig cfg)
        {
            // Only one player can be held at a time.
            return cfg.EnableGrab.Value && Held == null && UnityEngine.Time.time >= cooldownUntil;
        }

        public bool CanGrab(PlayerControllerB player, ModConfig cfg)
        {
            return Available(cfg) && DollMovement.IsAlive(player) &&
                   !player.inSpecialInteractAnimation && player.inAnimationWithEnemy == null &&
                   !player.isClimbingLadder;
        }

        public void StartCooldown(float seconds) => cooldownUntil = UnityEngine.Time.time + seconds;

        // True while the held player is still alive, controlled and held by this doll
        public bool HeldIsValid => Held != null && Held.isPlayerControlled && !Held.isPlayerDead &&
                                   Held.inAnimationWithEnemy == ai;

        public void Attach(PlayerControllerB player)
        {
            // Re-attaching the held player does nothing. A different held player is released
            // first.
            if (player == null || Held == player) return;
            Detach();
            Held = player;
            // The lift starts at 0.6 and moves toward the requested height at 5 per second.
            heldHeight = 0.6f;
            player.inSpecialInteractAnimation = true;
            player.inAnimationWithEnemy = ai;
            player.isCrouching = false;
        }

        public PlayerControllerB Detach()
        {
            var player = Held;
            Held = null;
            // Flags are cleared only while this doll still owns the player, so another enemy's
            // claim is left as it is.
            if (player != null && player.inAnimationWithEnemy == ai)
            {
                player.inSpecialInteractAnimation = false;
                player.inAnimationWithEnemy = null;
            }
            return player;
        }

        // Keeps the held player straight above the doll so they ride along with it. The height is
        // lowered under a ceiling but never below a minimum lift, and the local player's fall
        // speed and external forces are cleared while held.
        public void LateTick(float deltaTime, float holdHeight)
        {
            if (Held == null) return;
            if (!Held.isPlayerControlled || Held.isPlayerDead) { Detach(); return; }

            Vector3 pivot = ai.transform.position;
            float targetHeight = holdHeight;
            if (StartOfRound.Instance != null &&
                Physics.Raycast(pivot + Vector3.up * 0.8f, Vector3.up,
                                out RaycastHit hit, 10f, StartOfRound.Instance.collidersAndRoomMask,
                                QueryTriggerInteraction.Ignore))
            {
                float playerHeight = Held.thisController != null ? Held.thisController.height : 2.5f;
                // Example: a ceiling hit 4.0 above the pivot with a 2.5-tall controller caps the
                // height at 4.0 - 2.5 - 0.1 = 1.4.
                targetHeight = Mathf.Min(targetHeight, hit.point.y - pivot.y - playerHeight - 0.1f);
            }
            // The 0.2 minimum applies even when the ceiling would allow less.
            targetHeight = Mathf.Max(targetHeight, 0.2f);
            heldHeight = Mathf.MoveTowards(heldHeight, targetHeight, deltaTime * 5f);

            // hold the player straight overhead
            Held.transform.position = pivot + Vector3.up * heldHeight;

            // Fall gravity and external force are cleared only on the local player's own
            // controller.
            if (GameNetworkManager.Instance != null && Held == GameNetworkManager.Instance.localPlayerController)
            {
                Held.ResetFallGravity();
                Held.externalForceAutoFade = Vector3.zero;
            }
        }
    }
}
