using BepInEx.Configuration;

namespace OGWoodenDoll
{
    public sealed class ModConfig
    {
        // ---- Spawning ----
        public readonly ConfigEntry<bool> EnemyEnabled;
        public readonly ConfigEntry<int> SpawnRarity;
        public readonly ConfigEntry<int> MaxSpawnCount;

        // ---- Movement ----
        public readonly ConfigEntry<float> NormalSpeedMultiplier;
        public readonly ConfigEntry<float> RunSpeedMultiplier;
        public readonly ConfigEntry<float> WalkingSoundChance;

        // ---- Detection ----
        public readonly ConfigEntry<float> DetectionRange;
        public readonly ConfigEntry<float> DetectionFOV;
        public readonly ConfigEntry<float> LoseSightSeconds;

        // ---- Attack (flailing) ----
        public readonly ConfigEntry<float> AttackRange;
        public readonly ConfigEntry<int> StrikeDamage;
        public readonly ConfigEntry<int> MaxHitsPerAttack;
        public readonly ConfigEntry<float> AttackCooldown;
        public readonly ConfigEntry<float> FlingForce;
        public readonly ConfigEntry<float> FlingUpForce;
        public readonly ConfigEntry<float> AttackVolume;

        // ---- Grab ----
        public readonly ConfigEntry<bool> EnableGrab;
        public readonly ConfigEntry<float> GrabCarrySeconds;
        public readonly ConfigEntry<float> GrabHoldHeight;
        public readonly ConfigEntry<float> GrabCooldown;
        public readonly ConfigEntry<int> ThrowDamage;
        public readonly ConfigEntry<float> ThrowForce;
        public readonly ConfigEntry<float> ThrowUpForce;

        // ---- Idle behaviour ----
        public readonly ConfigEntry<float> StareWeight;
        public readonly ConfigEntry<float> TwerkWeight;
        public readonly ConfigEntry<float> FlailWeight;
        public readonly ConfigEntry<float> GrabWeight;
        public readonly ConfigEntry<float> StareSeconds;
        public readonly ConfigEntry<float> PointChance;

        // ---- Twerking ----
        public readonly ConfigEntry<bool> EnableTwerking;
        public readonly ConfigEntry<float> TwerkDuration;
        public readonly ConfigEntry<float> TwerkCooldown;

        // ---- Health ----
        public readonly ConfigEntry<int> ShovelHitsToKill;

        // ---- Head tracking ----
        public readonly ConfigEntry<bool> EnableHeadTracking;
        public readonly ConfigEntry<float> HeadRotationSpeed;
        public readonly ConfigEntry<float> MaxHeadYaw;
        public readonly ConfigEntry<float> MaxHeadPitch;
        public readonly ConfigEntry<float> HeadTrackingRange;
        public readonly ConfigEntry<bool> HeadRequiresLineOfSight;

        // ---- Debug ----
        public readonly ConfigEntry<bool> EnableDebugLogs;
        public readonly ConfigEntry<bool> DebugSpawnOnLanding;

        // ---- Internal: lets the mod apply new defaults after an update ----
        public readonly ConfigEntry<int> ConfigVersion;

        public const int CurrentConfigVersion = 4;

