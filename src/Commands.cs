/*
 * Exposes diagnostics and test controls for predator scent and hunting in two forms: game console
 * commands, registered once by Register, and methods tagged with BridgeToolAttribute that return
 * anonymous objects. Both forms share the same builders (Status, ScentReport, PredatorRows, Wind,
 * Blood), so console text and structured results come from the same numbers. Console input passes
 * through Run, which turns exceptions into text, logs the result and prints it to the terminal
 * line by line. Numeric arguments are parsed with the invariant culture, and any argument that is
 * missing or unreadable falls back to a fixed default.
 */
namespace PredatorsHunt;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

/// <summary>
/// Marks a method as a named tool with a human-readable description; it can be placed only on
/// methods.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
internal sealed class BridgeToolAttribute(string name, string description) : Attribute
{
    public string Name { get; } = name;
    public string Description { get; } = description;
}

internal static class PhCommands
{
    /// <summary>
    /// Default search radius, in metres, for ph_list and ph/predators; distances are straight-line
    /// Vector3.Distance values that include height.
    /// </summary>
    private const float ListRange = 120f;

    /// <summary>
    /// Snapshot of one predator. The console formats it with ToString, and ph/predators copies its
    /// fields into an anonymous object.
    /// </summary>
    private sealed class PredatorRow
    {
        public string name, prefab, state, reason, source, target;
        public float seconds, distance, intensity, sourceDistance, x, y, z;
        public bool pursuitNavmesh, sated, dormant, owner;
        public int leaps;
        /// <summary>
        /// Optional parts appear only when they apply: the smell clause is left out when source is
        /// "nothing", the target clause when target is null, and the leaps clause when leaps is 0.
        /// For example, a predator with no source, no target and no flags prints just name, state,
        /// seconds, distance and " - reason".
        /// </summary>
        public override string ToString() => $"{name} {state} {seconds.ToString("0", CultureInfo.InvariantCulture)} s, {distance.ToString("0", CultureInfo.InvariantCulture)} m from you" + (source != "nothing" ? $", smells {source} (I {intensity.ToString("0.00", CultureInfo.InvariantCulture)} at {sourceDistance.ToString("0", CultureInfo.InvariantCulture)} m)" : "") + (target != null ? $", target {target}" : "") + (pursuitNavmesh ? ", pursuit navmesh" : "") + (leaps > 0 ? $", {leaps} leaps" : "") + (sated ? ", sated" : "") + (dormant ? ", in a herd" : "") + $" - {reason}";
    }

    /// <summary>
    /// Set before the try block, so calling Register again never adds duplicate commands, and a
    /// registration that failed is not attempted again.
    /// </summary>
    private static bool registered;

    internal static void Register()
    {
        if (registered) { return; }
        registered = true;
        try
        {
            // The command objects are never stored; each one is built only so that it registers.
            new Terminal.ConsoleCommand("ph_status", "Predators Hunt: version, link status, your scent, wind and rain, predators by state",
                args => Run(args, _ => Status()));
            new Terminal.ConsoleCommand("ph_list", "Predators Hunt: [range] predators near you with state, source and reason",
                args => Run(args, a => List(a.Length > 1 ? ParseFloat(a[1], ListRange) : ListRange)));
            new Terminal.ConsoleCommand("ph_scent", "Predators Hunt: your scent and how far a wolf smells you downwind, across and upwind",
                args => Run(args, _ => Scent()));
            new Terminal.ConsoleCommand("ph_cache", "Predators Hunt: [range] food chests near you and whether each is a protected cache",
                args => Run(args, a => Caches(a.Length > 1 ? ParseFloat(a[1], 40f) : 40f)));
            // Only the exact word "reset" resets the wind. Otherwise "ph_wind 90 0.5" forces the
            // wind toward 90 degrees at 0.5, and leaving out the intensity gives 1.
            new Terminal.ConsoleCommand("ph_wind", "Predators Hunt: <bearing> <0-1> force the wind (blowing toward bearing, 0 = north), or 'reset' (this peer only)",
                args => Run(args, a => a.Length > 1 && a[1] == "reset" ? Wind(0f, 0f, true) : Wind(a.Length > 1 ? ParseFloat(a[1], 0f) : 0f, a.Length > 2 ? ParseFloat(a[2], 1f) : 1f, false)));
            new Terminal.ConsoleCommand("ph_blood", "Predators Hunt: <amount> add fresh blood to your scent (testing)",
                args => Run(args, a => Blood(a.Length > 1 ? ParseFloat(a[1], 1f) : 1f)));
        }
        catch (Exception e)
        {
            // Logged through LogOnce under the key "commands", so a repeated failure is reported
            // only once.
            Plugin.LogOnce("commands", $"Predators Hunt: console commands could not be registered ({e.Message}).");
        }
    }

