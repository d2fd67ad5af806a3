/*
 * Binds once to The Dead Remain's public API by reflection and turns its carcasses into a cached
 * list of scent sources that other code reads through Carcasses. Bind must run before Tick does
 * anything useful, because Tick checks Available, which needs the binding to have succeeded and
 * the config switch to be on. Every two seconds Tick empties the cache and scans around each
 * player, keeping each carcass once by its key and only while it still smells and has a position.
 * An exception during a scan switches the link off for the rest of the session, since Bind never
 * runs again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace PredatorsHunt
{
    // Optional link to The Dead Remain: its carcasses become scent sources. Bound by reflection, so the mod runs
    // without it. The API used:
    //   - GetCarcassesInRange(Vector3 center, float radius) -> a list of carcass handles
    //   - GetScentStrength(handle) -> float
    //   - TryGetCarcassCenter(handle, out Vector3) -> bool, a handle's current position
    internal static class DeadRemainLink
    {
        internal const string Guid = "bradatro.valheim.thedeadremain";

        internal static readonly int FeedStateKey = "tdr_fs".GetStableHashCode();

        private const float RefreshInterval = 2.0f; // the registry scan runs on this bucket, not every frame

        /// <summary>
        /// Set before the attempt, so a failed or partial binding is never retried by a later Bind
        /// call.
        /// </summary>
        private static bool bound;
        private static bool available;
        private static MethodInfo inRange;
        private static MethodInfo scentStrength;
        private static MethodInfo tryCenter;
        private static PropertyInfo handleId;
        private static float nextRefresh;

        // Everything the last scan found, refreshed every couple of seconds.
        private static readonly List<CarcassScent> Cache = new List<CarcassScent>();
        /// <summary>
        /// Keys already handled in the current scan, so a carcass in range of two players is added
        /// only once; cleared at the start of each refresh.
        /// </summary>
        private static readonly HashSet<int> Seen = new HashSet<int>();

        internal static IReadOnlyList<CarcassScent> Carcasses
        {
            get { return Cache; }
        }

        internal static bool Available
        {
            // The config switch is read on every call, so turning it off makes the next Tick empty
            // the cache without rebinding.
            get { return available && PhConfig.UseDeadRemain.Value; }
        }

        // The reason the link is off or on, in words, for the log.
        internal static string Status { get; private set; } = "not checked";

        internal static void Bind()
        {
            if (bound) return;
            bound = true;

            try
            {
                if (!Chainloader.PluginInfos.ContainsKey(Guid))
                {
                    Status = "The Dead Remain not installed (carcasses are not scent sources)";
                    return;
                }

                Type api = Type.GetType("TheDeadRemain.DeadRemainApi, TheDeadRemain");
                if (api == null) { Status = "The Dead Remain found but its API type is missing"; return; }

                inRange = api.GetMethod("GetCarcassesInRange", BindingFlags.Public | BindingFlags.Static);
                scentStrength = api.GetMethod("GetScentStrength", BindingFlags.Public | BindingFlags.Static);
                tryCenter = api.GetMethod("TryGetCarcassCenter", BindingFlags.Public | BindingFlags.Static);
                Type handle = Type.GetType("TheDeadRemain.CarcassHandle, TheDeadRemain");
                // The Id property is optional: without it KeyOf falls back to the handle's own
                // hash, and binding still succeeds.
                handleId = handle != null
                    ? handle.GetProperty("Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                    : null;

                available = inRange != null && scentStrength != null && tryCenter != null;
                Status = available ? "bound (carcasses are scent sources)"
                                   : "The Dead Remain API incomplete (needs GetCarcassesInRange, GetScentStrength, TryGetCarcassCenter)";
            }
            catch (Exception e)
            {
                available = false;
                Status = "binding failed: " + e.Message;
            }
        }

        // A new world starts with an empty scan cache.
        internal static void Reset()
        {
            Cache.Clear();
            // Zero makes the first Tick in the new world scan at once instead of waiting out an
            // old deadline.
            nextRefresh = 0f;
        }

        // Scans around every player every RefreshInterval seconds and keeps the carcasses that still smell.
        internal static void Tick()
        {
            if (!Available)
            {
                // Readers of Carcasses see an empty list whenever the link is off, rather than a
                // stale scan.
                if (Cache.Count > 0) Cache.Clear();
                return;
            }

            float now = Time.time;
            if (now >= nextRefresh)
            {
                // With a scan at time 10.0, the next one runs on the first Tick at or after 12.0.
                nextRefresh = now + RefreshInterval;
                Cache.Clear();
                Seen.Clear();

                try
                {
                    // The scan radius is capped: a MaxScentRange of 500 scans 300 metres, and one
                    // of 120 scans 120.
                    float radius = Mathf.Min(PhConfig.MaxScentRange.Value, 300f);
                    List<Player> players = Player.GetAllPlayers();
                    for (int p = 0; p < players.Count; p++)
                    {
                        if (players[p] == null) continue;
                        IList inScan = inRange.Invoke(null, new object[] { players[p].transform.position, radius }) as IList;
                        if (inScan == null) continue;
                        for (int i = 0; i < inScan.Count; i++)
                        {
                            object item = inScan[i];
                            if (item == null) continue;
                            int key = KeyOf(item);
                            // HashSet.Add returns false for a key already seen this scan, which
                            // skips the duplicate.
                            if (!Seen.Add(key)) continue;
                            float fresh = (float)scentStrength.Invoke(null, new object[] { item });
                            // Spent carcasses are dropped before the position lookup.
                            if (fresh <= 0f) continue;
                            object[] args = { item, Vector3.zero };
                            // Reflection writes the out parameter back into args[1], which is why
                            // the position is read from the array after the call.
                            if ((bool)tryCenter.Invoke(null, args))
                                Cache.Add(new CarcassScent { Handle = item, Key = key, Center = (Vector3)args[1], Freshness = fresh });
                        }
                    }
                }
                catch (Exception e)
                {
                    Plugin.LogOnce("tdr-tick", "Predators Hunt: reading The Dead Remain's carcasses failed (" +
                                               e.Message + "); carcass scent is off.");
                    // Left false for good, because bound stays set and Reset does not touch it;
                    // the cache is cleared so that a scan that failed partway leaves no partial
                    // list.
                    available = false;
                    Status = "off after an error: " + e.Message;
                    Cache.Clear();
                }
            }
        }

        // The handle's ZDOID when it has one, the handle's own hash otherwise.
        private static int KeyOf(object handle)
        {
            if (handleId != null)
            {
                object id = handleId.GetValue(handle, null);
                // A boxed ZDOID gives the same hash for every handle to the same object, so two
                // handles to one carcass share a key.
                if (id is ZDOID) return id.GetHashCode();
            }
            return handle.GetHashCode();
        }

        internal static int FeedState(ZDO zdo)
        {
            // A null ZDO or an unset field both read as 0.
            return zdo == null ? 0 : zdo.GetInt(FeedStateKey, 0);
        }

        internal struct CarcassScent
        {
            internal object Handle;
            internal int Key;
            internal Vector3 Center;
            internal float Freshness;
        }
    }
}
