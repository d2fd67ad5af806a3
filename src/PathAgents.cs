/*
 * Builds a second set of navmesh agent types for pursuing predators by cloning each game walker
 * type through Pathfinding's private methods. It also answers which clone belongs to a game type
 * and what query filter to use for any type. Setup runs from the SetupAgents hook: it clears the
 * registry, clones each Walkers entry under PursuitOffset plus the game id, copies selected
 * settings fields, and raises the climb and jump limits from PhConfig. It sets the slope limit to
 * the configured value and records each success in Registered. HasPursuit and Ready read that
 * registry, so both stay false until Setup has cloned at least one type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace PredatorsHunt
{
    /// <summary>
    /// The navmesh a pursuing predator walks instead of the one everything else walks. For each walking agent type the game
    /// has, a clone is registered through Pathfinding's own private AddAgent/GetSettings at a fixed offset above the game's
    /// type numbers, with the step height, slope limit and jump limits raised from the config. If reflection fails, pursuers
    /// use the normal navmesh.
    /// </summary>
    internal static class PathAgents
    {
        /// <summary>
        /// Added to a game type's numeric value to form its pursuit id; for example, a game type
        /// with value 3 becomes 67. IsPursuit treats every id at or above 64 as a clone.
        /// </summary>
        private const int PursuitOffset = 64;

        /// <summary>The game agent types that get a pursuit clone.</summary>
        private static readonly Pathfinding.AgentType[] Walkers =
        {
            Pathfinding.AgentType.Humanoid, Pathfinding.AgentType.TrollSize, Pathfinding.AgentType.HugeSize,
            Pathfinding.AgentType.HorseSize, Pathfinding.AgentType.HumanoidNoSwim, Pathfinding.AgentType.HumanoidAvoidWater,
            Pathfinding.AgentType.HumanoidBig, Pathfinding.AgentType.GoblinBruteSize, Pathfinding.AgentType.HumanoidBigNoSwim,
            Pathfinding.AgentType.Abomination, Pathfinding.AgentType.SeekerQueen
        };

        /// <summary>
        /// These lookups are resolved once, when the class is first used. Any lookup that fails
        /// stays null, and Setup and TryFilter check for null before use.
        /// </summary>
        private static readonly MethodInfo AddAgentMethod = AccessTools.Method(typeof(Pathfinding), "AddAgent");
        private static readonly MethodInfo GetSettingsMethod = AccessTools.Method(typeof(Pathfinding), "GetSettings");
        private static readonly Type SettingsType = AccessTools.Inner(typeof(Pathfinding), "AgentSettings");
        /// <summary>
        /// Null whenever the nested settings type is missing, so a single guard on BuildField
        /// covers both lookups.
        /// </summary>
        private static readonly FieldInfo BuildField = SettingsType != null ? AccessTools.Field(SettingsType, "m_build") : null;
        /// <summary>
        /// Optional: when this field is missing, TryFilter falls back to a mask with every area bit
        /// set.
        /// </summary>
        private static readonly FieldInfo AreaMaskField = SettingsType != null ? AccessTools.Field(SettingsType, "m_areaMask") : null;
        /// <summary>
        /// After AddAgent, these fields on the clone are overwritten with the source's values; a
        /// name that is not found is skipped.
        /// </summary>
        private static readonly string[] CopiedFields = { "m_canWalk", "m_avoidWater", "m_canSwim", "m_swimDepth", "m_areaMask" };

        /// <summary>
        /// Holds the pursuit ids whose clone was fully configured in the latest Setup run.
        /// </summary>
        private static readonly HashSet<int> Registered = new HashSet<int>();

        internal static string Report { get; private set; } = "not set up yet";
        internal static bool Ready { get { return Registered.Count > 0; } }

        /// <summary>The pursuit type for a game type, and whether that clone exists.</summary>
        internal static Pathfinding.AgentType PursuitOf(Pathfinding.AgentType type) { return (Pathfinding.AgentType)(PursuitOffset + (int)type); }
        internal static bool HasPursuit(Pathfinding.AgentType type) { return Registered.Contains(PursuitOffset + (int)type); }
        internal static bool IsPursuit(Pathfinding.AgentType type) { return (int)type >= PursuitOffset; }

        internal static void Setup(Pathfinding pathfinding)
        {
            // Cleared first so a repeated Setup reflects only this run. A run that is disabled or
            // fails leaves HasPursuit false for every type.
            Registered.Clear();

            if (!PhConfig.PursuitNavmesh.Value)
            {
                Report = "off (PursuitNavmesh = false)";
                return;
            }

            // AreaMaskField is not required here, because the copy loop and TryFilter both handle
            // its absence.
            if (AddAgentMethod == null || GetSettingsMethod == null || BuildField == null)
            {
                Report = "unavailable (Pathfinding internals not found)";
                Plugin.Log.LogWarning("Predators Hunt: pursuit navmesh unavailable in this Valheim build; pursuers use the normal navmesh.");
                return;
            }

            List<string> caps = new List<string>();
            for (int n = 0; n < Walkers.Length; n++)
            {
                Pathfinding.AgentType source = Walkers[n];

                try
                {
                    object sourceSettings = GetSettingsMethod.Invoke(pathfinding, new object[] { source });
                    // A game type with no settings is skipped and stays unregistered.
                    if (sourceSettings == null) continue;

                    object clone = AddAgentMethod.Invoke(pathfinding, new object[] { PursuitOf(source), sourceSettings });
                    if (clone == null) continue;

                    for (int i = 0; i < CopiedFields.Length; i++)
                    {
                        FieldInfo f = AccessTools.Field(SettingsType, CopiedFields[i]);
                        if (f != null) f.SetValue(clone, f.GetValue(sourceSettings));
                    }

                    // NavMeshBuildSettings is a struct, so GetValue returns a copy. The edited
                    // copy only takes effect once SetValue writes it back onto the clone below.
                    NavMeshBuildSettings srcBuild = (NavMeshBuildSettings)BuildField.GetValue(sourceSettings);
                    NavMeshBuildSettings build = (NavMeshBuildSettings)BuildField.GetValue(clone);

                    // The step height becomes the larger of the source's value and the configured
                    // value, capped at 90% of the agent height. For example, source 0.4, config
                    // 1.2 and height 2.0 give min(1.2, 1.8) = 1.2; with height 1.0 the result is
                    // 0.9.
                    build.agentClimb = Mathf.Min(Mathf.Max(srcBuild.agentClimb, PhConfig.PursuitStepHeight.Value),
                                                 build.agentHeight * 0.9f);
                    // Unlike the other limits, the slope is set straight from config, so a
                    // configured value below the source's lowers it.
                    build.agentSlope = PhConfig.PursuitSlopeLimit.Value;
                    // Ledge drop and jump distance are only raised and never drop below the
                    // source's values.
                    build.ledgeDropHeight = Mathf.Max(build.ledgeDropHeight, PhConfig.PursuitJumpHeight.Value);
                    build.maxJumpAcrossDistance = Mathf.Max(build.maxJumpAcrossDistance, PhConfig.PursuitJumpDistance.Value);
                    BuildField.SetValue(clone, build);

                    // Reached only when every step above succeeded, so a throw leaves this type
                    // unregistered.
                    Registered.Add(PursuitOffset + (int)source);

                    if (source == Pathfinding.AgentType.Humanoid)
                    {
                        // Only Humanoid is validated and summarised, against a box centred on the
                        // origin that is 64 by 64 wide and 6000 tall.
                        string[] verdict = build.ValidationReport(new Bounds(Vector3.zero, new Vector3(64f, 6000f, 64f)));
                        caps.Add("Humanoid step " + srcBuild.agentClimb.ToString("0.0#") + " -> " + build.agentClimb.ToString("0.0#")
                            + " m, slope " + srcBuild.agentSlope.ToString("0") + " -> " + build.agentSlope.ToString("0") + " deg"
                            + (verdict != null && verdict.Length > 0 ? " (Unity: " + string.Join("; ", verdict) + ")" : ""));
                    }
                }
                catch (Exception e)
                {
                    // Keyed by agent type, so each failing type is logged once while the loop
                    // continues with the remaining types.
                    Plugin.LogOnce("agent-" + source, "Predators Hunt: pursuit agent for " + source + " failed (" + e.Message + ").");
                }
            }

            // With all eleven walkers cloned, this reads "11 pursuit agent types; Humanoid step
            // …".
            Report = Registered.Count + " pursuit agent types" + (caps.Count > 0 ? "; " + string.Join("; ", caps) : "");
            Plugin.Log.LogInfo("Predators Hunt: " + Report);
        }

        /// <summary>
        /// The agent type id and area mask a search for the given agent type should ask the mesh with, read from the
        /// registered settings.
        /// </summary>
        internal static bool TryFilter(Pathfinding.AgentType type, out NavMeshQueryFilter filter)
        {
            // The filter stays at its default whenever the method returns false.
            filter = default(NavMeshQueryFilter);

            if (Pathfinding.instance == null || GetSettingsMethod == null || BuildField == null) return false;

            try
            {
                // This works for game ids and pursuit ids alike.
                object settings = GetSettingsMethod.Invoke(Pathfinding.instance, new object[] { type });
                if (settings == null) return false;

                NavMeshBuildSettings build = (NavMeshBuildSettings)BuildField.GetValue(settings);
                filter.agentTypeID = build.agentTypeID;
                // The unchecked cast turns 0xFFFFFFFF into -1, which sets every area bit; it is
                // used when the area-mask field was not found.
                filter.areaMask = AreaMaskField != null ? (int)AreaMaskField.GetValue(settings) : unchecked((int)0xFFFFFFFF);
                return true;
            }
            catch { return false; }
        }
    }
}