        public ModConfig(ConfigFile file)
        {
            EnemyEnabled = file.Bind("Spawning", "EnemyEnabled", true,
                "Whether the doll can spawn. When false it stays registered (so lobbies with different " +
                "settings still connect) but never spawns.");
            SpawnRarity = file.Bind("Spawning", "SpawnRarity", 20,
                new ConfigDescription("Spawn weight among indoor enemies on every moon.",
                    new AcceptableValueRange<int>(0, 1000)));
            MaxSpawnCount = file.Bind("Spawning", "MaxSpawnCount", 2,
                new ConfigDescription("Maximum number of dolls alive at once.",
                    new AcceptableValueRange<int>(0, 20)));

            NormalSpeedMultiplier = file.Bind("Movement", "NormalSpeedMultiplier", 0.65f,
                new ConfigDescription("Wandering speed as a multiple of the player's walking (not sprinting) speed.",
                    new AcceptableValueRange<float>(0.1f, 3.0f)));
            RunSpeedMultiplier = file.Bind("Movement", "RunSpeedMultiplier", 1.4f,
                new ConfigDescription("Running speed once aggressive (chasing, attacking, searching, carrying a " +
                    "player) as a multiple of the player's walking speed. Players sprint at about 2.25.",
                    new AcceptableValueRange<float>(0.1f, 4.0f)));
            WalkingSoundChance = file.Bind("Movement", "WalkingSoundChance", 0.05f,
                new ConfigDescription("Chance (0-1), rolled every 10 seconds while the doll wanders, to play " +
                    "walking.wav. 0.05 is roughly once every three minutes.",
                    new AcceptableValueRange<float>(0f, 1f)));

            DetectionRange = file.Bind("Detection", "DetectionRange", 15f,
                new ConfigDescription("How far the doll can spot a player, in metres. With the defaults this " +
                    "equals HeadTrackingRange: if it is staring at you, it is coming for you.",
                    new AcceptableValueRange<float>(1f, 60f)));
            DetectionFOV = file.Bind("Detection", "DetectionFOV", 360f,
                new ConfigDescription("Field of view of the body, in degrees. 360 = it notices you in any " +
                    "direction (its head turns all the way round). Lower it to make sneaking up behind it " +
                    "possible.", new AcceptableValueRange<float>(10f, 360f)));
            LoseSightSeconds = file.Bind("Detection", "LoseSightSeconds", 10f,
                new ConfigDescription("Seconds it keeps hunting a player it can no longer see before it goes " +
                    "back to wandering.", new AcceptableValueRange<float>(1f, 120f)));

            AttackRange = file.Bind("Attack", "AttackRange", 2f,
                new ConfigDescription("Distance at which the doll starts an attack (flail or grab), and the " +
                    "reach of each strike, in metres.", new AcceptableValueRange<float>(0.5f, 6f)));
            StrikeDamage = file.Bind("Attack", "StrikeDamage", 25,
                new ConfigDescription("Damage per arm strike that lands.",
                    new AcceptableValueRange<int>(0, 100)));
            MaxHitsPerAttack = file.Bind("Attack", "MaxHitsPerAttack", 2,
                new ConfigDescription("How many of the swings in one flailing sequence can deal damage.",
                    new AcceptableValueRange<int>(0, 10)));
            AttackCooldown = file.Bind("Attack", "AttackCooldown", 1f,
                new ConfigDescription("Seconds after a flailing sequence before the next one can start.",
                    new AcceptableValueRange<float>(0f, 30f)));
            FlingForce = file.Bind("Attack", "FlingForce", 26f,
                new ConfigDescription("How hard a strike that lands sends the player flying away from the doll. " +
                    "0 disables it.", new AcceptableValueRange<float>(0f, 100f)));
            FlingUpForce = file.Bind("Attack", "FlingUpForce", 9f,
                new ConfigDescription("Upward part of the fling.", new AcceptableValueRange<float>(0f, 60f)));
            AttackVolume = file.Bind("Attack", "AttackVolume", 0.35f,
                new ConfigDescription("Volume of the attack sound (0-1). This one is read from each player's " +
                    "own file.", new AcceptableValueRange<float>(0f, 1f)));

            EnableGrab = file.Bind("Grab", "EnableGrab", true,
                "Whether the doll may grab a player, carry them off overhead and throw them, instead of flailing.");
            GrabCarrySeconds = file.Bind("Grab", "GrabCarrySeconds", 3f,
                new ConfigDescription("How long it runs away with the player before throwing them.",
                    new AcceptableValueRange<float>(0.5f, 20f)));
            GrabHoldHeight = file.Bind("Grab", "GrabHoldHeight", 1.95f,
                new ConfigDescription("Height of the carried player's feet above the floor, in metres. " +
                    "Lowered automatically under low ceilings.", new AcceptableValueRange<float>(0.2f, 4f)));
            GrabCooldown = file.Bind("Grab", "GrabCooldown", 4f,
                new ConfigDescription("Seconds after a throw before the same doll can grab again.",
                    new AcceptableValueRange<float>(0f, 300f)));
            ThrowDamage = file.Bind("Grab", "ThrowDamage", 40,
                new ConfigDescription("Damage dealt when the player is thrown.",
                    new AcceptableValueRange<int>(0, 100)));
            ThrowForce = file.Bind("Grab", "ThrowForce", 40f,
                new ConfigDescription("Forward force of the throw.", new AcceptableValueRange<float>(0f, 150f)));
            ThrowUpForce = file.Bind("Grab", "ThrowUpForce", 10f,
                new ConfigDescription("Upward force of the throw.", new AcceptableValueRange<float>(0f, 60f)));

            StareWeight = file.Bind("Behaviour", "StareWeight", 1f,
                new ConfigDescription("Relative chance that it just stands and stares (sometimes pointing). " +
                    "Never twice in a row. 0 = never.", new AcceptableValueRange<float>(0f, 10f)));
            TwerkWeight = file.Bind("Behaviour", "TwerkWeight", 1f,
                new ConfigDescription("Relative chance that it twerks. Skipped while TwerkCooldown is running. " +
                    "0 = never.", new AcceptableValueRange<float>(0f, 10f)));
            FlailWeight = file.Bind("Behaviour", "FlailWeight", 1f,
                new ConfigDescription("Relative chance that it runs at the player to flail. 0 = never.",
                    new AcceptableValueRange<float>(0f, 10f)));
            GrabWeight = file.Bind("Behaviour", "GrabWeight", 1f,
                new ConfigDescription("Relative chance that it runs at the player to grab. Skipped while " +
                    "GrabCooldown is running. 0 = never.", new AcceptableValueRange<float>(0f, 10f)));
            StareSeconds = file.Bind("Behaviour", "StareSeconds", 10f,
                new ConfigDescription("How long a stare lasts.", new AcceptableValueRange<float>(1f, 60f)));
            PointChance = file.Bind("Behaviour", "PointChance", 0.5f,
                new ConfigDescription("Chance (0-1) that a stare comes with one arm pointed at the player.",
                    new AcceptableValueRange<float>(0f, 1f)));

            EnableTwerking = file.Bind("Twerk", "EnableTwerking", true, "Whether the doll may twerk.");
            TwerkDuration = file.Bind("Twerk", "TwerkDuration", 2.5f,
                new ConfigDescription("Length of the dance in seconds.",
                    new AcceptableValueRange<float>(0.5f, 20f)));
            TwerkCooldown = file.Bind("Twerk", "TwerkCooldown", 8f,
                new ConfigDescription("Minimum seconds between two dances of the same doll.",
                    new AcceptableValueRange<float>(0f, 600f)));

            ShovelHitsToKill = file.Bind("Health", "ShovelHitsToKill", 4,
                new ConfigDescription("Health, measured in shovel hits.", new AcceptableValueRange<int>(1, 100)));

            EnableHeadTracking = file.Bind("HeadTracking", "EnableHeadTracking", true,
                "Whether the head turns to stare at the nearest living player.");
            HeadRotationSpeed = file.Bind("HeadTracking", "HeadRotationSpeed", 180f,
                new ConfigDescription("Head turning speed in degrees per second.",
                    new AcceptableValueRange<float>(10f, 1440f)));
            MaxHeadYaw = file.Bind("HeadTracking", "MaxHeadYaw", 180f,
                new ConfigDescription("How far the head can turn left or right of the body's forward " +
                    "direction, in degrees. 180 lets it look straight backwards.",
                    new AcceptableValueRange<float>(0f, 180f)));
            MaxHeadPitch = file.Bind("HeadTracking", "MaxHeadPitch", 30f,
                new ConfigDescription("How far the head can tilt up or down, in degrees.",
                    new AcceptableValueRange<float>(0f, 80f)));
            HeadTrackingRange = file.Bind("HeadTracking", "HeadTrackingRange", 15f,
                new ConfigDescription("Maximum distance at which the head follows a player, in metres. " +
                    "0 = unlimited.", new AcceptableValueRange<float>(0f, 1000f)));
            HeadRequiresLineOfSight = file.Bind("HeadTracking", "HeadRequiresLineOfSight", true,
                "True: the head faces forward until the doll has a clear view of a player, then stares at the " +
                "closest one it can see (in any direction). False: it stares at the closest player even " +
                "through walls.");

            EnableDebugLogs = file.Bind("Debug", "EnableDebugLogs", false,
                "Log state changes, twerk rolls and strikes.");
            DebugSpawnOnLanding = file.Bind("Debug", "DebugSpawnOnLanding", false,
                "Testing aid: the host spawns one doll at the indoor AI node nearest the main entrance every " +
                "time the ship lands.");

            ConfigVersion = file.Bind("Internal", "ConfigVersion", 0,
                "Used by the mod to apply new default values after an update. Do not edit.");

            if (ConfigVersion.Value < CurrentConfigVersion)
            {
                var obsolete = ConfigVersion.Value < 3
                    ? new ConfigEntryBase[] { RunSpeedMultiplier, DetectionRange, DetectionFOV, AttackCooldown,
                        GrabCooldown, HeadTrackingRange, TwerkCooldown }
                    : new ConfigEntryBase[] { RunSpeedMultiplier, TwerkCooldown };
                foreach (var entry in obsolete) entry.BoxedValue = entry.DefaultValue;
                ConfigVersion.Value = CurrentConfigVersion;
                file.Save();
            }
        }
    }
}
