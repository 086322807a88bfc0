// Stand-in for the host game's own types (its Assembly-CSharp): plain classes holding the fields the
// mod reads and writes, with the base behaviour the mod relies on. Not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

public enum ScreenShakeType { Big, Small, Long, VeryStrong, Medium }
public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipped }

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; set; }
    public PlayerControllerB localPlayerController;
    private void Awake() => Instance = this;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; set; }
    public AudioSource UIAudio;
    public RawImage playerScreenTexture;
    public Animator endgameStatsAnimator;
    /// <summary>Every shake and tip asked for, in order.</summary>
    public readonly List<ScreenShakeType> shakes = new List<ScreenShakeType>();
    public readonly List<string> tips = new List<string>();
    private void Awake() => Instance = this;
    /// <summary>
    /// Only records the shake type in shakes. The game plays a shake on the local player's camera.
    /// </summary>
    public void ShakeCamera(ScreenShakeType type) => shakes.Add(type);
    /// <summary>
    /// Only records "header: body" in tips, and ignores isWarning, useSave and prefsKey. The game
    /// shows the tip on the HUD.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        tips.Add(headerText + ": " + bodyText);
    /// <summary>
    /// Empty in this stub. The game redraws the player's health display.
    /// </summary>
    public void UpdateHealthUI(int health, bool hurtPlayer = true) { }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; set; }
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public int collidersAndRoomMaskAndDefault = 1 << 0 | 1 << 8 | 1 << 11;
    public int collidersAndRoomMask = 1 << 8 | 1 << 11;
    public bool allPlayersDead;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool travellingToNewLevel;
    public Camera activeCamera, spectateCamera;
    public Transform elevatorTransform, propsContainer, bloodObjectsContainer;
    public Transform[] playerSpawnPositions = new Transform[0];
    public GameObject playerBloodPrefab;
    public AudioClip bloodGoreSFX;
    public List<GameObject> playerRagdolls = new List<GameObject>();
    public AllItemsList allItemsList = new AllItemsList();
    public EndOfGameStats gameStats = new EndOfGameStats();
    private void Awake() => Instance = this;
    public void UpdatePlayerVoiceEffects() { }
}

public class AllItemsList { public List<Item> itemsList = new List<Item>(); }
public class EndOfGameStats { public PlayerStats[] allPlayerStats = new PlayerStats[0]; }
public class PlayerStats { public List<string> playerNotes = new List<string>(); }

public class Item : UnityEngine.Object
{
    public string itemName = "";
    public bool isScrap;
    public float verticalOffset;
    public GameObject spawnPrefab;
}

public class InteractTrigger : MonoBehaviour
{
    public void CancelAnimationExternally() { }
}

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public Rigidbody[] bodyParts = new Rigidbody[0];
    public ParticleSystem bloodSplashParticle;
    public bool deactivated;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText = "", subText = "";
}

public class EntranceTeleport : NetworkBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    public Transform entrancePoint, exitPoint;

    /// <summary>Finds the door on the other side with the same id; its entrance point is where this door leads.</summary>
    public bool FindExitPoint()
    {
        var other = FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => e.entranceId == entranceId && e.isEntranceToBuilding != isEntranceToBuilding);
        exitPoint = other != null ? other.entrancePoint : null;
        return exitPoint != null;
    }

    /// <summary>Moves the local player through the door.</summary>
    public void TeleportPlayer()
    {
        var player = GameNetworkManager.Instance.localPlayerController;
        player.isInsideFactory = isEntranceToBuilding;
        player.TeleportPlayer(exitPoint.position);
    }
}

public class Terminal : NetworkBehaviour
{
    public int groupCredits;
    public int numberOfItemsInDropship;
    [ClientRpc] public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }
}

