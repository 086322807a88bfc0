/*
 * Defines the adjustable values for five indoor creatures as BepInEx config entries, with one
 * section per creature name. Tunables.Create builds a temporary ConfigFile and stores it in a
 * static field. Every CreatureConfig constructor copies that field before binding anything, so
 * Create has to run before any creature config is constructed. The base constructor binds the
 * shared keys, and each subclass then binds its own keys through the F, B and S helpers in the
 * same section.
 */
namespace TrueTerrorInside.Configuration;

using BepInEx.Configuration;
using System;
using System.IO;

/// <summary>
/// Holds the separate config file that the creature tunables are bound to.
/// Enabled and HP are bound to the config passed to each creature; all other values go into this file.
/// </summary>
public static class Tunables
{
    /// <summary>
    /// Starts as null and is replaced on each Create call; a creature config built earlier keeps
    /// the file it copied, not the new one.
    /// </summary>
    public static ConfigFile File;

    /// <summary>
    /// Builds the file in the system temp folder. Its name ends in a new GUID in "N" format (32 hex
    /// digits, no dashes), so no file from an earlier run is found and every entry bound here
    /// starts at its coded default. Passing false as the second argument skips saving when the file
    /// is created, and SaveOnConfigSet = false stops writes when a value changes. Returns the same
    /// object it stores in File.
    /// </summary>
    public static ConfigFile Create(ConfigFile real)
    {
        // Always fresh: a new temporary file name on every start.
        File = new(Path.Combine(Path.GetTempPath(), "TrueTerrorInside-fixed-" + Guid.NewGuid().ToString("N") + ".cfg"), false)
        { SaveOnConfigSet = false };
        return File;
    }
}

// One section per creature, named after it.

public class CreatureConfig
{
    /// <summary>
    /// Section name for every entry of this creature, reused by the F, B and S helpers.
    /// </summary>
    public readonly string Name;
    /// <summary>
    /// Copied once from Tunables.File, so every entry of this creature lands in the same temporary
    /// file even if Create runs again later.
    /// </summary>
    protected readonly ConfigFile File;
    /// <summary>
    /// Unlike the fields below, Enabled and HP are bound to the cfg passed in, not to the temporary
    /// file.
    /// </summary>
    public ConfigEntry<bool> Enabled;
    public ConfigEntry<int> HP;
    public ConfigEntry<int> PowerLevel;
    public ConfigEntry<int> MaxAtOnce;
    public ConfigEntry<string> SpawnWeights;
    public ConfigEntry<float> WalkSpeed, RunSpeed;
    public ConfigEntry<float> FearOnKill;

    /// <summary>
    /// hp, power, walk and run become the defaults of HP, PowerLevel, WalkSpeed and RunSpeed.
    /// vanillaHp only appears inside the HP description text. For example, GrinnerConfig passes 200
    /// and 20, so HP defaults to 200 and its description suggests 20.
    /// </summary>
    public CreatureConfig(ConfigFile cfg, string name, int hp, int vanillaHp, int power, float walk, float run)
    {
        Name = name;
        // Must be set before the File.Bind calls below and before any subclass body runs. If
        // Tunables.Create has not been called, File is null and the first File.Bind throws a
        // NullReferenceException.
        File = Tunables.File;
        Enabled = cfg.Bind(name, "Enabled", true,
            $"Register the {name} so it can spawn. The host's setting decides whether it spawns in a lobby.");
        HP = cfg.Bind(name, "HP", hp,
            $"Hit points (design value {hp}, balanced for runs with gun/weapon mods). " +
            $"Suggested for vanilla play or runs without weapon mods: {vanillaHp} (a vanilla shovel hit does 1 damage). The host's value is used.");
        // The default text comes from SpawnRules.DefaultString for this creature's name.
        SpawnWeights = File.Bind(name, "SpawnWeightsPerMoon", SpawnRules.DefaultString(name),
            "Spawn weight per moon, Moon=weight, comma-separated (Experimentation, Assurance, Vow, Offense, March, Adamance, Rend, " +
            "Dine, Titan, Artifice, Embrion, Modded). Weights are relative to the vanilla inside monsters (mostly 10-100); 0 = never there. " +
            "Missing moons keep the coded default.");
        PowerLevel = File.Bind(name, "PowerLevel", power, "Power cost against the moon's indoor power budget.");
        // The pattern matches exact name strings. Caregiver, GutterWisp and Pratfall default to 1,
        // while Wick and Grinner default to 0. A creature with any other name also gets 0 unless
        // its name is added to this pattern.
        MaxAtOnce = File.Bind(name, "MaxAtOnce", name is "Caregiver" or "GutterWisp" or "Pratfall" ? 1 : 0,
            $"Most {name}s inside at the same time (0 = no limit). There is no per-day limit.");
        WalkSpeed = File.Bind(name, "WalkSpeed", walk,
            "Movement speed (m/s) while calm / roaming. Player walk = 4.6.");
        RunSpeed = File.Bind(name, "RunSpeed", run,
            "Movement speed (m/s) while hunting / enraged. Player sprint is about 10.35.");
        // No constructor parameter feeds this, so every creature starts at the same 0.9.
        FearOnKill = File.Bind(name, "FearOnKill", 0.9f,
            "Fear level (0-1, 0 = off) for players who see it kill someone (line of sight within 30 m).");
    }

