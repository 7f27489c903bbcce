// Stand-in for the game's own classes (the global namespace and GameNetcodeStuff), which no registry
// serves. Only what the plug-in and example/ use; the game's monsters' AI, hearing and sound are not
// rebuilt. Methods that the plug-in patches are never inlined, so that Harmony's patches take effect.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// The game's classes here keep their fields and only a little behaviour. EnemyAI's owner runs
/// DoAIInterval on a timer, and that method only steers the NavMeshAgent. RoundManager spawns from
/// the level lists, picking outside enemies by rarity. StartOfRound.Update and RoundManager.Update
/// are empty.
/// </summary>
public enum EnemySize { Tiny, Medium, Giant }
public class MiscAnimation { }
public class AISearchRoutine { }
public class EnemyBehaviourState { public string name; }
public class SpawnableEnemyWithRarity { public EnemyType enemyType; public int rarity; }

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public float PowerLevel, pushPlayerForce, pushPlayerDistance, loudnessMultiplier;
    public int MaxCount, DiversityPowerLevel;
    public bool isOutsideEnemy, isDaytimeEnemy, canDie = true, canBeStunned, canBeDestroyed, destroyOnDeath, disableAnimatorWhenFar;
    public AnimationCurve probabilityCurve, numberSpawnedFalloff;
    public EnemySize EnemySize;
    public AudioClip[] audioClips;
    public MiscAnimation[] miscAnimations;
}

public class SelectableLevel : ScriptableObject
{
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3, currentBehaviourStateIndex;
    public Transform eye;
    public float updatePositionThreshold, syncMovementSpeed, exitVentAnimationTime, AIIntervalTime = 0.2f;
    public EnemyBehaviourState[] enemyBehaviourStates = new EnemyBehaviourState[0];
    public EnemyBehaviourState currentBehaviourState;
    public AISearchRoutine currentSearch;
    public NavMeshAgent agent;
    public bool isOutside, isEnemyDead, moveTowardsDestination, movingTowardsTargetPlayer, isInsidePlayerShip;
    public Vector3 destination, serverPosition;
    public GameObject[] allAINodes;
    float nextAIInterval;

    public virtual void Awake() { }

    public virtual void Start()
    {
        agent = GetComponentInChildren<NavMeshAgent>();
        SetEnemyOutside(enemyType.isOutsideEnemy);
        serverPosition = transform.position;
        if (enemyBehaviourStates.Length > 0) currentBehaviourState = enemyBehaviourStates[currentBehaviourStateIndex];
    }

    /// <summary>On the owner, while alive: DoAIInterval every AIIntervalTime seconds.</summary>
    public virtual void Update()
    {
        if (!IsOwner || isEnemyDead || Time.time < nextAIInterval) return;
        nextAIInterval = Time.time + AIIntervalTime;
        DoAIInterval();
    }

    public virtual void DoAIInterval()
    {
        if (moveTowardsDestination && agent != null && agent.isOnNavMesh) agent.SetDestination(destination);
    }

    /// <summary>Every path exists on the stand-in navmesh.</summary>
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        destination = position;
        return true;
    }

    public void SwitchToBehaviourState(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
        currentBehaviourState = enemyBehaviourStates[stateIndex];
    }

    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
        allAINodes = GameObject.FindGameObjectsWithTag(outside ? "OutsideAINode" : "AINode");
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (IsOwner) KillEnemy(overrideDestroy || enemyType.destroyOnDeath);
    }

    /// <summary>Despawns without marking dead when asked to destroy and the type can be destroyed; otherwise
    /// marks dead when the type can die.</summary>
    public virtual void KillEnemy(bool destroy = false)
    {
        if (destroy && enemyType.canBeDestroyed) NetworkObject.Despawn();
        else if (enemyType.canDie) isEnemyDead = true;
    }

    public virtual void OnCollideWithPlayer(Collider other) { }
}

/// <summary>The part of an enemy that a shovel hits.</summary>
public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        mainScript.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, minRange, maxRange, creatureScanID;
    public bool requiresLineOfSight;
}

