/*
 * Tracks where creatures can smell food and players, and picks the strongest scent for a predator.
 * ScentField.Tick rebuilds a snapshot of dropped food items, and StoredFood.Tick rebuilds the list
 * of scent-emitting containers. Sample then scores players, their trails, those chests, the
 * dropped food and, for carcass eaters, corpses, and returns the single best fix. Both Tick
 * methods must keep running for Sample to see food, because Sample only reads their cached lists.
 * StoredFood also runs throttled protection checks that can weaken a chest's scent when no
 * creature can reach it, and both Reset methods clear the shared static state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace PredatorsHunt
{
    internal static class ScentField
    {
        /// <summary>
        /// One dropped food stack as seen at the last refresh; Position and Strength are frozen
        /// until the next rescan, so they can lag the item by up to FoodRefresh seconds.
        /// </summary>
        internal struct DroppedFood
        {
            internal ItemDrop Item;
            /// <summary>
            /// The item's instance ID, which is the key predators use to ignore a source.
            /// </summary>
            internal int Key;
            internal Vector3 Position;
            internal float Strength;
        }

        /// <summary>
        /// Rebuilt from scratch on every refresh; DroppedFoods hands out this same list read-only,
        /// so callers see it change under them on the next refresh.
        /// </summary>
        private static readonly List<DroppedFood> Dropped = new List<DroppedFood>();
        internal static IReadOnlyList<DroppedFood> DroppedFoods
        {
            get { return Dropped; }
        }

        private const float FoodRefresh = 2f;
        /// <summary>
        /// Time.time of the next rescan; zero after Reset, so the first Tick after a reset rescans
        /// at once.
        /// </summary>
        private static float nextFood;

        internal static void Reset()
        {
            Dropped.Clear();
            nextFood = 0f;
        }

        // Dropped food is read from the live item list every couple of seconds.
        internal static void Tick()
        {
            float now = Time.time;
            if (now < nextFood) return;
            // The next refresh is scheduled before the early returns, so rescans stay two seconds
            // apart even while the feature is off or the item list is unavailable.
            nextFood = now + FoodRefresh;

            // Clearing comes before the config test, so turning DroppedFoodScent down to zero
            // empties the list at the next refresh.
            Dropped.Clear();
            if (PhConfig.DroppedFoodScent.Value <= 0f) return;

            List<ItemDrop> drops = Access.ItemDrops();
            if (drops == null) return;
            for (int i = 0; i < drops.Count; i++)
            {
                ItemDrop drop = drops[i];
                if (drop == null || drop.m_itemData == null) continue;
                int kind = FoodScent.Classify(drop.m_itemData);
                if (kind == FoodScent.None) continue;
                // A stack of zero or less still counts as one item.
                int count = Mathf.Max(1, drop.m_itemData.m_stack);
                // Raw food feeds the count in as raw, any other kind as cooked.
                float strength = (kind == FoodScent.Raw
                    ? FoodScent.Of(count, 0)
                    : FoodScent.Of(0, count)) * PhConfig.DroppedFoodScent.Value;
                // The scent strength is the FoodScent.Of value for the stack, scaled by
                // DroppedFoodScent.
                Dropped.Add(new DroppedFood
                {
                    Item = drop,
                    Key = drop.GetInstanceID(),
                    Position = drop.transform.position,
                    Strength = strength
                });
            }
        }

        // How far one source's scent carries: the base range scaled by the
        // source's strength, the wind between source and listener, rain and
        // the listener's nose, capped at the maximum range.
        internal static float RangeOf(float strength, Vector3 source, Vector3 listener,
            float nose, out float wind)
        {
            wind = Air.WindFactor(source, listener);
            // For example, a base range of 20, strength 1.5 and wind, rain and nose all at 1 give
            // 30 m. Any factor at zero or below gives a range that Consider rejects.
            float range = PhConfig.BaseScentRange.Value * strength * wind * Air.RainFactor * nose;
            // With MaxScentRange at 25, the 30 m of that example becomes 25 m.
            return Mathf.Min(PhConfig.MaxScentRange.Value, range);
        }

        // --- sampling ---

        // Scores one source and replaces the best fix when it scores higher.
        private static bool Consider(ref ScentFix best, SourceKind kind, int key,
            Vector3 source, float strength, Vector3 at, float nose, float weight,
            Player player)
        {
            // Sources with no strength or no weight are dropped before any wind or distance work.
            if (strength <= 0f || weight <= 0f) return false;

            float wind;
            float range = RangeOf(strength, source, at, nose, out wind);
            float dist = Vector3.Distance(source, at);
            // A source exactly at the edge of its range is excluded, so a kept source always has
            // an intensity above zero.
            if (range <= 0f || dist >= range) return false;

            // For example, a range of 30 and a distance of 12 give an intensity of 0.6, and a
            // weight of 0.5 then gives a score of 0.3.
            float intensity = 1f - dist / range;
            float score = intensity * weight;
            // Ties keep the fix already held, so earlier sources in Sample win draws: players
            // before their trails, then chests, dropped food and corpses.
            if (best.Valid && score <= best.Score) return false;

            // Goal starts at the source; Sample may move it for trails while Source, Score and
            // Distance stay those of the smelled point.
            best = new ScentFix
            {
                Kind = kind,
                Key = key,
                Source = source,
                Goal = source,
                Intensity = intensity,
                Score = score,
                Distance = dist,
                Range = range,
                Wind = wind,
                Strength = strength,
                Player = player
            };
            // True tells the caller that best now describes this source.
            return true;
        }

        internal static ScentFix Sample(Predator predator)
        {
            // Uses the predator's own position, nose and carcass preference.
            return Sample(predator.Position, predator.Nose, predator.CarcassEater, predator);
        }

        /// <summary>
        /// With a null predator there is no ignore list, no sated weighting and no carcass
        /// eligibility check. If nothing scores, the default ScentFix is returned.
        /// </summary>
        internal static ScentFix Sample(Vector3 at, float nose, bool carcassEater,
            Predator predator)
        {
            ScentFix best = new ScentFix();
            float now = Time.time;

            // 1) Players, with their trails. A hidden player leaves no scent.
            List<Player> allPlayers = Player.GetAllPlayers();
            for (int i = 0; i < allPlayers.Count; i++)
            {
                Player player = allPlayers[i];
                if (player == null || PlayerScent.Hidden(player)) continue;
                // The player and all of that player's trail points share this key, so ignoring a
                // player also ignores the trail.
                int key = KeyOf(player);
                if (predator != null && predator.IsIgnored(key, now)) continue;

                // Players and their trails always carry a weight of 1, whether or not the predator
                // is sated.
                Consider(ref best, SourceKind.Player, key, player.transform.position,
                    PlayerScent.StrengthOf(player), at, nose, 1f, player);

                PlayerScent.Trail trail = PlayerScent.TrailOf(player);
                if (trail == null) continue;
                List<PlayerScent.TrailPoint> points = trail.Points;
                // Records whether any point of this trail replaced best during the loop.
                bool any = false;
                for (int p = 0; p < points.Count; p++)
                {
                    if (Consider(ref best, SourceKind.Trail, key, points[p].Position,
                        points[p].Strength, at, nose, 1f, player))
                    {
                        any = true;
                    }
                }
                // When this player's trail won, aim ahead along it so the hunt
                // follows the trail instead of stalling on the smelled point.
                if (any && best.Kind == SourceKind.Trail && best.Key == key)
                {
                    // Goal is moved while the smelled point itself stays as the Source.
                    best.Goal = AheadOnTrail(points, best.Source);
                }
            }

            // 2) Stored food, as refreshed by StoredFood.Tick.
            bool sated = predator != null && predator.Sated(now);
            // A sated predator weighs chests and dropped food by SatedFoodInterest; a hungry one
            // weighs them at full value.
            float pull = sated ? PhConfig.SatedFoodInterest.Value : 1f;
            // These are only the chests that had a positive strength at the last StoredFood.Tick.
            IReadOnlyList<StoredFood.Chest> chests = StoredFood.Emitters;
            for (int i = 0; i < chests.Count; i++)
            {
                StoredFood.Chest chest = chests[i];
                if (predator != null && predator.IsIgnored(chest.Key, now)) continue;
                Consider(ref best, SourceKind.Chest, chest.Key, chest.Center,
                    chest.Strength, at, nose, pull, null);
            }

            // 3) Dropped food.
            for (int i = 0; i < Dropped.Count; i++)
            {
                DroppedFood item = Dropped[i];
                // An item destroyed since the last refresh compares equal to null in Unity and is
                // skipped, even though its snapshot remains.
                if (item.Item == null) continue;
                if (predator != null && predator.IsIgnored(item.Key, now)) continue;
                Consider(ref best, SourceKind.Food, item.Key, item.Position,
                    item.Strength, at, nose, pull, null);
            }

            // 4) Carcasses, for carcass eaters only. Eligibility is checked only
            //    for a corpse that would otherwise win.
            if (carcassEater && DeadRemainLink.Available)
            {
                // Corpses use their own hunger weight, HungryCarcassPreference, instead of the
                // full value of 1 used for other food.
                float weight = sated ? PhConfig.SatedFoodInterest.Value
                    : PhConfig.HungryCarcassPreference.Value;
                IReadOnlyList<DeadRemainLink.CarcassScent> corpses =
                    DeadRemainLink.Carcasses;
                // Each corpse's strength is this setting times its Freshness.
                float carcassScent = PhConfig.CarcassScent.Value;
                for (int i = 0; i < corpses.Count; i++)
                {
                    DeadRemainLink.CarcassScent corpse = corpses[i];
                    if (predator != null && predator.IsIgnored(corpse.Key, now)) continue;
                    // Consider works on a copy, so WantsCarcass is asked only about a corpse that
                    // would beat the current best. A refused corpse leaves best untouched, and
                    // later corpses are still compared against it.
                    ScentFix candidate = best;
                    if (Consider(ref candidate, SourceKind.Carcass, corpse.Key,
                        corpse.Center, carcassScent * corpse.Freshness, at, nose,
                        weight, null))
                    {
                        if (predator == null ||
                            predator.WantsCarcass(corpse.Key, corpse.Center))
                            best = candidate;
                    }
                }
            }
            // The winning fix, which may still be the default when no source scored.
            return best;
        }

        // The freshest trail point within TrailLookAhead of the smelled point.
        private static Vector3 AheadOnTrail(List<PlayerScent.TrailPoint> points, Vector3 smelled)
        {
            float horizon = PhConfig.TrailLookAhead.Value;
            // Distances are compared squared to avoid a square root; a look-ahead of 8 gives a
            // ceiling of 64.
            float ceiling = horizon * horizon;

            Vector3 goal = smelled;
            // The smelled point is itself within the horizon, so it qualifies when it is still in
            // the list; otherwise goal falls back to it.
            float bestTime = float.MinValue;
            for (int i = 0; i < points.Count; i++)
            {
                if ((points[i].Position - smelled).sqrMagnitude > ceiling) continue;
                // On equal times the earlier point in the list is kept.
                if (points[i].Time <= bestTime) continue;
                bestTime = points[i].Time;
                goal = points[i].Position;
            }
            return goal;
        }

        // --- shared ---

        internal static int KeyOf(Player player)
        {
            // A missing player maps to key 0.
            if (player == null) return 0;
            return player.GetInstanceID();
        }

        // The ranges down wind, across it and against it.
        internal static void RangesFor(float strength, float nose,
            out float down, out float across, out float up)
        {
            Vector3 wind = Air.WindDir;
            // A calm wind is replaced with a fixed direction so the three bearings stay defined.
            if (wind == Vector3.zero) wind = Vector3.forward;
            // The wind direction turned 90 degrees in the horizontal plane.
            Vector3 sideways = new Vector3(wind.z, 0f, -wind.x);
            // A listener 10 units from a source at the origin, along the wind, to its side and
            // against it. Rain and nose still apply, and each result is capped like any other
            // range.
            down = RangeOf(strength, Vector3.zero, wind * 10f, nose, out _);
            across = RangeOf(strength, Vector3.zero, sideways * 10f, nose, out _);
            up = RangeOf(strength, Vector3.zero, -wind * 10f, nose, out _);
        }
    }

    // Containers with food in them, rescanned periodically and checked for
    // whether creatures can reach them.
    internal static class StoredFood
    {
        /// <summary>
        /// Per-container state kept across ticks and keyed by the container's instance ID.
        /// </summary>
        internal sealed class Chest
        {
            internal Container Container;
            internal int Key;
            internal FoodScent.Load Load;
            internal float Strength;
            internal bool Protected;
            internal bool Checked;
            /// <summary>
            /// Readable reason for the last protection outcome, shown in logs and through Describe.
            /// </summary>
            internal string Verdict = "not checked yet";
            internal float Height;
            /// <summary>
            /// NextLoad and NextCheck are Time.time deadlines. NextCheck starts at zero, so a chest
            /// that holds food is checked as soon as the per-tick limit allows.
            /// </summary>
            internal float NextLoad;
            internal float NextCheck;
            internal Vector3 Center;
            internal float BaseY;
        }

        /// <summary>
        /// Seconds between inventory reloads of a chest.
        /// </summary>
        private const float LoadInterval = 5f;
        /// <summary>
        /// Seconds before a check retries when the navmesh could not give an answer.
        /// </summary>
        private const float RetryNotReady = 3f;
        /// <summary>
        /// Metres between sampling rings around a chest; RingAngles of 16 gives bearings 22.5
        /// degrees apart.
        /// </summary>
        private const float RingStep = 0.5f;
        private const int RingAngles = 16;
        /// <summary>
        /// Caps both the start-spot attempts and the path queries to candidate surfaces, per agent
        /// type.
        /// </summary>
        private const int MaxNavmeshCandidates = 8;

        /// <summary>
        /// Containers reported by OnContainerAwake. Entries stay here after their Chest is created
        /// and leave only once destroyed.
        /// </summary>
        private static readonly List<Container> Registry = new List<Container>();
        private static readonly Dictionary<int, Chest> Chests =
            new Dictionary<int, Chest>();
        private static readonly List<Chest> Emitting = new List<Chest>();
        /// <summary>
        /// Keys of destroyed containers, gathered during enumeration and removed afterwards, since
        /// removing from a Dictionary while enumerating it throws.
        /// </summary>
        private static readonly List<int> Stale = new List<int>();
        /// <summary>
        /// A shared buffer that Evaluate fills and Reachable sorts and reads.
        /// </summary>
        private static readonly List<Vector3> Candidates = new List<Vector3>();

        /// <summary>
        /// Both masks stay zero until the first Tick fills them, and the raycasts in GroundBelow
        /// and Evaluate use them.
        /// </summary>
        private static int naturalMask;
        private static int pieceMask;

        internal static IReadOnlyList<Chest> Emitters
        {
            get { return Emitting; }
        }
        /// <summary>
        /// Every tracked chest, including those that emit nothing.
        /// </summary>
        internal static IEnumerable<Chest> All
        {
            get { return Chests.Values; }
        }

        /// <summary>
        /// The layer masks are left as they are; they depend only on layer names.
        /// </summary>
        internal static void Reset()
        {
            Registry.Clear();
            Chests.Clear();
            Emitting.Clear();
        }

        internal static void OnContainerAwake(Container container)
        {
            if (container == null) return;
            // Containers on ships and tombstones are never tracked.
            if (container.GetComponentInParent<Ship>() != null) return;
            if (container.GetComponent<TombStone>() != null) return;
            Registry.Add(container);
        }

        internal static void MarkDirty(Vector3 p, float radius)
        {
            float now = Time.time;
            foreach (Chest chest in Chests.Values)
            {
                if ((chest.Center - p).sqrMagnitude > radius * radius) continue;
                // Pulls a pending check forward to at most six seconds away; a check already due
                // sooner keeps its time. For example, now + 40 becomes now + 6, while now + 2
                // stays.
                chest.NextCheck = Mathf.Min(chest.NextCheck, now + 6f);
                // Forces a reload on the next Tick.
                chest.NextLoad = 0f;
            }
        }

        // Registers new containers, reloads their contents every LoadInterval
        // seconds and runs at most two protection checks per tick.
        internal static void Tick()
        {
            // The layer masks are looked up on the first Tick.
            if (naturalMask == 0)
            {
                naturalMask = LayerMask.GetMask("terrain", "static_solid");
                pieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "vehicle");
            }
            float now = Time.time;

            // Walking backwards lets RemoveAt drop destroyed containers without skipping entries.
            for (int i = Registry.Count - 1; i >= 0; i--)
            {
                Container container = Registry[i];
                if (container == null) { Registry.RemoveAt(i); continue; }
                int key = container.GetInstanceID();
                Chest chest;
                if (!Chests.TryGetValue(key, out chest))
                {
                    chest = new Chest
                    {
                        Container = container,
                        Key = key,
                        NextLoad = now + UnityEngine.Random.Range(0f, 1f)
                    };
                    Chests[key] = chest;
                }
            }

            Stale.Clear();
            Emitting.Clear();
            int checksThisTick = 0;
            foreach (Chest chest in Chests.Values)
            {
                if (chest.Container == null) { Stale.Add(chest.Key); continue; }

                if (now >= chest.NextLoad)
                {
                    chest.NextLoad = now + LoadInterval;
                    // Center follows the collider bounds only while the chest holds food. When it
                    // is empty, Center falls back to the transform position and BaseY keeps its
                    // last value.
                    chest.Load = FoodScent.Count(chest.Container.GetInventory());
                    if (chest.Load.Any)
                    {
                        Bounds bounds = BoundsOf(chest.Container);
                        chest.Center = bounds.center;
                        chest.BaseY = bounds.min.y;
                    }
                    else
                    {
                        chest.Center = chest.Container.transform.position;
                    }
                }
                // Empty chests, or all chests while stored scent is off, emit nothing and get no
                // protection checks.
                if (!chest.Load.Any || PhConfig.StoredFoodScent.Value <= 0f)
                {
                    chest.Strength = 0f;
                    continue;
                }

                // At most two checks run per tick. Other overdue chests wait for later ticks, in
                // dictionary order.
                if (now >= chest.NextCheck && checksThisTick < 2)
                {
                    checksThisTick++;
                    Check(chest, now);
                }

                // For example, a load strength of 2 and StoredFoodScent of 1.5 give 3; a protected
                // chest with ProtectedCacheScent at 0.2 then emits 0.6.
                float strength = chest.Load.Strength * PhConfig.StoredFoodScent.Value;
                if (chest.Protected)
                    strength *= PhConfig.ProtectedCacheScent.Value;
                chest.Strength = strength;
                // With ProtectedCacheScent at zero, a protected chest drops out of Emitters
                // altogether.
                if (strength > 0f) Emitting.Add(chest);
            }
            for (int i = 0; i < Stale.Count; i++) Chests.Remove(Stale[i]);
        }

        // The combined bounds of the container's enabled, solid colliders, or
        // its position when it has none.
        private static Bounds BoundsOf(Container container)
        {
            Collider[] colliders = container.GetComponentsInChildren<Collider>();
            bool any = false;
            // A zero-size box at the container's position, kept when no collider qualifies.
            Bounds bounds = new Bounds(container.transform.position, Vector3.zero);
            for (int c = 0; c < colliders.Length; c++)
            {
                Collider col = colliders[c];
                if (col == null || col.isTrigger || !col.enabled) continue;
                if (!any)
                {
                    // The first collider replaces the bounds instead of extending them, so the
                    // container's position does not stretch the box.
                    bounds = col.bounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(col.bounds);
                }
            }
            return bounds;
        }

        // --- protection ---

        internal static void Check(Chest chest, float now)
        {
            // Rechecks are at least two seconds apart.
            chest.NextCheck = now + Mathf.Max(2f, PhConfig.CacheRecheckSeconds.Value);
            bool wasProtected = chest.Protected;

            string reason;
            bool? verdict = Evaluate(chest, out reason);
            if (verdict == null)
            {
                // An undecided check keeps the previous Protected value and retries after three
                // seconds.
                chest.NextCheck = now + RetryNotReady;
                chest.Verdict = reason + " (keeping: " +
                    (chest.Protected ? "protected" : "not protected") + ")";
                return;
            }
            chest.Protected = verdict.Value;
            chest.Verdict = reason;

            bool first = !chest.Checked;
            chest.Checked = true;

            // A first protected verdict, any change, or verbose logging is logged.
            if (first && chest.Protected || wasProtected != chest.Protected ||
                PhConfig.VerboseLogging.Value)
            {
                // Logged through Plugin.Event with the chest's description and the reason.
                Plugin.Event("cache " + Describe(chest) + ": " +
                    (chest.Protected ? "PROTECTED" : "not protected") + " (" + reason + ")");
            }
        }

        internal static string Describe(Chest chest)
        {
            // Prefab name, center to one decimal, and the raw and cooked counts from the last
            // load.
            return Utils.GetPrefabName(chest.Container.gameObject) + " at " +
                chest.Center.ToString("F1") + " (" + chest.Load.RawCount +
                " raw, " + chest.Load.CookedCount + " cooked)";
        }

        // null while the navmesh cannot be read yet; callers retry sooner.
        private static bool? Evaluate(Chest chest, out string verdict)
        {
            // A chest must sit high enough, have no terrain near its base level and, when the
            // navmesh is used, have no building surface at that level that a creature can reach on
            // foot.
            float minHeight = PhConfig.CacheMinHeight.Value;
            float radius = PhConfig.CacheClearRadius.Value;
            float tolerance = PhConfig.CacheLevelTolerance.Value;
            Vector3 p = chest.Center;

            // Height is the chest's base above the ground beneath it.
            float ground = GroundBelow(new Vector3(p.x, chest.BaseY, p.z));
            // For example, BaseY 12.3 over ground at 10.0 gives 2.3 m, which fails a minimum of 3.
            // If GroundBelow finds nothing it returns BaseY, so the height is 0.
            chest.Height = chest.BaseY - ground;
            if (chest.Height < minHeight)
            {
                verdict = "base " + F(chest.Height) + " m above the ground, needs " + F(minHeight);
                return false;
            }

            Bounds bounds = BoundsOf(chest.Container);
            // Rings start 0.25 m outside the chest's larger horizontal half-extent.
            float footprint = Mathf.Max(bounds.extents.x, bounds.extents.z);

            // Within range, terrain whose level reaches the chest's base is
            // not shelter, it is a boulder, a cave or a hillside.
            float baseSurface = chest.BaseY - tolerance;
            Candidates.Clear();
            // The 0.01 absorbs float drift. With a footprint of 0.5 and a radius of 2, rings fall
            // at 0.75, 1.25, 1.75 and 2.25, which gives 64 samples.
            for (float reach = footprint + 0.25f; reach <= footprint + radius + 0.01f; reach += RingStep)
            {
                for (int a = 0; a < RingAngles; a++)
                {
                    // Each ring is offset by half of a 22.5 degree step per half-metre, so
                    // successive rings do not sample the same bearings.
                    float angle = (a + (reach / RingStep) * 0.5f) * 22.5f * Mathf.Deg2Rad;
                    Vector3 sky = new Vector3(
                        p.x + Mathf.Sin(angle) * reach, chest.BaseY + 3f, p.z + Mathf.Cos(angle) * reach);
                    RaycastHit hit;
                    // Each ray reaches tolerance + 0.25 below the base, so any terrain hit at or
                    // above base minus tolerance fails the chest at once.
                    if (Physics.Raycast(sky, Vector3.down, out hit,
                            3f + tolerance + 0.25f, naturalMask) && hit.point.y >= baseSurface)
                    {
                        verdict = "ground at " + F(hit.point.y - chest.BaseY) +
                            " m from the base level, " + F(reach - footprint) +
                            " m from the chest";
                        return false;
                    }
                    // Walkable building surfaces at the base's level or above
                    // are navmesh candidates.
                    if (Candidates.Count >= 64) continue;
                    if (!Physics.Raycast(sky, Vector3.down, out hit, 3f + tolerance + 0.25f, pieceMask))
                        continue;
                    // A normal with a y above 0.5 means a slope under 60 degrees.
                    if (hit.point.y >= baseSurface && hit.normal.y > 0.5f)
                        Candidates.Add(hit.point);
                }
            }
            // With no walkable surface nearby, or with navmesh use turned off, the chest counts as
            // protected.
            if (Candidates.Count == 0 || !PhConfig.CacheUseNavmesh.Value)
            {
                verdict = "base " + F(chest.Height) + " m up, nothing walkable within " +
                    F(radius) + " m";
                return true;
            }
            return Reachable(chest, ground, out verdict);
        }

        // Can a creature's navmesh carry it from around the chest onto one of
        // the building surfaces at the base's level?
        private static bool? Reachable(Chest chest, float groundY, out string verdict)
        {
            // A null result means undecided, and Check retries soon.
            Pathfinding pathfinding = Pathfinding.instance;
            if (pathfinding == null)
            {
                verdict = "no navmesh";
                return null;
            }
            // Humanoid paths are tested, plus the pursuit agent type when PathAgents provides one.
            Pathfinding.AgentType[] agentTypes = PathAgents.HasPursuit(Pathfinding.AgentType.Humanoid)
                ? new[] { Pathfinding.AgentType.Humanoid, PathAgents.PursuitOf(Pathfinding.AgentType.Humanoid) }
                : new[] { Pathfinding.AgentType.Humanoid };
            Vector3 center = chest.Center;
            // Nearest surfaces come first, so the limited path queries go to the closest ones.
            Candidates.Sort(delegate(Vector3 a, Vector3 b)
            {
                return (a - center).sqrMagnitude.CompareTo((b - center).sqrMagnitude);
            });
            // Start spots lie on a circle six metres beyond the clear radius.
            float offset = PhConfig.CacheClearRadius.Value + 6f;
            bool sampledAny = false;
            for (int t = 0; t < agentTypes.Length; t++)
            {
                NavMeshQueryFilter filter;
                if (!PathAgents.TryFilter(agentTypes[t], out filter)) continue;
                Vector3 spot = Vector3.zero;
                bool haveSpot = false;
                for (int pick = 0; pick < MaxNavmeshCandidates && !haveSpot; pick++)
                {
                    // Eight picks 45 degrees apart cover the full circle, and the first one that
                    // lands on the navmesh is used.
                    float angle = pick * 45f * Mathf.Deg2Rad;
                    Vector3 from = new Vector3(
                        center.x + Mathf.Sin(angle) * offset, groundY,
                        center.z + Mathf.Cos(angle) * offset);
                    // The ground is searched from 50 m above the spot.
                    from.y = GroundBelow(from + Vector3.up * 50f);
                    pathfinding.HavePath(from, chest.Center, agentTypes[t]);
                    NavMeshHit hit;
                    // A start must lie within 2 m of this agent's navmesh.
                    if (!NavMesh.SamplePosition(from, out hit, 2f, filter)) continue;
                    spot = hit.position;
                    haveSpot = true;
                }
                if (!haveSpot) continue;
                sampledAny = true;

                int tried = 0;
                // Only candidates that sit on the navmesh within 0.75 m vertically count toward
                // the limit.
                for (int i = 0; i < Candidates.Count && tried < MaxNavmeshCandidates; i++)
                {
                    Vector3 candidate = Candidates[i];
                    NavMeshHit hit;
                    if (!NavMesh.SamplePosition(candidate, out hit, 0.75f, filter)) continue;
                    if (Mathf.Abs(hit.position.y - candidate.y) > 0.75f) continue;
                    tried++;
                    // Any walkable path from the ground to a surface makes the chest unprotected.
                    if (!pathfinding.HavePath(spot, hit.position, agentTypes[t])) continue;
                    verdict = "a creature can walk up to " +
                        F(hit.position.y - chest.BaseY) + " m from the base level " +
                        F(Utils.DistanceXZ(hit.position, center)) + " m away (" +
                        agentTypes[t] + " navmesh)";
                    return false;
                }
            }
            // If no agent type found a start spot, the answer is left open instead of being
            // guessed.
            if (!sampledAny)
            {
                verdict = "navmesh around it not built yet";
                return null;
            }
            verdict = "base " + F(chest.Height) + " m up; the building surfaces at " +
                "its level cannot be reached on foot";
            // Surfaces exist but none could be reached, so the chest is protected.
            return true;
        }

        // The ground's level at a spot, preferring a terrain raycast and
        // falling back to the world's height field.
        private static float GroundBelow(Vector3 p)
        {
            RaycastHit hit;
            // Starting 0.1 m above the point lets a surface right at p count.
            if (Physics.Raycast(p + Vector3.up * 0.1f, Vector3.down, out hit, 1000f, naturalMask))
                return hit.point.y;
            float height;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out height))
                return height;
            // Falls back to the query height, so a caller sees zero height above ground.
            return p.y;
        }

        private static string F(float value)
        {
            // One decimal with a dot separator, whatever the system locale.
            return value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