    /// <summary>
    /// These helpers bind into this creature's section of the temporary file. There is no int
    /// helper, which is why CaregiverConfig binds its int key with File.Bind directly.
    /// </summary>
    protected ConfigEntry<float> F(string key, float def, string desc) => File.Bind(Name, key, def, desc);
    protected ConfigEntry<bool> B(string key, bool def, string desc) => File.Bind(Name, key, def, desc);
    protected ConfigEntry<string> S(string key, string def, string desc) => File.Bind(Name, key, def, desc);
}

/// <summary>
/// Wick's extra keys, all stored in the temporary file under the "Wick" section.
/// </summary>
public class WickConfig : CreatureConfig
{
    public ConfigEntry<float> TriggerRange, CloseTriggerRange, BeamAngle, FlySpeed,
        SearchSeconds, CalmSeconds, KillRange, CeilingMaxHeight, FlyHeight, FearOnTrigger;
    public ConfigEntry<float> LightFlickerRadius;
    public ConfigEntry<bool> CountPocketedLights, CeilingCrawl, CeilingStalk;
    public ConfigEntry<float> StalkSpeed, StalkTakeOffDistance, StalkMaxSeconds;
    public ConfigEntry<string> LightItems;

    /// <summary>
    /// Defaults: 40 HP (6 suggested in the text), power 2, walk 2.2 m/s, run 9 m/s. The run default
    /// matches the FlySpeed default below.
    /// </summary>
    public WickConfig(ConfigFile cfg) : base(cfg, "Wick", 40, 6, 2, 2.2f, 9f)
    {
        TriggerRange = F("TriggerRange", 20f,
            "A lit flashlight pointed at or near it within this range (m), in line of sight, sets it off.");
        // The 8 m default sits inside the 20 m TriggerRange default, so the two ranges nest
        // instead of overlapping.
        CloseTriggerRange = F("CloseTriggerRange", 8f,
            "Any lit flashlight within this range (m) in line of sight sets it off, wherever it points.");
        BeamAngle = F("BeamAngle", 30f,
            "How close (degrees) to it a beam must point to count as pointed at it.");
        FlySpeed = F("FlySpeed", 9f,
            "Flight speed (m/s) while hunting. Player sprint is about 10.35.");
        SearchSeconds = F("SearchSeconds", 6f,
            "After its target's light goes out it searches the last spot for this long (s).");
        CalmSeconds = F("CalmSeconds", 15f,
            "With no lit flashlight in sight for this long (s) it calms down and goes back to the ceiling.");
        KillRange = F("KillRange", 1.4f,
            "Distance (m) at which it wraps its target.");
        // Paired with CeilingMaxHeight, which sets the highest ceiling for this crawl, 6 m by
        // default.
        CeilingCrawl = B("CeilingCrawl", true,
            "While calm it crawls along the ceiling (the body still walks the floor navmesh; the model is drawn on the ceiling above it).");
        CeilingMaxHeight = F("CeilingMaxHeight", 6f,
            "Highest ceiling (m) it climbs to. Higher rooms: it crawls on the floor.");
        FlyHeight = F("FlyHeight", 1.3f,
            "Average height (m) of the model above the floor while flying.");
        CountPocketedLights = B("CountPocketedLights", true,
            "A lit flashlight in a player's pocket (the helmet light) counts as a light.");
        // Stored as one comma-separated string rather than a list, so the names have to be split
        // wherever the value is read.
        LightItems = S("LightItems", "Flashlight,Pro-flashlight",
            "Comma-separated item names that count as lights (any FlashlightItem with one of these names). " +
            "Add 'Laser pointer' or modded lights here.");
        LightFlickerRadius = F("LightFlickerRadius", 7f,
            "Ceiling lights within this range (m) of it flicker and pop while it flies (effect only).");
        CeilingStalk = B("CeilingStalk", true,
            "When a light sets it off while it is on the ceiling, it first crawls along the ceiling toward that player " +
            "and only snaps its wings and flies at them once close.");
        // With the defaults, 3.2 m/s for at most 15 s (StalkMaxSeconds) covers up to 48 m before a
        // forced take-off at the latest.
        StalkSpeed = F("StalkSpeed", 3.2f,
            "Ceiling crawl speed (m/s) while stalking toward a light.");
        StalkTakeOffDistance = F("StalkTakeOffDistance", 5f,
            "While stalking on the ceiling it takes off at this distance (m) from its target.");
        StalkMaxSeconds = F("StalkMaxSeconds", 15f,
            "It takes off anyway after stalking this long (s), or as soon as the ceiling ends.");
        FearOnTrigger = F("FearOnTrigger", 0.8f,
            "Fear level (0-1, 0 = off) for players within 25 m who see it snap its wings and take off.");
    }
}

