// Stand-in for the host game's own classes: the members the plug-in calls, with the plain
// behaviour their names give. There are no walls, so sight is range and view cone only.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum CauseOfDeath
{
    Unknown,
    Mauling,
}

public enum ScreenShakeType
{
    Big,
    VeryStrong,
}

public class Item : ScriptableObject
{
    public bool isScrap;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public int MaxCount = 1;
    public float PowerLevel = 1f;
    public int numberSpawned;
    public AudioClip hitBodySFX;
    public bool canDie = true;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SelectableLevel : ScriptableObject
{
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
}

public class EnemyBehaviourState
{
    public string name;
}

public class AISearchRoutine
{
    public bool inProgress;
}

public class TerminalNode : ScriptableObject
{
    public string displayText, creatureName;
    public int creatureFileID = -1;
    public bool clearPreviousText;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
    public TerminalKeyword defaultVerb;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes;
    public List<TerminalNode> enemyFiles = new List<TerminalNode>();
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, creatureScanID = -1, maxRange, minRange;
    public bool requiresLineOfSight;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    void Awake() => Instance = this;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;

    void Awake() => Instance = this;

    /// <summary>A screen effect: there is no screen.</summary>
    public void ShakeCamera(ScreenShakeType shakeType)
    {
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public SelectableLevel[] levels = new SelectableLevel[0];
    public bool shipHasLanded, allPlayersDead;

    void Awake() => Instance = this;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public GameObject[] insideAINodes = new GameObject[0];

    void Awake() => Instance = this;

    /// <summary>enemyNumber picks from the current level's list when no type is given; the stand-in needs the type.</summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        GameObject enemy = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        NetworkObject networkObject = enemy.GetComponentInChildren<NetworkObject>();
        networkObject.Spawn(true);
        enemyType.numberSpawned++;
        return new NetworkObjectReference(networkObject);
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, grabbableToEnemies = true, isHeld, isHeldByEnemy, hasHitGround;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;

    public void EnablePhysics(bool enable)
    {
        foreach (Collider c in GetComponentsInChildren<Collider>(true)) c.enabled = enable;
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = enable;
    }

    public virtual void GrabItemFromEnemy(EnemyAI enemy)
    {
    }

    public virtual void DiscardItemFromEnemy()
    {
    }

    /// <summary>The stand-in's floor is at height 0.</summary>
    public void FallToGround(bool randomizePosition = false)
    {
        Vector3 p = transform.position;
        transform.position = new Vector3(p.x, 0f, p.z);
        hasHitGround = true;
    }

    /// <summary>
    /// Copies the parent's pose exactly, whereas the game also applies the item's rotation and
    /// position offsets from its properties.
    /// </summary>
    public virtual void LateUpdate()
    {
        if (parentObject == null) return;
        transform.position = parentObject.position;
        transform.rotation = parentObject.rotation;
    }
}

public class WalkieTalkie : GrabbableObject
{
    /// <summary>No walkie-talkie exists in the stand-in, so nothing carries the sound.</summary>
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
    }
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public AudioSource creatureVoice, creatureSFX;
    public Transform eye;
    public NavMeshAgent agent;
    public int enemyHP = 3;
    public float AIIntervalTime = 0.2f;
    public EnemyBehaviourState[] enemyBehaviourStates = new EnemyBehaviourState[0];
    public EnemyBehaviourState currentBehaviourState;
    public int currentBehaviourStateIndex;
    public bool isEnemyDead, movingTowardsTargetPlayer, moveTowardsDestination = true;
    public float stunNormalizedTimer;
    public PlayerControllerB targetPlayer, inSpecialAnimationWithPlayer;
    public Vector3 destination;
    public AISearchRoutine currentSearch;
    float _untilInterval;

    public virtual void Start()
    {
        agent = GetComponentInChildren<NavMeshAgent>();
    }

    /// <summary>The owner follows its target or destination and thinks every AIIntervalTime.</summary>
    public virtual void Update()
    {
        if (stunNormalizedTimer > 0f) stunNormalizedTimer -= Time.deltaTime;
        if (isEnemyDead || !IsOwner) return;
        if (movingTowardsTargetPlayer && targetPlayer != null) destination = targetPlayer.transform.position;
        if (moveTowardsDestination) agent.SetDestination(destination);
        _untilInterval -= Time.deltaTime;
        if (_untilInterval > 0f) return;
        _untilInterval = AIIntervalTime;
        DoAIInterval();
    }

    public virtual void DoAIInterval()
    {
        if (currentSearch != null && currentSearch.inProgress && Vector3.Distance(transform.position, destination) < 1f)
            NextSearchNode();
    }