/// <summary>Walls and doors muffle a voice in the game; the muffling is not rebuilt.</summary>
public class OccludeAudio : MonoBehaviour { }

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public int collidersAndRoomMaskAndDefault;
    public PlayerControllerB[] allPlayerScripts;
    public bool shipIsLeaving, inShipPhase = true, hangarDoorsClosed;
    public Transform[] insideShipPositions;
    public Transform middleOfShipNode, shipLandingPosition, elevatorTransform;
    public Collider shipInnerRoomBounds;
    public Camera activeCamera;
    public SelectableLevel[] levels;

    void Awake() => Instance = this;

    /// <summary>The game calls it when the ship has landed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShipLandedMiscEvents() => inShipPhase = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public SelectableLevel currentLevel;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public Vector3 lastNoisePosition;

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { }

    /// <summary>Spawns enemyType, or when it is null the level list's entry at enemyNumber.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (enemyType == null)
        {
            if (enemyNumber < 0 || enemyNumber >= currentLevel.Enemies.Count) return default;
            enemyType = currentLevel.Enemies[enemyNumber].enemyType;
        }
        GameObject enemy = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        enemy.SetActive(true);
        var networkObject = enemy.GetComponent<NetworkObject>();
        networkObject.Spawn(true);
        SpawnedEnemies.Add(enemy.GetComponent<EnemyAI>());
        return networkObject;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnEnemiesOutside() => SpawnOutside(currentLevel.OutsideEnemies);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnDaytimeEnemiesOutside() => SpawnOutside(currentLevel.DaytimeEnemies);

    void SpawnOutside(List<SpawnableEnemyWithRarity> list)
    {
        GameObject[] nodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
        if (list.Count == 0 || nodes.Length == 0) return;
        SpawnEnemyGameObject(nodes[Random.Range(0, nodes.Length)].transform.position, Random.Range(0f, 360f), -1, list[PickByRarity(list)].enemyType);
    }

    /// <summary>An index into the list, each entry weighted by its rarity.</summary>
    public int PickByRarity(List<SpawnableEnemyWithRarity> list)
    {
        int roll = Random.Range(0, list.Sum(e => e.rarity));
        for (int i = 0; i < list.Count; i++)
            if ((roll -= list[i].rarity) < 0) return i;
        return 0;
    }

    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = -1)
        => NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask) ? navMeshHit.position : pos;

    /// <summary>The main entrance (entranceId 0) on that side, or its entrancePoint; Vector3.zero when there is none.</summary>
    public static Vector3 FindMainEntrancePosition(bool getTeleportPosition = false, bool getOutsideEntrance = false)
    {
        EntranceTeleport door = FindMainEntranceScript(getOutsideEntrance);
        if (door == null) return Vector3.zero;
        return getTeleportPosition && door.entrancePoint != null ? door.entrancePoint.position : door.transform.position;
    }

    public static EntranceTeleport FindMainEntranceScript(bool getOutsideEntrance = false)
        => FindObjectsOfType<EntranceTeleport>().FirstOrDefault(t => t.entranceId == 0 && t.isEntranceToBuilding == getOutsideEntrance);

    /// <summary>Keeps the last noise; the monsters' hearing is not rebuilt.</summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0,
        bool noiseIsInsideClosedShip = false, int noiseID = 0) => lastNoisePosition = noisePosition;
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
    public AudioSource entrancePointAudio;
    public AudioClip[] doorAudios;
}

/// <summary>The apparatus.</summary>
public class LungProp : NetworkBehaviour
{
    public bool isLungDocked = true;

    /// <summary>Called when a player takes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipItem() => isLungDocked = false;
}

public class SandWormAI : EnemyAI
{
    /// <summary>The worm kills the enemy it hits.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollideWithEnemy(Collider other, EnemyAI enemyScript = null) => enemyScript?.KillEnemyOnOwnerClient();
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    void Awake() => Instance = this;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public bool isPlayerControlled, isPlayerDead, isInsideFactory, isCrouching, isClimbingLadder, inSpecialInteractAnimation, isInHangarShipRoom;
        public Camera gameplayCamera;
        public CharacterController thisController;
    }
}
