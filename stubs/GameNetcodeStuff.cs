// Stand-in for the game's player controller: health, damage and death, and a body that is pushed
// by its fading external force, stopped by static boxes, and falls back to the floor.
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
            Vector3 position = transform.position, step = externalForceAutoFade * dt;
            externalForceAutoFade = Vector3.Lerp(externalForceAutoFade, Vector3.zero, 5f * dt);
            // Sideways it slides along a box as the agent does.
            position += Physics.Slide(position, new Vector3(step.x, 0f, step.z), BodyRadius, BodyHeight);
            fallValue = position.y > 0f ? fallValue - 9.81f * dt : 0f;
            Vector3 lifted = new Vector3(position.x, Mathf.Max(0f, position.y + step.y + fallValue * dt), position.z);
            if (Physics.Blocks(lifted, BodyRadius, BodyHeight))
            {
                fallValue = 0f;
            }
            else
            {
                position = lifted;
            }
            transform.position = position;
        }

        private const float BodyRadius = 0.3f;

        private float BodyHeight => thisController != null ? thisController.height : 2f;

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
