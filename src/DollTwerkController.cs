using UnityEngine;

namespace OGWoodenDoll;

/// <summary>
/// Decides when the doll dances, and keeps it from doing that too often.
/// </summary>
internal sealed class DollTwerkController
{
    public const float TurnAwayAngle = 150f;

    private readonly ModConfig cfg;
    private float nextAllowedTime;
    private float endTime;

    public DollTwerkController(ModConfig cfg)
    {
        this.cfg = cfg;
    }

    /// <summary>
    /// Only reports readiness; nothing starts until Begin or RollTaunt is called.
    /// </summary>
    public bool Available => cfg.EnableTwerking.Value && Time.time >= nextAllowedTime;

    public void Begin()
    {
        endTime = Time.time + cfg.TwerkDuration.Value;
        // Cooldown runs from the dance's end, so starts are at least duration plus cooldown apart.
        // With 4 s and 20 s, that is 24 s.
        nextAllowedTime = endTime + cfg.TwerkCooldown.Value;
    }

    /// <summary>
    /// 50/50 roll for when the doll cannot reach its target: either a short taunt or nothing.
    /// Returns true (and starts the dance) for the taunt.
    /// </summary>
    public bool RollTaunt()
    {
        if (!cfg.EnableTwerking.Value || Time.time < nextAllowedTime)
        {
            return false;
        }
        // A failed roll sets no cooldown, so the taunt can be rolled again on the next call.
        if (Random.value >= 0.5f)
        {
            return false;
        }

        Plugin.Debug("cannot reach its target: taunting");
        endTime = Time.time + cfg.TwerkDuration.Value;
        nextAllowedTime = endTime + cfg.TwerkCooldown.Value;
        return true;
    }

    /// <summary>
    /// True before any dance has begun, since endTime starts at 0.
    /// </summary>
    public bool Finished => Time.time >= endTime;
}
