// Stand-in for the host game's own types (its Assembly-CSharp): plain classes holding the fields the
// mod reads and writes, with the base behaviour the mod relies on. Not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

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
    /// <summary>Every shake asked for, in order.</summary>
    public readonly List<ScreenShakeType> shakes = new List<ScreenShakeType>();
    private void Awake() => Instance = this;
    public void ShakeCamera(ScreenShakeType type) => shakes.Add(type);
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
    public Camera activeCamera;
    private void Awake() => Instance = this;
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
        public GrabbableObject currentlyHeldObjectServer;
    }
}

public abstract class EnemyAI : NetworkBehaviour
{
}

public class GrabbableObject : NetworkBehaviour
{
    public bool isBeingUsed;
}

public class FlashlightItem : GrabbableObject
{
}

public class SteamValveHazard : NetworkBehaviour
{
    public ParticleSystem valveSteamParticle;
}
