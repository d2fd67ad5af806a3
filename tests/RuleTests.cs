/*
 * Tests the mod's parsing, scent, cache, carcass, state-change, hook and navmesh rules against one
 * shared game from the "game" collection. Each test drives the game with console commands through
 * game.Run, waits with game.Until, and reads results from static state and the captured Log. Some
 * tests call game.Reset before a second phase. Tests that change hooks, settings or the world put
 * them back afterwards, in finally blocks or in closing steps.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace PredatorsHunt.Tests;

// The rules, branches and error paths that the jobs rest on.
[Collection("game")]
public sealed class RuleTests(Game game) : GameTests(game)
{
    /// <summary>
    /// Covers non-public static and instance members, for the reflective lookups of TryPatch,
    /// Failed, Field, Ignore and GetSettings.
    /// </summary>
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    [Fact]
    public void PatternSet_ExactPrefixSuffixContainsAndGlobs_IgnoreCase_DropBareStars()
    {
        // Of the eight entries, the lone "*", the empty entry and "**" are dropped as bare stars,
        // which leaves the five counted. Matching ignores case but covers the whole name, so
        // "Wolf" matches "wolf" and not "Wolf2".
        PatternSet set = PatternSet.Parse("Wolf, Boar_*, *Troll, *hatter*, Goblin*Shaman, *, , **");
        Assert.Equal(5, set.Count);
        Assert.True(set.Matches("wolf"));
        Assert.False(set.Matches("Wolf2"));
        Assert.True(set.Matches("Boar_piggy"));
        Assert.False(set.Matches("Boar"));
        Assert.True(set.Matches("CaveTROLL"));
        Assert.True(set.Matches("SkeletonHatter"));
        Assert.True(set.Matches("GoblinArcherShaman"));
        Assert.False(set.Matches("GoblinShama"));
        Assert.False(set.Matches(""));
        // The prefix and suffix of a glob may not share characters: "Abc" would need its one "b"
        // for both "Ab" and "bc", while "Abbc" has room for each.
        Assert.False(PatternSet.Parse("Ab*bc").Matches("Abc"));
        Assert.True(PatternSet.Parse("Ab*bc").Matches("Abbc"));
    }

    [Fact]
    public void PredatorAndBiomeLists_NoseAfterTheLastColon_FirstMatchWins_BadEntriesFallBack()
    {
        // The nose is the number after the last colon. "Wolf" also fits the later "Wolf:1.4", but
        // "Wol*" comes first, so Wolf gets 2. The unparsable "abc" leaves Boar at 1, and -1 ends
        // at 0. Only four of the six entries count.
        game.Run("set Predators Wol*:2, Wolf:1.4, Boar:abc, Deer:0, Neck:-1, :1.5");
        Assert.Equal(2f, PhConfig.NoseOf("Wolf"));
        Assert.Equal(1f, PhConfig.NoseOf("Boar"));
        Assert.Equal(0f, PhConfig.NoseOf("Deer"));
        Assert.Equal(0f, PhConfig.NoseOf("Neck"));
        Assert.Equal(4, PhConfig.PredatorEntries);

        // Chances are clamped to 0..100, so 150 becomes 100 and -5 becomes 0. Biome names ignore
        // case, so "blackforest" sets BlackForest. Plains, given no number, reads 100.
        game.Run("set CarcassChanceByBiome Swamp:150, Ocean:-5, Narnia:10, blackforest:20, Plains");
        Assert.Equal(100f, PhConfig.CarcassChance(Heightmap.Biome.Swamp));
        Assert.Equal(0f, PhConfig.CarcassChance(Heightmap.Biome.Ocean));
        Assert.Equal(20f, PhConfig.CarcassChance(Heightmap.Biome.BlackForest));
        Assert.Equal(100f, PhConfig.CarcassChance(Heightmap.Biome.Plains));
    }

    /// <summary>
    /// Sets only the name, type, food value and stack, which is all that Classify and Add look at
    /// in these tests.
    /// </summary>
    private static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, float food, int stack = 1) =>
        new ItemDrop.ItemData { m_stack = stack, m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_food = food } };

    [Fact]
    public void FoodScent_RawByList_CookedByFoodValue_ScentlessAndNotRawExcluded_StackFactorCapped()
    {
        // RawMeat is raw with no food value because it is on the raw list. CookedMeat is cooked as
        // a consumable with food 30. Raspberry is a consumable with food 7 and still gets no
        // scent.
        Assert.Equal(FoodScent.Raw, FoodScent.Classify(Item("RawMeat", ItemDrop.ItemData.ItemType.None, 0f)));
        Assert.Equal(FoodScent.Cooked, FoodScent.Classify(Item("CookedMeat", ItemDrop.ItemData.ItemType.Consumable, 30f)));
        Assert.Equal(FoodScent.None, FoodScent.Classify(Item("CookedLoxMeat", ItemDrop.ItemData.ItemType.None, 0f)));
        Assert.Equal(FoodScent.None, FoodScent.Classify(Item("Raspberry", ItemDrop.ItemData.ItemType.Consumable, 7f)));
        Assert.Equal(FoodScent.None, FoodScent.Classify(Item("Bread", ItemDrop.ItemData.ItemType.Consumable, 0f)));
        Assert.Equal(FoodScent.Raw, FoodScent.Classify(Item("Fish1", ItemDrop.ItemData.ItemType.None, 0f)));
        // Once the list is replaced by "*Meat", Fish1 is no longer raw, so the setting replaces
        // the default list instead of adding to it.
        game.Run("set RawFoodItems *Meat");
        Assert.Equal(FoodScent.None, FoodScent.Classify(Item("Fish1", ItemDrop.ItemData.ItemType.None, 0f)));

        // The factor grows with the stack and stops at 2. The values fit 1 + 0.25·log2(n): 2 items
        // give 1.25 and 8 items give 1.75.
        Assert.Equal(1f, FoodScent.StackFactor(1));
        Assert.Equal(1.25f, FoodScent.StackFactor(2));
        Assert.Equal(1.75f, FoodScent.StackFactor(8));
        Assert.Equal(2f, FoodScent.StackFactor(1000));
        Assert.Equal(2.5f, FoodScent.Of(1, 1));
        FoodScent.Load load = new FoodScent.Load();
        // A raw item with a stack of 0 still counts once.
        FoodScent.Add(ref load, Item("RawMeat", ItemDrop.ItemData.ItemType.None, 0f, 0));
        Assert.Equal(1, load.RawCount);
    }

    [Fact]
    public void Blood_HalvesOverItsHalfLife_WoundsCapAtMaxWoundBlood_KillsAtTwoKills()
    {
        // With a 10 s half-life, blood of 2 falls to 1 after 10 s. game.Until with a condition
        // that never holds is a plain wait.
        game.Run("set BloodHalfLifeSeconds 10", "ph_blood 2");
        game.Until(() => false, 10f);
        Assert.Equal(1f, PlayerScent.LocalBlood, 0.02f);
        // A wound of 0 takes blood that was set to 5 down to 3, the wound cap.
        game.Run("ph_blood 5", "hurt 0");
        Assert.Equal(3f, PlayerScent.LocalBlood, 0.01f);

        // An hour-long half-life keeps decay out of the kill sum: three kills take blood from 3 to
        // 6.
        game.Run("set BloodHalfLifeSeconds 3600");
        for (int i = 0; i < 3; i++) game.Spawn("Boar", i * 90f, 5f);
        game.Run("kill", "kill", "kill");
        Assert.Equal(3f + 3f, PlayerScent.LocalBlood, 0.02f);
    }

    [Fact]
    public void WindAndRainFactors_DownwindConeUpwindLinear_ScaledByIntensity_RainEasesEveryRange()
    {
        Vector3 source = Vector3.zero;
        // Downwind gives 3, upwind 0.15, crosswind 1 and halfway across the cone 2. A point 0.05 m
        // away is too close to have a direction and gives exactly 1.
        game.Run("ph_wind 0 1");
        Assert.Equal(3f, Air.WindFactor(source, new Vector3(0f, 0f, 10f)), 0.001f);
        Assert.Equal(0.15f, Air.WindFactor(source, new Vector3(0f, 0f, -10f)), 0.001f);
        Assert.Equal(1f, Air.WindFactor(source, new Vector3(10f, 0f, 0f)), 0.001f);
        Assert.Equal(2f, Air.WindFactor(source, new Vector3(10f, 0f, 10f)), 0.001f);
        Assert.Equal(1f, Air.WindFactor(source, new Vector3(0.05f, 0f, 0f)));
        game.Run("ph_wind 0 0.25");
        // At intensity 0.25 the downwind factor is 2, not 1.5, so it does not scale linearly. The
        // values fit 1 + 2·sqrt(intensity).
        Assert.Equal(2f, Air.WindFactor(source, new Vector3(0f, 0f, 10f)), 0.001f);
        game.Run("ph_wind 0 0");
        Assert.Equal(1f, Air.WindFactor(source, new Vector3(0f, 0f, 10f)));

        // A ramp of 0 brings rain to full at once, so a single tick gives a rain factor of 0.4 and
        // a trail washout of 8. Wind was set to 0 above, so the factor is 1 and the range is 20 ×
        // 0.4.
        game.Run("set RainRampSeconds 0", "rain on");
        Air.Tick(0.05f);
        Assert.Equal(0.4f, Air.RainFactor, 0.001f);
        Assert.Equal(8f, Air.TrailWashout, 0.001f);
        Assert.Equal(20f * 0.4f, ScentField.RangeOf(1f, source, new Vector3(0f, 0f, 10f), 1f, out float wind), 0.001f);
    }

    /// <summary>
    /// Builds a cache through the bridge, waits up to 10 s for its check and expects exactly one
    /// chest.
    /// </summary>
    private StoredFood.Chest CheckedCache(string build)
    {
        game.Run("bridge ph/build_cache " + build);
        Assert.True(game.Until(() => StoredFood.All.Any(c => c.Checked), 10f));
        return StoredFood.All.Single();
    }

    [Fact]
    public void CacheVerdict_TooLow_GroundAtItsLevel_NothingWalkableWithoutTheNavmesh()
    {
        // A 2 m base is below the 3.5 m minimum.
        StoredFood.Chest low = CheckedCache("height=2 forward=10");
        Assert.False(low.Protected);
        Assert.Equal("base 2.0 m above the ground, needs 3.5", low.Verdict);

        game.Reset();
        // The box is on static_solid so the ground probe can hit it. It spans y 0..4, so its top
        // is level with a 4 m base, and the verdict reads ground at 0 m.
        GameObject rock = new GameObject("rock") { layer = LayerMask.NameToLayer("static_solid") };
        Collider box = rock.AddComponent<Collider>();
        box.center = new Vector3(2f, 2f, 10f);
        box.size = new Vector3(1f, 4f, 1f);
        try
        {
            StoredFood.Chest beside = CheckedCache("height=4 forward=10");
            Assert.False(beside.Protected);
            Assert.StartsWith("ground at -0.0 m from the base level", beside.Verdict);
        }
        finally { UnityEngine.Object.DestroyImmediate(rock); }

        game.Reset();
        // With the navmesh off, the built ramp does not count as walkable and the 4 m cache stays
        // protected.
        game.Run("set CacheUseNavmesh false", "bridge ph/build_cache height=4 forward=10", "bridge ph/build_ramp");
        Assert.True(game.Until(() => StoredFood.All.Any(c => c.Checked), 10f));
        Assert.True(StoredFood.All.Single().Protected);
        Assert.Equal("base 4.0 m up, nothing walkable within 2.5 m", StoredFood.All.Single().Verdict);
    }

    [Fact]
    public void CarcassChance_RolledOncePerCarcassByItsBiome_UnlistedBiomesAlwaysGo()
    {
        Predator wolf = game.Spawn("Wolf", 0f, 30f);
        // Runs inside Game.Capture so that the roll's log lines reach Log.
        bool Wants(int key)
        {
            bool wants = false;
            Game.Capture(() => wants = wolf.WantsCarcass(key, Vector3.zero));
            return wants;
        }
        game.Run("set CarcassChanceByBiome Meadows:0");
        Assert.False(Wants(1));
        Assert.Contains("smells a carcass in Meadows: 0% chance, rolled", Log);
        Assert.Contains(": leaves it alone", Log);
        // Meadows is no longer listed. Carcass 1 keeps its earlier refusal because each carcass
        // rolls once, while the new carcass 2 rolls at 100%.
        game.Run("set CarcassChanceByBiome Swamp:0");
        Assert.False(Wants(1));
        Assert.True(Wants(2));
        Assert.Contains("smells a carcass in Meadows: 100% chance", Log);
    }

    [Fact]
    public void States_TrackSamplesGateTracking_ALostScentEndsInterestOrStartsASearch()
    {
        // With TrackSamples at 50 the wolf stays Interested for the full 16 s. Once the dropped
        // meat is destroyed, ScentLostSeconds of 3 sends it back to Unaware.
        game.Run("set TrackSamples 50", "set ScentLostSeconds 3", "drop RawMeat 5", "goto 0 -150");
        Predator wolf = game.Spawn("Wolf", 0f, 210f);
        Assert.True(game.Until(() => wolf.State == HuntState.Interested, 10f));
        Assert.False(game.Until(() => wolf.State != HuntState.Interested, 16f));
        UnityEngine.Object.DestroyImmediate(Access.ItemDrops().Single().gameObject);
        Assert.True(game.Until(() => wolf.State == HuntState.Unaware, 12f));
        Assert.Contains("Interested -> Unaware: lost the scent", Log);

        game.Reset();
        game.Run("set ScentLostSeconds 3", "give RawMeat 10", "ph_wind 0 1");
        Predator tracker = game.Spawn("Wolf", 0f, 110f);
        Assert.True(game.Until(() => tracker.State == HuntState.Tracking, 20f));
        // Ghost mode cuts off the player's scent, so the tracker moves to Searching instead of
        // Unaware.
        Game.Player.m_ghostMode = true;
        Assert.True(game.Until(() => tracker.State == HuntState.Searching, 12f));
        Assert.Contains("Tracking -> Searching: lost the scent", Log);
    }

    [Fact]
    public void MissingHooksAndMembers_AreLogged_AndTurnOnlyTheirOwnFeatureOff()
    {
        MethodInfo tryPatch = typeof(Hooks).GetMethod("TryPatch", Hidden);
        var failed = (System.Collections.Generic.List<string>)typeof(Hooks).GetField("Failed", Hidden).GetValue(null);
        Harmony harmony = new Harmony("tests");
        string log = Game.Capture(() =>
        {
            // A null target is the missing-hook case. It should be logged and listed as off
            // without throwing.
            tryPatch.Invoke(null, new object[] { harmony, "a missing hook", null, null, null });
            // BrokenPrefix names a parameter that Piece.OnPlaced lacks, so Harmony rejects the
            // patch.
            tryPatch.Invoke(null, new object[] { harmony, "a broken hook", AccessTools.Method(typeof(Piece), "OnPlaced"),
                new HarmonyMethod(typeof(RuleTests), nameof(BrokenPrefix)), null });
        });
        try
        {
            Assert.Contains("hook for 'a missing hook' not found in this Valheim build; that feature is off.", log);
            Assert.Contains("could not patch Piece.OnPlaced for 'a broken hook'", log);
            Assert.EndsWith("cache recheck on building (off: a missing hook, a broken hook)", Hooks.Summary());
        }
        finally
        {
            // Clears the failure list and removes the test patch so later summaries and hooks are
            // as normal.
            failed.Clear();
            harmony.UnpatchAll("tests");
        }

        // A missing field returns null and is logged, but Access.Ready stays true: only the
        // feature that uses it is off.
        MethodInfo field = typeof(Access).GetMethod("Field", Hidden).MakeGenericMethod(typeof(MonsterAI), typeof(float));
        log = Game.Capture(() => Assert.Null(field.Invoke(null, new object[] { "m_noSuchField" })));
        Assert.Contains("field MonsterAI.m_noSuchField not found", log);
        Assert.True(Access.Ready);
    }

    /// <summary>
    /// The parameter name matches no argument of Piece.OnPlaced, which is what makes patching fail.
    /// </summary>
    private static void BrokenPrefix(int noSuchArgument)
    {
    }

    [Fact]
    public void LeavingTheWorld_DropsEverythingKeptForIt()
    {
        // Fills every kind of per-world state: a cache, dropped food, trail points, a carcass,
        // predators and rain.
        game.Run("give RawMeat 4", "bridge ph/build_cache height=0 forward=10", "drop RawMeat 2", "goto 0 10", "goto 0 20");
        game.Spawn("Boar", 0f, 5f);
        game.Spawn("Wolf", 180f, 40f);
        game.Run("kill", "rain on");
        game.Until(() => false, 3f);
        Assert.NotEqual(0, Predators.Count);
        Assert.NotEmpty(StoredFood.Emitters);
        Assert.NotEmpty(ScentField.DroppedFoods);
        Assert.NotEmpty(DeadRemainLink.Carcasses);
        Assert.NotEqual(0, PlayerScent.TrailPointCount);

        Game.Capture(() =>
        {
            // Leaves the world and then steps one frame before checking that everything was
            // dropped.
            Example.World.Leave();
            Frames.Step(Example.Host.FrameSeconds);
        });
        Assert.Equal(0, Predators.Count);
        Assert.Empty(StoredFood.All);
        Assert.Empty(ScentField.DroppedFoods);
        Assert.Empty(DeadRemainLink.Carcasses);
        Assert.Equal(0, PlayerScent.TrailPointCount);
        Assert.Equal(0f, Air.RainLevel);
        // Enters the world again so the following tests have one.
        Game.Capture(Example.World.Enter);
    }

    [Fact]
    public void LeavingTheCarcass_InterruptedAttacksWithoutFlightForFeedRageSeconds_OnlyTimeSpentEatingSates()
    {
        Predator eater = game.Spawn("Wolf", 90f, 40f);
        ZDO zdo = eater.NView.GetZDO();
        // Sets each raw feed state for a while and ends at 0. The wolf leaves the carcass without
        // being sated.
        foreach ((int state, float seconds) in new[] { (1, 15f), (2, 10f), (0, 0.5f) })
        {
            zdo.Set(DeadRemainLink.FeedStateKey, state);
            game.Until(() => false, seconds);
        }
        Assert.Contains("Feeding -> Unaware: left the carcass", Log);
        Assert.False(eater.Sated(Time.time));

        game.Reset();
        game.Run("set CarcassChanceByBiome Meadows:100", "set FeedRageSeconds 3");
        game.Spawn("Boar", 0f, 5f);
        Predator wolf = game.Spawn("Wolf", 0f, 30f);
        game.Run("kill", "goto 0 -60");
        Assert.True(game.Until(() => Log.Contains("feeds on the carcass"), 60f));
        // Moving the player next to the feeding wolf interrupts it. It attacks with both flight
        // settings off for FeedRageSeconds.
        game.Run("goto 0 9");
        Assert.True(game.Until(() => wolf.State == HuntState.Pursuit, 5f));
        Assert.Contains("Feeding -> Pursuit: interrupted while feeding: attacks (no flight for 3.0 s)", Log);
        Assert.Equal(0f, wolf.Ai.m_fleeIfLowHealth);
        Assert.False(wolf.Ai.m_fleeIfHurtWhenTargetCantBeReached);
        // After 4 s, past the 3 s rage, flight when hurt is back on.
        game.Until(() => false, 4f);
        Assert.True(wolf.Ai.m_fleeIfHurtWhenTargetCantBeReached);
    }

    [Fact]
    public void AnIgnoredPlayer_IsSensedOnlyWithinGiveUpSightRange_AndGivesNoClueFromAfar()
    {
        game.Run("ph_wind 0 1");
        Predator wolf = game.Spawn("Wolf", 180f, 35f);
        // Ignores the player until 100 s from now.
        typeof(Predator).GetMethod("Ignore", Hidden).Invoke(wolf, new object[] { ScentField.KeyOf(Game.Player), Time.time + 100f });
        // Even with the wind blowing toward the wolf, the ignored player gives no clue and the
        // wolf stays Unaware.
        Assert.False(game.Until(() => wolf.State != HuntState.Unaware, 3f));
        Assert.False(wolf.FilterSense(Game.Player));
        game.Run("goto 0 -25");
        Assert.False(wolf.FilterSense(Game.Player));
        // Moving the player from -25 to -29 brings it inside the give-up sight range, where it is
        // sensed again.
        game.Run("goto 0 -29");
        Assert.True(wolf.FilterSense(Game.Player));
    }

    [Fact]
    public void PursuitAgents_RaiseTheStepToTheSetting_KeepAHigherOne_OffWhenSwitchedOff()
    {
        MethodInfo settings = typeof(Pathfinding).GetMethod("GetSettings", Hidden);
        NavMeshBuildSettings Build(Pathfinding.AgentType type) => ((Pathfinding.AgentSettings)settings.Invoke(Pathfinding.instance, new object[] { type })).m_build;
        // The humanoid pursuit agent is raised to a climb of 1, while HugeSize keeps its higher
        // 1.6 and gets a slope of 75.
        Assert.Equal(1f, Build(PathAgents.PursuitOf(Pathfinding.AgentType.Humanoid)).agentClimb);
        Assert.Equal(1.6f, Build(PathAgents.PursuitOf(Pathfinding.AgentType.HugeSize)).agentClimb);
        Assert.Equal(75f, Build(PathAgents.PursuitOf(Pathfinding.AgentType.HugeSize)).agentSlope);
        // The query filter uses the pursuit agent's own type id.
        Assert.True(PathAgents.TryFilter(PathAgents.PursuitOf(Pathfinding.AgentType.Humanoid), out NavMeshQueryFilter filter));
        Assert.Equal(Build(PathAgents.PursuitOf(Pathfinding.AgentType.Humanoid)).agentTypeID, filter.agentTypeID);

        game.Run("set PursuitNavmesh false");
        try
        {
            Game.Capture(() => PathAgents.Setup(Pathfinding.instance));
            Assert.Equal("off (PursuitNavmesh = false)", PathAgents.Report);
            Assert.False(PathAgents.HasPursuit(Pathfinding.AgentType.Humanoid));
        }
        finally
        {
            // Switches the setting back on and runs Setup again so the pursuit agents return for
            // later tests.
            game.Run("set PursuitNavmesh true");
            Game.Capture(() => PathAgents.Setup(Pathfinding.instance));
        }
    }
}
