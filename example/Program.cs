// The start: does the host's part and no more. It lays a round (a facility floor, inside AI nodes,
// vents and doors, players, scrap and a flashlight), loads the plug-in through the Chainloader
// stand-in, lands the ship on a moon, spawns the creatures asked for, runs frames while pressing the
// keys asked for, and prints the plug-in's log, the creatures' states and the players' health.
//
//   dotnet run --project example -- [--creatures Pianist,Wick] [--seconds 30] [--moon "85 Rend"]
//       [--hour 7.8] [--keys 2:F6,4:shift+F3] [--wrapped 0,1] [--config DIR] [--plugins DIR]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

var opt = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2) opt[args[i].TrimStart('-')] = args[i + 1];
string Opt(string key, string def) => opt.TryGetValue(key, out var v) ? v : def;
string here = AppContext.BaseDirectory;
string plugins = Opt("plugins", here);
float seconds = float.Parse(Opt("seconds", "10"), System.Globalization.CultureInfo.InvariantCulture);
float stunAt = float.Parse(Opt("stun", "-1"), System.Globalization.CultureInfo.InvariantCulture);
var keys = Opt("keys", "").Split(',', StringSplitOptions.RemoveEmptyEntries)
    .Select(k => k.Split(':')).Select(k => (at: float.Parse(k[0], System.Globalization.CultureInfo.InvariantCulture), key: k[1])).ToList();

// ---- the round: the facility lies far below the moon's surface, as the host game's does ----
Engine.Reset();
const float F = -200f;
T Host<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();
var network = Host<GameNetworkManager>("GameNetworkManager");
var round = Host<StartOfRound>("StartOfRound");
var rm = Host<RoundManager>("RoundManager");
var screen = Host<HUDManager>("HUDManager").playerScreenTexture = Host<UnityEngine.UI.RawImage>("Player screen");
Host<TimeOfDay>("TimeOfDay");
Host<Terminal>("Terminal");
Transform Point(string name, Vector3 at, string tag = "Untagged")
{
    var g = new GameObject(name) { tag = tag };
    g.transform.position = at;
    return g.transform;
}
// A solid box on the room layer, which blocks sight and rays.
void Wall(string name, Vector3 at, Vector3 size)
{
    var box = Point(name, at).gameObject.AddComponent<BoxCollider>();
    box.gameObject.layer = 8;
    box.size = size;
}
Wall("Facility floor", new Vector3(0f, F - 0.5f, 0f), new Vector3(200f, 1f, 200f));
Wall("Facility ceiling", new Vector3(0f, F + 4.5f, 0f), new Vector3(200f, 1f, 200f));
// Pillars that block sight (room layer), so some spots are out of view.
foreach (var x in new[] { -20f, 0f, 20f })
    foreach (var z in new[] { 0f, 15f })
        Wall("Pillar", new Vector3(x, F + 2f, z), new Vector3(3f, 4f, 3f));
// A doorway 9 m along Player0's first walk: a door in a 2 m gap between two wall pieces, facing the walk.
var doorway = Point("Door", new Vector3(-10f, F, -22.5f));
doorway.rotation = Quaternion.LookRotation(new Vector3(-30f, 0f, 45f));
doorway.gameObject.AddComponent<DoorLock>();
foreach (var side in new[] { -1.25f, 1.25f })
    Wall("Doorway wall", doorway.position + doorway.right * side + Vector3.up * 2f, new Vector3(0.5f, 4f, 0.5f));
