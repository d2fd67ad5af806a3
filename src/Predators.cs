/*
 * Keeps a map from monster AIs to Predator objects for monsters whose prefab has a positive nose
 * value in PhConfig and that neither fly nor have m_avoidLand set. Monsters enter through OnAwake
 * or through a Rescan, which Tick runs when PhConfig.ListVersion changes. Tick also drops
 * destroyed AIs at most every five seconds. The shared Stale list collects keys to remove after
 * enumeration, because the dictionary cannot change while it is being enumerated.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PredatorsHunt;

/// <summary>Registry of predator AIs.</summary>
internal static class Predators
{
    private const float PruneInterval = 5f;

    private static readonly Dictionary<BaseAI, Predator> ByAi = new Dictionary<BaseAI, Predator>();
    private static readonly List<BaseAI> Stale = new List<BaseAI>();
    /// <summary>
    /// -1 means no version has been seen yet: the first Tick only records the version, and Clear
    /// sets it back.
    /// </summary>
    private static int listVersion = -1;
    private static float nextPrune;

    internal static IEnumerable<Predator> All => ByAi.Values;
    internal static int Count => ByAi.Count;

    internal static Predator Get(BaseAI ai) => ai != null && ByAi.TryGetValue(ai, out var predator) ? predator : null;

    /// <summary>Catches predators that wake after the roster was built.</summary>
    internal static void OnAwake(BaseAI ai)
    {
        if (ai is MonsterAI monster)
        {
            Consider(monster);
        }
    }

    private static void Consider(MonsterAI ai)
    {
        // AIs that are already registered keep their existing Predator.
        if (ai == null || ByAi.ContainsKey(ai))
        {
            return;
        }
        string prefab = Utils.GetPrefabName(ai.gameObject);
        float nose = PhConfig.NoseOf(prefab);
        if (nose <= 0f)
        {
            return;
        }
        Character character = ai.GetComponent<Character>();
        if (character == null || character.m_flying || ai.m_avoidLand)
        {
            return;
        }
        ByAi[ai] = new Predator(ai, prefab, nose);
    }

    internal static void Tick()
    {
        float now = Time.time;
        if (listVersion != PhConfig.ListVersion)
        {
            bool first = listVersion < 0;
            listVersion = PhConfig.ListVersion;
            if (!first)
            {
                Rescan();
            }
        }
        if (now < nextPrune)
        {
            return;
        }
        nextPrune = now + PruneInterval;
        Stale.Clear();
        foreach (KeyValuePair<BaseAI, Predator> kv in ByAi)
        {
            // Unity's equality reports a destroyed object as null, so these are entries whose
            // monster no longer exists.
            if (kv.Key == null)
            {
                Stale.Add(kv.Key);
            }
        }
        for (int i = 0; i < Stale.Count; i++)
        {
            ByAi.Remove(Stale[i]);
        }
    }

    private static void Rescan()
    {
        Stale.Clear();
        foreach (KeyValuePair<BaseAI, Predator> kv in ByAi)
        {
            float nose = PhConfig.NoseOf(kv.Value.Prefab);
            if (kv.Key == null || nose <= 0f)
            {
                // Destroyed or unlisted entries are released before they are removed.
                kv.Value.ReleaseLocal("no longer on the Predators list");
                Stale.Add(kv.Key);
            }
            else
            {
                // An edited nose or carcass-eater list applies to those already awake as well.
                kv.Value.Nose = nose;
                kv.Value.CarcassEater = PhConfig.CarcassEaterSet.Matches(kv.Value.Prefab);
            }
        }
        for (int i = 0; i < Stale.Count; i++)
        {
            ByAi.Remove(Stale[i]);
        }
        // Every live monster is then offered to Consider, which adds newly listed ones and skips
        // those already kept.
        List<BaseAI> all = BaseAI.BaseAIInstances;
        for (int i = 0; i < all.Count; i++)
        {
            if (all[i] is MonsterAI monster)
            {
                Consider(monster);
            }
        }
    }

    // ---------- cleanup ----------

    internal static void ReleaseAll(string why)
    {
        // Releases predators without removing them; Clear empties the map without releasing them.
        foreach (Predator predator in ByAi.Values)
        {
            predator.ReleaseLocal(why);
        }
    }

    internal static void Clear()
    {
        ByAi.Clear();
        listVersion = -1;
    }

    internal static int CountIn(HuntState state)
    {
        int count = 0;
        foreach (Predator predator in ByAi.Values)
        {
            // Only predators that this client owns are counted.
            if (predator.State == state && predator.IsOwner)
            {
                count++;
            }
        }
        return count;
    }
}
