using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PredatorsHunt
{
    // The scent a person gives off, as one number the hunt reads: body + carried food + blood.
    //
    // The local number is recomputed on the owner only and published into one ZDO field, throttled and
    // dead-banded, with a periodic refresh while nothing changes.
    internal static class PlayerScent
    {
        internal static readonly int ScentKey = "ph_s".GetStableHashCode();
        // The blood channel's own number, beside the combined scent
        internal static readonly int BloodKey = "ph_b".GetStableHashCode();

        /// <summary>
        /// The local total is recomputed at most twice a second, or sooner when blood resets
        /// nextLocal.
        /// </summary>
        private const float LocalInterval = 0.5f;
        /// <summary>
        /// A change under 0.02 is not written unless WriteRefresh seconds have passed since the
        /// last write.
        /// </summary>
        private const float WriteEpsilon = 0.02f;
        private const float WriteRefresh = 5f;

        private const float TrailTickInterval = 1f;
        private const float TrailMinStrength = 0.05f;

        // A point is refreshed rather than re-added while the player stands still.
        private const float TrailRefreshSeconds = 10f;

        private static float blood;
        private static float bloodTime;
        private static float killBlood;
        private static float killBloodTime;
        private static float nextLocal;
        /// <summary>
        /// -1 forces the next owner write whatever the total is.
        /// </summary>
        private static float lastWritten = -1f;
        private static float lastWriteTime;
        private static float nextTrailTick;
        private static Player hookedPlayer;

        private static readonly Dictionary<Player, Trail> Trails = new Dictionary<Player, Trail>();
        private static readonly List<Player> StalePlayers = new List<Player>();

        /// <summary>
        /// Resolved once at type init; null turns kill blood off rather than throwing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, HitData> LastHitRef = LastHit();

        internal static float LocalBody { get; private set; }
        internal static FoodScent.Load LocalLoad { get; private set; }
        internal static float LocalFood { get; private set; }
        internal static float LocalTotal { get; private set; }

        // Null rather than a throw at type init when the field is missing.
        private static AccessTools.FieldRef<Character, HitData> LastHit()
        {
            try
            {
                return AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
            }
            catch
            {
                return null;
            }
        }

        // A new world: trails and blood cleared, the player hook dropped, the write throttle re-armed.
        internal static void Reset()
        {
            Trails.Clear();
            blood = 0f;
            bloodTime = 0f;
            killBlood = 0f;
            killBloodTime = 0f;
            lastWritten = -1f;
            hookedPlayer = null;
        }

        internal static float LocalBlood { get { return Decayed(blood, bloodTime) + Decayed(killBlood, killBloodTime); } }

        private static float Decayed(float amount, float since)
        {
            if (amount <= 0f) return 0f;
            float halfLife = Mathf.Max(1f, PhConfig.BloodHalfLifeSeconds.Value);
            // With a 30 second half-life, 4 blood becomes 2 after 30 seconds and 1 after 60. The
            // half-life is floored at 1 second.
            return amount * Mathf.Pow(0.5f, (Time.time - since) / halfLife);
        }

        internal static void AddBlood(float amount, string why)
        {
            if (amount <= 0f) return;
            // Old blood is decayed to now before adding, so bloodTime can restart without losing
            // what remains.
            blood = Mathf.Min(PhConfig.MaxWoundBlood.Value, Decayed(blood, bloodTime) + amount);
            bloodTime = Time.time;
            // Zero makes the next tick recompute and publish at once.
            nextLocal = 0f;
            if (PhConfig.VerboseLogging.Value)
                Plugin.Event("blood +" + amount.ToString("0.00") + " (" + why + ") -> " + LocalBlood.ToString("0.00"));
        }

        private const float KillCap = 2f; // kill blood is capped at twice one kill's amount

        private static void AddKillBlood(float amount, string why)
        {
            if (amount <= 0f) return;
            // The cap depends on the amount passed, so repeated kills never hold more than two
            // kills' worth.
            killBlood = Mathf.Min(KillCap * amount, Decayed(killBlood, killBloodTime) + amount);
            killBloodTime = Time.time;
            nextLocal = 0f;
            if (PhConfig.VerboseLogging.Value)
                Plugin.Event("blood +" + amount.ToString("0.00") + " (" + why + ") -> " + LocalBlood.ToString("0.00"));
        }

        // A wound adds blood in proportion to the damage taken.
        private static void OnLocalDamaged(float damage, Character attacker)
        {
            if (damage <= 0f) return;
            AddBlood(damage * PhConfig.BloodPerDamage.Value, "wound " + damage.ToString("0"));
        }

        // A creature killed by the local player adds kill blood; players are skipped.
        internal static void OnCreatureDeath(Character dead)
        {
            // Only a hit whose attacker is the local player counts, so each machine adds blood
            // just for its own kills.
            if (dead == null || dead.IsPlayer() || LastHitRef == null) return;
            Player local = Player.m_localPlayer;
            if (local == null) return;
            HitData hit = LastHitRef(dead);
            if (hit == null || hit.GetAttacker() != local) return;
            AddKillBlood(PhConfig.KillBlood.Value, "kill " + Utils.GetPrefabName(dead.gameObject));
        }

        internal static void Tick()
        {
            float now = Time.time;

            // Bind the wound hook to the player that exists now (one at a time, so a rebind cannot double-count)
            Player current = Player.m_localPlayer;
            if (current != hookedPlayer)
            {
                // Unhooked before rehooking, so a handler is never subscribed twice to the same
                // player.
                if (hookedPlayer != null) hookedPlayer.m_onDamaged -= OnLocalDamaged;
                hookedPlayer = current;
                if (current != null) current.m_onDamaged += OnLocalDamaged;
                lastWritten = -1f; // a new body is a new number
            }

            if (current != null && now >= nextLocal)
            {
                nextLocal = now + LocalInterval;
                UpdateLocal(current, now);
            }

            if (now >= nextTrailTick)
            {
                // The time that actually passed since the last trail tick; a full interval on the first one
                float dt = nextTrailTick <= 0f ? TrailTickInterval : now - (nextTrailTick - TrailTickInterval);
                nextTrailTick = now + TrailTickInterval;
                UpdateTrails(dt, now);
            }
        }

        private static void UpdateLocal(Player local, float now)
        {
            LocalBody = PhConfig.BodyScent.Value;
            LocalLoad = FoodScent.Count(local.GetInventory());
            LocalFood = LocalLoad.Strength;
            float localBlood = LocalBlood;
            // A hidden player publishes 0, which StrengthOf on other machines reads as no scent.
            LocalTotal = Hidden(local) ? 0f : LocalBody + LocalFood + localBlood;

            ZNetView view = local.GetComponent<ZNetView>();
            // Only the owner writes the ZDO; other machines read the published values.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;

            // Dead-banded: small changes wait for the periodic refresh
            if (Mathf.Abs(LocalTotal - lastWritten) < WriteEpsilon && now - lastWriteTime < WriteRefresh) return;

            ZDO zdo = view.GetZDO();
            zdo.Set(ScentKey, LocalTotal);
            zdo.Set(BloodKey, localBlood);
            lastWritten = LocalTotal;
            lastWriteTime = now;
        }

        // A ghost, a corpse or a debug flyer gives off no scent.
        internal static bool Hidden(Player player)
        {
            return player == null || player.IsDead() || player.InGhostMode() || player.InDebugFlyMode();
        }

        internal static float StrengthOf(Player player)
        {
            if (Hidden(player)) return 0f;
            if (player == Player.m_localPlayer) return LocalTotal;

            ZNetView view = player.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return 0f;
            // A player who has never published reads as plain body scent.
            return view.GetZDO().GetFloat(ScentKey, PhConfig.BodyScent.Value);
        }

        // Not gated on Hidden: a corpse carries its wounds
        internal static float BloodOf(Player player)
        {
            // Read from local state, so the local player's blood needs no round trip through the
            // ZDO.
            if (player == Player.m_localPlayer) return LocalBlood;
            ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return 0f;
            return view.GetZDO().GetFloat(BloodKey, 0f);
        }

        // ---- trails --------------------------------------------------------------------------------------

        private static void UpdateTrails(float dt, float now)
        {
            // Every player this machine knows about
            List<Player> players = Player.GetAllPlayers();
            bool drop = PhConfig.EnableTrails.Value;
            float halfLife = Mathf.Max(1f, PhConfig.TrailHalfLifeSeconds.Value);
            // Decay for the real elapsed time: dt 1, washout 1 and half-life 60 keep about 98.9
            // percent per tick.
            float decay = Mathf.Pow(0.5f, dt * Air.TrailWashout / halfLife);
            int maxPoints = Mathf.Max(1, PhConfig.TrailMaxPoints.Value);
            float spacing = PhConfig.TrailSpacing.Value;

            // Forget anyone who has gone
            StalePlayers.Clear();
            foreach (KeyValuePair<Player, Trail> entry in Trails)
            {
                // Unity's null check catches destroyed players still held as keys.
                if (entry.Key == null || !players.Contains(entry.Key)) StalePlayers.Add(entry.Key);
            }
            for (int i = 0; i < StalePlayers.Count; i++) Trails.Remove(StalePlayers[i]);

            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player == null) continue;

                Trail trail;
                if (!Trails.TryGetValue(player, out trail))
                {
                    trail = new Trail();
                    Trails[player] = trail;
                }

                List<TrailPoint> points = trail.Points;

                // Decay first, scaled by the time that passed
                for (int j = points.Count - 1; j >= 0; j--)
                {
                    TrailPoint p = points[j];
                    p.Strength *= decay;
                    if (p.Strength < TrailMinStrength) points.RemoveAt(j);
                    else points[j] = p;
                }

                if (!drop)
                {
                    // Trails off: existing points are dropped, but players stay tracked.
                    points.Clear();
                    continue;
                }

                float strength = StrengthOf(player);
                if (strength <= 0f) continue; // a hidden player leaves nothing behind

                Vector3 position = player.transform.position;
                float total = strength * PhConfig.TrailStrength.Value;

                // With spacing 3, a new point is laid once the player is at least 3 metres from
                // the last one, or at once when the trail has no point left to renew.
                bool depositNew = !trail.HasDeposit || points.Count == 0 || (position - trail.LastDeposit).sqrMagnitude >= spacing * spacing;
                if (depositNew)
                {
                    points.Add(new TrailPoint { Position = position, Strength = total, Time = now });
                    trail.LastDeposit = position;
                    trail.HasDeposit = true;

                    // Hard-capped here, at the only place a point is ever added
                    while (points.Count > maxPoints) points.RemoveAt(0);
                }
                else if (points.Count > 0 && now - points[points.Count - 1].Time >= TrailRefreshSeconds)
                {
                    // Standing still, or very close to it: the latest point is renewed rather than duplicated
                    TrailPoint p = points[points.Count - 1];
                    // Max keeps a stronger point from being weakened by a renewal.
                    p.Strength = Mathf.Max(p.Strength, total);
                    p.Time = now;
                    points[points.Count - 1] = p;
                }
            }
        }

        internal static Trail TrailOf(Player player)
        {
            Trail trail;
            return player != null && Trails.TryGetValue(player, out trail) ? trail : null;
        }

        internal static int TrailPointCount
        {
            get
            {
                int count = 0;
                foreach (Trail trail in Trails.Values) count += trail.Points.Count;
                return count;
            }
        }

        internal sealed class Trail
        {
            internal readonly List<TrailPoint> Points = new List<TrailPoint>();
            internal Vector3 LastDeposit;
            internal bool HasDeposit;
        }

        internal struct TrailPoint
        {
            internal Vector3 Position;
            internal float Strength;
            internal float Time;
        }
    }
}