/// <summary>
/// Caregiver's extra keys. It is the only subclass that binds an int key of its own.
/// </summary>
public class CaregiverConfig : CreatureConfig
{
    public ConfigEntry<int> SenseHP;
    public ConfigEntry<float> FollowSpeed, SenseAreaRadius, SenseAreaRefresh, HugRange,
        FearOnPoorThing, FearOnScream;
    public ConfigEntry<bool> TargetNearest;

    /// <summary>
    /// Defaults: 60 HP (8 suggested in the text), power 2, walk 1.6 m/s, run 4.6 m/s. The run
    /// default equals the player walk speed quoted in the WalkSpeed description.
    /// </summary>
    public CaregiverConfig(ConfigFile cfg) : base(cfg, "Caregiver", 60, 8, 2, 1.6f, 4.6f)
    {
        // Bound with File.Bind directly because the helpers cover only float, bool and string.
        // Name is used so this lands in the same "Caregiver" section as the other keys.
        SenseHP = File.Bind(Name, "SenseHP", 50,
            "She senses any living player inside the building below this HP and hunts them.");
        TargetNearest = B("TargetNearest", false,
            "With several hurt players: false = the lowest HP, true = the nearest.");
        // The 3.2 default lies between this creature's walk default of 1.6 and its run default of
        // 4.6.
        FollowSpeed = F("FollowSpeed", 3.2f,
            "Speed (m/s) while following a hurt player she can see. Below player walking speed (4.6) on purpose.");
        // Works with SenseAreaRefresh. With the defaults, the rough point is redrawn every 30 s
        // within 20 m of the target.
        SenseAreaRadius = F("SenseAreaRadius", 20f,
            "She only knows a rough area: a random point within this range (m) of the target.");
        SenseAreaRefresh = F("SenseAreaRefresh", 30f,
            "How often (s) the rough area is refreshed while she cannot see the target.");
        HugRange = F("HugRange", 1.6f,
            "Distance (m) at which she catches her target.");
        FearOnPoorThing = F("FearOnPoorThing", 0.8f,
            "Fear level (0-1, 0 = off) for players within 20 m who see her catch someone and say 'you poor thing'.");
        FearOnScream = F("FearOnScream", 0.75f,
            "Fear level (0-1, 0 = off) for players within 30 m when she is hurt and screams into her rampage.");
    }
}

/// <summary>
/// Grinner's extra keys, declared as one float list and bound in the constructor below.
/// </summary>
public class GrinnerConfig : CreatureConfig
{
    public ConfigEntry<float> SightRange, LoseTargetSeconds, ChargeSpeed, ChargeMaxSeconds,
        ChargeMinDistance, ChargeMaxDistance, ChargeCooldown, ChargeTurnSpeed, ChargeDamage,
        StunSeconds, SlamRange, SlamRadius, SlamDamage, SlamCooldown,
        DevourRange, DevourStillSeconds, DevourSeconds,
        RescueHits, RescueHealthLeft, FaceTouchRange, DevourCooldown, MouthDamageMultiplier,
        DoorSpeedMultiplier, FearOnSight, FearOnSightCooldown, FearOnRoar, CameraShakeRange;

