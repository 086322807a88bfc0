/*
 * The plug-in's own settings (Plugin.Cfg). Creates the tunables file first, then binds the Pianist's
 * keys and the debug keys, and builds the five creature configs. As with the creatures, the
 * Pianist's Enabled and HP go into the plug-in's .cfg, and so do its global spawn settings (weights,
 * power, cap) and the debug keys; its other values go into the tunables file.
 */
namespace TrueTerrorInside.Configuration;

using BepInEx.Configuration;

/// <summary>
/// Each field holds the BepInEx ConfigEntry itself, not a copy of its value, so any code that reads
/// .Value gets the current setting, including one changed after this constructor ran.
/// </summary>
public class PluginConfig
{
    /// <summary>
    /// Bound in the plug-in's main .cfg, beside HP, SpawnWeightsPerMoon, PowerLevel and MaxAtOnce;
    /// every other Pianist float and bool goes to the tunables file.
    /// </summary>
    public ConfigEntry<bool> PianistEnabled;
    public ConfigEntry<int> Health, PowerLevel, MaxAtOnce;
    /// <summary>
    /// One comma-separated string of Moon=weight pairs; it is bound here but parsed elsewhere.
    /// </summary>
    public ConfigEntry<string> SpawnWeights;
    /// <summary>
    /// Bound through F into the tunables file. Distances are in metres and times in seconds. The
    /// defaults give a hold range of 2 to 5 s, and a stalk band from 10 m (MinPeekDistance) out to
    /// 30 m (StalkRange).
    /// </summary>
    public ConfigEntry<float> StalkRange, MinPeekDistance, KeepDistance, BackOffExtra, StalkWalkSpeed,
        PeekSettleSeconds, PeekHoldMinSeconds, PeekHoldMaxSeconds, FailedSpotMemorySeconds, EyeHeight,
        SeenViewAngle, NoteMaxDistance, NoteMinGapSeconds, NoteChancePerPeek;
    /// <summary>
    /// By the descriptions bound below, rage runs 0-100. With the defaults, a view-filling Pianist
    /// gains 20 per second, or 30 while the watcher approaches (x1.5). From 0 it reaches the first
    /// warning (50) after 2.5 s, and the build-up (75) after 3.75 s, or 2.5 s when approached.
    /// Unseen, it drains 2 per second, so 75 falls to 0 in 37.5 s.
    /// </summary>
    public ConfigEntry<float> RageBuildRate, ApproachBonus, RageDrainRate, ScreenCheckInterval,
        WarningThreshold1, WarningThreshold2, BuildUpAbortSeconds, RageJumpOnHit, DamageTakenMultiplier;
    /// <summary>
    /// Bound through B, so all three live in the tunables file, not in the main .cfg like
    /// PianistEnabled.
    /// </summary>
    public ConfigEntry<bool> HighRageTwitch, HitProvokes, CoilSandwich;
    /// <summary>
    /// With the defaults, the Pianist attempts this at most once per 90 s. It ends the attempt
    /// after 3 s of the player looking away, or after 20 s in all, and holds 4 m from the player.
    /// </summary>
    public ConfigEntry<float> CoilSandwichCooldown, CoilSandwichLookAwaySeconds, CoilSandwichMaxSeconds,
        CoilSandwichSearchRange, CoilSandwichStandOff, CoilSandwichWalkSpeed;
    public ConfigEntry<float> ScreamDuration, FearOnScream, FearOnKill, ChargeSpeed, ChargeMaxSeconds,
        ChargeDoorSpeedMultiplier, RageSearchSeconds, RageSearchSpeed, RageSightRange, RageViewAngle,
        RetreatSpeed, RetreatMaxSeconds, ResetCooldownSeconds;
    /// <summary>
    /// All debug entries sit in the main .cfg's Debug section, not in the tunables file.
    /// </summary>
    public ConfigEntry<bool> DebugLogging, DebugSpawnKeyEnabled, DebugTestItems, DebugNoNaturalSpawns;
    public ConfigEntry<float> HeartbeatSeconds;
    public ConfigEntry<string> DebugTestItemNames;
    public ConfigEntry<int> DebugCredits;
    /// <summary>
    /// Each creature's config binds its own entries against the main ConfigFile, not the tunables
    /// file.
    /// </summary>
    public WickConfig Wick;
    public CaregiverConfig Caregiver;
    public GrinnerConfig Grinner;
    public GutterWispConfig GutterWisp;
    public PratfallConfig Pratfall;