    /// <summary>
    /// An exception becomes text of the form "failed: Type: message", so errors show in the console
    /// instead of escaping. An empty result prints nothing. Without a terminal Context, the text
    /// only goes to the log, under a header with the command name from args[0].
    /// </summary>
    private static void Run(Terminal.ConsoleEventArgs args, Func<string[], string> command)
    {
        string text;
        try { text = command(args.Args); }
        catch (Exception e) { text = "failed: " + e.GetType().Name + ": " + e.Message; }
        if (string.IsNullOrEmpty(text)) { return; }
        Plugin.Log.LogInfo($"[{args[0]}]\n{text}");
        if (args.Context == null) { return; }
        foreach (string line in text.Split('\n')) { args.Context.AddString(line); }
    }

    /// <summary>
    /// Invariant culture means "0.5" parses on every locale, while "0,5" fails and returns the
    /// fallback.
    /// </summary>
    private static float ParseFloat(string text, float fallback) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : fallback;
    private static string F(float value) => value.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds a multi-line summary. The final line counts predators in total and then per
    /// HuntState, in enum order.
    /// </summary>
    private static string Status()
    {
        StringBuilder sb = new();
        sb.AppendLine($"{Plugin.Name} {Plugin.Version}{(PhConfig.Enabled.Value ? "" : " (switched OFF)")}");
        sb.AppendLine("patches: " + Hooks.Summary());
        sb.AppendLine("The Dead Remain: " + DeadRemainLink.Status + "; carcasses smelled: " + DeadRemainLink.Carcasses.Count);
        sb.AppendLine("pursuit navmesh: " + PathAgents.Report);
        sb.AppendLine(Scent());
        sb.AppendLine("food chests emitting: " + StoredFood.Emitters.Count + ", food on the ground: " + ScentField.DroppedFoods.Count + ", trail points: " + PlayerScent.TrailPointCount);
        sb.Append("predators here: " + Predators.Count);
        foreach (HuntState state in Enum.GetValues(typeof(HuntState)))
        {
            int count = Predators.CountIn(state);
            // States with zero predators are left out, so the line reads like "predators here: 3,
            // A 2, B 1".
            if (count > 0) { sb.Append($", {state} {count}"); }
        }
        return sb.ToString();
    }

    private struct ScentNumbers
    {
        internal float body, food, blood, total, nose, stillAirRange, downwindRange, crosswindRange, upwindRange;
        internal int raw, cooked;
        internal float windIntensity, windBearing, rainLevel, rainFactor;
        internal string environment;
    }

