// Stand-in for the game's own types: the enemy base class with its AI interval, searches and
// targeting, the round (players, AI nodes, spawning), the scan node, the terminal's bestiary entry
// and the enemy's hit collider.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Transform eye;
    public AudioSource creatureSFX;
    public AudioSource creatureVoice;
    public AudioClip dieSFX;
    public float AIIntervalTime = 0.2f;
    public float updatePositionThreshold = 1f;
    public float syncMovementSpeed = 0.22f;
    public float exitVentAnimationTime = 1f;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination = true;
    public Vector3 destination;
    public AISearchRoutine currentSearch;
    public GameObject[] allAINodes;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public EnemyBehaviourState currentBehaviourState;
    public int currentBehaviourStateIndex;
    public int previousBehaviourStateIndex;

    private float intervalTimer;

    public virtual void Start()
    {
        agent = GetComponent<NavMeshAgent>();
        allAINodes = RoundManager.Instance != null ? RoundManager.Instance.insideAINodes : new GameObject[0];
    }

    // The AI runs on the owner only.
    public virtual void Update()
    {
        if (isEnemyDead || !IsOwner)
        {
            return;
        }
        intervalTimer -= Time.deltaTime;
        if (intervalTimer <= 0f)
        {
            intervalTimer = AIIntervalTime;
            DoAIInterval();
        }
    }

    public virtual void DoAIInterval()
    {
        if (currentSearch != null && currentSearch.inProgress)
        {
            ContinueSearch(currentSearch);
        }
        if (movingTowardsTargetPlayer && targetPlayer != null)
        {
            destination = targetPlayer.transform.position;
        }
        if (moveTowardsDestination && agent != null && agent.isOnNavMesh)
        {
            agent.SetDestination(destination);
        }
    }

    public void SetDestinationToPosition(Vector3 position)
    {
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        destination = position;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
        movingTowardsTargetPlayer = true;
        moveTowardsDestination = true;
    }

    /// <summary>
    /// Visits the AI nodes within the search's width of the start, nearest first, one after another,
    /// passing over those the agent has no complete path to.
    /// </summary>
    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch)
    {
        StopSearch(currentSearch);
        newSearch.unsearchedNodes = allAINodes
            .Where(node => node != null && Vector3.Distance(node.transform.position, startOfSearch) <= newSearch.searchWidth)
            .ToList();
        newSearch.currentNode = null;
        newSearch.inProgress = true;
        currentSearch = newSearch;
        ContinueSearch(newSearch);
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null)
        {
            return;
        }
        search.inProgress = false;
        if (clear)
        {
            search.unsearchedNodes.Clear();
            search.currentNode = null;
        }
        if (currentSearch == search)
        {
            currentSearch = null;
        }
    }

    private void ContinueSearch(AISearchRoutine search)
    {
        if (search.currentNode != null)
        {
            Vector3 toNode = search.currentNode.transform.position - transform.position;
            toNode.y = 0f;
            if (toNode.magnitude > 1.5f)
            {
                return;
            }
        }
        Vector3 here = transform.position;
        var path = new NavMeshPath();
        foreach (GameObject node in search.unsearchedNodes.OrderBy(node => Vector3.Distance(node.transform.position, here)).ToList())
        {
            search.unsearchedNodes.Remove(node);
            if (agent.CalculatePath(node.transform.position, path) && path.status == NavMeshPathStatus.PathComplete)
            {
                search.currentNode = node;
                SetDestinationToPosition(node.transform.position);
                return;
            }
        }
        search.currentNode = null;
        search.inProgress = false;
    }

    // There is no ship here to be in.
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false,
        bool overrideInsideFactoryCheck = false, bool checkHeldByEnemy = false)
    {
        if (playerScript == null || !playerScript.isPlayerControlled || playerScript.isPlayerDead)
        {
            return false;
        }
        if (checkHeldByEnemy && playerScript.inAnimationWithEnemy != null)
        {
            return false;
        }
        return overrideInsideFactoryCheck || playerScript.isInsideFactory;
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (IsOwner)
        {
            KillEnemy(overrideDestroy || enemyType.destroyOnDeath);
        }
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (destroy)
        {
            if (IsServer)
            {
                NetworkObject.Despawn();
            }
            return;
        }
        if (creatureVoice != null)
        {
            creatureVoice.PlayOneShot(dieSFX);
        }
    }

    // The base enemy holds no player of its own in a special animation.
    public virtual void CancelSpecialAnimationWithPlayer()
    {
    }

    public override void OnDestroy()
    {
        if (RoundManager.Instance != null)
        {
            RoundManager.Instance.SpawnedEnemies.Remove(this);
        }
        base.OnDestroy();
    }
}