    public PluginConfig(ConfigFile cfg)
    {
        // Tunables.Create receives the main file and returns the second ConfigFile. F and B below
        // bind into that file, so both files have a "Pianist" section, each with its own keys.
        ConfigFile file = Tunables.Create(cfg);
        // F and B fix only the target file and the section. Because def is typed float or bool, an
        // int literal passed to F still becomes a float entry.
        ConfigEntry<float> F(string key, float def, string desc) => file.Bind("Pianist", key, def, desc);
        ConfigEntry<bool> B(string key, bool def, string desc) => file.Bind("Pianist", key, def, desc);

        // A ConfigFile.Bind default applies only when the key is missing from the file. Changing a
        // default here leaves any existing .cfg value in force.
        PianistEnabled = cfg.Bind("Pianist", "Enabled", true,
            "Register the Pianist so it can spawn. The host's setting decides whether it spawns in a lobby.");
        // The default 30 is an int literal, so Bind infers ConfigEntry<int>, matching the field.
        Health = cfg.Bind("Pianist", "HP", 30, "Hit points. The host's value is used.");
        SpawnWeights = cfg.Bind("Pianist", "SpawnWeightsPerMoon", SpawnRules.DefaultString("Pianist"),
            "Spawn weight per moon, Moon=weight, comma-separated; 0 = never there. Missing moons keep the coded default.");
        PowerLevel = cfg.Bind("Pianist", "PowerLevel", 3, "Power cost against the moon's indoor power budget.");
        MaxAtOnce = cfg.Bind("Pianist", "MaxAtOnce", 1, "Most Pianists inside at the same time (0 = no limit).");

        StalkRange = F("StalkRange", 30f, "Farthest distance (m) of its watch spots.");
        MinPeekDistance = F("MinPeekDistance", 10f, "Closest distance (m) it creeps to while stalking.");
        KeepDistance = F("KeepDistance", 10f, "A player walking toward it closer than this (m) makes it back off.");
        BackOffExtra = F("BackOffExtra", 8f, "How much farther (m) it backs off.");
        StalkWalkSpeed = F("StalkWalkSpeed", 4f, "Speed (m/s) between watch spots.");
        PeekSettleSeconds = F("PeekSettleSeconds", 0.5f, "Time (s) it settles at a spot before it peeks.");
        PeekHoldMinSeconds = F("PeekHoldMinSeconds", 2f, "Shortest time (s) it holds a peek.");
        PeekHoldMaxSeconds = F("PeekHoldMaxSeconds", 5f, "Longest time (s) it holds a peek.");
        FailedSpotMemorySeconds = F("FailedSpotMemorySeconds", 20f, "A failed watch spot is avoided for this long (s).");
        EyeHeight = F("EyeHeight", 2f, "Eye height (m) when the model has no head point.");
        SeenViewAngle = F("SeenViewAngle", 60f, "View angle (degrees) within which a player sees it.");
        NoteMaxDistance = F("NoteMaxDistance", 40f, "Distance (m) at which its piano notes fade out.");
        NoteMinGapSeconds = F("NoteMinGapSeconds", 15f, "Shortest time (s) between two piano notes.");
        NoteChancePerPeek = F("NoteChancePerPeek", 0.3f, "Chance (0-1) that a peek that finds its target plays a note.");
        RageBuildRate = F("RageBuildRate", 20f, "Rage per second while it fills a player's whole view.");
        ApproachBonus = F("ApproachBonus", 1.5f, "Rage gain multiplier while the watcher walks toward it.");
        RageDrainRate = F("RageDrainRate", 2f, "Rage lost per second while nobody sees it.");
        // The default 0.25 gives four screen checks per second on each client.
        ScreenCheckInterval = F("ScreenCheckInterval", 0.25f, "Seconds between each client's screen checks.");
        WarningThreshold1 = F("WarningThreshold1", 50f, "Rage (0-100) at which the first warning plays.");
        WarningThreshold2 = F("WarningThreshold2", 75f, "Rage (0-100) at which, while in sight, the build-up starts.");
        BuildUpAbortSeconds = F("BuildUpAbortSeconds", 3f, "The build-up stops after this long (s) unseen.");
        RageJumpOnHit = F("RageJumpOnHit", 25f, "Rage added when it is hit.");
        DamageTakenMultiplier = F("DamageTakenMultiplier", 1f, "Multiplier on the damage of each hit.");
        HitProvokes = B("HitProvokes", true, "A hit while it stalks enrages it.");
        HighRageTwitch = B("HighRageTwitch", true, "It twitches while its rage is above the second threshold.");
        CoilSandwich = B("CoilSandwich", true, "It slips between a player and a coil-head that player is staring at.");
        CoilSandwichCooldown = F("CoilSandwichCooldown", 90f, "Seconds before it tries that again.");
        CoilSandwichLookAwaySeconds = F("CoilSandwichLookAwaySeconds", 3f, "It gives up after the player looks away this long (s).");
        CoilSandwichMaxSeconds = F("CoilSandwichMaxSeconds", 20f, "Longest time (s) it keeps it up.");
        CoilSandwichSearchRange = F("CoilSandwichSearchRange", 25f, "Range (m) in which it looks for a staring player.");
        CoilSandwichStandOff = F("CoilSandwichStandOff", 4f, "Distance (m) it keeps from the player meanwhile.");
        CoilSandwichWalkSpeed = F("CoilSandwichWalkSpeed", 3f, "Speed (m/s) while it slips in.");
        // 0 means the scream lasts as long as its audio clip, so a positive value overrides that
        // length.
        ScreamDuration = F("ScreamDuration", 0f, "Length (s) of the scream before the charge; 0 = the clip's length.");
        // 0 turns the fear jump off. Values above 0 are fear levels from 0 to 1.
        FearOnScream = F("FearOnScream", 1f, "Fear level (0-1, 0 = off) for players who hear the scream.");
        FearOnKill = F("FearOnKill", 0.9f, "Fear level (0-1, 0 = off) for players who see it kill someone (line of sight within 30 m).");
        ChargeSpeed = F("ChargeSpeed", 11f, "Speed (m/s) of the charge. Player sprint is about 10.35.");
        ChargeMaxSeconds = F("ChargeMaxSeconds", 20f, "Longest charge (s).");
        ChargeDoorSpeedMultiplier = F("ChargeDoorSpeedMultiplier", 3f, "Door opening speed multiplier while charging or retreating.");
        RageSearchSeconds = F("RageSearchSeconds", 10f, "It searches this long (s) for its charge target before it calms down.");
        RageSearchSpeed = F("RageSearchSpeed", 7f, "Speed (m/s) while searching.");
        RageSightRange = F("RageSightRange", 40f, "Range (m) in which it sees its charge target.");
        RageViewAngle = F("RageViewAngle", 120f, "View angle (degrees) while enraged.");
        RetreatSpeed = F("RetreatSpeed", 8f, "Speed (m/s) of its retreat after a kill.");
        RetreatMaxSeconds = F("RetreatMaxSeconds", 10f, "Longest retreat (s).");
        ResetCooldownSeconds = F("ResetCooldownSeconds", 15f, "Calm time (s) before it stalks again.");

        DebugLogging = cfg.Bind("Debug", "DebugLogging", false, "Write what the creatures do to the log.");
        // The default 10 gives one status line per creature every 10 s, but only while
        // DebugLogging is on. 0 turns the line off.
        HeartbeatSeconds = cfg.Bind("Debug", "HeartbeatSeconds", 10f, "With DebugLogging, a status line per creature this often (s); 0 = off.");
        DebugSpawnKeyEnabled = cfg.Bind("Debug", "DebugSpawnKeyEnabled", false, "Host debug keys (F6 spawns a Pratfall, Shift+F6 lists the keys).");
        DebugTestItems = cfg.Bind("Debug", "DebugTestItems", false, "Give the host the items in DebugTestItemNames in the ship while in orbit.");
        // The default "Flashlight,Shovel" gives one of each item. An entry like "Shovel*3" asks
        // for three.
        DebugTestItemNames = cfg.Bind("Debug", "DebugTestItemNames", "Flashlight,Shovel",
            "Comma-separated item names, each \"Name\" or \"Name*count\".");
        DebugNoNaturalSpawns = cfg.Bind("Debug", "DebugNoNaturalSpawns", false, "No natural enemy spawns; only the debug keys spawn monsters.");
        // The value is applied once on load. The default 0 leaves the credits untouched.
        DebugCredits = cfg.Bind("Debug", "DebugCredits", 0, "Set the host's group credits to this once on load; 0 = off.");

        // These configs are built after every Pianist entry is bound, and each is kept in its own
        // field for the creature code to reach through Plugin.Cfg.
        Wick = new WickConfig(cfg);
        Caregiver = new CaregiverConfig(cfg);
        Grinner = new GrinnerConfig(cfg);
        GutterWisp = new GutterWispConfig(cfg);
        Pratfall = new PratfallConfig(cfg);
    }
}
