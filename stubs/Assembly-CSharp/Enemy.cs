// Stand-in for the host game's enemy base class: the fields the mod reads and writes and the base
// behaviour it relies on (agent lookup, AI interval, destinations, target player, line of sight,
// behaviour states, hits, death, stuns). Not the game.
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyBehaviourState { public string name = ""; }

public class AISearchRoutine { public bool inProgress; }

public abstract class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public AudioSource creatureSFX, creatureVoice;
    public Transform eye;
    public Transform favoriteSpot;
    public EnemyBehaviourState[] enemyBehaviourStates = new EnemyBehaviourState[0];
    public int currentBehaviourStateIndex;
    public int enemyHP = 3;
    public int thisEnemyIndex;
    public bool isEnemyDead, isOutside, inSpecialAnimation, movingTowardsTargetPlayer;
    public PlayerControllerB targetPlayer, inSpecialAnimationWithPlayer, stunnedByPlayer;
    public float AIIntervalTime = 0.2f;
    public float openDoorSpeedMultiplier = 1f;
    public float stunNormalizedTimer;
    public Vector3 serverPosition, destination;
    public GameObject[] allAINodes;
    public AISearchRoutine currentSearch;
    private float updateDestinationInterval;

    public virtual void Start()
    {
        agent = GetComponentInChildren<NavMeshAgent>();
        serverPosition = destination = transform.position;
        GetAINodes();
    }

    /// <summary>On the owner, calls DoAIInterval every AIIntervalTime; counts a stun down.</summary>
    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (stunNormalizedTimer > 0f) stunNormalizedTimer -= Time.deltaTime;
        serverPosition = transform.position;
        // The host's collision detect: a player's collider touching one of the enemy's triggers.
        foreach (var trigger in GetComponentsInChildren<Collider>().Where(c => c.isTrigger && c.enabled))
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                var body = p != null ? p.GetComponent<Collider>() : null;
                if (body != null && trigger.bounds.Intersects(body.bounds)) OnCollideWithPlayer(body);
            }
        if (!IsOwner) return;
        updateDestinationInterval -= Time.deltaTime;
        if (updateDestinationInterval > 0f) return;
        updateDestinationInterval = AIIntervalTime;
        DoAIInterval();
    }

    /// <summary>Moves toward the target player, when one is followed, or the set destination.</summary>
    public virtual void DoAIInterval()
    {
        if (movingTowardsTargetPlayer && targetPlayer != null) destination = targetPlayer.transform.position;
        if (agent != null && agent.enabled) agent.SetDestination(destination);
    }

    public void GetAINodes() => allAINodes = GameObject.FindGameObjectsWithTag(isOutside ? "OutsideAINode" : "AINode");

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath && agent != null)
        {
            var path = new NavMeshPath();
            if (!agent.CalculatePath(position, path) || path.status != NavMeshPathStatus.PathComplete) return false;
        }
        movingTowardsTargetPlayer = false;
        destination = position;
        return true;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
        movingTowardsTargetPlayer = true;
    }

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex) => currentBehaviourStateIndex = stateIndex;
    [ClientRpc] public void SwitchToBehaviourClientRpc(int stateIndex) => SwitchToBehaviourStateOnLocalClient(stateIndex);

    public void StopSearch(AISearchRoutine search, bool clear = true) { if (search != null) search.inProgress = false; }

    public virtual bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool checkCanBeSeen = false) =>
        playerScript != null && playerScript.isPlayerControlled && !playerScript.isPlayerDead
        && (overrideInsideFactoryCheck || playerScript.isInsideFactory != isOutside)
        && !(cannotBeInShip && playerScript.isInHangarShipRoom);

    public PlayerControllerB GetClosestPlayer() =>
        StartOfRound.Instance.allPlayerScripts.Where(p => PlayerIsTargetable(p))
            .OrderBy(p => Vector3.Distance(transform.position, p.transform.position)).FirstOrDefault();

    /// <summary>True when the point is within range and the view cone (or the proximity radius) of the eye and no collider is in between.</summary>
    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f)
    {
        Transform from = eye != null ? eye : transform;
        float d = Vector3.Distance(from.position, objectPosition);
        if (d > range) return false;
        if (Vector3.Angle(from.forward, objectPosition - from.position) > width && d >= proximityAwareness) return false;
        return !Physics.Linecast(from.position, objectPosition, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
    }

    /// <summary>The player a collider belongs to, when that player may be touched.</summary>
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || inKillAnimation || stunNormalizedTimer > 0f) return null;
        var player = other.GetComponentInParent<PlayerControllerB>();
        return player != null && PlayerIsTargetable(player, false, overrideIsInsideFactoryCheck) ? player : null;
    }

    public void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false, bool ignoreRenderers = false)
    {
        foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = enable;
    }

    /// <summary>
    /// Empty in this stub. The game's base class plays the enemy type's hit sound when playHitSFX
    /// is true and the enemy is alive.
    /// </summary>
    public virtual void HitEnemy(int force = 1, PlayerControllerB? playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (destroy) Destroy(gameObject);
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false) { if (!isEnemyDead) KillEnemy(overrideDestroy); }

    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB? setStunnedByPlayer = null)
    {
        stunNormalizedTimer = setToStunned ? setToStunTime : 0f;
        stunnedByPlayer = setStunnedByPlayer;
    }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }
    public virtual void OnCollideWithPlayer(Collider other) { }
}