    /// <summary>
    /// Defaults: 200 HP (20 suggested in the text), power 4, walk 3.5 m/s, run 6.5 m/s. It has the
    /// highest HP and power defaults of the five creatures.
    /// </summary>
    public GrinnerConfig(ConfigFile cfg) : base(cfg, "Grinner", 200, 20, 4, 3.5f, 6.5f)
    {
        SightRange = F("SightRange", 30f, "Range (m) at which it spots players in line of sight.");
        LoseTargetSeconds = F("LoseTargetSeconds", 12f, "It gives up a hunt after this long (s) without seeing its target.");
        ChargeSpeed = F("ChargeSpeed", 15f, "Charge speed (m/s). The Thumper charges at about 18.");
        ChargeMaxSeconds = F("ChargeMaxSeconds", 3f, "Longest charge (s).");
        // Together with ChargeMaxDistance this gives a 7 to 28 m charge window by default. At 15
        // m/s for at most 3 s, a charge can cover 45 m, which is more than the 28 m upper bound.
        ChargeMinDistance = F("ChargeMinDistance", 7f, "It only charges targets at least this far (m) away, in a clear straight line.");
        ChargeMaxDistance = F("ChargeMaxDistance", 28f, "It only charges targets at most this far (m) away.");
        ChargeCooldown = F("ChargeCooldown", 6f, "Seconds between charges.");
        ChargeTurnSpeed = F("ChargeTurnSpeed", 45f, "Turn speed (degrees/s) while charging: slow, so you can side-step.");
        // The default of 40 is higher than the 35 of SlamDamage below.
        ChargeDamage = F("ChargeDamage", 40f, "Damage of a charge hit (plus knockback). Never kills from full health.");
        StunSeconds = F("StunSeconds", 3.5f, "Stunned this long (s) after charging into a wall: the window to shoot.");
        SlamRange = F("SlamRange", 5f, "It rears up and slams when a player is this close (m).");
        SlamRadius = F("SlamRadius", 6f, "Radius (m) of the slam shockwave.");
        SlamDamage = F("SlamDamage", 35f, "Damage of the slam shockwave to everyone in range (plus knockdown). Never kills from full health.");
        SlamCooldown = F("SlamCooldown", 7f, "Seconds between slams.");
        FaceTouchRange = F("FaceTouchRange", 1.3f, "Its face touching a player (mouth to any part of their body, m) makes it eat them, moving or not.");
        // A hit count stored as a float entry, because the shared field list is float-typed.
        RescueHits = F("RescueHits", 3f, "Hits (any weapon, any player) before the swallow that make it drop the victim alive.");
        RescueHealthLeft = F("RescueHealthLeft", 20f, "A rescued victim is left with at most this much HP.");
        DevourRange = F("DevourRange", 6.5f, "A player who stands still within this range (m) gets eaten.");
        DevourStillSeconds = F("DevourStillSeconds", 3f, "How long (s) a player must stand still in range before it grabs them.");
        DevourSeconds = F("DevourSeconds", 5f, "Length (s) of the slow devour; instant death at the end.");
        DevourCooldown = F("DevourCooldown", 15f, "Seconds before it can devour again after a rescue.");
        // With the default of 2, damage doubles while the mouth is open. For example, a 1-damage
        // shovel hit becomes 2.
        MouthDamageMultiplier = F("MouthDamageMultiplier", 2f, "Damage multiplier while its mouth is open (roar and devour): the weak point.");
        DoorSpeedMultiplier = F("DoorSpeedMultiplier", 8f, "Door speed multiplier while hunting: it bursts through doors instead of waiting.");
        // Works with FearOnSightCooldown, which defaults to 30 s between repeats.
        FearOnSight = F("FearOnSight", 0.6f, "Fear level (0-1, 0 = off) the first time a player sees it (then once per cooldown).");
        FearOnSightCooldown = F("FearOnSightCooldown", 30f, "Seconds before seeing it again causes fear again.");
        FearOnRoar = F("FearOnRoar", 0.85f, "Fear level (0-1, 0 = off) for players within 35 m when it roars.");
        CameraShakeRange = F("CameraShakeRange", 12f, "Its running footsteps shake the camera of players this close (m).");
    }
}

/// <summary>
/// GutterWisp's extra keys, all floats, in the "GutterWisp" section.
/// </summary>
public class GutterWispConfig : CreatureConfig
{
    public ConfigEntry<float> FleeSpeed, LungeSpeed, LungeSeconds, GrabRange,
        SeenRange, ScrapSearchRange, BaitWaitSeconds, AmbushRange, BreathRange,
        DrainToHP, DragSeconds, ShredSeconds, ExitVentMinDistance, VulnerableSeconds, HideAfterSeconds,
        FearOnScreech, FearOnBurst;