for (int i = 0; i < 8; i++) Point("AINode", new Vector3(-35f + 10f * i, F, i % 2 == 0 ? 15f : -15f), "AINode");
rm.allEnemyVents = Enumerable.Range(0, 3).Select(i =>
{
    var vent = Point("Vent", new Vector3(-30f + 30f * i, F, 25f)).gameObject.AddComponent<EnemyVent>();
    vent.floorNode = vent.transform;
    return vent;
}).ToArray();
round.elevatorTransform = Point("Ship", new Vector3(0f, 0f, -150f));
round.propsContainer = round.bloodObjectsContainer = Point("Props", new Vector3(0f, F, 0f));
rm.spawnedScrapContainer = round.propsContainer;
rm.mapPropsContainer = round.propsContainer.gameObject;
foreach (var (id, outside, at) in new[] { (0, true, new Vector3(0f, 0f, -100f)), (0, false, new Vector3(0f, F, -40f)) })
{
    var door = Point(outside ? "Main entrance" : "Main exit", at).gameObject.AddComponent<EntranceTeleport>();
    door.entranceId = id;
    door.isEntranceToBuilding = outside;
    door.entrancePoint = door.transform;
}
round.allPlayerScripts = Enumerable.Range(0, 2).Select(i =>
{
    var p = Point("Player" + i, i == 0 ? new Vector3(-5f, F, -30f) : round.elevatorTransform.position).gameObject.AddComponent<PlayerControllerB>();
    p.playerClientId = (ulong)i;
    p.playerUsername = "Player" + i;
    // Player0 is this process's own player and goes inside; Player1 (whose client is not run
    // here) waits in the ship.
    p.isInsideFactory = i == 0;
    p.isInHangarShipRoom = i != 0;
    p.gameplayCamera = Point("Camera", Vector3.zero).gameObject.AddComponent<Camera>();
    p.gameplayCamera.transform.SetParent(p.transform, false);
    p.gameplayCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
    p.playerGlobalHead = p.gameplayCamera.transform;
    p.thisPlayerModel = Point("Body", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
    p.thisPlayerModel.transform.SetParent(p.transform, false);
    var body = p.gameObject.AddComponent<BoxCollider>();
    body.center = new Vector3(0f, 1f, 0f);
    body.size = new Vector3(0.8f, 2f, 0.8f);
    body.isTrigger = true;
    return p;
}).ToArray();
round.gameStats.allPlayerStats = round.allPlayerScripts.Select(_ => new PlayerStats()).ToArray();
network.localPlayerController = round.allPlayerScripts[0];
var items = AssetBundle.LoadFromFile(Path.Combine(here, "hostassets"))!;
round.playerBloodPrefab = items.LoadAsset<GameObject>("PlayerBlood");
round.playerRagdolls.Add(items.LoadAsset<GameObject>("PlayerRagdoll"));
round.allItemsList.itemsList.AddRange(new[] { "Flashlight", "Shovel", "ClownHorn", "LargeAxle" }.Select(n => items.LoadAsset<Item>(n)!));
var flashlight = UnityEngine.Object.Instantiate(items.LoadAsset<Item>("Flashlight")!.spawnPrefab).GetComponent<FlashlightItem>();
flashlight.NetworkObject.Spawn();
flashlight.transform.SetParent(round.allPlayerScripts[0].transform, false);
flashlight.playerHeldBy = round.allPlayerScripts[0];
flashlight.isHeld = true;
flashlight.SwitchFlashlight(true);
round.allPlayerScripts[0].currentlyHeldObjectServer = flashlight;
for (int i = 0; i < 3; i++)
    UnityEngine.Object.Instantiate(items.LoadAsset<Item>("LargeAxle")!.spawnPrefab, new Vector3(-20f + 20f * i, F, 5f), Quaternion.identity, rm.spawnedScrapContainer)
        .GetComponent<Unity.Netcode.NetworkObject>().Spawn();
UnityEngine.Object.FindObjectOfType<Terminal>().groupCredits = 60;

// ---- the load, as BepInEx does it ----
Chainloader.Load(Opt("config", Path.Combine(Directory.GetCurrentDirectory(), "config")),
    typeof(LethalLib.Plugin).Assembly.Location, typeof(HungToDry.HungToDryAPI).Assembly.Location,
    Path.Combine(plugins, "TrueTerrorInside.dll"));
Engine.Tick(0.05f);
Console.WriteLine("Registered with LethalLib: " + string.Join(", ", LethalLib.Modules.Enemies.spawnableEnemies.Select(e =>
    e.enemy.enemyName + " (" + string.Join(" ", e.levelRarities.Where(r => r.Value > 0).Select(r => r.Key.ToString().Replace("Level", "") + "=" + r.Value)) + ")")));
Console.WriteLine($"Network prefabs: {LethalLib.Modules.NetworkPrefabs.Registered.Count}");

// ---- in orbit for a few seconds, then landing ----
Engine.Run(4f);
Console.WriteLine($"In orbit: group credits {UnityEngine.Object.FindObjectOfType<Terminal>().groupCredits}; in the ship: " +
    string.Join(", ", UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(g => g.isInShipRoom).Select(g => g.itemProperties.itemName)));
var level = new SelectableLevel { PlanetName = Opt("moon", "41 Experimentation") };
rm.currentLevel = level;
round.inShipPhase = false;
round.shipHasLanded = true;
TimeOfDay.Instance.normalizedTimeOfDay = (float.Parse(Opt("hour", "7.8"), System.Globalization.CultureInfo.InvariantCulture) - 6f) / 18f;
Engine.Tick(0.05f);
Console.WriteLine($"Landed on {level.PlanetName}; enemies here: " + string.Join(", ", level.Enemies.Select(e => e.enemyType.enemyName + " " + e.rarity)));
foreach (var name in Opt("creatures", "").Split(',', StringSplitOptions.RemoveEmptyEntries))
{
    if (!TrueTerrorInside.Plugin.Types.TryGetValue(name, out var type)) { Console.WriteLine("No creature " + name); continue; }
    var vent = rm.allEnemyVents[rm.SpawnedEnemies.Count % rm.allEnemyVents.Length];
    rm.SpawnEnemyGameObject(vent.floorNode.position, 0f, -1, type);
}

// Players that the HungToDry mod keeps wrapped, by index.
foreach (var i in Opt("wrapped", "").Split(',', StringSplitOptions.RemoveEmptyEntries))
    HungToDry.HungToDryAPI.SetWrapped(round.allPlayerScripts[int.Parse(i)], true);

// ---- frames: one game minute per second; key times count from the landing ----
var announced = new HashSet<(EnemyVent, float)>();
string KeyName(string part) => part == "shift" ? "leftShift" : part == "alt" ? "leftAlt" : part.Length == 1 ? "digit" + part : part;
for (float now = 0f; now < seconds - 0.025f; now += 0.05f)
{
    var pressed = keys.Where(k => k.at <= now + 0.025f && k.at > now - 0.025f).ToList();
    foreach (var part in pressed.SelectMany(k => k.key.Split('+'))) Keyboard.current[KeyName(part)].Set(true);
    foreach (var p in round.allPlayerScripts.Where(p => !p.isPlayerDead && p.isInsideFactory && p.inAnimationWithEnemy == null && !p.disableMoveInput)) Act(p, now);
    // A stun grenade that Player0 sets off stuns each creature within 10 m of it for 5 s.
    if (Mathf.Abs(now - stunAt) < 0.025f)
        foreach (var e in rm.SpawnedEnemies.Where(e => e && Vector3.Distance(e.transform.position, round.allPlayerScripts[0].transform.position) < 10f))
        {
            Console.WriteLine($"[{now:0.0}s] Player0's stun grenade stuns {e.enemyType.enemyName}#{e.thisEnemyIndex}");
            e.SetEnemyStunned(true, 5f, round.allPlayerScripts[0]);
        }
    Engine.Tick(0.05f);
    foreach (var part in pressed.SelectMany(k => k.key.Split('+'))) Keyboard.current[KeyName(part)].Set(false);
    TimeOfDay.Instance.normalizedTimeOfDay += 0.05f / (18f * 60f);
    foreach (var v in rm.allEnemyVents.Where(v => v.occupied && announced.Add((v, v.spawnTime))))
        Console.WriteLine($"[{now + 0.05f:0.0}s] the round put a {v.enemyType.enemyName} in the vent at {v.transform.position}");
    if (Mathf.FloorToInt(now + 0.05f + 1e-3f) != Mathf.FloorToInt(now + 1e-3f))
        Console.WriteLine($"[{now + 0.05f:0}s] " + string.Join("; ", rm.SpawnedEnemies.Where(e => e).Select(e =>
            $"{e.enemyType.enemyName}#{e.thisEnemyIndex} state {e.currentBehaviourStateIndex}{(e.isEnemyDead ? " dead" : "")} at {e.transform.position}")
            .Concat(round.allPlayerScripts.Select(p => $"{p.playerUsername} {p.health} HP{(p.isPlayerDead ? " dead (" + p.causeOfDeath + ")" : "")} at {p.transform.position}"))
            .Concat(screen.color != Color.white ? new[] { "screen " + screen.color } : new string[0])));
}
round.inShipPhase = true;
round.shipHasLanded = false;
Engine.Run(1f);
Console.WriteLine("The ship left the moon and is in orbit.");
foreach (var p in round.allPlayerScripts)
    foreach (var note in round.gameStats.allPlayerStats[(int)p.playerClientId].playerNotes) Console.WriteLine($"{p.playerUsername} note: {note}");

// The players act in plain form: each faces the nearest living creature in its view and watches it,
// walks toward it at 2 m/s while more than 8 m away, and hits it once a second when within 2 m.
// Seeing none, it picks up loose scrap within 20 m, or walks between the AI nodes, a new one every 10 s.
void Act(PlayerControllerB p, float now)
{
    Vector3 eye = p.gameplayCamera.transform.position;
    // A creature shows while its body (its colliders) is there; one hidden in a vent does not.
    var seen = rm.SpawnedEnemies.Where(e => e && !e.isEnemyDead && e.GetComponentsInChildren<Collider>().Any(c => c.enabled)
            && Vector3.Angle(p.gameplayCamera.transform.forward, e.transform.position + Vector3.up * 1.2f - eye) < 50f && !Physics.Linecast(eye, e.transform.position + Vector3.up * 1.2f, round.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
        .OrderBy(e => Vector3.Distance(e.transform.position, p.transform.position)).FirstOrDefault();
    var nodes = GameObject.FindGameObjectsWithTag("AINode");
    // Scrap lying loose within 20 m is picked up: walked to, then held in the other hand.
    var scrap = seen != null ? null : UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
        .Where(g => g.itemProperties != null && g.itemProperties.isScrap && !g.isHeld && !g.isHeldByEnemy && g.fallTime >= 1f
            && Vector3.Distance(g.transform.position, p.transform.position) < 20f)
        .OrderBy(g => Vector3.Distance(g.transform.position, p.transform.position)).FirstOrDefault();
    if (scrap != null && Vector3.Distance(scrap.transform.position, p.transform.position) < 1f)
    {
        scrap.isHeld = true;
        scrap.playerHeldBy = p;
        scrap.parentObject = p.transform;
        Console.WriteLine($"[{now:0.0}s] {p.playerUsername} picks up the {scrap.itemProperties.itemName}");
        return;
    }
    Vector3 goal = seen != null ? seen.transform.position : scrap != null ? scrap.transform.position
        : nodes[((int)(now / 10f) + (int)p.playerClientId * 3) % nodes.Length].transform.position;
    Vector3 to = goal - p.transform.position;
    to.y = 0f;
    if (to.sqrMagnitude < 0.01f) return;
    p.transform.rotation = Quaternion.LookRotation(to.normalized);
    p.gameplayCamera.transform.LookAt(goal + Vector3.up * 1.2f);
    if (to.magnitude > (seen != null ? 8f : 0.5f)) p.transform.position += to.normalized * 2f * 0.05f;
    else if (seen != null && to.magnitude < 2f && Mathf.FloorToInt(now + 0.05f) != Mathf.FloorToInt(now)) seen.HitEnemy(1, p, true);
}