    /// <summary>Roams from one random inside AI node to another.</summary>
    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        currentSearch = newSearch ?? new AISearchRoutine();
        currentSearch.inProgress = true;
        NextSearchNode();
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null) return;
        search.inProgress = false;
        if (currentSearch == search) currentSearch = null;
    }

    void NextSearchNode()
    {
        GameObject[] nodes = RoundManager.Instance.insideAINodes;
        if (nodes.Length == 0) return;
        destination = nodes[Random.Range(0, nodes.Length)].transform.position;
        moveTowardsDestination = true;
    }

    public void SwitchToBehaviourState(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
        currentBehaviourState = enemyBehaviourStates[stateIndex];
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
        movingTowardsTargetPlayer = true;
    }

    public bool PlayerIsTargetable(PlayerControllerB playerScript)
    {
        return playerScript.isPlayerControlled && !playerScript.isPlayerDead;
    }

    /// <summary>Only the client whose own player touched the enemy reports the contact.</summary>
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other)
    {
        PlayerControllerB player = other.gameObject.GetComponent<PlayerControllerB>();
        if (isEnemyDead || player == null || player != GameNetworkManager.Instance.localPlayerController
            || !PlayerIsTargetable(player)) return null;
        return player;
    }

    /// <summary>Within range, and inside a cone of width degrees around the eye's forward or closer than proximityAwareness.</summary>
    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f)
    {
        Transform from = eye != null ? eye : transform;
        Vector3 to = objectPosition - from.position;
        if (to.magnitude > range) return false;
        return to.magnitude < proximityAwareness || Vector3.Angle(from.forward, to) < width / 2f;
    }

    public PlayerControllerB CheckLineOfSightForClosestPlayer(float width = 45f, int range = 60, int proximityAwareness = -1)
    {
        PlayerControllerB closest = null;
        float best = float.MaxValue;
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            Vector3 at = p.gameplayCamera.transform.position;
            float d = Vector3.Distance(at, transform.position);
            if (PlayerIsTargetable(p) && d < best && CheckLineOfSightForPosition(at, width, range, proximityAwareness))
            {
                closest = p;
                best = d;
            }
        }
        return closest;
    }

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (playHitSFX && enemyType.hitBodySFX != null) creatureSFX.PlayOneShot(enemyType.hitBodySFX);
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (destroy && IsServer) NetworkObject.Despawn();
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (IsOwner && enemyType.canDie) KillEnemy(overrideDestroy);
    }

    public virtual void CancelSpecialAnimationWithPlayer()
    {
        if (inSpecialAnimationWithPlayer == null) return;
        inSpecialAnimationWithPlayer.inSpecialInteractAnimation = false;
        inSpecialAnimationWithPlayer.inAnimationWithEnemy = null;
        inSpecialAnimationWithPlayer = null;
    }
}

public class MouthDogAI : EnemyAI
{
    public AudioClip killPlayerSFX;
}

public class CaveDwellerAI : EnemyAI
{
    public AudioClip biteSFX;
}

/// <summary>
/// The host game reports a player entering the enemy's trigger; with no physics, the stand-in
/// tests each player's body centre (1 m above the feet) against the box every frame.
/// </summary>
public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    void Update()
    {
        BoxCollider box = GetComponent<BoxCollider>();
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            Vector3 d = transform.InverseTransformPoint(p.transform.position + Vector3.up) - box.center;
            if (Mathf.Abs(d.x) <= box.size.x / 2f && Mathf.Abs(d.y) <= box.size.y / 2f && Mathf.Abs(d.z) <= box.size.z / 2f)
                mainScript.OnCollideWithPlayer(p.thisController);
        }
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId;
        public int health = 100;
        public bool isPlayerControlled = true, isPlayerDead, isCrouching, inSpecialInteractAnimation, disableLookInput;
        public float cameraUp, fearLevel, fallValue;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public SkinnedMeshRenderer thisPlayerModel;
        public EnemyAI inAnimationWithEnemy;
        public GrabbableObject currentlyHeldObjectServer;

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true,
            CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false,
            Vector3 force = default)
        {
            if (isPlayerDead) return;
            health -= damageNumber;
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        /// <summary>
        /// Only marks the player dead and drops what they hold. bodyVelocity, spawnBody,
        /// causeOfDeath and deathAnimation are ignored and no body is left, unlike the game, which
        /// spawns a body when spawnBody is true.
        /// </summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0)
        {
            if (isPlayerDead) return;
            DiscardHeldObject();
            health = 0;
            isPlayerDead = true;
            isPlayerControlled = false;
        }

        public void JumpToFearLevel(float targetFearLevel) => fearLevel = Mathf.Max(fearLevel, targetFearLevel);

        public void DiscardHeldObject()
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null) return;
            currentlyHeldObjectServer = null;
            item.isHeld = false;
            item.playerHeldBy = null;
            item.parentObject = null;
            item.FallToGround();
        }

        public void TeleportPlayer(Vector3 pos) => transform.position = pos;

        public void ResetFallGravity() => fallValue = 0f;
    }
}
