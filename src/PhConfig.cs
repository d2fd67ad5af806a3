/*
 * Declares the mod's settings as BepInEx config entries and gives each a section, default,
 * description and, for numbers, an accepted range. It also turns the comma-separated list settings
 * into lookup structures. Bind must run before anything reads these static fields, which stay null
 * until then. Bind ends by calling ParseLists and hooking every list setting's SettingChanged
 * event to it, so an edit made while the game runs rebuilds the predator table, the four item and
 * creature pattern sets and the biome chance map together. ParseLists then bumps ListVersion.
 * NoseOf and CarcassChance answer queries from those parsed structures only, never from the raw
 * strings.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace PredatorsHunt
{
    /// <summary>
    /// All settings, bound from the BepInEx config file. The parsed lists are
    /// rebuilt whenever one of the list settings changes.
    /// </summary>
    internal static class PhConfig
    {
        // ------------------------------------------------------------------ general
        internal static ConfigEntry<bool> Enabled;

        // ------------------------------------------------------------------ predators
        internal static ConfigEntry<string> Predators;
        /// <summary>
        /// Raw text only; ParseLists turns it into CarcassEaterSet, so code that matches creatures
        /// should read the set rather than this string.
        /// </summary>
        internal static ConfigEntry<string> CarcassEaters;
        internal static ConfigEntry<bool> MigrantsFollowScent;
        /// <summary>
        /// Bound to 0..1, so being unaware can only shorten a predator's sight, never lengthen it.
        /// </summary>
        internal static ConfigEntry<float> UnawareSightFactor;
        internal static ConfigEntry<bool> HearingGivesClue;

        // ------------------------------------------------------------------ scent
        internal static ConfigEntry<float> BaseScentRange;
        /// <summary>
        /// Bound 10..1000 while BaseScentRange is bound 1..200, so the base range on its own always
        /// fits under this cap at any accepted values.
        /// </summary>
        internal static ConfigEntry<float> MaxScentRange;
        internal static ConfigEntry<float> BodyScent;
        internal static ConfigEntry<float> RawFoodScent;
        internal static ConfigEntry<float> CookedFoodScent;
        internal static ConfigEntry<float> StackGrowth;
        internal static ConfigEntry<float> MaxStackFactor;
        /// <summary>
        /// These three item lists are kept as raw strings here; ParseLists copies each into its own
        /// PatternSet (RawFoodSet, NotRawFoodSet, ScentlessFoodSet).
        /// </summary>
        internal static ConfigEntry<string> RawFoodItems;
        internal static ConfigEntry<string> NotRawFood;
        internal static ConfigEntry<string> ScentlessFood;
        /// <summary>
        /// The description's example is 30 HP times the default 0.03, giving 0.9 scent, which is
        /// under the default MaxWoundBlood of 3.
        /// </summary>
        internal static ConfigEntry<float> BloodPerDamage;
        internal static ConfigEntry<float> MaxWoundBlood;
        internal static ConfigEntry<float> KillBlood;
        internal static ConfigEntry<float> BloodHalfLifeSeconds;
        internal static ConfigEntry<float> DroppedFoodScent;

        // ------------------------------------------------------------------ wind and rain
        internal static ConfigEntry<float> DownwindMultiplier;
        /// <summary>
        /// Downwind is bound 1..20 and upwind 0..1, so wind never shortens the downwind range and
        /// never lengthens the upwind one.
        /// </summary>
        internal static ConfigEntry<float> UpwindMultiplier;
        internal static ConfigEntry<float> WindConeSharpness;
        internal static ConfigEntry<float> FullEffectWindIntensity;
        /// <summary>
        /// Bound 0..1: rain can only shrink a scent's range, down to nothing at 0.
        /// </summary>
        internal static ConfigEntry<float> RainRangeMultiplier;
        internal static ConfigEntry<float> RainRampSeconds;

        // ------------------------------------------------------------------ trails
        internal static ConfigEntry<bool> EnableTrails;
        internal static ConfigEntry<float> TrailSpacing;
        internal static ConfigEntry<float> TrailStrength;
        internal static ConfigEntry<float> TrailHalfLifeSeconds;
        /// <summary>
        /// Bound 1..100, so rain never makes a trail fade slower than in dry weather.
        /// </summary>
        internal static ConfigEntry<float> RainTrailWashout;
        /// <summary>
        /// An int setting, so its range is built with AcceptableValueRange&lt;int&gt; directly
        /// instead of the float-only Range helper.
        /// </summary>
        internal static ConfigEntry<int> TrailMaxPoints;
        internal static ConfigEntry<float> TrailLookAhead;

        // ------------------------------------------------------------------ stored food
        internal static ConfigEntry<float> StoredFoodScent;
        internal static ConfigEntry<float> CacheMinHeight;
        internal static ConfigEntry<float> CacheClearRadius;
        internal static ConfigEntry<float> CacheLevelTolerance;
        internal static ConfigEntry<bool> CacheUseNavmesh;
        internal static ConfigEntry<float> CacheRecheckSeconds;
        /// <summary>
        /// Defaults to 0, so a cache that passes the height and clearance checks gives off no scent
        /// at all unless this is raised.
        /// </summary>
        internal static ConfigEntry<float> ProtectedCacheScent;
        internal static ConfigEntry<float> FoodLingerSeconds;
        internal static ConfigEntry<float> FoodSourceCooldownSeconds;

        // ------------------------------------------------------------------ carcasses
        internal static ConfigEntry<bool> UseDeadRemain;
        internal static ConfigEntry<float> CarcassScent;
        /// <summary>
        /// Parsed into CarcassChances by ParseLists. Entries whose biome or number cannot be read
        /// are dropped, and those biomes then count as 100 percent.
        /// </summary>
        internal static ConfigEntry<string> CarcassChanceByBiome;
        internal static ConfigEntry<float> HungryCarcassPreference;
        internal static ConfigEntry<float> SatedFoodInterest;
        internal static ConfigEntry<float> SatedMinutes;
        internal static ConfigEntry<float> CarcassHandOffRange;
        internal static ConfigEntry<float> HandOffWaitSeconds;
        internal static ConfigEntry<float> FeedRageSeconds;

        // ------------------------------------------------------------------ states
        internal static ConfigEntry<float> SampleSeconds;
        internal static ConfigEntry<float> InterestedResampleSeconds;
        internal static ConfigEntry<float> TrackingResampleSeconds;
        internal static ConfigEntry<float> TrackThreshold;
        /// <summary>
        /// An int setting like TrailMaxPoints, bound 1..50, so at least one sample is always
        /// required.
        /// </summary>
        internal static ConfigEntry<int> TrackSamples;
        internal static ConfigEntry<float> InterestedErrorFraction;
        internal static ConfigEntry<float> TrackingErrorFraction;
        internal static ConfigEntry<float> ScentLostSeconds;
        internal static ConfigEntry<float> ContactRange;
        internal static ConfigEntry<float> LostContactSeconds;
        internal static ConfigEntry<float> SearchSeconds;
        /// <summary>
        /// Min and Max each get their own 1..20 range when bound; the two entries are bounded
        /// independently of each other here.
        /// </summary>
        internal static ConfigEntry<int> SearchWaypointsMin;
        internal static ConfigEntry<int> SearchWaypointsMax;
        internal static ConfigEntry<float> SearchStartRadius;
        internal static ConfigEntry<float> SearchRadiusGrowth;
        internal static ConfigEntry<float> GiveUpCooldownSeconds;
        internal static ConfigEntry<float> GiveUpSightRange;
        internal static ConfigEntry<float> BurstSpeedMultiplier;
        internal static ConfigEntry<float> BurstSeconds;
        internal static ConfigEntry<float> BurstCooldownSeconds;
        /// <summary>
        /// The descriptions of this and the two settings after it ask for a world restart, so a
        /// change is not expected to take effect at once.
        /// </summary>
        internal static ConfigEntry<bool> PursuitNavmesh;
        internal static ConfigEntry<float> PursuitStepHeight;
        internal static ConfigEntry<float> PursuitSlopeLimit;
        internal static ConfigEntry<float> PursuitJumpDistance;
        internal static ConfigEntry<float> PursuitJumpHeight;
        internal static ConfigEntry<bool> JumpAssist;
        internal static ConfigEntry<float> JumpCooldownSeconds;

        // ------------------------------------------------------------------ misc
        internal static ConfigEntry<bool> LogStateChanges;
        internal static ConfigEntry<bool> VerboseLogging;

        // ------------------------------------------------------------------ parsed lists
        private static readonly List<KeyValuePair<PatternSet, float>> PredatorTable = new List<KeyValuePair<PatternSet, float>>();
        /// <summary>
        /// These four sets are replaced by new assignments on every ParseLists call rather than
        /// changed in place, so code that keeps a reference keeps the older set.
        /// </summary>
        internal static PatternSet CarcassEaterSet = new PatternSet();
        internal static PatternSet RawFoodSet = new PatternSet();
        internal static PatternSet NotRawFoodSet = new PatternSet();
        internal static PatternSet ScentlessFoodSet = new PatternSet();
        /// <summary>
        /// Holds only biomes that parsed, with values clamped to 0..100. A missing key means 100,
        /// through CarcassChance.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, float> CarcassChances = new Dictionary<Heightmap.Biome, float>();
        /// <summary>
        /// Goes up by one on each ParseLists call, after every list has been rebuilt. Code that
        /// caches results based on these lists can compare it to see that they changed.
        /// </summary>
        internal static int ListVersion { get; private set; }

        /// <summary>
        /// Reads and creates every entry in the given ConfigFile. The entries must be bound before
        /// ParseLists runs, because ParseLists reads their Value properties.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // Each Bind call supplies the section, key, default and description. Entries that
            // already exist in the file keep their saved value, not the default shown here.
            Enabled = config.Bind("1 - General", "Enabled", true,
                "Predators find you (and food) by scent carried on the wind, and hunt through Unaware, Interested, Tracking, "
                + "Pursuit, Searching and GiveUp. Off = vanilla AI.");

            // The default text is split into pairs by ParseLists. For example, "Wolf:1.4" becomes
            // the pattern "Wolf" with a nose of 1.4, and a name with no colon gets a nose of 1.
            Predators = config.Bind("2 - Predators", "Predators",
                "Wolf:1.4, Ulv:1.4, Fenring:1.2, Bjorn:1.3, Unbjorn:1.3, Troll:0.8, Greydwarf:0.8, Greydwarf_Elite:0.8, Greydwarf_Shaman:0.6, Asksvin:1.2, Seeker:1.0, SeekerBrute:1.0, Morgen:1.0",
                "Creature prefabs that hunt by scent, each with a nose: its scent ranges are multiplied by that number. "
                + "Wildcards: Prefix*, *Suffix, *part*. Flying, swimming-only, tamed, sleeping and raid creatures always stay vanilla.");
            CarcassEaters = config.Bind("2 - Predators", "CarcassEaters", "Wolf, Ulv, Bjorn, Unbjorn, Asksvin",
                "Predators that follow the scent of a carcass (The Dead Remain) and feed on it. "
                + "To actually feed they must also be in The Dead Remain's ScavengerRanks.");
            MigrantsFollowScent = config.Bind("2 - Predators", "MigrantsFollowScent", false,
                "Creatures travelling in a Migrating Creatures herd keep to their route while they only smell you; they still hunt on sight (and then leave the herd, as Migrating Creatures does). True = they break off for a scent too.");
            // Float settings pass through Range so that BepInEx's AcceptableValueRange keeps the
            // value between the given bounds, here 0 and 1.
            UnawareSightFactor = config.Bind("2 - Predators", "UnawareSightFactor", 0.4f,
                Range("An unaware predator only spots a player by eye within its view range times this. It finds you by scent instead; once it is interested its eyes are back to full range.", 0f, 1f));
            HearingGivesClue = config.Bind("2 - Predators", "HearingGivesClue", true,
                "A predator that hears a player but cannot see it gets a rough idea where the noise came from (it becomes Interested and walks over), instead of vanilla's instant lock-on.");

            // The numeric settings below keep their defaults inside the bounds they declare, for
            // example 20 within 1..200.
            BaseScentRange = config.Bind("3 - Scent", "BaseScentRange", 20f,
                Range("Metres a scent of strength 1 carries in still, dry air. Every source's range is this times its strength, times the wind and rain factors and the predator's nose.", 1f, 200f));
            MaxScentRange = config.Bind("3 - Scent", "MaxScentRange", 250f,
                Range("No scent carries further than this. Creatures only run their AI near a player (about 100 m), so very long ranges only matter there.", 10f, 1000f));
            BodyScent = config.Bind("3 - Scent", "BodyScent", 1f,
                Range("A player's own scent, carrying nothing.", 0f, 10f));
            RawFoodScent = config.Bind("3 - Scent", "RawFoodScent", 2f,
                Range("Added for raw meat and fish carried: the strongest signal.", 0f, 20f));
            CookedFoodScent = config.Bind("3 - Scent", "CookedFoodScent", 0.5f,
                Range("Added for cooked or prepared food carried: weaker.", 0f, 20f));
            StackGrowth = config.Bind("3 - Scent", "StackGrowth", 0.25f,
                Range("How much more a bigger load smells: each doubling of the amount carried adds this fraction (1 raw meat x1, 2 x1.25, 4 x1.5 ...).", 0f, 2f));
            MaxStackFactor = config.Bind("3 - Scent", "MaxStackFactor", 2f,
                Range("A load never smells more than this many times one item.", 1f, 10f));
            // These wildcard strings are handed to PatternSet.Parse, so the Prefix*, *Suffix and
            // *part* forms must follow whatever that parser accepts.
            RawFoodItems = config.Bind("3 - Scent", "RawFoodItems",
                "*Meat, *Meat_*, NeckTail, Entrails, FishRaw, Fish1, Fish2, Fish3, Fish4_cave, Fish5, Fish6, Fish7, Fish8, Fish9, Fish10, Fish11, Fish12, *_Raw, Raw*, *_Fillet, Lobster, MF_Lobster, Crab, MF_Crab*, BloodPudding_raw",
                "Item prefabs that count as raw meat or fish (Coastal Fishing's lobster, crab and fillets included).");
            NotRawFood = config.Bind("3 - Scent", "NotRawFood",
                "Cooked*, *Cooked*, *Grilled*, *Boiled*, Fishing*, FishAndBread, FishWraps, *Trophy*",
                "Item prefabs that match RawFoodItems but are not raw (cooked meat, fishing gear).");
            ScentlessFood = config.Bind("3 - Scent", "ScentlessFood",
                "Raspberry, Blueberries, Cloudberry, Mushroom*, Honey, Onion, Carrot, Turnip, Fiddleheadfern, Vineberry, Pukeberries, Thistle, Dandelion",
                "Edible items that do not count as cooked food (berries, mushrooms, raw vegetables). Every other food item counts as cooked.");
            BloodPerDamage = config.Bind("3 - Scent", "BloodPerDamage", 0.03f,
                Range("Fresh blood: scent added per point of damage you take (a 30 HP hit adds 0.9).", 0f, 1f));
            MaxWoundBlood = config.Bind("3 - Scent", "MaxWoundBlood", 3f,
                Range("Your blood scent never goes above this.", 0f, 20f));
            KillBlood = config.Bind("3 - Scent", "KillBlood", 1.5f,
                Range("Fresh blood added when you kill a creature (hands and blade).", 0f, 20f));
            BloodHalfLifeSeconds = config.Bind("3 - Scent", "BloodHalfLifeSeconds", 60f,
                Range("Blood scent halves every this many seconds.", 1f, 3600f));
            DroppedFoodScent = config.Bind("3 - Scent", "DroppedFoodScent", 1f,
                Range("Raw or cooked food lying on the ground smells like the same food carried, times this. 0 = it does not draw predators.", 0f, 10f));

            DownwindMultiplier = config.Bind("4 - Wind and rain", "DownwindMultiplier", 3f,
                Range("Range multiplier for a predator straight downwind of the scent in a full wind (several times normal range).", 1f, 20f));
            UpwindMultiplier = config.Bind("4 - Wind and rain", "UpwindMultiplier", 0.15f,
                Range("Range multiplier for a predator straight upwind in a full wind: you are nearly invisible.", 0f, 1f));
            WindConeSharpness = config.Bind("4 - Wind and rain", "WindConeSharpness", 2f,
                Range("How narrow the downwind cone is: 1 = broad, 2 = full effect only near straight downwind (half at 45 degrees).", 0.5f, 8f));
            FullEffectWindIntensity = config.Bind("4 - Wind and rain", "FullEffectWindIntensity", 0.5f,
                Range("The game's wind intensity (0 to 1) at which the wind has its full effect; calmer air spreads scent more evenly.", 0.05f, 1f));
            RainRangeMultiplier = config.Bind("4 - Wind and rain", "RainRangeMultiplier", 0.4f,
                Range("Every scent's range is multiplied by this in rain.", 0f, 1f));
            RainRampSeconds = config.Bind("4 - Wind and rain", "RainRampSeconds", 30f,
                Range("Seconds the rain takes to reach its full effect (and to wear off).", 0f, 600f));

            EnableTrails = config.Bind("5 - Trails", "EnableTrails", true,
                "Players leave a fading scent trail that predators can follow to them.");
            TrailSpacing = config.Bind("5 - Trails", "TrailSpacing", 3f,
                Range("Metres between trail points.", 0.5f, 20f));
            TrailStrength = config.Bind("5 - Trails", "TrailStrength", 0.5f,
                Range("A fresh trail point smells this fraction of the player who left it.", 0f, 2f));
            TrailHalfLifeSeconds = config.Bind("5 - Trails", "TrailHalfLifeSeconds", 120f,
                Range("A trail halves in strength every this many seconds in dry weather.", 1f, 3600f));
            RainTrailWashout = config.Bind("5 - Trails", "RainTrailWashout", 8f,
                Range("Rain makes trails fade this many times faster: rain washes the trail out.", 1f, 100f));
            // The int range is written out because the Range helper only builds float ranges.
            TrailMaxPoints = config.Bind("5 - Trails", "TrailMaxPoints", 80,
                new ConfigDescription("Trail points kept per player.", new AcceptableValueRange<int>(1, 1000)));
            TrailLookAhead = config.Bind("5 - Trails", "TrailLookAhead", 12f,
                Range("A predator on a trail heads for the freshest point within this many metres of the one it smells, so it follows the trail forwards.", 0f, 50f));

            StoredFoodScent = config.Bind("6 - Stored food and caches", "StoredFoodScent", 1f,
                Range("A chest holding raw or cooked food smells like the same food carried, times this: it draws predators to your base. 0 = chests never smell.", 0f, 10f));
            CacheMinHeight = config.Bind("6 - Stored food and caches", "CacheMinHeight", 3.5f,
                Range("An elevated cache: the chest's base must sit at least this many metres above the ground beneath it.", 0f, 50f));
            CacheClearRadius = config.Bind("6 - Stored food and caches", "CacheClearRadius", 2.5f,
                Range("...and no walkable ground may lie within this many metres horizontally at that height (terrain, rock, or a piece a creature can walk up to).", 0f, 20f));
            CacheLevelTolerance = config.Bind("6 - Stored food and caches", "CacheLevelTolerance", 1f,
                Range("Ground up to this far below the chest's base still counts as 'at that height'.", 0f, 10f));
            CacheUseNavmesh = config.Bind("6 - Stored food and caches", "CacheUseNavmesh", true,
                "Building pieces near the cache count as walkable ground when a creature could walk onto them from the ground (the game's navmesh). So a ramp or stairs built later ends the protection.");
            CacheRecheckSeconds = config.Bind("6 - Stored food and caches", "CacheRecheckSeconds", 15f,
                Range("How often a food chest's protection is checked again (also a few seconds after building nearby).", 2f, 600f));
            ProtectedCacheScent = config.Bind("6 - Stored food and caches", "ProtectedCacheScent", 0f,
                Range("A protected cache still smells this fraction as much. 0 = it draws nothing.", 0f, 1f));
            FoodLingerSeconds = config.Bind("6 - Stored food and caches", "FoodLingerSeconds", 45f,
                Range("A predator that reached a food chest or food on the ground noses around it this long.", 0f, 600f));
            FoodSourceCooldownSeconds = config.Bind("6 - Stored food and caches", "FoodSourceCooldownSeconds", 300f,
                Range("...and then ignores that food source this long before it can be drawn back.", 0f, 7200f));

            UseDeadRemain = config.Bind("7 - Carcasses", "UseDeadRemain", true,
                "Carcasses from The Dead Remain are scent emitters (only when that mod is installed).");
            CarcassScent = config.Bind("7 - Carcasses", "CarcassScent", 4f,
                Range("Scent of a fresh carcass, times The Dead Remain's freshness (Fresh 1 to 0.6, Picked 0.5 to 0.2, Bones 0).", 0f, 50f));
            // Names before each colon must match Heightmap.Biome names, ignoring case, or
            // ParseLists skips that entry.
            CarcassChanceByBiome = config.Bind("7 - Carcasses", "CarcassChanceByBiome",
                "Meadows:40, BlackForest:50, Swamp:30, Plains:35, Mistlands:10, AshLands:0, DeepNorth:60, Mountain:50, Ocean:0",
                "Not every predator goes to every carcass (Ingrid, 2026-10-24): the percent chance, by the biome the carcass lies in, that a predator smelling it goes to it. Rolled once per predator and carcass; a failed roll means it leaves that carcass alone. Biomes not listed: 100.");
            HungryCarcassPreference = config.Bind("7 - Carcasses", "HungryCarcassPreference", 2f,
                Range("A hungry carcass eater weighs a carcass's scent this many times a player's, so a nearby kill beats a distant player.", 0f, 20f));
            SatedFoodInterest = config.Bind("7 - Carcasses", "SatedFoodInterest", 0.2f,
                Range("A predator that has just fed weighs food (carcasses, chests, food on the ground) by this.", 0f, 1f));
            SatedMinutes = config.Bind("7 - Carcasses", "SatedMinutes", 10f,
                Range("Minutes a predator stays sated after feeding.", 0f, 600f));
            CarcassHandOffRange = config.Bind("7 - Carcasses", "CarcassHandOffRange", 30f,
                Range("Within this many metres of the carcass it smelled, the predator is handed to The Dead Remain's scavenger AI (keep it under that mod's ScavengeRange, 40).", 2f, 200f));
            HandOffWaitSeconds = config.Bind("7 - Carcasses", "HandOffWaitSeconds", 20f,
                Range("If The Dead Remain has not taken it on by then (a player is near the kill, it is full), it gives up on that carcass.", 1f, 600f));
            FeedRageSeconds = config.Bind("7 - Carcasses", "FeedRageSeconds", 30f,
                Range("A predator interrupted while feeding attacks rather than flees: for this many seconds it never runs (low health, unreachable target, unaware flight).", 0f, 600f));

            SampleSeconds = config.Bind("8 - States", "SampleSeconds", 2f,
                Range("How often an unaware predator tests the air.", 0.2f, 30f));
            InterestedResampleSeconds = config.Bind("8 - States", "InterestedResampleSeconds", 4f,
                Range("Interested: it re-samples the scent this often as it walks toward it.", 0.5f, 60f));
            TrackingResampleSeconds = config.Bind("8 - States", "TrackingResampleSeconds", 2f,
                Range("Tracking: re-sample interval.", 0.5f, 60f));
            TrackThreshold = config.Bind("8 - States", "TrackThreshold", 0.35f,
                Range("Scent intensity (0 at the edge of its range, 1 at the source) needed for Tracking.", 0.01f, 1f));
            // The description's leading "..." continues TrackThreshold's text: the threshold must
            // be met this many samples in a row.
            TrackSamples = config.Bind("8 - States", "TrackSamples", 3,
                new ConfigDescription("...for this many samples in a row from the same source (strong and consistent).", new AcceptableValueRange<int>(1, 50)));
            InterestedErrorFraction = config.Bind("8 - States", "InterestedErrorFraction", 0.35f,
                Range("Interested: it has no idea where you actually are. Each sample it walks toward a point up to this fraction of the distance away from the real source.", 0f, 1f));
            TrackingErrorFraction = config.Bind("8 - States", "TrackingErrorFraction", 0.12f,
                Range("Tracking: the same error, smaller.", 0f, 1f));
            ScentLostSeconds = config.Bind("8 - States", "ScentLostSeconds", 12f,
                Range("Interested loses interest, and Tracking starts Searching, after smelling nothing this long.", 1f, 600f));
            ContactRange = config.Bind("8 - States", "ContactRange", 3f,
                Range("Nose to the source: a scent this close counts as contact (Pursuit) even without sight.", 0f, 20f));
            LostContactSeconds = config.Bind("8 - States", "LostContactSeconds", 4f,
                Range("Pursuit turns to Searching after this long without seeing the target.", 0.5f, 120f));
            SearchSeconds = config.Bind("8 - States", "SearchSeconds", 90f,
                Range("Searching lasts about this long before it gives up.", 5f, 1800f));
            // The waypoint counts are ints with their own 1..20 ranges, like TrackSamples.
            SearchWaypointsMin = config.Bind("8 - States", "SearchWaypointsMin", 3,
                new ConfigDescription("Waypoints in the expanding search pattern: at least...", new AcceptableValueRange<int>(1, 20)));
            SearchWaypointsMax = config.Bind("8 - States", "SearchWaypointsMax", 5,
                new ConfigDescription("...and at most.", new AcceptableValueRange<int>(1, 20)));
            SearchStartRadius = config.Bind("8 - States", "SearchStartRadius", 8f,
                Range("Distance of the first search waypoint from the last known position.", 1f, 100f));
            SearchRadiusGrowth = config.Bind("8 - States", "SearchRadiusGrowth", 0.6f,
                Range("Each further waypoint lies this fraction further out (expanding pattern).", 0f, 5f));
            GiveUpCooldownSeconds = config.Bind("8 - States", "GiveUpCooldownSeconds", 180f,
                Range("After giving up, it cannot re-acquire the same target for this long.", 0f, 7200f));
            GiveUpSightRange = config.Bind("8 - States", "GiveUpSightRange", 8f,
                Range("...unless that target comes this close in plain sight (or attacks it).", 0f, 100f));

            BurstSpeedMultiplier = config.Bind("9 - Pursuit", "BurstSpeedMultiplier", 1.35f,
                Range("Pursuit: run speed times this during a burst.", 1f, 5f));
            BurstSeconds = config.Bind("9 - Pursuit", "BurstSeconds", 4f,
                Range("Length of a burst.", 0f, 60f));
            BurstCooldownSeconds = config.Bind("9 - Pursuit", "BurstCooldownSeconds", 15f,
                Range("Seconds between bursts in one chase.", 0f, 600f));
            PursuitNavmesh = config.Bind("9 - Pursuit", "PursuitNavmesh", true,
                "Pursuit paths on navmesh built for a more agile body (higher step and slope), so a rock or ledge that shook it off no longer does. Restart the world after changing.");
            PursuitStepHeight = config.Bind("9 - Pursuit", "PursuitStepHeight", 1f,
                Range("Pursuit navmesh step height in metres (vanilla 0.3; trolls 0.6). Restart the world after changing.", 0.1f, 3f));
            PursuitSlopeLimit = config.Bind("9 - Pursuit", "PursuitSlopeLimit", 75f,
                Range("Pursuit navmesh slope limit in degrees. Unity only walks a slope as steep as the step height allows: vanilla's 85 at a 0.3 m step really walks about 48 degrees; at a 1 m step it walks up to 75 (higher only adds navmesh artifacts). Restart the world after changing.", 1f, 89f));
            PursuitJumpDistance = config.Bind("9 - Pursuit", "PursuitJumpDistance", 4f,
                Range("Pursuit: it leaps gaps and ledges up to this many metres across.", 0f, 20f));
            PursuitJumpHeight = config.Bind("9 - Pursuit", "PursuitJumpHeight", 2f,
                Range("...and up to this many metres up.", 0f, 10f));
            JumpAssist = config.Bind("9 - Pursuit", "JumpAssist", true,
                "Pursuit: a predator stuck short of its target, or facing a ledge, leaps.");
            JumpCooldownSeconds = config.Bind("9 - Pursuit", "JumpCooldownSeconds", 2.5f,
                Range("Seconds between leaps.", 0.2f, 60f));

            LogStateChanges = config.Bind("10 - Debug", "LogStateChanges", true,
                "Write a [ph] line to the log for every predator state change, with the scent numbers behind it.");
            VerboseLogging = config.Bind("10 - Debug", "VerboseLogging", false,
                "More [ph] lines (cache checks, samples, jumps).");

            // The first parse runs only after every entry is bound, so the lists are usable as
            // soon as Bind returns.
            ParseLists();
            // Each handler ignores its arguments and rebuilds every parsed list, not only the one
            // that changed. This keeps the lists and ListVersion consistent with one another.
            Predators.SettingChanged += (s, e) => ParseLists();
            CarcassEaters.SettingChanged += (s, e) => ParseLists();
            RawFoodItems.SettingChanged += (s, e) => ParseLists();
            NotRawFood.SettingChanged += (s, e) => ParseLists();
            ScentlessFood.SettingChanged += (s, e) => ParseLists();
            // Only these six string settings are hooked. Changes to numeric settings need no
            // rebuild because their values are read straight from the entries.
            CarcassChanceByBiome.SettingChanged += (s, e) => ParseLists();
        }

        /// <summary>
        /// Wraps a description with an inclusive float range; int settings build their ranges
        /// inline.
        /// </summary>
        private static ConfigDescription Range(string text, float min, float max)
        {
            // BepInEx applies this acceptable range to the value, keeping it between min and max.
            return new ConfigDescription(text, new AcceptableValueRange<float>(min, max));
        }

        /// <summary>
        /// Rebuilds PredatorTable, the four pattern sets and CarcassChances from the current
        /// setting strings, then bumps ListVersion. It can run again at any time, because the table
        /// and dictionary are cleared first and the sets are replaced.
        /// </summary>
        internal static void ParseLists()
        {
            // Clearing first means entries removed from the setting also disappear from the table,
            // instead of piling up across reparses.
            PredatorTable.Clear();
            // A null value is treated as empty, which leaves the table empty, so NoseOf then
            // returns 0 for every prefab.
            foreach (string item in (Predators.Value ?? "").Split(','))
            {
                string trimmed = item.Trim();
                // Blank pieces, such as one from a trailing comma in "Wolf:1.4,", are skipped.
                if (trimmed.Length == 0) { continue; }
                float nose = 1f;
                // LastIndexOf splits at the final colon. Because of the colon > 0 test, a colon in
                // first position is not taken as a separator: ":2" stays the whole name with a
                // nose of 1.
                int colon = trimmed.LastIndexOf(':');
                if (colon > 0)
                {
                    float parsed;
                    // The number is read with the invariant culture, so "1.4" parses the same
                    // whatever the system locale, and "1,4" would already have been split at the
                    // comma.
                    if (float.TryParse(trimmed.Substring(colon + 1).Trim(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out parsed))
                    {
                        // If the number fails to parse, nose stays 1 but the name below is still
                        // cut at the colon. For example, "Wolf:abc" becomes Wolf with a nose of 1.
                        nose = parsed;
                    }
                    trimmed = trimmed.Substring(0, colon).Trim();
                }
                // A non-positive nose drops the entry. For example, "Troll:0" is never added, so
                // NoseOf falls through to another match or returns 0, leaving that creature on
                // vanilla AI.
                if (trimmed.Length != 0 && !(nose <= 0f))
                {
                    // Each name gets its own PatternSet, so an entry's wildcard matches only
                    // against that entry's nose.
                    PredatorTable.Add(new KeyValuePair<PatternSet, float>(PatternSet.Parse(trimmed), nose));
                }
            }
            // The four plain lists have no numbers, so they go straight to PatternSet.Parse, which
            // does its own splitting.
            CarcassEaterSet = PatternSet.Parse(CarcassEaters.Value);
            RawFoodSet = PatternSet.Parse(RawFoodItems.Value);
            NotRawFoodSet = PatternSet.Parse(NotRawFood.Value);
            ScentlessFoodSet = PatternSet.Parse(ScentlessFood.Value);
            // Cleared before refilling, so biomes removed from the setting go back to the 100
            // percent default.
            CarcassChances.Clear();
            foreach (string item in (CarcassChanceByBiome.Value ?? "").Split(','))
            {
                // Uses the first colon. "Meadows:40" splits into "Meadows" and "40". A piece with
                // no colon, or with nothing before the colon, is skipped.
                int colon = item.IndexOf(':');
                if (colon <= 0) { continue; }
                Heightmap.Biome biome;
                // Enum.Parse with ignoreCase true accepts "meadows" or "MEADOWS". An unknown name
                // throws ArgumentException, which is caught so that only that entry is skipped.
                try { biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), item.Substring(0, colon).Trim(), true); }
                catch (ArgumentException) { continue; }
                float parsed;
                // If the percent cannot be parsed, nothing is stored for that biome, so
                // CarcassChance reports 100 for it.
                if (float.TryParse(item.Substring(colon + 1).Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out parsed))
                {
                    // Clamped to 0..100: "Swamp:150" stores 100 and "Swamp:-5" stores 0. A biome
                    // listed twice keeps its last value, because the indexer overwrites.
                    CarcassChances[biome] = Math.Max(0f, Math.Min(100f, parsed));
                }
            }
            // Bumped last, so anyone seeing the new number also sees the lists fully rebuilt.
            ListVersion++;
        }

        /// <summary>The nose of a PredatorsHunt predator prefab: its scent ranges are
        /// multiplied by this number. 0 = not a predator (vanilla AI).</summary>
        internal static float NoseOf(string prefab)
        {
            // Walks the table in setting order and returns the first entry that matches. With the
            // defaults, "Greydwarf_Elite" gets 0.8 from its own entry. If a "Greydwarf*:0.8" entry
            // came before "Greydwarf_Shaman:0.6", the shaman would get 0.8 instead.
            for (int i = 0; i < PredatorTable.Count; i++)
            {
                if (PredatorTable[i].Key.Matches(prefab)) { return PredatorTable[i].Value; }
            }
            // Because ParseLists never stores a non-positive nose, a return of 0 always means that
            // no entry matched.
            return 0f;
        }

        /// <summary>Percent chance a predator goes to a carcass in this biome; biomes
        /// not listed are always 100.</summary>
        internal static float CarcassChance(Heightmap.Biome biome)
        {
            // The result is already clamped to 0..100 by ParseLists. With the defaults, AshLands
            // gives 0 and DeepNorth gives 60.
            float chance;
            // A biome absent from the map, because it was never listed or its entry failed to
            // parse, gives 100, meaning every predator that smells the carcass goes to it.
            return CarcassChances.TryGetValue(biome, out chance) ? chance : 100f;
        }

        /// <summary>
        /// Counts parsed entries after blanks and non-positive noses are dropped. The default
        /// Predators string yields 13.
        /// </summary>
        internal static int PredatorEntries { get { return PredatorTable.Count; } }
    }
}
