using GameNetcodeStuff;
using UnityEngine;

namespace OGWoodenDoll;

/// <summary>
/// Makes the head watch somebody.
///
/// <para>Rotates `headPivot` in the root's local frame by a yaw and a pitch, each turned at a
/// capped rate and held inside its range. Which player to watch is decided elsewhere and handed
/// in through SetTarget.</para>
/// </summary>
internal sealed class HeadTrackingController
{
    /// <summary>
    /// How much closer a challenger has to be to take the head off the player already being
    /// watched.
    /// </summary>
    public const float SwitchMargin = 0.75f;

    /// <summary>Where the head's rotation centre sits above headPivot, along the root's up.</summary>
    private const float HeadCentreAbovePivot = 0.3f;

    private readonly Transform root;
    private readonly Transform headPivot;
    /// <summary>
    /// Zero or negative means unlimited range.
    /// </summary>
    public float Range;

    private float yaw;
    private float pitch;

    /// <summary>The player to watch right now, or null.</summary>
    public PlayerControllerB Target { get; private set; }

    public bool Enabled = true;
    public float RotationSpeed = 180f;
    public float MaxYaw = 180f;
    public float MaxPitch = 30f;

    public HeadTrackingController(Transform root, Transform headPivot)
    {
        this.root = root;
        this.headPivot = headPivot;
    }

    public void SetTarget(PlayerControllerB player)
    {
        Target = player;
    }

    /// <summary>Whether <paramref name="player"/> exists, is controlled and is alive.</summary>
    public static bool IsWatchable(PlayerControllerB player)
    {
        return player != null
            && player.isPlayerControlled
            && !player.isPlayerDead;
    }

    public void Tick(float deltaTime)
    {
        if (!Enabled)
        {
            return;
        }

        // With no watchable target these stay 0, so the head eases back to straight ahead.
        float targetYaw = 0f;
        float targetPitch = 0f;
        PlayerControllerB watch = Target;

        if (IsWatchable(watch))
        {
            Vector3 centre = headPivot.position + root.up * HeadCentreAbovePivot;
            Vector3 toward = (watch.gameplayCamera != null
                    ? watch.gameplayCamera.transform.position
                    : watch.transform.position + Vector3.up * 1.6f)
                - centre;
            // Skipped inside 2 cm, where the direction is undefined.
            if (toward.sqrMagnitude > 0.0004f
                && (Range <= 0f || toward.magnitude <= Range))
            {
                // Taken into the root's frame, so yaw and pitch are relative to the body.
                Vector3 local = Quaternion.Inverse(root.rotation) * toward;
                targetYaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;

                float flat = Mathf.Sqrt(local.x * local.x + local.z * local.z);
                // Negated because a positive X rotation tilts down in Unity; a player above gives
                // a negative pitch.
                targetPitch = -Mathf.Atan2(local.y, flat) * Mathf.Rad2Deg;
            }
        }

        // 180°/s is 3° per frame at 60 fps.
        float step = RotationSpeed * deltaTime;
        yaw = HeadYawSolver.Step(yaw, targetYaw, MaxYaw, step);
        // Same turn rate as yaw.
        pitch = HeadYawSolver.StepPitch(pitch, targetPitch, MaxPitch, step);

        // Written in world space from the root each tick, so it replaces any animation on
        // headPivot, whatever its parent.
        headPivot.rotation = root.rotation * Quaternion.Euler(pitch, yaw, 0f);
    }
}