    /// <summary>
    /// Gathers the local player's scent parts and the weather into one struct, so the console text
    /// and ph/scent report the same numbers.
    /// </summary>
    private static ScentNumbers ScentReport()
    {
        ScentNumbers n = new()
        {
            body = PlayerScent.LocalBody, food = PlayerScent.LocalFood, blood = PlayerScent.LocalBlood, total = PlayerScent.LocalTotal,
            raw = PlayerScent.LocalLoad.RawCount, cooked = PlayerScent.LocalLoad.CookedCount,
            windIntensity = Air.WindIntensity, windBearing = Air.WindBearing, rainLevel = Air.RainLevel, rainFactor = Air.RainFactor,
            environment = Air.EnvironmentName,
        };
        n.nose = PhConfig.NoseOf("Wolf");
        // A wolf nose that is zero or negative is replaced by 1, so the ranges below never
        // collapse to zero.
        if (n.nose <= 0f) { n.nose = 1f; }
        // The downwind, crosswind and upwind ranges come from ScentField. The still-air range is
        // computed on the next line.
        ScentField.RangesFor(n.total, n.nose, out n.downwindRange, out n.crosswindRange, out n.upwindRange);
        // Still air: base range times total scent times nose times rain factor, capped by the
        // maximum. With base 20, total 2, nose 1.5 and rain 0.5 this gives 30 m, which becomes 25
        // m if the cap is 25.
        n.stillAirRange = Mathf.Min(PhConfig.MaxScentRange.Value, PhConfig.BaseScentRange.Value * n.total * n.nose * Air.RainFactor);
        return n;
    }

    private static string Scent()
    {
        ScentNumbers n = ScentReport();
        return $"your scent {F(n.total)} = body {F(n.body)} + food {F(n.food)} ({n.raw} raw, {n.cooked} cooked) + blood {F(n.blood)}" + "\n" +
               $"wind {F(n.windIntensity)} blowing toward {n.windBearing.ToString("0")} deg, rain {F(n.rainLevel)} ({n.environment}), range x{n.rainFactor.ToString("0.00", CultureInfo.InvariantCulture)}" + "\n" +
               $"a wolf (nose {F(n.nose)}) smells you from {F(n.downwindRange)} m downwind, {F(n.crosswindRange)} m across, {F(n.upwindRange)} m upwind (still air {F(n.stillAirRange)} m)";
    }

