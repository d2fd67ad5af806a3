// Stand-in for The Dead Remain, the plug-in beside Predators Hunt: a creature that dies leaves a carcass whose scent
// fades as it ages and is eaten, and scavengers within 40 m of a carcass that no player stands near walk to it and feed
// (ZDO int "tdr_fs": 1 walking there, 2 feeding, 0 done). It takes only idle creatures that are not alerted and not
// full, and a player who stays near the carcass drives the scavenger off. Not that mod.
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TheDeadRemain
{
    [BepInPlugin(Guid, "The Dead Remain", "0.0.0")]
    internal sealed class DeadRemainPlugin : BaseUnityPlugin
    {
        internal const string Guid = "bradatro.valheim.thedeadremain";

        internal const float LifetimeSeconds = 600f;
        private const float ScavengeRange = 40f;
        private const float PlayerNearRange = 10f;
        private const float DisturbSeconds = 1.5f;
        private const float ReachRange = 1.5f;
        private const float FeedSeconds = 30f;
        private const float EatenPerSecond = 1f / 60f;
        private const float FullSeconds = 600f;

        private static readonly int FeedStateKey = "tdr_fs".GetStableHashCode();

        internal static readonly List<Carcass> Carcasses = new List<Carcass>();
        private static DeadRemainPlugin instance;

        private readonly Dictionary<Character, Scavenger> scavenging = new Dictionary<Character, Scavenger>();
        private readonly Dictionary<Character, float> fullUntil = new Dictionary<Character, float>();
        private ConfigEntry<string> scavengerRanks;
        private Harmony harmony;

        private sealed class Scavenger
        {
            internal Character Body;
            internal ZDO Zdo;
            internal Carcass Carcass;
            internal float FeedStart = -1f;
        }

        private void Awake()
        {
            instance = this;
            scavengerRanks = Config.Bind("General", "ScavengerRanks", "Wolf, Ulv, Bjorn, Unbjorn, Asksvin", "Creatures that scavenge carcasses.");
            harmony = new Harmony(Guid);
            harmony.Patch(AccessTools.Method(typeof(Character), "OnDeath"), new HarmonyMethod(typeof(DeadRemainPlugin), nameof(OnDeathPrefix)));
        }

        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
            Carcasses.Clear();
        }

        private static void OnDeathPrefix(Character __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (__instance.IsPlayer() || view == null || !view.IsValid()) return;
            Carcass carcass = new Carcass { Id = view.GetZDO().m_uid, Center = __instance.transform.position, Born = Time.time };
            Carcasses.Add(carcass);
            instance?.Logger.LogInfo("a " + Utils.GetPrefabName(__instance.gameObject) + " carcass lies at " + carcass.Center.ToString("F1"));
        }

        private void Update()
        {
            if (ZNet.instance == null)
            {
                Carcasses.Clear();
                scavenging.Clear();
                return;
            }
            float now = Time.time;
            foreach (Carcass carcass in Carcasses)
            {
                bool near = false;
                foreach (Player player in Player.GetAllPlayers())
                    near |= player != null && !player.IsDead() && Vector3.Distance(player.transform.position, carcass.Center) <= PlayerNearRange;
                carcass.DisturbedSince = !near ? -1f : carcass.DisturbedSince < 0f ? now : carcass.DisturbedSince;
            }
            foreach (Scavenger s in new List<Scavenger>(scavenging.Values)) Scavenge(s, now);
            Carcasses.RemoveAll(c => c.Strength <= 0f);
            Claim();
        }

        private void Scavenge(Scavenger s, float now)
        {
            if (s.Body == null || s.Body.IsDead() || s.Carcass.Strength <= 0f)
            {
                Release(s, "");
                return;
            }
            if (s.Carcass.DisturbedSince >= 0f && now - s.Carcass.DisturbedSince >= DisturbSeconds)
            {
                Release(s, "is driven off the carcass by a player");
                return;
            }
            if (s.FeedStart < 0f)
            {
                if (Utils.DistanceXZ(s.Body.transform.position, s.Carcass.Center) <= ReachRange)
                {
                    s.FeedStart = now;
                    s.Zdo.Set(FeedStateKey, 2);
                    Logger.LogInfo(Utils.GetPrefabName(s.Body.gameObject) + " feeds on the carcass");
                }
                else
                {
                    s.Body.StepToward(s.Carcass.Center, Time.deltaTime, false, 0.3f);
                }
                return;
            }
            s.Carcass.Eaten += Time.deltaTime * EatenPerSecond;
            if (now - s.FeedStart < FeedSeconds) return;
            fullUntil[s.Body] = now + FullSeconds;
            Release(s, "has eaten its fill");
        }

        private void Release(Scavenger s, string why)
        {
            scavenging.Remove(s.Body);
            s.Zdo.Set(FeedStateKey, 0);
            if (why.Length > 0) Logger.LogInfo(Utils.GetPrefabName(s.Body.gameObject) + " " + why);
        }

        // An idle scavenger, not alerted and not full, within reach of a carcass that no player stands near.
        private void Claim()
        {
            List<string> ranks = new List<string>();
            foreach (string rank in scavengerRanks.Value.Split(',')) ranks.Add(rank.Trim());
            foreach (BaseAI ai in BaseAI.BaseAIInstances)
            {
                Character body = ai.GetComponent<Character>();
                ZNetView view = ai.GetComponent<ZNetView>();
                if (body == null || body.IsDead() || ai.m_alerted || view == null || !view.IsValid() || scavenging.ContainsKey(body)) continue;
                if (!ranks.Contains(Utils.GetPrefabName(ai.gameObject)) || body.GetVelocity().sqrMagnitude > 0.01f) continue;
                if (fullUntil.TryGetValue(body, out float until) && Time.time < until) continue;
                foreach (Carcass carcass in Carcasses)
                {
                    if (carcass.DisturbedSince >= 0f || Vector3.Distance(body.transform.position, carcass.Center) > ScavengeRange) continue;
                    scavenging[body] = new Scavenger { Body = body, Zdo = view.GetZDO(), Carcass = carcass };
                    view.GetZDO().Set(FeedStateKey, 1);
                    Logger.LogInfo(Utils.GetPrefabName(ai.gameObject) + " walks to a carcass");
                    break;
                }
            }
        }
    }

    internal sealed class Carcass
    {
        internal ZDOID Id;
        internal Vector3 Center;
        internal float Born;
        internal float Eaten;
        internal float DisturbedSince = -1f;

        // 1 when fresh, falling to 0 as it ages and is eaten.
        internal float Strength => Mathf.Clamp01(1f - (Time.time - Born) / DeadRemainPlugin.LifetimeSeconds - Eaten);
    }

    public sealed class CarcassHandle
    {
        internal readonly Carcass Carcass;

        internal CarcassHandle(Carcass carcass)
        {
            Carcass = carcass;
        }

        public ZDOID Id => Carcass.Id;
    }

    public static class DeadRemainApi
    {
        public static IList GetCarcassesInRange(Vector3 center, float radius)
        {
            List<CarcassHandle> found = new List<CarcassHandle>();
            foreach (Carcass carcass in DeadRemainPlugin.Carcasses)
                if (carcass.Strength > 0f && Vector3.Distance(center, carcass.Center) <= radius) found.Add(new CarcassHandle(carcass));
            return found;
        }

        public static float GetScentStrength(CarcassHandle handle) => handle == null ? 0f : handle.Carcass.Strength;

        public static bool TryGetCarcassCenter(CarcassHandle handle, out Vector3 center)
        {
            center = handle != null ? handle.Carcass.Center : Vector3.zero;
            return handle != null && DeadRemainPlugin.Carcasses.Contains(handle.Carcass);
        }
    }
}
