/*
 * Builds the doll enemy once at load: a network prefab root with a NavMesh agent, three 3D audio
 * sources, an eye point, the mesh rig from DollRig, a trigger collider and a scan node. An
 * EnemyType and the OGWoodenDollAI component are then created and wired to those pieces, a
 * terminal entry is made, and all of it is registered through LethalLib. Config is read from
 * Plugin.Settings, so settings must be loaded before Register runs. Disabling the enemy in config
 * yields zero rarity and a zero spawn cap, while still building and registering it.
 */
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.AI;

namespace OGWoodenDoll;

/// <summary>
/// Builds the OG Wooden Doll prefab, its EnemyType and its terminal node, and registers the
/// enemy through LethalLib.
/// </summary>
internal static class EnemyRegistration
{
    public const int EnemiesLayer = 19;
    public const int ScanNodeLayer = 22;
    /// <summary>
    /// Shared by the agent and the capsule so the navigation height and hit volume match.
    /// </summary>
    public const float Height = 2f;

    public static EnemyType EnemyType;
    public static GameObject Prefab;
    public static TerminalNode InfoNode;

    public static void Register()
    {
        ModConfig cfg = Plugin.Settings;

        GameObject root = NetworkPrefabs.CreateNetworkPrefab("OGWoodenDoll");
        root.tag = "Enemy";
        root.layer = EnemiesLayer;

        // A radius of 0.4 and the capsule's 0.42 keep the hit volume just wider than the
        // navigation footprint; speed here is only a starting value, since DollMovement sets it
        // each time the doll moves.
        var agent = root.AddComponent<NavMeshAgent>();
        agent.radius = 0.4f;
        agent.height = Height;
        agent.baseOffset = 0f;
        agent.speed = 3f;
        agent.acceleration = 26f;
        agent.angularSpeed = 300f;
        agent.stoppingDistance = 0f;
        agent.autoBraking = true;
        agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
        agent.avoidancePriority = 45;

        AudioSource body = CreateSource(root, 1f, 22f);
        // Voice sits near head height and footsteps near the floor, each with its own maximum
        // hearing distance.
        AudioSource voice = CreateSource(Child(root, "Voice", new Vector3(0f, 1.6f, 0f)), 1f, 26f);
        AudioSource footsteps = CreateSource(Child(root, DollAudio.FootstepObjectName, new Vector3(0f, 0.1f, 0f)), 0.8f, 18f);
        // DollMovement casts its sight checks from this point, slightly forward of the body.
        GameObject eye = Child(root, "Eye", new Vector3(0f, 1.55f, 0.15f));

        // Adds the "Model" child that DollRig.Bind later finds by name.
        DollRig.Build(root.transform, DollAssets.Data);

        GameObject col = Child(root, "Collision", Vector3.zero);
        col.tag = "Enemy";
        var capsule = col.AddComponent<CapsuleCollider>();
        // A trigger with a kinematic, gravity-free rigidbody: Unity needs a rigidbody for trigger
        // events, and being kinematic it follows the agent instead of the physics system.
        // Direction 1 is the Y axis; a centre of 1 and height 2 span from the feet to 2 m.
        capsule.isTrigger = true;
        capsule.direction = 1;
        capsule.center = new Vector3(0f, 1f, 0f);
        capsule.height = Height;
        capsule.radius = 0.42f;
        var rigidbody = col.AddComponent<Rigidbody>();
        rigidbody.isKinematic = true;
        rigidbody.useGravity = false;

        GameObject scan = Child(root, "ScanNode", new Vector3(0f, 1.7f, 0f));
        // The scan node gets its own layer, unlike other children, which inherit the root's.
        scan.layer = ScanNodeLayer;
        var scanCol = scan.AddComponent<BoxCollider>();
        scanCol.size = new Vector3(0.5f, 0.5f, 0.5f);
        var node = scan.AddComponent<ScanNodeProperties>();
        node.headerText = "OG Wooden Doll";
        node.subText = "It has seen you";
        node.minRange = 1;
        node.maxRange = 14;
        node.requiresLineOfSight = true;
        node.nodeType = 1;
        node.creatureScanID = -1;

        EnemyType type = ScriptableObject.CreateInstance<EnemyType>();
        type.name = "OGWoodenDollType";
        type.enemyName = "OGWoodenDoll";
        type.enemyPrefab = root;
        type.isOutsideEnemy = false;
        type.isDaytimeEnemy = false;
        type.canDie = true;

        // The spawn cap is switched off together with spawning.
        type.canBeDestroyed = false;
        type.destroyOnDeath = false;
        type.canBeStunned = false;
        type.stunTimeMultiplier = 1f;
        type.stunGameDifficultyMultiplier = 0f;
        type.doorSpeedMultiplier = 1.2f;
        type.loudnessMultiplier = 1f;
        type.pushPlayerForce = 0f;
        type.pushPlayerDistance = 0f;
        type.timeToPlayAudio = 0f;
        type.normalizedTimeInDayToLeave = 1f;
        // A disabled enemy gets a cap of 0, matching the rarity of 0 below.
        type.MaxCount = cfg.EnemyEnabled.Value ? cfg.MaxSpawnCount.Value : 0;
        // Flat curves at 1 from start to end keep spawn weight and falloff constant across the
        // day.
        type.probabilityCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
        type.numberSpawnedFalloff = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
        type.useNumberSpawnedFalloff = false;
        type.spawnInGroupsOf = 1;
        type.PowerLevel = 1f;
        type.audioClips = new AudioClip[0];
        Object.DontDestroyOnLoad(type);

        OGWoodenDollAI ai = root.AddComponent<OGWoodenDollAI>();
        ai.enemyType = type;
        ai.creatureSFX = body;
        ai.creatureVoice = voice;
        ai.footstepSource = footsteps;
        ai.eye = eye.transform;
        ai.dieSFX = DollAssets.SilentClip;
        ai.AIIntervalTime = 0.2f;
        ai.updatePositionThreshold = 0.3f;
        ai.syncMovementSpeed = 0.2f;
        ai.exitVentAnimationTime = 1f;
        // Health equals the configured hit count, so each shovel hit is assumed to remove one
        // point.
        ai.enemyHP = cfg.ShovelHitsToKill.Value;
        ai.collisionCollider = capsule;
        ai.scanCollider = scanCol;
        ai.scanNode = node;

        // One state per DollState value 0 to 13, named after the enum so the state list reads in
        // its terms.
        var states = new EnemyBehaviourState[14];
        for (int i = 0; i < states.Length; i++)
        {
            states[i] = new EnemyBehaviourState { name = ((DollState)i).ToString() };
        }
        ai.enemyBehaviourStates = states;

        // Links the trigger collider back to the AI so collisions reach the enemy script.
        col.AddComponent<EnemyAICollisionDetect>().mainScript = ai;

        Utilities.FixMixerGroups(root);

        // Rarity 0 keeps a disabled enemy registered but out of spawn rolls.
        int rarity = cfg.EnemyEnabled.Value ? cfg.SpawnRarity.Value : 0;

        InfoNode = ScriptableObject.CreateInstance<TerminalNode>();
        InfoNode.name = "OGWoodenDollInfo";
        InfoNode.creatureName = "OG Wooden Doll";
        InfoNode.clearPreviousText = true;
        InfoNode.maxCharactersToType = 35;
        InfoNode.displayText = "OG WOODEN DOLL\n\nSigurd's danger level: 40%\n\nScientific name: Pupa lignea spectans\n\nA two-metre jointed doll turned from golden-brown wood. Nobody has found the strings. It shuffles around the facility on stiff little legs, and once it can see you its head turns your way and stays there - all the way round, if it has to be.\n\nIt only comes for you once it has seen you with its body facing you, so stay behind it or out of sight. When it does come, it runs. Up close it either flails both arms hard enough to send you across the room, or picks you up, carries you off over its head and throws you away. Now and then, right after it spots someone, it stops, turns its back and dances. It keeps staring while it does. Nobody knows why. Use the time.\n\nFour good hits with a shovel will drop it.\n\n";
        Object.DontDestroyOnLoad(InfoNode);

        // Registered for every level type with the terminal entry attached.
        Enemies.RegisterEnemy(type, rarity, Levels.LevelTypes.All, Enemies.SpawnType.Default, InfoNode, null);

        // The statics are set only once registration has succeeded.
        EnemyType = type;
        Prefab = root;
        Plugin.Log.LogInfo(
            $"Registered OGWoodenDoll (indoor, rarity {rarity}, max {type.MaxCount}).");
    }

    static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        // The child inherits the parent's layer and is placed relative to it.
        var go = new GameObject(name) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    static AudioSource CreateSource(GameObject go, float volume, float maxDistance)
    {
        // Fully 3D, no doppler, linear fade from 2 m to maxDistance, and silent until played.
        var source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 1f;
        source.dopplerLevel = 0f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = maxDistance;
        source.volume = volume;
        return source;
    }
}
