using GameNetcodeStuff;
using UnityEngine;

namespace OGWoodenDoll;

/// <summary>
/// Locomotion: NavMesh agent driving, body facing and player detection.
/// </summary>
internal sealed class DollMovement
{
    /// <summary>
    /// The fallback when no player's movement speed can be read from
    /// StartOfRound.allPlayerScripts.
    /// </summary>
    public const float DefaultPlayerWalkSpeed = 4.6f;

    /// <summary>
    /// Not read by anything in this class; the doll is reached only through agent, transform, eye
    /// and the search calls.
    /// </summary>
    private readonly OGWoodenDollAI ai;
    private readonly ModConfig cfg;

    public DollMovement(OGWoodenDollAI ai, ModConfig cfg)
    {
        this.ai = ai;
        this.cfg = cfg;
    }

    /// <summary>
    /// The walk speed of the first player whose movement speed is set, read live; the default
    /// when there is none.
    /// </summary>
    public static float PlayerWalkSpeed()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round != null && round.allPlayerScripts != null)
        {
            foreach (PlayerControllerB p in round.allPlayerScripts)
            {
                // Entries whose movement speed is 0.5 or less count as unset and are skipped.
                // Example: 4.6 with a run multiplier of 1.5 gives a chase pace of 6.9.
                if (p != null && p.movementSpeed > 0.5f)
                {
                    return p.movementSpeed;
                }
            }
        }
        return DefaultPlayerWalkSpeed;
    }

    /// <summary>Shuffle pace, scaled from the player's walk speed.</summary>
    public float WanderSpeed => PlayerWalkSpeed() * cfg.NormalSpeedMultiplier.Value;

    /// <summary>Chase pace, scaled from the player's walk speed.</summary>
    public float RunSpeed => PlayerWalkSpeed() * cfg.RunSpeedMultiplier.Value;

    /// <summary>
    /// Steer along the agent's own path, body turning as it goes. Drops any requested facing.
    /// </summary>
    public void Move(float speed, float stoppingDistance = 0f)
    {
        // Cleared first, even when the agent is off, so a stale facing never fights the agent's
        // own rotation.
        hasFacing = false;

        if (ai.agent == null || !ai.agent.enabled)
        {
            return;
        }

        ai.agent.updateRotation = true;
        ai.agent.speed = speed;
        ai.agent.stoppingDistance = stoppingDistance;
    }

    /// <summary>
    /// Steer along the agent's path without letting the agent rotate the body, so the doll can
    /// keep facing one way while it walks.
    /// </summary>
    public void MoveFacingManually(float speed, float stoppingDistance)
    {
        // Move clears any facing, so FaceYaw or FacePosition must be called after this, not
        // before.
        Move(speed, stoppingDistance);

        if (ai.agent != null && ai.agent.enabled)
        {
            ai.agent.updateRotation = false;
        }
    }

    /// <summary>
    /// Fully stop: no search, no locomotion and no rotation. Velocity is zeroed as well as speed
    /// so the agent does not glide on, and the path is reset so nothing is left to finish.
    /// </summary>
    public void Halt()
    {
        // Search and movement flags are cleared before the agent check, so they are reset even
        // when the agent is disabled.
        ai.StopSearch(ai.currentSearch, true);
        ai.movingTowardsTargetPlayer = false;
        ai.moveTowardsDestination = false;

        if (ai.agent == null || !ai.agent.enabled)
        {
            return;
        }

        ai.agent.speed = 0f;
        ai.agent.velocity = Vector3.zero;
        // Halt leaves hasFacing alone, so a facing requested through FaceYaw still turns the body
        // while halted.
        ai.agent.updateRotation = false;
        // Unity reports an error when ResetPath is called on an agent that is not placed on a
        // NavMesh.
        if (ai.agent.isOnNavMesh)
        {
            ai.agent.ResetPath();
        }
    }

    private bool hasFacing;
    private float facingYaw;

    /// <summary>
    /// Request that the body turn to a world-space yaw. Cleared by Move, MoveFacingManually and
    /// ClearFacing.
    /// </summary>
    public void FaceYaw(float yaw)
    {
        hasFacing = true;
        facingYaw = yaw;
    }

    /// <summary>Drop the requested facing.</summary>
    public void ClearFacing()
    {
        hasFacing = false;
    }

    /// <summary>
    /// Turn to face a world position, ignoring height; <paramref name="yawOffset"/> is added to
    /// the resulting yaw. Does nothing when the position is (almost) where the doll stands.
    /// </summary>
    public void FacePosition(Vector3 position, float yawOffset = 0f)
    {
        Vector3 toward = position - ai.transform.position;
        toward.y = 0f;
        // Under 1 cm horizontally the direction is undefined, and LookRotation of a zero vector
        // gives no usable yaw.
        if (toward.sqrMagnitude < 0.0001f)
        {
            return;
        }
        FaceYaw(Quaternion.LookRotation(toward).eulerAngles.y + yawOffset);
    }

    /// <summary>
    /// Turn the body toward the requested yaw at a capped rate; no-op if no facing is set.
    /// </summary>
    public void Tick(float deltaTime)
    {
        if (!hasFacing)
        {
            return;
        }
        Vector3 euler = ai.transform.eulerAngles;
        // 420°/s: at 60 fps that is 7° per frame, so a half turn takes about 0.43 s.
        euler.y = Mathf.MoveTowardsAngle(euler.y, facingYaw, 420f * deltaTime);
        ai.transform.eulerAngles = euler;
    }

    public static bool IsAlive(PlayerControllerB player)
    {
        return player != null && player.isPlayerControlled && !player.isPlayerDead;
    }

    /// <summary>Line of sight, blocked only by level geometry.</summary>
    public bool HasLineOfSight(Vector3 from, Vector3 to)
    {
        // Linecast is true on a hit, hence the negation; trigger colliders never block sight.
        return !Physics.Linecast(
            from,
            to,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault,
            QueryTriggerInteraction.Ignore);
    }

    private static Vector3 AimPoint(PlayerControllerB player)
    {
        // Without a camera the aim falls 1.5 m above the feet; the head tracker uses 1.6 m for the
        // same fallback.
        return player.gameplayCamera != null
            ? player.gameplayCamera.transform.position
            : player.transform.position + Vector3.up * 1.5f;
    }

    /// <summary>
    /// Sight check from the doll's eye: range, field of view around the body's forward, and line
    /// of sight.
    /// </summary>
    public bool CanDetect(PlayerControllerB player)
    {
        if (!IsAlive(player) || !ai.PlayerIsTargetable(player, false, false, true))
        {
            return false;
        }

        Vector3 origin = ai.eye.position;
        Vector3 toPlayer = AimPoint(player) - origin;

        // Range is measured from the eye to the aim point, not between the two roots.
        if (toPlayer.magnitude > cfg.DetectionRange.Value)
        {
            return false;
        }

        float fov = cfg.DetectionFOV.Value;
        // 359.5° or more counts as all-round vision and skips the cone test.
        if (fov < 359.5f)
        {
            Vector3 flat = new Vector3(toPlayer.x, 0f, toPlayer.z);
            // A player within 10 cm horizontally, straight above or below, passes, since the angle
            // to a near-zero vector means nothing. A 90° FOV admits 45° either side of forward.
            if (flat.sqrMagnitude > 0.01f
                && Vector3.Angle(ai.transform.forward, flat) > fov * 0.5f)
            {
                return false;
            }
        }

        return HasLineOfSight(origin, AimPoint(player));
    }

    /// <summary>
    /// Looser than CanDetect: twice the range plus line of sight, with no field-of-view
    /// restriction.
    /// </summary>
    public bool CanKeepSightOf(PlayerControllerB player)
    {
        if (!IsAlive(player) || !ai.PlayerIsTargetable(player, false, false, true))
        {
            return false;
        }

        Vector3 origin = ai.eye.position;
        Vector3 aim = AimPoint(player);

        // With a detection range of 20, sight is kept out to 40.
        if ((aim - origin).magnitude > cfg.DetectionRange.Value * 2f)
        {
            return false;
        }

        return HasLineOfSight(origin, aim);
    }

    /// <summary>Currently visible player nearest the doll, or null.</summary>
    public PlayerControllerB NearestDetectable()
    {
        return Nearest(false);
    }

    /// <summary>
    /// Like NearestDetectable, but a player the doll can merely keep sight of also counts.
    /// </summary>
    public PlayerControllerB NearestEngageable()
    {
        return Nearest(true);
    }

    private PlayerControllerB Nearest(bool allowKeptSight)
    {
        PlayerControllerB best = null;
        float bestDist = float.MaxValue;
        // Null entries are skipped because CanDetect and CanKeepSightOf both fail on them through
        // IsAlive.
        foreach (PlayerControllerB candidate in StartOfRound.Instance.allPlayerScripts)
        {
            if (!CanDetect(candidate) && !(allowKeptSight && CanKeepSightOf(candidate)))
            {
                continue;
            }
            // Compared root to root, not from the eye. Squared is enough for ordering; on a tie
            // the earlier entry stays.
            float dist = (candidate.transform.position - ai.transform.position).sqrMagnitude;
            if (dist < bestDist)
            {
                bestDist = dist;
                best = candidate;
            }
        }
        return best;
    }
}