    /// <summary>
    /// Defaults: 7 HP (3 suggested in the text), power 2, walk 5 m/s, run 12 m/s. The lowest HP
    /// default of the five creatures.
    /// </summary>
    public GutterWispConfig(ConfigFile cfg) : base(cfg, "GutterWisp", 7, 3, 2, 5f, 12f)
    {
        FleeSpeed = F("FleeSpeed", 16f, "Speed (m/s) when it screeches and flees after being seen collecting. Player sprint is about 10.35.");
        LungeSpeed = F("LungeSpeed", 17f, "Speed (m/s) of the lunge out of the vent at whoever took the bait.");
        // With LungeSpeed at 17 m/s, a 2.2 s lunge spans about 37 m before it gives up.
        LungeSeconds = F("LungeSeconds", 2.2f, "The lunge gives up (a miss: it is vulnerable, then retreats) after this long (s).");
        GrabRange = F("GrabRange", 1.9f, "Distance (m) at which the lunge grabs its victim.");
        SeenRange = F("SeenRange", 22f, "A player looking at it within this range (m) while it collects scrap makes it drop the scrap, screech and flee.");
        ScrapSearchRange = F("ScrapSearchRange", 60f, "It looks for loose scrap within this range (m).");
        BaitWaitSeconds = F("BaitWaitSeconds", 240f, "If nobody takes the bait for this long (s) it leaves the vent and baits another one.");
        AmbushRange = F("AmbushRange", 14f, "Whoever picks up the bait within this range (m) of its vent gets ambushed.");
        BreathRange = F("BreathRange", 9f, "Faint breathing comes from its vent while a player is within this range (m).");
        // Example with the default of 20: a victim at 45 HP is dragged and left at 20, while a
        // victim at 20 or 15 HP is shredded.
        DrainToHP = F("DrainToHP", 20f, "A victim above this HP is dragged through the vents and spat out elsewhere at exactly this HP; at or below it they are shredded.");
        DragSeconds = F("DragSeconds", 5f, "How long (s) the victim spends in the vents (screen dark) before being spat out.");
        ShredSeconds = F("ShredSeconds", 0.92f, "Unused since 2026-12-13: the shred is timed to its clip (GutterWispAI.Sync.ShredKill).");
        // The 30 m default is half of the 60 m ScrapSearchRange default.
        ExitVentMinDistance = F("ExitVentMinDistance", 30f, "The exit vent is at least this far (m) from the entry vent when the building allows it.");
        VulnerableSeconds = F("VulnerableSeconds", 2.5f, "After a miss or a hit while exposed it reels this long (s) before retreating into a vent.");
        HideAfterSeconds = F("HideAfterSeconds", 20f, "After fleeing or retreating into a vent it stays hidden this long (s) before collecting again.");
        FearOnScreech = F("FearOnScreech", 1f, "Fear level (0-1, 0 = off) for players within 30 m when it screeches and flees.");
        FearOnBurst = F("FearOnBurst", 0.9f, "Fear level (0-1, 0 = off) for players within 20 m who see it burst out of the vent.");
    }
}

/// <summary>
/// Pratfall's extra keys: a long float list plus one string list of taunts.
/// </summary>
public class PratfallConfig : CreatureConfig
{
    public ConfigEntry<float> MeterFillSeconds, MeterExitMult, MeterFullInvMult, MeterAloneMult,
        TauntMinGap, TauntMaxGap, TripKillChance, RushSpeed, RushBreakDamage, RushMaxSeconds, RushStartMin, RushStartMax,
        StabGapSeconds, TripLieSeconds, WireTimeout, KillTripTimeout,
        EggDamageMin, EggDamageMax, EggKnockback, FleeSeconds, HornSearchRange, ZallavoChance, SeenRange,
        FearOnUnfold, FearOnBalloon, FearOnStandOver, FearOnBehindFriend;
    public ConfigEntry<string> Taunts;