public class Landmine : NetworkBehaviour
{
    /// <summary>Every explosion asked for, by position.</summary>
    public static readonly List<Vector3> explosions = new List<Vector3>();
    /// <summary>
    /// Only records the position. Every other argument is ignored, so nobody is hurt or killed. The
    /// game shows the blast and kills or damages players within killRange and damageRange.
    /// </summary>
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f, int nonLethalDamage = 50) =>
        explosions.Add(explosionPosition);
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public string playerUsername = "Player";
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public bool disableLookInput, disableMoveInput, inSpecialInteractAnimation;
        public EnemyAI inAnimationWithEnemy;
        public Camera gameplayCamera;
        public Transform meshContainer;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelArms;
        public AudioSource itemAudio, movementAudio;
        public Light helmetLight;
        public GrabbableObject currentlyHeldObjectServer, pocketedFlashlight;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int health = 100;
        public bool criticallyInjured, isInsideFactory, isInElevator, isInHangarShipRoom, isSprinting, takingFallDamage, voiceMuffledByEnemy;
        public float averageVelocity, fallValue, fallValueUncapped, movementSpeed = 4.6f;
        /// <summary>The last fear level jumped to.</summary>
        public float fearLevel;
        public Vector3 externalForceAutoFade, velocityLastFrame;
        public Transform playerGlobalHead, headCostumeContainerLocal;
        public CharacterController thisController;
        public InteractTrigger currentTriggerInAnimationWith;
        public PlayerControllerB spectatedPlayerScript;
        public DeadBodyInfo deadBody;
        public CauseOfDeath causeOfDeath;

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health = Mathf.Max(0, health - damageNumber);
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        [ServerRpc] public void DamagePlayerServerRpc(int damageNumber, int newHealthAmount) => health = newHealthAmount;

        public void MakeCriticallyInjured(bool enable) => criticallyInjured = enable;

        /// <summary>Marks the player dead and, when asked, lays a body with one body part and a scan node (headed with the player's name) where the player stood.</summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0,
            Vector3 positionOffset = default, bool setOverrideDropItems = false)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            DiscardHeldObject();
            if (!spawnBody) return;
            var body = new GameObject(playerUsername + " body");
            body.transform.position = transform.position + positionOffset;
            deadBody = body.AddComponent<DeadBodyInfo>();
            deadBody.playerScript = this;
            var part = new GameObject("spine");
            part.transform.SetParent(body.transform, false);
            deadBody.bodyParts = new[] { part.AddComponent<Rigidbody>() };
            var scan = new GameObject("ScanNode");
            scan.transform.SetParent(body.transform, false);
            scan.AddComponent<ScanNodeProperties>().headerText = playerUsername;
        }

        /// <summary>
        /// Empty in this stub. The game adds blood marks to the player's body.
        /// </summary>
        public void AddBloodToBody() { }

        public void DiscardHeldObject()
        {
            if (currentlyHeldObjectServer == null) return;
            currentlyHeldObjectServer.isHeld = false;
            currentlyHeldObjectServer.playerHeldBy = null;
            currentlyHeldObjectServer = null;
        }

        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true)
        {
            if (!onlyGoUp || targetFearLevel > fearLevel) fearLevel = targetFearLevel;
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
        }

        /// <summary>True when the point is within range and the view cone of the camera and no collider is in between.</summary>
        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f, int layerMask = -1)
        {
            Transform cam = gameplayCamera != null ? gameplayCamera.transform : transform;
            float d = Vector3.Distance(cam.position, pos);
            if (d >= range) return false;
            if (Vector3.Angle(cam.forward, pos - cam.position) > width && d >= proximityAwareness) return false;
            if (layerMask == -1) layerMask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            return !Physics.Linecast(cam.position, pos, layerMask, QueryTriggerInteraction.Ignore);
        }
    }
}

public class EnemyType : UnityEngine.Object
{
    public string enemyName = "";
    public GameObject enemyPrefab;
    public float PowerLevel;
    public int MaxCount;
    public AnimationCurve probabilityCurve;
    public bool isOutsideEnemy, isDaytimeEnemy, canDie, canBeStunned;
    public int numberSpawned;
    public float doorSpeedMultiplier = 1f;
}

public class TerminalNode : UnityEngine.Object { }
public class TerminalKeyword : UnityEngine.Object { }

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SelectableLevel : UnityEngine.Object
{
    public string PlanetName = "";
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
}