    /// <summary>
    /// The counter tells an empty result apart from rows that were printed.
    /// </summary>
    private static string List(float range)
    {
        if (Player.m_localPlayer == null) { return "no local player"; }
        StringBuilder sb = new();
        int count = 0;
        foreach (var row in PredatorRows(range))
        {
            sb.AppendLine(row.ToString());
            count++;
        }
        // TrimEnd drops the newline left by the last AppendLine.
        return count == 0 ? "no predators you own within " + F(range) + " m" : sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Lists chests within range of the player. Chests whose Container is null are skipped, and
    /// chests without food are reported as "no food" without protection details.
    /// </summary>
    private static string Caches(float range)
    {
        Player player = Player.m_localPlayer;
        if (player == null) { return "no local player"; }
        StringBuilder sb = new();
        foreach (StoredFood.Chest chest in StoredFood.All)
        {
            if (chest.Container == null || Vector3.Distance(chest.Center, player.transform.position) > range) { continue; }
            string verdict = chest.Load.Any ? (chest.Protected ? "PROTECTED" : "not protected") + ", emits " + F(chest.Strength) + " (" + chest.Verdict + ")" : "no food";
            sb.AppendLine(StoredFood.Describe(chest) + ": " + verdict);
        }
        return sb.Length == 0 ? "no chests within " + F(range) + " m" : sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Reset ignores bearing and intensity. Otherwise intensity is clamped to 0–1, both when it is
    /// applied and in the reply, while bearing is passed through unchanged.
    /// </summary>
    private static string Wind(float bearing, float intensity, bool reset)
    {
        if (EnvMan.instance == null) { return "no EnvMan"; }
        if (reset)
        {
            EnvMan.instance.ResetDebugWind();
            return "wind back to the weather's own";
        }
        EnvMan.instance.SetDebugWind(bearing, Mathf.Clamp01(intensity));
        return "wind forced: toward " + bearing.ToString("0") + " deg, intensity " + F(Mathf.Clamp01(intensity)) + " (eases in over a few seconds)";
    }

    private static string Blood(float amount)
    {
        PlayerScent.AddBlood(amount, "console");
        return "blood now " + F(PlayerScent.LocalBlood);
    }

    /// <summary>
    /// Predators without Ai or Character are skipped. Distance is measured from the local player,
    /// or from the world origin if there is none, because the bridge path reaches here without
    /// checking for a player. The seconds value is the time since the predator entered its current
    /// state, and rows are sorted nearest first.
    /// </summary>
    private static List<PredatorRow> PredatorRows(float range)
    {
        List<PredatorRow> rows = [];
        Player player = Player.m_localPlayer;
        Vector3 here = player != null ? player.transform.position : Vector3.zero;
        float now = Time.time;
        foreach (Predator p in Predators.All)
        {
            if (p.Ai == null || p.Character == null) { continue; }
            float distance = Vector3.Distance(p.Position, here);
            if (distance > range) { continue; }
            rows.Add(new PredatorRow
            {
                name = p.Name, prefab = p.Prefab, state = p.State.ToString(), reason = p.Reason, seconds = now - p.StateSince, distance = distance,
                source = Predator.KindName(p.SourceKind), intensity = p.Fix.Intensity, sourceDistance = p.Fix.Distance,
                target = p.Target != null ? (p.Target is Player pl ? pl.GetPlayerName() : Utils.GetPrefabName(p.Target.gameObject)) : null,
                pursuitNavmesh = p.UsingPursuitAgent, leaps = p.Leaps, sated = p.Sated(now), dormant = p.Dormant, owner = p.IsOwner,
                x = p.Position.x, y = p.Position.y, z = p.Position.z,
            });
        }
        rows.Sort((a, b) => a.distance.CompareTo(b.distance));
        return rows;
    }

    /// <summary>
    /// Returns the same text as ph_status, wrapped with ok = true.
    /// </summary>
    [BridgeTool("ph/status", "Predators Hunt: version, patches, The Dead Remain link, pursuit navmesh, your scent, counts by state")]
    private static object BridgeStatus() => new { ok = true, text = Status() };

    [BridgeTool("ph/scent", "Predators Hunt: your scent breakdown, wind, rain and a wolf's smelling range downwind / across / upwind")]
    private static object BridgeScent()
    {
        ScentNumbers n = ScentReport();
        return new { ok = true, body = n.body, food = n.food, raw = n.raw, cooked = n.cooked, blood = n.blood, total = n.total, windIntensity = n.windIntensity, windBearing = n.windBearing, rainLevel = n.rainLevel, rainFactor = n.rainFactor, environment = n.environment, nose = n.nose, stillAirRange = n.stillAirRange, downwindRange = n.downwindRange, crosswindRange = n.crosswindRange, upwindRange = n.upwindRange, trailPoints = PlayerScent.TrailPointCount };
    }

    /// <summary>
    /// The range defaults to ListRange, which matches ph_list.
    /// </summary>
    [BridgeTool("ph/predators", "Predators Hunt: predators within range (default 120 m) with state, seconds in it, source, intensity, reason")]
    private static object BridgePredators(float range = ListRange)
    {
        var rows = PredatorRows(range);
        var list = new List<object>();
        foreach (PredatorRow r in rows)
        {
            list.Add(new { name = r.name, prefab = r.prefab, state = r.state, seconds = r.seconds, reason = r.reason, distance = r.distance, source = r.source, intensity = r.intensity, sourceDistance = r.sourceDistance, target = r.target, pursuitNavmesh = r.pursuitNavmesh, leaps = r.leaps, sated = r.sated, dormant = r.dormant, owner = r.owner, x = r.x, y = r.y, z = r.z });
        }
        return new { ok = true, count = list.Count, predators = list };
    }

    [BridgeTool("ph/caches", "Predators Hunt: chests within range (default 40 m): food, height, protected, verdict, scent emitted")]
    private static object BridgeCaches(float range = 40f)
    {
        Player player = Player.m_localPlayer;
        var list = new List<object>();
        foreach (StoredFood.Chest chest in StoredFood.All)
        {
            // With no local player every chest is skipped, so the result is an empty list rather
            // than an error.
            if (chest.Container == null || player == null || Vector3.Distance(chest.Center, player.transform.position) > range) { continue; }
            list.Add(new { prefab = Utils.GetPrefabName(chest.Container.gameObject), x = chest.Center.x, y = chest.Center.y, z = chest.Center.z, raw = chest.Load.RawCount, cooked = chest.Load.CookedCount, height = chest.Height, @protected = chest.Protected, checkedYet = chest.Checked, verdict = chest.Verdict, strength = chest.Strength });
        }
        return new { ok = true, count = list.Count, caches = list };
    }

    [BridgeTool("ph/recheck_caches", "Predators Hunt: check every food chest's protection again now")]
    private static object BridgeRecheck()
    {
        int rechecked = 0;
        foreach (StoredFood.Chest chest in StoredFood.All)
        {
            // Only chests that still have a Container and contain food are checked, stamped with
            // the current Time.time; the count reports how many were checked.
            if (chest.Container != null && chest.Load.Any) { StoredFood.Check(chest, Time.time); rechecked++; }
        }
        return new { ok = true, rechecked };
    }

    [BridgeTool("ph/wind", "Predators Hunt: force the wind toward a compass bearing (0 = north) at an intensity 0-1, or reset=true")]
    private static object BridgeWind(float bearing = 0f, float intensity = 1f, bool reset = false) => new { ok = true, text = Wind(bearing, intensity, reset), windBearing = Air.WindBearing, windIntensity = Air.WindIntensity };

    [BridgeTool("ph/blood", "Predators Hunt: add fresh blood to your scent")]
    private static object BridgeBlood(float amount = 1f) => new { ok = true, text = Blood(amount) };

    /// <summary>
    /// Samples the scent field at a point away from the player, as if a predator stood there.
    /// </summary>
    [BridgeTool("ph/probe", "Predators Hunt: what a predator (nose, default the wolf's) at bearing/distance from you would smell best right now")]
    private static object BridgeProbe(float bearing = 0f, float distance = 50f, float nose = -1f, bool carcassEater = true)
    {
        Player player = Player.m_localPlayer;
        if (player == null) { return new { ok = false, reason = "no local player" }; }
        // A missing or non-positive nose uses the wolf's nose, raised to at least 0.1.
        if (nose <= 0f) { nose = Mathf.Max(0.1f, PhConfig.NoseOf("Wolf")); }
        float rad = bearing * Mathf.Deg2Rad;
        // The bearing is in degrees clockwise from north: sin gives x and cos gives z, so 0 points
        // along +z and 90 along +x. For example, bearing 90 and distance 50 gives a point 50 m
        // along +x at the player's height.
        Vector3 at = player.transform.position + new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad)) * distance;
        ScentFix fix = ScentField.Sample(at, nose, carcassEater, null);
        return new { ok = true, scent = fix.Valid, source = Predator.KindName(fix.Kind), intensity = fix.Intensity, distance = fix.Distance, range = fix.Range, wind = fix.Wind, strength = fix.Strength, rain = Air.RainFactor };
    }