    /// <summary>
    /// Defaults: 20 HP (4 suggested in the text), power 2, walk 3.2 m/s, run 8.5 m/s.
    /// </summary>
    public PratfallConfig(ConfigFile cfg) : base(cfg, "Pratfall", 20, 4, 2, 3.2f, 8.5f)
    {
        // The three multipliers below scale this rate. At 1.8 times (MeterExitMult), the 300 s
        // average shrinks to about 167 s for a target heading out.
        MeterFillSeconds = F("MeterFillSeconds", 300f, "Average time (s) of toying with a target before its hidden kill meter is full (it rises at a random rate).");
        MeterExitMult = F("MeterExitMult", 1.8f, "Kill meter rises this many times faster while the target heads for the exit.");
        MeterFullInvMult = F("MeterFullInvMult", 1.5f, "Kill meter rises this many times faster while the target's inventory is full.");
        MeterAloneMult = F("MeterAloneMult", 1.5f, "Kill meter rises this many times faster while the target is alone (nobody within 20 m).");
        // Together with TauntMaxGap, this gives a 32 to 85 s band by default. Keeping the minimum
        // below the maximum is left to whoever edits the file.
        TauntMinGap = F("TauntMinGap", 32f, "Shortest gap (s) between two taunts.");
        TauntMaxGap = F("TauntMaxGap", 85f, "Longest gap (s) between two taunts.");
        // One comma-separated string. The default lists all nine taunt names from its description.
        Taunts = S("Taunts", "trip,friend,footsteps,applause,closer,flashlight,balloon,laugh,horn",
            "Taunts it may use (trip, friend, footsteps, applause, closer, flashlight, balloon, laugh, horn).");
        // At the default of 0.5, a new target is equally likely to get the trip kill or the rush
        // kill.
        TripKillChance = F("TripKillChance", 0.5f, "Chance (0-1) that a new target gets the trip kill; otherwise the rush kill.");
        RushSpeed = F("RushSpeed", 21f, "Speed (m/s) of the rush kill charge. Player sprint is about 10.35.");
        RushBreakDamage = F("RushBreakDamage", 5f, "Damage taken during a rush that makes it break off and flee.");
        RushMaxSeconds = F("RushMaxSeconds", 7f, "A rush that has not reached its target after this long (s) is called off.");
        // Together with RushStartMax, rushes start from 12 to 30 m away by default. At 21 m/s, 30
        // m takes about 1.4 s, well inside the 7 s RushMaxSeconds.
        RushStartMin = F("RushStartMin", 12f, "Nearest distance (m) to the target it starts a rush from.");
        RushStartMax = F("RushStartMax", 30f, "Farthest distance (m) to the target it starts a rush from.");
        StabGapSeconds = F("StabGapSeconds", 1.5f, "Seconds between the first and the second eye in the trip kill.");
        TripLieSeconds = F("TripLieSeconds", 2.4f, "How long (s) a tripped target lies on the floor before getting up (taunt).");
        WireTimeout = F("WireTimeout", 15f, "A taunt trip wire the target does not walk into within this long (s) is taken down.");
        KillTripTimeout = F("KillTripTimeout", 30f, "The kill wire is taken down after this long (s) if the target avoids it; after two misses it rushes instead.");
        // A min/max pair, 5 to 10 by default. The description states that the explosion is not
        // fatal.
        EggDamageMin = F("EggDamageMin", 5f, "Least damage of the Easter-egg explosion in the behind-your-friend taunt (never fatal).");
        EggDamageMax = F("EggDamageMax", 10f, "Most damage of the Easter-egg explosion (never fatal).");
        EggKnockback = F("EggKnockback", 14f, "Knockback strength of the Easter-egg explosion.");
        // The 25 s default is longer than the 15 s WireTimeout default.
        FleeSeconds = F("FleeSeconds", 25f, "After being driven off it stays away this long (s) before stalking again.");
        HornSearchRange = F("HornSearchRange", 60f, "It looks for a Clown horn lying inside within this range (m).");
        ZallavoChance = F("ZallavoChance", 0.8f, "Chance (0-1) it picks the player named Zallavo065 when they are inside.");
        SeenRange = F("SeenRange", 30f, "A non-target looking at it within this range (m) makes it slip away out of sight.");
        FearOnUnfold = F("FearOnUnfold", 0.6f, "Fear level (0-1, 0 = off) for players who see the frill unfold.");
        FearOnBalloon = F("FearOnBalloon", 0.8f, "Fear level for the target when they turn round to it holding the needle and the balloon.");
        FearOnStandOver = F("FearOnStandOver", 0.7f, "Fear level for a tripped target who sees it standing over them.");
        FearOnBehindFriend = F("FearOnBehindFriend", 0.7f, "Fear level for the target when they see it standing behind a teammate (before the egg explodes).");
    }
}
