using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace PredatorsHunt.Tests;

// One test a job of ../shared/JOBS.md, each through the start's world and the lines a player types.
[Collection("game")]
public sealed class JobTests(Game game) : GameTests(game)
{

    [Fact]
    public void Load_WritesEverySetting_InstallsEveryHook_RegistersTheCommands_BindsTheDeadRemain()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string[] commands = { "ph_status", "ph_list", "ph_scent", "ph_cache", "ph_wind reset", "ph_blood 1" };
        string output = Game.Start(folder, commands.Append("quit").ToArray());

        Assert.Contains("Predators Hunt 0.1.0 loaded. Patches: register predators, state machine, scent movement, sight and hearing, " +
                        "kill blood, pursuit navmesh, food chests, cache recheck on building" + Environment.NewLine, output);
        Assert.DoesNotContain("AI members missing", output);
        Assert.Contains("Predators Hunt: The Dead Remain bound", output);
        foreach (string command in commands) Assert.Contains("[" + command.Split(' ')[0] + "]", output);
        string config = File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "bradatro.valheim.predatorshunt.cfg"));
        foreach (FieldInfo setting in typeof(PhConfig).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                     .Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType)))
            Assert.Contains("\n" + setting.Name + " = ", config);
    }

    [Fact]
    public void Registry_ListedCreaturesWakeAsPredators_OthersAndFliersStayVanilla_ListEditsApplyAtOnce()
    {
        Predator wolf = game.Spawn("Wolf", 0f, 30f);
        Assert.NotNull(wolf);
        Assert.Equal(1.4f, wolf.Nose);
        Assert.Null(game.Spawn("Boar", 90f, 30f));
        BaseAI boar = Game.Ai("Boar");

        Character template = Example.World.Prefabs["Wolf"].GetComponent<Character>();
        template.m_flying = true;
        try { Assert.Null(game.Spawn("Wolf", 180f, 30f)); }
        finally { template.m_flying = false; }

        game.Run("set Predators Wolf:3", "set CarcassEaters Ulv");
        game.Until(() => false, 0.1f);
        Assert.Equal(3f, wolf.Nose);
        Assert.False(wolf.CarcassEater);

        game.Run("set Predators Boar:0.7");
        Assert.True(game.Until(() => Predators.Get(boar) != null, 1f));
        Assert.Equal(0.7f, Predators.Get(boar).Nose);
        Assert.Null(Predators.Get(wolf.Ai));
    }

    [Fact]
    public void Hunt_GoesUnawareInterestedTrackingPursuitSearchingGiveUpUnaware()
    {
        game.Run("set EnableTrails false", "set SearchSeconds 5", "set GiveUpCooldownSeconds 20", "give RawMeat 10", "ph_wind 0 1");
        Predator wolf = game.Spawn("Wolf", 0f, 60f);

        Assert.True(game.Until(() => wolf.State == HuntState.Pursuit, 40f));
        Assert.Matches("Unaware -> Interested: smells Player at .* m, intensity", Log);
        Assert.Matches("Interested -> Tracking: strong, steady scent", Log);
        Assert.Matches("Tracking -> Pursuit: (sighted|nose to nose|locked on)", Log);

        game.Run("goto 0 -300");
        Assert.True(game.Until(() => wolf.State == HuntState.Searching, 10f));
        Assert.Contains("Pursuit -> Searching: lost sight of Player", Log);
        Assert.True(game.Until(() => wolf.State == HuntState.GiveUp, 10f));
        Assert.Contains("Searching -> GiveUp: searched 5.0 s without finding it; ignores it for 20.0 s", Log);
        Assert.True(game.Until(() => wolf.State == HuntState.Unaware, 25f));
        Assert.Contains("GiveUp -> Unaware: cooldown over", Log);
    }

    [Fact]
    public void ScentMovement_WalksWhileInterested_SetsAnUnreachableSourceAside()
    {
        // Food behind a closed ring of walls, 7 m from every side: the way on is refused wherever the wolf tries.
        Vector3 food = new Vector3(0f, 0f, 80f);
        GameObject wall = Example.World.Prefabs["wood_floor"];
        for (int i = -3; i <= 3; i++)
        {
            UnityEngine.Object.Instantiate(wall, food + new Vector3(i * 2f, 1f, 7f), Quaternion.Euler(90f, 0f, 0f));
            UnityEngine.Object.Instantiate(wall, food + new Vector3(i * 2f, 1f, -7f), Quaternion.Euler(90f, 0f, 0f));
            UnityEngine.Object.Instantiate(wall, food + new Vector3(7f, 1f, i * 2f), Quaternion.Euler(90f, 90f, 0f));
            UnityEngine.Object.Instantiate(wall, food + new Vector3(-7f, 1f, i * 2f), Quaternion.Euler(90f, 90f, 0f));
        }
        UnityEngine.Object.Instantiate(Example.World.Prefabs["RawMeat"], food, Quaternion.identity).GetComponent<ItemDrop>().m_itemData.m_stack = 5;
        Predator wolf = game.Spawn("Wolf", 0f, 100f);

        Assert.True(game.Until(() => wolf.State == HuntState.Interested, 10f));
        int key = wolf.SourceKey;
        Assert.Equal(SourceKind.Food, wolf.SourceKind);
        game.Until(() => false, 1f);
        Assert.InRange(wolf.Character.GetVelocity().magnitude, 0.1f, wolf.Character.m_walkSpeed + 0.01f);

        Assert.True(game.Until(() => Log.Contains("cannot find a way to the food on the ground"), 120f));
        Assert.Equal(HuntState.Unaware, wolf.State);
        Assert.True(wolf.IsIgnored(key, Time.time));
    }

    [Fact]
    public void SightAndHearing_UnawareSpotsOnlyWithinPartOfItsViewRange_HearingGivesAClue()
    {
        game.Run("ph_wind 0 1");
        Predator upwind = game.Spawn("Wolf", 180f, 20f);
        MethodInfo sense = typeof(BaseAI).GetMethod("CanSenseTarget", BindingFlags.Instance | BindingFlags.NonPublic);
        Assert.False((bool)sense.Invoke(upwind.Ai, new object[] { Game.Player, false }));
        game.Run("goto 0 -9");
        Assert.True((bool)sense.Invoke(upwind.Ai, new object[] { Game.Player, false }));

        game.Reset();
        game.Run("ph_wind 0 1");
        Predator listener = game.Spawn("Wolf", 180f, 35f);
        Assert.True(game.Until(() => listener.State == HuntState.Interested, 5f));
        Assert.Equal("heard Player", listener.Reason);
    }

    [Fact]
    public void PlayerScent_BodyFoodAndBlood_PublishedToTheZdo()
    {
        game.Run("give RawMeat 8");
        game.Until(() => false, 1f);
        Assert.Contains("your scent 4.5 = body 1.0 + food 3.5 (8 raw, 0 cooked) + blood 0.0", game.Run("ph_scent"));
        game.Run("give CookedMeat 2", "give Raspberry 5", "hurt 30");
        game.Until(() => false, 1f);
        Assert.Equal(2, PlayerScent.LocalLoad.CookedCount);
        Assert.Equal(0.9f, PlayerScent.LocalBlood, 0.02f);

        game.Spawn("Boar", 0f, 5f);
        game.Run("kill", "ph_blood 2");
        Assert.Equal(4.4f, PlayerScent.LocalBlood, 0.05f);
        game.Until(() => false, 1f);
        ZDO zdo = Game.Player.GetComponent<ZNetView>().GetZDO();
        Assert.Equal(PlayerScent.LocalTotal, zdo.GetFloat(PlayerScent.ScentKey, -1f));
        Assert.Equal(PlayerScent.LocalBlood, zdo.GetFloat(PlayerScent.BloodKey, -1f), 0.05f);
    }

    [Fact]
    public void Trails_WalkingLaysPoints_APredatorOnTheTrailHeadsForTheFreshestPointAhead()
    {
        for (int z = 0; z <= 30; z += 3)
        {
            game.Run("goto 0 " + z);
            game.Until(() => false, 1.1f);
        }
        Assert.InRange(PlayerScent.TrailPointCount, 10, 12);
        Assert.Contains("trail points: " + PlayerScent.TrailPointCount, game.Run("ph_status"));

        game.Run("goto 400 400");
        Predator wolf = game.Spawn("Wolf", 225f, 570f);
        Assert.True(game.Until(() => wolf.State == HuntState.Interested, 10f));
        Assert.Equal(SourceKind.Trail, wolf.Fix.Kind);
        Assert.True(wolf.Fix.Goal.z > wolf.Fix.Source.z + 6f);

        // Standing still after the trails were switched off and on again still lays a point.
        game.Run("set EnableTrails false");
        game.Until(() => false, 1.1f);
        game.Run("set EnableTrails true");
        game.Until(() => false, 1.1f);
        Assert.Single(PlayerScent.TrailOf(Game.Player).Points);
    }

    [Fact]
    public void WindAndRain_DownwindCarriesFurthest_ResetReturnsTheWeathers_RainEasesIn()
    {
        Match ranges = Regex.Match(game.Run("ph_wind 90 1", "ph_scent"), @"from ([\d.]+) m downwind, ([\d.]+) m across, ([\d.]+) m upwind");
        float down = float.Parse(ranges.Groups[1].Value), across = float.Parse(ranges.Groups[2].Value), up = float.Parse(ranges.Groups[3].Value);
        Assert.True(down > across && across > up);
        Assert.Equal(90f, Air.WindBearing, 0.1f);

        game.Run("ph_wind reset");
        Assert.Equal(45f, Air.WindBearing, 0.1f);
        Assert.Equal(0.3f, Air.WindIntensity);

        game.Run("set RainRampSeconds 10", "rain on");
        game.Until(() => false, 5f);
        Assert.Equal(0.5f, Air.RainLevel, 0.02f);
        Assert.Equal(0.7f, Air.RainFactor, 0.02f);
        game.Run("rain off");
        game.Until(() => false, 2f);
        Assert.Equal(0.3f, Air.RainLevel, 0.02f);
    }

    [Fact]
    public void FoodOnTheGround_Smells_APredatorComesNosesAroundThenIgnoresIt()
    {
        game.Run("set FoodLingerSeconds 3", "drop RawMeat 5", "goto 0 -100");
        game.Until(() => false, 2.5f);
        Assert.Contains("food on the ground: 1", game.Run("ph_status"));
        Predator wolf = game.Spawn("Wolf", 0f, 130f);

        Assert.True(game.Until(() => Log.Contains("reached the food on the ground; noses around it for 3.0 s"), 40f));
        int key = wolf.SourceKey;
        Assert.True(game.Until(() => Log.Contains("Unaware: done nosing around the food on the ground"), 5f));
        Assert.True(wolf.IsIgnored(key, Time.time));
    }

    [Fact]
    public void Caches_RaisedChestIsProtected_StairsEndIt_BuildingNearbyRechecksSoon_GroundChestDrawsAWolf()
    {
        game.Run("set CacheRecheckSeconds 600", "bridge ph/build_cache height=4 forward=10");
        Assert.True(game.Until(() => StoredFood.All.Any(c => c.Checked), 10f));
        StoredFood.Chest cache = StoredFood.All.Single(c => c.Checked);
        Assert.True(cache.Protected);
        Assert.Contains("PROTECTED, emits 0.0 (base 4.0 m up; the building surfaces at its level cannot be reached on foot)", game.Run("ph_cache"));

        game.Run("bridge ph/build_ramp", "bridge ph/recheck_caches");
        Assert.False(cache.Protected);
        Assert.Contains("a creature can walk up to", cache.Verdict);
        Assert.Equal(1, game.Bridge("ph/caches").GetProperty("count").GetInt32());

        game.Run("place wood_floor");
        Assert.InRange(cache.NextCheck - Time.time, 0f, 6f);

        game.Reset();
        game.Run("bridge ph/build_cache height=0 forward=10", "goto 0 -150");
        Predator wolf = game.Spawn("Wolf", 0f, 190f);
        Assert.True(game.Until(() => wolf.SourceKind == SourceKind.Chest, 20f));
        Assert.False(StoredFood.All.Single().Protected);
    }

    [Fact]
    public void Carcasses_SmelledByChance_HandedOver_FedByTheDeadRemain_ThenSated()
    {
        game.Run("set CarcassChanceByBiome Meadows:100");
        game.Spawn("Boar", 0f, 5f);
        Predator wolf = game.Spawn("Wolf", 0f, 90f);
        game.Run("kill", "goto 0 -60");
        Assert.True(game.Until(() => wolf.State == HuntState.Feeding, 60f));
        Assert.Contains("smells a carcass in Meadows: 100% chance", Log);
        Assert.Matches(@"close to the carcass \(([0-2]\d|30)\.\d m\): over to The Dead Remain", Log);

        Assert.True(game.Until(() => wolf.State != HuntState.Feeding, 60f));
        Assert.Contains("Feeding -> Unaware: finished feeding, sated for 10.0 min", Log);
        Assert.True(wolf.Sated(Time.time));

        game.Run("set UseDeadRemain false");
        Assert.True(game.Until(() => DeadRemainLink.Carcasses.Count == 0, 1f));
    }

    [Fact]
    public void Herds_APredatorInAHerdKeepsToItWhileItOnlySmells_UnlessMigrantsFollowScent()
    {
        game.Run("give RawMeat 10", "ph_wind 0 1");
        Predator wolf = game.Spawn("Wolf", 0f, 50f);
        game.Run("herd");
        game.Until(() => false, 6f);
        Assert.True(wolf.Dormant);
        Assert.Equal(HuntState.Unaware, wolf.State);
        Assert.Contains("in a herd", game.Run("ph_list"));

        game.Run("set MigrantsFollowScent true");
        Assert.True(game.Until(() => wolf.State == HuntState.Interested, 6f));
    }

    [Fact]
    public void PursuitExtras_PursuitNavmeshReachesARaisedPlayer_Leaps_Bursts()
    {
        Assert.StartsWith("11 pursuit agent types; Humanoid step 0.3 -> 1.0 m", PathAgents.Report);
        game.Run("bridge ph/build_cache height=0.9 forward=10", "goto 0.7 10.7");
        Predator wolf = game.Spawn("Wolf", 180f, 20f);
        Assert.True(game.Until(() => wolf.Character.m_runSpeed > 8f, 20f));
        Assert.Equal(8f * 1.35f, wolf.Character.m_runSpeed, 0.01f);
        Assert.True(game.Until(() => wolf.Leaps > 0, 20f));
        Assert.Contains("pursuit navmesh reaches Player where the normal one does not (step 1.0 m)", Log);
        Assert.True(game.Until(() => Vector3.Distance(wolf.Position, Game.Player.transform.position) < 2f, 10f));

        // Held up by a low row of chests it sees over, short of the player: it leaps over.
        game.Reset();
        for (int x = -4; x <= 4; x++) UnityEngine.Object.Instantiate(Example.World.Prefabs["piece_chest_wood"], new Vector3(x, 0f, 0f), Quaternion.identity);
        game.Run("goto 0 -5");
        Predator stuck = game.Spawn("Wolf", 0f, 25f);
        Assert.True(game.Until(() => stuck.Leaps > 0, 30f));
        Assert.Matches(@"leaps [\d.]+ m across, [\d.-]+ m up toward Player \(stuck\)", Log);
    }

    [Fact]
    public void Reports_ConsoleAndBridgeToolsGiveTheirNumbers()
    {
        game.Run("give RawMeat 8", "bridge ph/build_cache height=4 forward=10");
        game.Spawn("Wolf", 90f, 30f);
        game.Until(() => false, 1f);
        Assert.Contains("predators here: 1", game.Run("ph_status"));
        Assert.Matches(@"Wolf#\d+ \w+ \d+ s, \d+ m from you", game.Run("ph_list"));

        Assert.Contains("Predators Hunt 0.1.0", game.Bridge("ph/status").GetProperty("text").GetString());
        Assert.Equal(PlayerScent.LocalTotal, game.Bridge("ph/scent").GetProperty("total").GetSingle());
        Assert.Equal(1, game.Bridge("ph/predators").GetProperty("count").GetInt32());
        Assert.Equal(1, game.Bridge("ph/caches").GetProperty("count").GetInt32());
        Assert.Equal(1, game.Bridge("ph/recheck_caches").GetProperty("rechecked").GetInt32());
        Assert.Equal(90f, game.Bridge("ph/wind bearing=90 intensity=1").GetProperty("windBearing").GetSingle(), 0.1f);
        Assert.Equal("blood now 2.0", game.Bridge("ph/blood amount=2").GetProperty("text").GetString());
        JsonElement probe = game.Bridge("ph/probe bearing=90 distance=50");
        Assert.Equal("player", probe.GetProperty("source").GetString());
        Assert.Equal(1f - 50f / probe.GetProperty("range").GetSingle(), probe.GetProperty("intensity").GetSingle(), 0.01f);
    }

    [Fact]
    public void TestWorld_SpawnsBuildsAndClearsUp()
    {
        JsonElement wolf = game.Bridge("ph/spawn prefab=Wolf bearing=90 distance=30");
        Assert.Equal(30f, wolf.GetProperty("x").GetSingle(), 0.01f);
        Assert.Equal(0f, wolf.GetProperty("z").GetSingle(), 0.01f);
        Assert.Equal("no prefab Nothing", game.Bridge("ph/spawn prefab=Nothing").GetProperty("reason").GetString());

        JsonElement cache = game.Bridge("ph/build_cache height=4 forward=10");
        Assert.Equal(10, cache.GetProperty("pieces").GetInt32());
        Assert.Equal(10, cache.GetProperty("item").GetInt32());
        Assert.Equal(4, game.Bridge("ph/build_ramp").GetProperty("flights").GetInt32());
        Assert.Equal(15, game.Bridge("ph/clear_test").GetProperty("removed").GetInt32());
        Assert.Empty(Frames.Live.OfType<Piece>());
        Assert.DoesNotContain(BaseAI.BaseAIInstances, ai => ai != null);
    }

    [Fact]
    public void OffAndAway_SwitchedOffReleasesAndOnResumes_QuitResetsTheWorldAndRemovesThePatches()
    {
        string output = Game.Start(Directory.CreateTempSubdirectory().FullName,
            "give RawMeat 10", "ph_wind 0 1", "bridge ph/spawn prefab=Wolf bearing=0 distance=40", "wait 6",
            "set Enabled false", "wait 1", "ph_list", "set Enabled true", "wait 6", "quit");

        Assert.Matches(@"Wolf#\d+ \w+ -> Unaware: Predators Hunt switched off", output);
        Assert.Matches(@"Predators Hunt off\.[\s\S]*Wolf#\d+ Unaware \d+ s", output);
        Assert.Matches(@"Predators Hunt on\.[\s\S]*Unaware -> \w+", output);
        Assert.Matches(@"-> Unaware: world unloaded[\s\S]*methods still patched by Predators Hunt: 0", output);
    }
}