    /// <summary>
    /// Spawning, placement and the returned object are all handled by TestWorld.Spawn.
    /// </summary>
    [BridgeTool("ph/spawn", "Predators Hunt: spawn a creature at a compass bearing and distance from you (ground height); returns its ZDOID")]
    private static object BridgeSpawn(string prefab = "Wolf", float bearing = 0f, float distance = 60f, int level = 1) => TestWorld.Spawn(prefab, bearing, distance, level);

    /// <summary>
    /// Passes all arguments to TestWorld.BuildCache. The defaults build a chest 4 m up and 10 m
    /// ahead, holding 10 RawMeat.
    /// </summary>
    [BridgeTool("ph/build_cache", "Predators Hunt (test): build a chest with raw meat on a platform `height` m up (0 = on the ground), `forward` m in front of you")]
    private static object BridgeBuildCache(float height = 4f, float forward = 10f, int raw = 10, string item = "RawMeat") => TestWorld.BuildCache(height, forward, raw, item);

    [BridgeTool("ph/build_ramp", "Predators Hunt (test): build stairs from the ground up to the last test platform")]
    private static object BridgeBuildRamp() => TestWorld.BuildRamp();

    [BridgeTool("ph/clear_test", "Predators Hunt (test): remove every piece and creature the test commands made")]
    private static object BridgeClearTest() => TestWorld.Clear();
}