public class EnemyVent : NetworkBehaviour
{
    public bool occupied, ventIsOpen;
    public EnemyType enemyType;
    public Transform floorNode;
    /// <summary>When the enemy waiting in an occupied vent comes out.</summary>
    public float spawnTime;
    [ClientRpc] public void OpenVentClientRpc() => ventIsOpen = true;
}

public class DoorLock : NetworkBehaviour { }

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; set; }
    public SelectableLevel currentLevel;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public EnemyVent[] allEnemyVents = new EnemyVent[0];
    public List<Light> allPoweredLights = new List<Light>();
    public GameObject mapPropsContainer;
    public Transform spawnedScrapContainer;
    public bool begunSpawningEnemies, isSpawningEnemies;
    /// <summary>Seconds between natural spawns, and from a vent being occupied to its enemy coming out.</summary>
    public float spawnInterval = 20f, ventWait = 10f;
    private float nextSpawnAt;
    private void Awake() => Instance = this;

    /// <summary>
    /// Natural spawning while landed: the first landed frame begins it (a new day's counts start at
    /// 0). While it runs, every spawnInterval an entry of the level is picked by its rarity times its
    /// type's curve at this time of day (weight 0 is never picked) and put in a free vent, and an
    /// occupied vent lets its enemy out once its time comes.
    /// </summary>
    private void Update()
    {
        var round = StartOfRound.Instance;
        if (currentLevel == null || round == null || round.inShipPhase || !round.shipHasLanded)
        {
            begunSpawningEnemies = isSpawningEnemies = false;
            return;
        }
        if (!begunSpawningEnemies)
        {
            begunSpawningEnemies = isSpawningEnemies = true;
            nextSpawnAt = Time.time + spawnInterval;
            foreach (var e in currentLevel.Enemies) e.enemyType.numberSpawned = 0;
        }
        foreach (var v in allEnemyVents)
            if (v.occupied && Time.time >= v.spawnTime)
            {
                v.occupied = false;
                SpawnEnemyGameObject(v.floorNode.position, v.floorNode.eulerAngles.y, -1, v.enemyType);
            }
        if (!isSpawningEnemies || Time.time < nextSpawnAt) return;
        nextSpawnAt = Time.time + spawnInterval;
        float t = TimeOfDay.Instance != null ? TimeOfDay.Instance.normalizedTimeOfDay : 0f;
        // Weights come from rarity and the time-of-day curve only. PowerLevel and MaxCount are
        // never consulted, whereas the game keeps natural spawns within the moon's power budget
        // and each type's cap.
        var weights = currentLevel.Enemies.Select(e => e.rarity * (e.enemyType.probabilityCurve != null ? e.enemyType.probabilityCurve.Evaluate(t) : 1f)).ToList();
        var free = allEnemyVents.Where(v => !v.occupied).ToList();
        float total = weights.Sum();
        if (free.Count == 0 || total <= 0f) return;
        float roll = UnityEngine.Random.Range(0f, total);
        for (int i = 0; i < weights.Count; i++)
        {
            if (weights[i] <= 0f || (roll -= weights[i]) > 0f) continue;
            var vent = free[UnityEngine.Random.Range(0, free.Count)];
            vent.enemyType = currentLevel.Enemies[i].enemyType;
            vent.occupied = true;
            vent.spawnTime = Time.time + ventWait;
            vent.enemyType.numberSpawned++;
            return;
        }
    }

    /// <summary>The navmesh point nearest the position (on the flat navmesh, the position itself).</summary>
    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = -1) =>
        NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask) ? navMeshHit.position : pos;

    public Vector3 GetRandomNavMeshPositionInRadius(Vector3 pos, float radius = 10f, NavMeshHit navHit = default)
    {
        Vector3 p = pos + UnityEngine.Random.insideUnitSphere * radius;
        return GetNavMeshPosition(new Vector3(p.x, pos.y, p.z), navHit, radius);
    }

    /// <summary>Tells every living enemy within range about the noise.</summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        foreach (var e in SpawnedEnemies.ToList())
            if (e != null && !e.isEnemyDead && Vector3.Distance(e.transform.position, noisePosition) < noiseRange)
                e.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
    }

    /// <summary>Instantiates the enemy's prefab, spawns it and adds it to SpawnedEnemies.</summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        // enemyNumber is ignored here, so a null enemyType throws. The game instead takes the
        // level's enemy at that index.
        var go = UnityEngine.Object.Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var net = go.GetComponentInChildren<NetworkObject>();
        net.Spawn(true);
        var ai = go.GetComponentInChildren<EnemyAI>();
        ai.enemyType = enemyType;
        ai.thisEnemyIndex = nextEnemyIndex++;
        SpawnedEnemies.Add(ai);
        return net;
    }
    private int nextEnemyIndex;
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; set; }
    public float normalizedTimeOfDay;
    private void Awake() => Instance = this;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool isBeingUsed, isHeld, isHeldByEnemy, isPocketed, isInElevator, isInShipRoom, isInFactory = true;
    public bool deactivated, hasHitGround, grabbableToEnemies = true;
    public int scrapValue;
    public float fallTime = 1f, floorYRot;
    public Transform parentObject;
    public PlayerControllerB playerHeldBy;
    public Vector3 startFallingPosition, targetFloorPosition;

    // An item settles on the floor below where it starts.
    private void Start()
    {
        var floor = GetItemFloorPosition();
        targetFloorPosition = transform.parent != null ? transform.parent.InverseTransformPoint(floor) : floor;
    }

    /// <summary>A held item follows what holds it; a dropped one lands on its target floor position.</summary>
    private void LateUpdate()
    {
        if (parentObject != null) { transform.position = parentObject.position; return; }
        if (fallTime >= 1f || isHeld) return;
        // A dropped item snaps to its floor position in one frame. The game moves it down over the
        // course of its fall.
        transform.localPosition = targetFloorPosition;
        fallTime = 1f;
        hasHitGround = true;
    }

    public void EnablePhysics(bool enable)
    {
        foreach (var c in GetComponentsInChildren<Collider>()) c.enabled = enable;
    }

    public void GrabItemFromEnemy(EnemyAI enemy) { isHeldByEnemy = true; }
    public void DiscardItemFromEnemy() { isHeldByEnemy = false; }

    /// <summary>The floor below the point (the item's own position when none is given).</summary>
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        if (startPosition == Vector3.zero) startPosition = transform.position;
        return Physics.Raycast(startPosition, Vector3.down, out RaycastHit hit, 80f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)
            ? hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f) : startPosition;
    }
}

