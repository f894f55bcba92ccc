// Stand-in for the game's player controller: health, damage and death, and a body that is pushed
// along the floor by its fading external force and falls back to the floor when let go.
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public sealed class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public int health = 100;
        // The game's walking speed.
        public float movementSpeed = 4.6f;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public bool inSpecialInteractAnimation;
        public EnemyAI inAnimationWithEnemy;
        public bool isClimbingLadder;
        public bool isCrouching;
        public Vector3 externalForceAutoFade;
        public float fallValue;

        private void Update()
        {
            if (!isPlayerControlled || isPlayerDead)
            {
                return;
            }
            float dt = Time.deltaTime;
            Vector3 position = transform.position + new Vector3(externalForceAutoFade.x, 0f, externalForceAutoFade.z) * dt;
            externalForceAutoFade = Vector3.Lerp(externalForceAutoFade, Vector3.zero, 5f * dt);
            fallValue = position.y > 0f ? fallValue - 9.81f * dt : 0f;
            position.y = Mathf.Max(0f, position.y + fallValue * dt);
            transform.position = position;
        }

        // The force would fling a dead body; this stand-in leaves none.
        public void DamagePlayer(int damageNumber, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, Vector3 force = default)
        {
            if (isPlayerDead)
            {
                return;
            }
            health -= damageNumber;
            if (health > 0)
            {
                return;
            }
            health = 0;
            isPlayerDead = true;
            isPlayerControlled = false;
            if (inAnimationWithEnemy != null)
            {
                inAnimationWithEnemy.CancelSpecialAnimationWithPlayer();
            }
        }

        public void ResetFallGravity()
        {
            fallValue = 0f;
        }
    }
}