public class AISearchRoutine
{
    public float searchWidth = 200f;
    public bool inProgress;
    internal List<GameObject> unsearchedNodes = new List<GameObject>();
    internal GameObject currentNode;
}

[Serializable]
public class EnemyBehaviourState
{
    public string name;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public bool canDie = true;
    public bool canBeDestroyed = true;
    public bool destroyOnDeath;
    public bool canBeStunned;
    public float stunTimeMultiplier = 1f;
    public float stunGameDifficultyMultiplier;
    public float doorSpeedMultiplier = 1f;
    public float loudnessMultiplier = 1f;
    public float pushPlayerForce;
    public float pushPlayerDistance;
    public float timeToPlayAudio;
    public float normalizedTimeInDayToLeave = 1f;
    public int MaxCount = 1;
    public AnimationCurve probabilityCurve;
    public AnimationCurve numberSpawnedFalloff;
    public bool useNumberSpawnedFalloff;
    public int spawnInGroupsOf = 1;
    public float PowerLevel = 1f;
    public AudioClip[] audioClips;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int minRange;
    public int maxRange;
    public bool requiresLineOfSight;
    public int nodeType;
    public int creatureScanID = -1;
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int maxCharactersToType;
    public string creatureName;
    public int creatureFileID = -1;
}

public class TerminalKeyword : ScriptableObject
{
}

public enum CauseOfDeath
{
    Unknown,
    Bludgeoning
}

// Sits on the enemy's collider; a weapon's hit reaches the enemy through it.
public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        mainScript.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public int collidersAndRoomMask;
    public int collidersAndRoomMaskAndDefault;

    private void Awake()
    {
        Instance = this;
    }

    // The round's scene has loaded. Mods patch this, so it is kept from being inlined.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    // The landing's events. Mods patch this, so it is kept from being inlined.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShipLandedMiscEvents()
    {
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public GameObject[] insideAINodes = new GameObject[0];
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    // Where the level put the facility's main entrance.
    public Vector3 mainEntrancePosition;

    private void Awake()
    {
        Instance = this;
    }

    public static Vector3 FindMainEntrancePosition() => Instance.mainEntrancePosition;

    /// <summary>
    /// A random point within the radius that lies on the facility's floor (inside its AI nodes'
    /// bounds and clear of static geometry); the position itself when none is found.
    /// </summary>
    public Vector3 GetRandomNavMeshPositionInRadius(Vector3 pos, float radius)
    {
        for (int i = 0; i < 10 && insideAINodes.Length > 0; i++)
        {
            double angle = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
            float distance = radius * Mathf.Sqrt(UnityEngine.Random.value);
            var point = new Vector3(pos.x + distance * (float)Math.Cos(angle), pos.y, pos.z + distance * (float)Math.Sin(angle));
            if (OnFloor(point) && !Physics.Blocks(point, 0.5f, 2f))
            {
                return point;
            }
        }
        return pos;
    }

    /// <summary>Whether the point lies within the area the AI nodes span, no more than a metre off their height.</summary>
    internal bool OnFloor(Vector3 point)
    {
        Vector3[] nodes = insideAINodes.Select(node => node.transform.position).ToArray();
        return nodes.Length > 0
            && point.x >= nodes.Min(n => n.x) && point.x <= nodes.Max(n => n.x)
            && point.z >= nodes.Min(n => n.z) && point.z <= nodes.Max(n => n.z)
            && point.y >= nodes.Min(n => n.y) - 1f && point.y <= nodes.Max(n => n.y) + 1f;
    }

    /// <summary>
    /// Instantiates the type's prefab, spawns it on the network and records it. The enemy number indexes
    /// a level's own enemy list, which this stand-in has none of: the type is always given.
    /// </summary>
    public GameObject SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType)
    {
        GameObject enemy = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        enemy.SetActive(true);
        enemy.GetComponent<NetworkObject>().Spawn();
        SpawnedEnemies.Add(enemy.GetComponent<EnemyAI>());
        return enemy;
    }
}