public class FlashlightItem : GrabbableObject
{
    public Light flashlightBulb, flashlightBulbGlow;
    public AudioSource flashlightAudio;
    public AudioClip flashlightFlicker, outOfBatteriesClip;
    public bool usingPlayerHelmetLight;

    public void SwitchFlashlight(bool on)
    {
        isBeingUsed = on;
        if (flashlightBulb != null) flashlightBulb.enabled = on;
        if (flashlightBulbGlow != null) flashlightBulbGlow.enabled = on;
    }
}

public class NoisemakerProp : GrabbableObject
{
    public AudioSource noiseAudio, noiseAudioFar;
    public AudioClip[] noiseSFX = new AudioClip[0], noiseSFXFar = new AudioClip[0];
    public float noiseRange = 60f, maxLoudness = 1f, minLoudness = 0.6f, minPitch = 0.93f, maxPitch = 1f;
    public Animator triggerAnimator;
}

public class StunGrenadeItem : GrabbableObject
{
    public GameObject stunGrenadeExplosion;
    public AudioClip explodeSFX;
}

public class WalkieTalkie : GrabbableObject
{
    public static List<WalkieTalkie> allWalkieTalkies = new List<WalkieTalkie>();
    public bool clientIsHoldingAndSpeakingIntoThis;
    public AudioSource target;

    /// <summary>Plays the clip on every other walkie in use.</summary>
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        foreach (var w in allWalkieTalkies)
            if (w != null && w.isBeingUsed && w.target != null && w.target != audioSource) w.target.PlayOneShot(clip, vol);
    }
}

public class SpringManAI : EnemyAI { }
public class SandSpiderAI : EnemyAI { }

public class SteamValveHazard : NetworkBehaviour
{
    public ParticleSystem valveSteamParticle;
}
