/*
 * Installs the mod's Harmony patches and routes each patched game method into the mod's own
 * classes: creature registration, per-frame AI ticks, idle movement, player sensing, creature
 * death, navmesh agent setup, chest creation and piece placement. Install calls TryPatch once per
 * feature, and TryPatch records the feature name in Installed or Failed so that Summary can report
 * both lists. Hooks that steer behaviour first check Active and look up the Predator registered
 * for the instance, and they do nothing when there is none. Most hook bodies wrap their call in
 * try/catch, log through Plugin.LogOnce, and leave the game's own method to run normally.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PredatorsHunt
{
    /// <summary>
    /// The mod's Harmony patches. Each one is applied on its own: a target missing from this Valheim build, or a patch
    /// that fails, only turns off its own feature and is logged. Every hook catches what it throws and lets Valheim carry on.
    /// </summary>
    internal static class Hooks
    {
        /// <summary>
        /// These lists are static and never cleared, so a second Install call appends its features
        /// again. Only Summary reads them.
        /// </summary>
        private static readonly List<string> Installed = new List<string>();
        private static readonly List<string> Failed = new List<string>();

        /// <summary>
        /// Each target is resolved by name and, where given, by parameter types. AccessTools.Method
        /// returns null when nothing matches, and TryPatch turns that into a disabled feature
        /// rather than an error.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            Type T = typeof(Hooks);

            TryPatch(harmony, "register predators", AccessTools.Method(typeof(BaseAI), "Awake"),
                null, new HarmonyMethod(T, "BaseAIAwakePostfix"));
            TryPatch(harmony, "state machine", AccessTools.Method(typeof(MonsterAI), "UpdateAI", new Type[] { typeof(float) }),
                new HarmonyMethod(T, "UpdateAIPrefix"), null);
            TryPatch(harmony, "scent movement", AccessTools.Method(typeof(BaseAI), "IdleMovement", new Type[] { typeof(float) }),
                new HarmonyMethod(T, "IdleMovementPrefix"), null);
            TryPatch(harmony, "sight and hearing", AccessTools.Method(typeof(BaseAI), "CanSenseTarget", new Type[] { typeof(Character), typeof(bool) }),
                null, new HarmonyMethod(T, "CanSenseTargetPostfix"));
            TryPatch(harmony, "kill blood", AccessTools.Method(typeof(Character), "OnDeath"),
                new HarmonyMethod(T, "OnDeathPrefix"), null);
            TryPatch(harmony, "pursuit navmesh", AccessTools.Method(typeof(Pathfinding), "SetupAgents"),
                null, new HarmonyMethod(T, "SetupAgentsPostfix"));
            TryPatch(harmony, "food chests", AccessTools.Method(typeof(Container), "Awake"),
                null, new HarmonyMethod(T, "ContainerAwakePostfix"));
            TryPatch(harmony, "cache recheck on building", AccessTools.Method(typeof(Piece), "OnPlaced"),
                null, new HarmonyMethod(T, "PieceOnPlacedPostfix"));
        }

        private static void TryPatch(Harmony harmony, string feature, System.Reflection.MethodBase target, HarmonyMethod prefix, HarmonyMethod postfix)
        {
            // A null target means the lookup in Install found nothing, so the feature is logged as
            // off and Harmony is never called for it.
            if (target == null)
            {
                Failed.Add(feature);
                Plugin.Log.LogWarning("Predators Hunt: hook for '" + feature + "' not found in this Valheim build; that feature is off.");
                return;
            }

            try
            {
                // Each hook passes a prefix or a postfix and null for the other, and Harmony
                // applies only the one that is given.
                harmony.Patch(target, prefix, postfix);
                Installed.Add(feature);
            }
            catch (Exception e)
            {
                Failed.Add(feature);
                Plugin.Log.LogWarning("Predators Hunt: could not patch " + target.DeclaringType + "." + target.Name
                    + " for '" + feature + "': " + e.Message);
            }
        }

        /// <summary>
        /// For example, with "state machine" and "kill blood" installed and "food chests" failed,
        /// this returns "state machine, kill blood (off: food chests)".
        /// </summary>
        internal static string Summary()
        {
            string s = string.Join(", ", Installed);
            if (Failed.Count > 0) s += " (off: " + string.Join(", ", Failed) + ")";
            return s;
        }

        /// <summary>
        /// Hooks that change behaviour need both the config switch and Access.Ready. The
        /// registration, navmesh and chest hooks skip this check, so their bookkeeping still
        /// happens while the mod is switched off.
        /// </summary>
        private static bool Active { get { return PhConfig.Enabled.Value && Access.Ready; } }

        private static void BaseAIAwakePostfix(BaseAI __instance)
        {
            // This runs after BaseAI.Awake, so the instance is already initialised when
            // Predators.OnAwake decides whether to register it.
            try { Predators.OnAwake(__instance); }
            catch (Exception e) { Plugin.LogOnce("awake", "Predators Hunt: registering a predator threw (" + e.Message + ")."); }
        }

        /// <summary>
        /// This prefix returns void, so the game's UpdateAI always runs afterwards. The predator's
        /// state machine ticks first on each call.
        /// </summary>
        private static void UpdateAIPrefix(MonsterAI __instance, float dt)
        {
            if (!Active) return;
            Predator p = Predators.Get(__instance);
            if (p == null) return;

            try { p.Tick(dt); }
            catch (Exception e)
            {
                // The key includes the exception type and message, so each distinct failure is
                // logged once and a repeating failure does not flood the log.
                Plugin.LogOnce("tick-" + e.GetType().Name + e.Message,
                    "Predators Hunt: the state machine threw on " + p.Prefab + " (" + e + ").");
            }
        }

        /// <summary>
        /// Harmony skips the game's IdleMovement when a prefix returns false. A true from Drive
        /// therefore means the predator moved itself, and the default idle movement is suppressed.
        /// </summary>
        private static bool IdleMovementPrefix(BaseAI __instance, float dt)
        {
            if (!Active) return true;
            Predator p = Predators.Get(__instance);
            if (p == null) return true;

            try { return !p.Drive(dt); }
            catch (Exception e)
            {
                Plugin.LogOnce("drive-" + e.GetType().Name + e.Message,
                    "Predators Hunt: scent movement threw on " + p.Prefab + " (" + e + ").");
                // After an exception the game's idle movement runs, so the creature still moves.
                return true;
            }
        }

        /// <summary>
        /// This can only withdraw a sense the game already granted. A false result stays false, and
        /// targets that are not players pass through untouched.
        /// </summary>
        private static void CanSenseTargetPostfix(BaseAI __instance, Character target, ref bool __result)
        {
            if (!__result || !Active) return;
            Player player = target as Player;
            if (player == null) return;

            Predator p = Predators.Get(__instance);
            if (p == null) return;

            try { if (!p.FilterSense(player)) __result = false; }
            catch (Exception e) { Plugin.LogOnce("sense", "Predators Hunt: the sight filter threw (" + e.Message + ")."); }
        }

        /// <summary>
        /// As a prefix this runs before the game's OnDeath body. It checks only the config switch,
        /// not Access.Ready.
        /// </summary>
        private static void OnDeathPrefix(Character __instance)
        {
            if (!PhConfig.Enabled.Value) return;
            try { PlayerScent.OnCreatureDeath(__instance); }
            catch (Exception e) { Plugin.LogOnce("death", "Predators Hunt: kill blood threw (" + e.Message + ")."); }
        }

        /// <summary>
        /// This runs after the game has set up its own agent types, which PathAgents.Setup reads as
        /// the sources for its clones.
        /// </summary>
        private static void SetupAgentsPostfix(Pathfinding __instance)
        {
            try { PathAgents.Setup(__instance); }
            catch (Exception e) { Plugin.LogOnce("agents", "Predators Hunt: pursuit navmesh setup threw (" + e.Message + ")."); }
        }

        private static void ContainerAwakePostfix(Container __instance)
        {
            try { StoredFood.OnContainerAwake(__instance); }
            catch (Exception e) { Plugin.LogOnce("container", "Predators Hunt: tracking a chest threw (" + e.Message + ")."); }
        }

        private static void PieceOnPlacedPostfix(Piece __instance)
        {
            if (__instance == null) return;
            // Passes the placed piece's position and 12f to StoredFood.MarkDirty.
            StoredFood.MarkDirty(__instance.transform.position, 12f);
        }
    }
}
