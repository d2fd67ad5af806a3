/*
 * Runs a smell-driven hunting state machine for one monster, on the host that owns its network
 * object. Tick is called each frame: it hands the creature back to vanilla when it is not
 * eligible, defers to DeadRemainLink while a feed state is set, then dispatches on State to
 * sampling, scent following, pursuit or search. Drive is called separately to move the creature
 * while it is Interested, Tracking or Searching, and returns false otherwise so vanilla movement
 * runs. FilterSense gates vanilla sensing and stores unseen players as a clue that the next Tick
 * consumes. Every state change goes through Enter, which undoes bursts and agent swaps, and
 * ReleaseLocal restores everything when ownership leaves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace PredatorsHunt
{
    /// <summary>
    /// One monster hunting by smell, run on the <see cref="ZNetView"/>'s owner only.
    /// It samples the scent, follows it to players, food chests, food on the ground
    /// and carcasses, and decides what to do: go to a carcass, follow the strongest
    /// scent, give up. In pursuit it uses vanilla's own target/alert machinery, adds
    /// speed bursts, switches to a pursuit navmesh agent when the normal one cannot
    /// reach the target, leaps when stuck or below a ledge, and searches where it
    /// lost the player if sight is broken.
    /// </summary>
    internal sealed class Predator
    {
        /// <summary>
        /// Length of the intermediate move point used when the goal is farther than LongGoal: a
        /// goal 60 m away becomes a point 20 m along the bearing.
        /// </summary>
        private const float LegLength = 20f;
        private const float LongGoal = 25f;
        /// <summary>
        /// Arrival radius for scent goals, and the attack reach AttackReach falls back to when
        /// there is no weapon.
        /// </summary>
        private const float ArriveDistance = 2.5f;
        private const float SightCheckInterval = 0.25f;
        private const float AgentCheckInterval = 1f;
        private const float JumpCheckInterval = 0.25f;
        /// <summary>
        /// Stuck test for leaping: less than StuckDistance of movement for StuckSeconds while more
        /// than StuckMinDistance (or reach plus 1.5 m) from the target.
        /// </summary>
        private const float StuckSeconds = 1f;
        private const float StuckDistance = 0.3f;
        private const float StuckMinDistance = 4f;
        /// <summary>
        /// A sample is weak below TrackThreshold times this; WeakSamplesToDrop weak samples in a
        /// row drop Tracking back to Interested.
        /// </summary>
        private const float WeakFactor = 0.5f;
        private const int WeakSamplesToDrop = 2;
        /// <summary>
        /// Counted refused moves after which Step treats a near goal as done and DriveSearch moves
        /// on to the next waypoint.
        /// </summary>
        private const int MaxMoveFailures = 6;
        /// <summary>
        /// Seconds spent in feed state 2 (eating) needed before leaving the carcass makes the
        /// creature sated.
        /// </summary>
        private const float FeedSatedAfter = 20f;
        private const float LingerRadius = 4f;
        private const float HandOffApproach = 8f;
        /// <summary>
        /// Blur radius as a fraction of distance for heard positions: a noise 40 m away is placed
        /// somewhere within 10 m of where it was.
        /// </summary>
        private const float HearingClueError = 0.25f;
        /// <summary>
        /// Floor on the GiveUp state duration, even when the configured cooldown is shorter.
        /// </summary>
        private const float GiveUpMinSeconds = 10f;

        internal readonly MonsterAI Ai;
        internal readonly Character Character;
        internal readonly ZNetView NView;
        internal readonly string Prefab;
        internal float Nose;
        internal bool CarcassEater;
        /// <summary>
        /// Vanilla values captured at construction so pursuit agent swaps and rage can be undone
        /// exactly.
        /// </summary>
        private readonly Pathfinding.AgentType baseAgent;
        private readonly float fleeIfLowHealth;
        private readonly bool fleeIfHurtUnreachable;
        private readonly bool fleeIfNotAlerted;
        /// <summary>
        /// Latest adopted reading; its Source is the real position used for lingering and hand-off,
        /// as opposed to the blurred Estimate.
        /// </summary>
        internal ScentFix Fix;
        internal HuntState State { get; private set; }
        internal float StateSince { get; private set; }
        internal bool Dormant { get; private set; }
        internal SourceKind SourceKind { get; private set; }
        internal int SourceKey { get; private set; }
        /// <summary>
        /// Blurred point the creature actually walks toward while following scent; rewritten by
        /// each Adopt and by heard clues.
        /// </summary>
        internal Vector3 Estimate { get; private set; }
        internal Character Target { get; private set; }
        internal bool UsingPursuitAgent { get; private set; }
        internal int Leaps { get; private set; }
        internal string Reason { get; private set; } = "";
        private Player sourcePlayer;
        private float nextSample;
        private int strongSamples;
        private int weakSamples;
        /// <summary>
        /// Time of the last valid reading adopted; scent loss is declared only after
        /// ScentLostSeconds without one.
        /// </summary>
        private float lastScent;
        /// <summary>
        /// Zero means not lingering; otherwise the time the nosing around a reached food source
        /// ends.
        /// </summary>
        private float lingerUntil;
        /// <summary>
        /// A value of -1 marks not arrived yet, and for handOffSince, no hand-off started.
        /// </summary>
        private float arrivedAt = -1f;
        private float handOffSince = -1f;
        /// <summary>
        /// Filled in by FilterSense when a player is heard but not seen, and cleared by whichever
        /// update reads it.
        /// </summary>
        private bool hasClue;
        private Vector3 clue;
        private Player cluePlayer;
        /// <summary>
        /// Pursuit memory: last time and place the target was seen or in contact, and its velocity
        /// then, used to center and aim a search.
        /// </summary>
        private float lastSeen;
        private float nextSight;
        private bool seenNow;
        private Vector3 lastKnown;
        private Vector3 lastKnownVelocity;
        private bool bursting;
        private float burstUntil;
        private float nextBurst;
        /// <summary>
        /// Run speed saved when a burst starts, written back by EndBurst.
        /// </summary>
        private float speedBeforeBurst;
        private bool reachLogged;
        /// <summary>
        /// Set by UpdateAgent each second; false means the normal agent has no path, which lets
        /// UpdateJump leap toward a ledge.
        /// </summary>
        private bool baseReachable = true;
        private float nextAgentCheck;
        private float nextJumpCheck;
        private float nextJump;
        /// <summary>
        /// Position the stuck timer measures from; it moves, and the timer restarts, whenever the
        /// creature gets more than StuckDistance away from it.
        /// </summary>
        private Vector3 stuckRef;
        private float stuckSince;
        /// <summary>
        /// Search route: waypoints[0] is the search center, followed by spiral rings from
        /// AddSearchRing; waypointIndex is the current one.
        /// </summary>
        private readonly List<Vector3> waypoints = new List<Vector3>();
        private int waypointIndex;
        private float searchUntil;
        private float dwellUntil;
        private float searchRadius;
        private float searchAngle;
        private int searchKey;
        private float nextClueUse;
        /// <summary>
        /// Cached carcass decisions by key, so each carcass is rolled once; cleared whole past 128
        /// entries, after which a carcass can be rolled again.
        /// </summary>
        private readonly Dictionary<int, bool> carcassRolls = new Dictionary<int, bool>();
        /// <summary>
        /// Keys this creature leaves alone, mapped to the time the ignoring ends.
        /// </summary>
        private readonly Dictionary<int, float> ignored = new Dictionary<int, float>();
        /// <summary>
        /// Scratch list reused by PruneIgnored, since entries cannot be removed from the dictionary
        /// while enumerating it.
        /// </summary>
        private readonly List<int> expired = new List<int>();
        private float giveUpUntil;
        private float nextPrune;
        /// <summary>
        /// Feed state seen on the previous tick, read by LeaveFeeding to tell whether the creature
        /// was eating when released.
        /// </summary>
        private int lastFeedState;
        private float feedStart;
        private float satedUntil;
        private bool raging;
        private float rageUntil;
        /// <summary>
        /// Mirrors the last walk flag sent to the character, so SetWalk only calls through on a
        /// change.
        /// </summary>
        private bool walking;
        /// <summary>
        /// Refused-move counter shared by Step, DriveToScent and DriveSearch; nextFailureCount
        /// limits increments to one per second.
        /// </summary>
        private int moveFailures;
        private float nextFailureCount;

        /// <summary>
        /// Captures the vanilla AI settings that later get overridden and starts the creature
        /// Unaware.
        /// </summary>
        internal Predator(MonsterAI ai, string prefab, float nose)
        {
            Ai = ai;
            Character = ai.GetComponent<Character>();
            NView = Access.NView(ai);
            Prefab = prefab;
            Nose = nose;
            CarcassEater = PhConfig.CarcassEaterSet.Matches(prefab);
            baseAgent = ai.m_pathAgentType;
            fleeIfLowHealth = ai.m_fleeIfLowHealth;
            fleeIfHurtUnreachable = ai.m_fleeIfHurtWhenTargetCantBeReached;
            fleeIfNotAlerted = ai.m_fleeIfNotAlerted;
            State = HuntState.Unaware;
            StateSince = Time.time;
            // Stagger the first re-evaluation over the interval (scan jitter).
            nextSample = Time.time + UnityEngine.Random.Range(0f, PhConfig.SampleSeconds.Value);
        }

        /// <summary>
        /// Falls back to the AI's transform when the object has no Character component.
        /// </summary>
        internal Vector3 Position => Character != null ? Character.transform.position : Ai.transform.position;
        /// <summary>
        /// Log label: prefab plus the last five digits of the ZDO id, e.g. id 1234567 gives
        /// "#34567", or "?" without a valid ZDO.
        /// </summary>
        internal string Name
        {
            get
            {
                var zdo = NView != null && NView.IsValid() ? NView.GetZDO() : null;
                return Prefab + "#" + (zdo != null
                    ? (zdo.m_uid.ID % 100000).ToString(CultureInfo.InvariantCulture)
                    : "?");
            }
        }

        /// <summary>
        /// True until satedUntil, which only LeaveFeeding sets after a long enough meal.
        /// </summary>
        internal bool Sated(float now) => now < satedUntil;
        /// <summary>
        /// Only an unexpired entry counts; PruneIgnored removes stale ones every 2 s.
        /// </summary>
        internal bool IsIgnored(int key, float now) => ignored.TryGetValue(key, out var until) && now < until;

        /// <summary>
        /// What this creature does when it SMELLS a carcass, decided once per
        /// carcass per creature: the chance depends on the biome. A creature can,
        /// by that roll, leave it alone and keep hunting.
        /// </summary>
        internal bool WantsCarcass(int key, Vector3 center)
        {
            // A cached answer is returned as is, with no new roll or log line.
            if (carcassRolls.TryGetValue(key, out var wants))
                return wants;
            // Without a world generator the biome is None and the chance is whatever CarcassChance
            // gives for it.
            var biome = WorldGenerator.instance != null
                ? WorldGenerator.instance.GetBiome(center)
                : Heightmap.Biome.None;
            var chance = PhConfig.CarcassChance(biome);
            // Roll in [0,100) against a percentage: with a chance of 30, a roll of 12 goes to the
            // carcass and 45 leaves it.
            var roll = UnityEngine.Random.value * 100f;
            wants = roll < chance;
            if (carcassRolls.Count > 128)
                carcassRolls.Clear();
            carcassRolls[key] = wants;
            Note($"smells a carcass in {biome}: {chance.ToString("0", CultureInfo.InvariantCulture)}% chance, rolled " +
                 roll.ToString("0", CultureInfo.InvariantCulture) + (wants ? ": goes to it" : ": leaves it alone"));
            return wants;
        }
        /// <summary>
        /// Non-player characters are never ignored.
        /// </summary>
        internal bool IsIgnored(Character c, float now) =>
            c is Player p && IsIgnored(ScentField.KeyOf(p), now);

        /// <summary>Whether this creature is not sated from a recent meal.</summary>
        internal bool Hungry => !Sated(Time.time);
        internal bool IsOwner => NView != null && NView.IsValid() && NView.IsOwner();

        /// <summary>
        /// Any false here hands the creature to vanilla; Tick then drops it to Unaware.
        /// </summary>
        private bool Eligible()
        {
            if (Character == null || Character.IsDead()) return false;
            if (Character.IsTamed()) return false;
            if (Ai.IsSleeping()) return false;
            if (Ai.IsEventCreature()) return false;
            // Vanilla is already set on hunting the player.
            return !Ai.HuntPlayer();
        }

        /// <summary>
        /// Order matters: ownership, eligibility, rage timer, feeding, pursuit, vanilla lock, herd
        /// travel, then the per-state update.
        /// </summary>
        internal void Tick(float dt)
        {
            // On a non-owner only the local changes are undone, and only when there is something
            // to undo.
            if (!IsOwner)
            {
                if (State != HuntState.Unaware || ModifiedAnything) ReleaseLocal("not the owner");
                return;
            }
            float now = Time.time;
            if (!Eligible())
            {
                if (State != HuntState.Unaware)
                    Enter(HuntState.Unaware, "vanilla AI (tamed, asleep, raid or dead)");
                return;
            }
            // Recomputed every tick; Drive and FilterSense also read it to stand aside.
            Dormant = !PhConfig.MigrantsFollowScent.Value && MigrantLink.InHerd(NView.GetZDO());
            if (now >= nextPrune) { nextPrune = now + 2f; PruneIgnored(now); }
            // Runs on every eligible tick, feeding included, so a rage runs out on time whatever
            // the state.
            UpdateRage(now);

            // The Dead Remain has claimed this one for a carcass: it is left to
            // that mod until the feeding is over.
            var feed = DeadRemainLink.FeedState(NView.GetZDO());
            // Any nonzero value means DeadRemainLink holds the creature; the early return keeps
            // scent, pursuit and lock-on logic out while feeding.
            if (feed != 0)
            {
                if (State != HuntState.Feeding)
                {
                    feedStart = now;
                    Enter(HuntState.Feeding, "The Dead Remain: " + FeedPhase(feed));
                }
                else if (feed != lastFeedState)
                {
                    // Only time spent eating counts toward being sated, not the walk to the carcass.
                    if (feed == 2) feedStart = now;
                    Note("The Dead Remain: " + FeedPhase(feed));
                }
                // Recorded so LeaveFeeding knows whether the last phase before release was eating.
                lastFeedState = feed;
                return;
            }
            // First tick after the feed state went back to zero.
            if (State == HuntState.Feeding)
                LeaveFeeding(now);

            var vanillaTarget = Access.TargetCreature(Ai);

            // Pursuit does its own handling of a lost or hidden target, so the lock-on checks
            // below are skipped.
            if (State == HuntState.Pursuit)
            {
                UpdatePursuit(now, vanillaTarget);
                return;
            }

            // First lock: vanilla has found the player (sight, or it was hurt,
            // or it is close).
            if (vanillaTarget != null && IsHiddenPlayer(vanillaTarget))
            {
                // The target has hidden since it was set.
                Access.ClearTarget(Ai, 2f);
                vanillaTarget = null;
            }
            if (vanillaTarget != null && !vanillaTarget.IsDead())
            {
                // Any live vanilla target not hidden starts a pursuit from every non-pursuit
                // state, searching and give-up included.
                StartPursuit(vanillaTarget, now,
                    "locked on (" + (Ai.CanSeeTarget(vanillaTarget) ? "in sight" : "hurt or heard close") + ")");
                return;
            }

            // Migrating creatures travel with their herd: no scent hunting while that
            // mod holds them traveling.
            if (Dormant)
            {
                // The clue is dropped so it is not acted on once the herd releases the creature; a
                // GiveUp cooldown is left to run out.
                hasClue = false;
                if (State != HuntState.Unaware && State != HuntState.GiveUp)
                    Enter(HuntState.Unaware, "travelling with its herd (Migrating Creatures)");
                return;
            }

            // Pursuit and Feeding never reach here, since both return earlier.
            switch (State)
            {
                case HuntState.Unaware:
                case HuntState.GiveUp:
                    UpdateUnaware(now);
                    break;
                case HuntState.Interested:
                case HuntState.Tracking:
                    UpdateScentFollow(now);
                    break;
                case HuntState.Searching:
                    UpdateSearching(now);
                    break;
            }
        }

        /// <summary>
        /// Only called with nonzero states; anything other than 1 to 4 reads as scavenging.
        /// </summary>
        private static string FeedPhase(int state)
        {
            switch (state)
            {
                case 1: return "approaching a carcass";
                case 2: return "feeding";
                case 3: return "waiting its turn at a carcass";
                case 4: return "fighting over a carcass";
                default: return "scavenging";
            }
        }
        /// <summary>
        /// GiveUp shares this update: until its cooldown ends, heard clues are dropped but scent
        /// sampling still goes on.
        /// </summary>
        private void UpdateUnaware(float now)
        {
            if (State == HuntState.GiveUp && now >= giveUpUntil)
            {
                Enter(HuntState.Unaware, "cooldown over");
                return;
            }
            // A clue heard but not seen: investigate it.
            if (hasClue && State == HuntState.Unaware)
            {
                hasClue = false;
                AdoptClue(now, HuntState.Interested, "heard " + cluePlayer.GetPlayerName());
                return;
            }
            hasClue = false;
            if (now < nextSample) return;
            // Next sample jittered to 80–120 % of the interval: with 5 s, somewhere between 4 and
            // 6 s.
            nextSample = now + PhConfig.SampleSeconds.Value * UnityEngine.Random.Range(0.8f, 1.2f);
            var fix = ScentField.Sample(this);
            if (!fix.Valid) return;
            // Adopt runs before Enter, so the blur uses the state's error fraction from before the
            // change.
            Adopt(fix, now);
            Enter(HuntState.Interested, "smells " + Describe(fix));
        }
        /// <summary>
        /// Builds a player reading at the heard spot with zero intensity, so it never counts as a
        /// strong sample.
        /// </summary>
        private void AdoptClue(float now, HuntState state, string why)
        {
            var player = cluePlayer;
            if (player == null) return;
            var fix = new ScentFix
            {
                Kind = SourceKind.Player, Key = ScentField.KeyOf(player),
                Source = clue, Goal = clue, Intensity = 0f,
                Distance = Vector3.Distance(Position, clue), Player = player
            };
            Adopt(fix, now);
            // Replaces the blur Adopt just applied: a noise 20 m away lands within 5 m of where it
            // was heard.
            Estimate = Blur(clue, fix.Distance * HearingClueError);
            Enter(state, why);
        }
        private void Adopt(ScentFix fix, float now)
        {
            // A new key, or a kind of None, resets the counters, arrival and hand-off; a repeat
            // reading of the same source keeps them.
            bool newSource = fix.Key != SourceKey || fix.Kind == SourceKind.None;
            Fix = fix;
            // A trail is reported as a player source, so the code below treats both alike.
            SourceKind = fix.Kind == SourceKind.Trail ? SourceKind.Player : fix.Kind;
            SourceKey = fix.Key;
            sourcePlayer = fix.Player;
            lastScent = now;
            if (newSource)
            {
                strongSamples = 0;
                weakSamples = 0;
                arrivedAt = -1f;
                handOffSince = -1f;
                moveFailures = 0;
            }
            // Where it goes is a fuzzier estimate than where the body is, and
            // fuzzier again while it is still deciding.
            float errorFraction = State == HuntState.Tracking
                ? PhConfig.TrackingErrorFraction.Value
                : PhConfig.InterestedErrorFraction.Value;
            // Blur radius is distance times the state's fraction with a 1 m floor: 30 m at 0.2
            // gives up to 6 m off.
            Estimate = Blur(fix.Goal, Mathf.Max(1f, fix.Distance * errorFraction));
        }

        /// <summary>
        /// Checks run in order: sight or contact, heard clue, lingering, carcass hand-off timeout,
        /// then a resample.
        /// </summary>
        private void UpdateScentFollow(float now)
        {
            // A sighted player beats a stale reading: lock on.
            if (sourcePlayer != null && !PlayerScent.Hidden(sourcePlayer))
            {
                float d = Vector3.Distance(Position, sourcePlayer.transform.position);
                if (d <= PhConfig.ContactRange.Value)
                {
                    StartPursuit(sourcePlayer, now, "nose to nose at " + F(d) + " m");
                    return;
                }
                // Sight result is cached for 0.25 s.
                if (CanSee(sourcePlayer, now))
                {
                    StartPursuit(sourcePlayer, now, "sighted at " + F(d) + " m");
                    return;
                }
            }
            // Heard a player: head for the noise unless it is following another player.
            if (hasClue)
            {
                hasClue = false;
                // Only sourcePlayer and Estimate change here; SourceKind and SourceKey keep the
                // current source, and the sight check above can lock onto the heard player on a
                // later tick.
                if (cluePlayer != null && (SourceKind != SourceKind.Player ||
                    ScentField.KeyOf(cluePlayer) == SourceKey))
                {
                    sourcePlayer = cluePlayer;
                    Estimate = Blur(clue, Vector3.Distance(Position, clue) * HearingClueError);
                }
            }
            // While lingering nothing is resampled; when it ends the food source is put on the
            // ignore list for FoodSourceCooldownSeconds.
            if (lingerUntil > 0f)
            {
                if (now >= lingerUntil)
                {
                    lingerUntil = 0f;
                    Ignore(SourceKey, now + PhConfig.FoodSourceCooldownSeconds.Value);
                    Enter(HuntState.Unaware, "done nosing around the " + KindName(SourceKind));
                }
                return;
            }
            // The hand-off to DeadRemainLink has a deadline; past it the carcass is set aside like
            // a finished food source.
            if (SourceKind == SourceKind.Carcass && handOffSince >= 0f &&
                now - handOffSince > PhConfig.HandOffWaitSeconds.Value)
            {
                Ignore(SourceKey, now + PhConfig.FoodSourceCooldownSeconds.Value);
                Enter(HuntState.Unaware, "The Dead Remain never took it to the carcass (a player near it, or no free place)");
                return;
            }

            if (now < nextSample) return;
            // Tracking and Interested each have their own resample interval.
            nextSample = now +
                (State == HuntState.Tracking ? PhConfig.TrackingResampleSeconds.Value : PhConfig.InterestedResampleSeconds.Value);
            var fix = ScentField.Sample(this);
            if (!fix.Valid)
            {
                // Within the grace period a missing reading changes nothing.
                if (now - lastScent < PhConfig.ScentLostSeconds.Value) return;
                if (State == HuntState.Tracking && SourceKind == SourceKind.Player)
                {
                    // Only a tracked player leads to a search, centered on Estimate with no
                    // heading, so the first ring starts at a random angle.
                    StartSearch(Estimate, Vector3.zero, SourceKey, now);
                    Enter(HuntState.Searching, "lost the scent");
                }
                else
                {
                    Enter(HuntState.Unaware, "lost the scent");
                }
                return;
            }
            // Saved before Adopt overwrites them, for the switch test and log below.
            int oldKey = SourceKey;
            var oldKind = SourceKind;
            Adopt(fix, now);
            // In Interested, a new source is just adopted, and Adopt has already reset its
            // counters.
            if (fix.Key != oldKey)
            {
                Note("now smells " + Describe(fix) + " (was " + KindName(oldKind) + ")");
                // Switched to another source while tracking: start over on the new one.
                if (State == HuntState.Tracking)
                {
                    Enter(HuntState.Interested, "new scent: " + Describe(fix));
                    return;
                }
            }

            // With TrackThreshold 0.4, intensity 0.5 is strong, 0.15 weak (below 0.2), and 0.3
            // neither, which clears both streaks.
            bool strong = fix.Intensity >= PhConfig.TrackThreshold.Value;
            strongSamples = strong ? strongSamples + 1 : 0;
            weakSamples = fix.Intensity < PhConfig.TrackThreshold.Value * WeakFactor ? weakSamples + 1 : 0;

            // Promotion needs TrackSamples strong samples in a row; demotion needs two weak ones
            // in a row.
            if (State == HuntState.Interested && strongSamples >= PhConfig.TrackSamples.Value)
                Enter(HuntState.Tracking, "strong, steady scent: " + Describe(fix));
            else if (State == HuntState.Tracking && weakSamples >= WeakSamplesToDrop)
                Enter(HuntState.Interested, "scent fading: " + Describe(fix));

            // Starts once per carcass; handOffSince stays set until Enter clears it or a new
            // source resets it.
            if (SourceKind == SourceKind.Carcass && fix.Distance <= PhConfig.CarcassHandOffRange.Value && handOffSince < 0f)
            {
                handOffSince = now;
                Note("close to the carcass (" + F(fix.Distance) + " m): over to The Dead Remain");
            }
        }
        /// <summary>
        /// The vanilla target is set only when it differs, then alerted; the rest resets
        /// per-pursuit bookkeeping.
        /// </summary>
        private void StartPursuit(Character target, float now, string why)
        {
            if (Access.TargetCreature(Ai) != target)
                Access.SetTarget(Ai, target);
            Access.SetAlerted(Ai, true);

            Target = target;
            lastSeen = now;
            lastKnown = target.transform.position;
            lastKnownVelocity = target.GetVelocity();
            // Any leftover burst cooldown is cancelled, so a burst can start on the first pursuit
            // tick.
            nextBurst = Mathf.Min(nextBurst, now);
            stuckRef = Position;
            stuckSince = now;
            reachLogged = false;
            baseReachable = true;
            // Zero makes the agent check run on the next pursuit tick.
            nextAgentCheck = 0f;
            Enter(HuntState.Pursuit, why + " -> " + NameOf(target));
        }
        /// <summary>
        /// Vanilla's target is treated as the truth; this one mirrors it and searches when it goes
        /// away.
        /// </summary>
        private void UpdatePursuit(float now, Character vanillaTarget)
        {
            if (vanillaTarget == null || vanillaTarget.IsDead() || IsHiddenPlayer(vanillaTarget))
            {
                // Nothing alive to search for: drop straight to Unaware.
                if (Target == null || Target.IsDead())
                {
                    Access.ClearTarget(Ai, 2f);
                    Enter(HuntState.Unaware, "target gone");
                    return;
                }
                // Lost of its own accord: search where it was last seen, heading
                // the way it was moving.
                bool vanished = vanillaTarget != null && IsHiddenPlayer(vanillaTarget);
                Access.ClearTarget(Ai, 2f);
                Access.SetAlerted(Ai, false);
                StartSearch(lastKnown, lastKnownVelocity, KeyOfTarget(Target), now);
                Enter(HuntState.Searching, vanished
                    ? "lost " + NameOf(Target) + " (vanished from sight and scent)"
                    : "vanilla let go of " + NameOf(Target));
                return;
            }
            // Vanilla switched targets; the new one counts as just seen.
            if (vanillaTarget != Target)
            {
                Target = vanillaTarget;
                lastSeen = now;
                if (PhConfig.VerboseLogging.Value) Note("switches target to " + NameOf(vanillaTarget));
            }

            var targetPos = Target.transform.position;
            float distance = Vector3.Distance(Position, targetPos);
            // Sight or contact refreshes the last known place and velocity; LostContactSeconds
            // without either turns the pursuit into a search.
            if (CanSee(Target, now) || distance <= PhConfig.ContactRange.Value)
            {
                lastSeen = now;
                lastKnown = targetPos;
                lastKnownVelocity = Target.GetVelocity();
            }
            else if (now - lastSeen > PhConfig.LostContactSeconds.Value)
            {
                Access.ClearTarget(Ai, 2f);
                Access.SetAlerted(Ai, false);
                StartSearch(lastKnown, lastKnownVelocity, KeyOfTarget(Target), now);
                Enter(HuntState.Searching, "lost sight of " + NameOf(Target) + " for " + F(now - lastSeen) + " s");
                return;
            }

            // Burst, agent and leap are updated only while contact is held.
            UpdateBurst(now, distance);
            UpdateAgent(now, targetPos);
            UpdateJump(now, targetPos);
        }

        /// <summary>Brief speed bursts during the hunt, between cooldowns.</summary>
        private void UpdateBurst(float now, float distance)
        {
            if (bursting)
            {
                if (now < burstUntil) return;
                EndBurst();
                nextBurst = now + PhConfig.BurstCooldownSeconds.Value;
                return;
            }
            // No burst within 5 m; a zero duration or a multiplier of 1 or less turns bursts off.
            if (now < nextBurst || distance < 5f) return;
            if (PhConfig.BurstSeconds.Value <= 0f || PhConfig.BurstSpeedMultiplier.Value <= 1f) return;
            bursting = true;
            speedBeforeBurst = Character.m_runSpeed;
            // Run speed of 7 with a multiplier of 1.5 becomes 10.5 for the burst.
            Character.m_runSpeed = speedBeforeBurst * PhConfig.BurstSpeedMultiplier.Value;
            burstUntil = now + PhConfig.BurstSeconds.Value;
            if (PhConfig.VerboseLogging.Value)
                Note("burst x" + PhConfig.BurstSpeedMultiplier.Value.ToString("0.00") + " for " + F(PhConfig.BurstSeconds.Value) + " s");
        }
        /// <summary>
        /// Safe to call repeatedly; only an active burst writes the saved speed back.
        /// </summary>
        private void EndBurst()
        {
            if (!bursting) return;
            bursting = false;
            if (Character != null) Character.m_runSpeed = speedBeforeBurst;
        }

        /// <summary>
        /// Hunts with the pursuit navmesh agent when the normal one cannot reach the
        /// target, and switches back once the normal one is enough again.
        /// </summary>
        private void UpdateAgent(float now, Vector3 targetPos)
        {
            // Path queries run at most once a second, and not at all while flying.
            if (now < nextAgentCheck) return;
            nextAgentCheck = now + AgentCheckInterval;
            if (Pathfinding.instance == null || Character.IsFlying()) return;
            bool onBase = Pathfinding.instance.HavePath(Position, targetPos, baseAgent);
            // Kept for UpdateJump's ledge test.
            baseReachable = onBase;
            // The normal agent is used whenever it has a path, or when no pursuit variant exists
            // for it.
            if (onBase || !PathAgents.HasPursuit(baseAgent))
            {
                SetAgent(false);
                return;
            }
            bool onPursuit = Pathfinding.instance.HavePath(Position, targetPos, PathAgents.PursuitOf(baseAgent));
            // Switches to the pursuit agent even when it has no path either; the reach message is
            // logged at most once per pursuit.
            SetAgent(true);
            if (onPursuit && !reachLogged)
            {
                reachLogged = true;
                Note("pursuit navmesh reaches " + NameOf(Target) + " where the normal one does not (step " +
                     F(PhConfig.PursuitStepHeight.Value) + " m)");
            }
        }
        /// <summary>
        /// Writes the vanilla agent type only on a change.
        /// </summary>
        private void SetAgent(bool pursuit)
        {
            if (UsingPursuitAgent == pursuit) return;
            UsingPursuitAgent = pursuit;
            Ai.m_pathAgentType = pursuit ? PathAgents.PursuitOf(baseAgent) : baseAgent;
        }

        /// <summary>
        /// Leaps toward the target: when the creature has not moved for a second
        /// while out of attack reach, or when the target is above a ledge the
        /// normal agent cannot path to.
        /// </summary>
        private void UpdateJump(float now, Vector3 targetPos)
        {
            // Checked four times a second; the stuck reference is updated before the cooldown and
            // posture checks so the timer stays current.
            if (!PhConfig.JumpAssist.Value || now < nextJumpCheck) return;
            nextJumpCheck = now + JumpCheckInterval;
            var pos = Position;
            if ((pos - stuckRef).sqrMagnitude > StuckDistance * StuckDistance)
            {
                stuckRef = pos;
                stuckSince = now;
            }
            if (now < nextJump || Character.IsFlying() || !Character.IsOnGround() || Character.InAttack() || Character.IsSwimming())
                return;

            Vector3 flat = targetPos - pos;
            float rise = flat.y;
            flat.y = 0f;
            float distance = flat.magnitude;
            float maxDistance = PhConfig.PursuitJumpDistance.Value;
            float maxHeight = PhConfig.PursuitJumpHeight.Value;
            // Leaps only between 0.5 m and the configured distance plus 2 m away, from 3 m below
            // up to the configured height plus 0.5 m above.
            if (maxDistance <= 0f || distance < 0.5f || distance > maxDistance + 2f) return;
            if (rise > maxHeight + 0.5f || rise < -3f) return;

            // Stuck means at least a second without 0.3 m of movement, out of reach, while still
            // trying to move.
            bool stuck = now - stuckSince >= StuckSeconds && distance > Mathf.Max(StuckMinDistance, AttackReach() + 1.5f) &&
                         Character.GetMoveDir().sqrMagnitude > 0.01f;
            // Ledge means the target is over 0.6 m higher and the normal agent had no path on the
            // last check.
            bool ledge = rise > 0.6f && !baseReachable;
            if (!stuck && !ledge) return;

            // Gravity is taken as at least 1 so the divisions below stay finite.
            float gravity = Mathf.Max(1f, -Physics.gravity.y);
            // h = v^2/2g (up), t = v/g + sqrt(2h/g) (flight), horizontal speed d/t.
            float height = Mathf.Max(rise, 0f) + 0.6f;
            float up = Mathf.Sqrt(2f * gravity * height);
            // The descent is from apex to target height, at least 0.05 m; for a target 2 m below
            // with apex 0.6 m that is 2.6 m.
            float fall = Mathf.Sqrt(2f * Mathf.Max(0.05f, height - rise) / gravity);
            float flightTime = up / gravity + fall;
            // Aims 0.4 m short of the target, clamped to between 0.5 m and the maximum distance.
            float along = Mathf.Clamp(distance - 0.4f, 0.5f, maxDistance);

            var dir = flat / distance;
            Ai.LookTowards(dir);
            Character.ForceJump(dir * (along / flightTime) + Vector3.up * up, true);
            nextJump = now + PhConfig.JumpCooldownSeconds.Value;
            // The stuck timer restarts so the next stuck leap needs another full second without
            // progress.
            stuckSince = now;
            Leaps++;
            Note("leaps " + F(along) + " m across, " + F(rise) + " m up toward " + NameOf(Target) + (stuck ? " (stuck)" : " (ledge)"));
        }
        /// <summary>
        /// Non-humanoids and unarmed ones use ArriveDistance; otherwise the weapon's AI attack
        /// range with a 1.5 m floor.
        /// </summary>
        private float AttackReach()
        {
            var humanoid = Character as Humanoid;
            var weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            return weapon == null || weapon.m_shared == null
                ? ArriveDistance
                : Mathf.Max(1.5f, weapon.m_shared.m_aiAttackRange);
        }

        /// <summary>
        /// The first waypoint is the center itself; the deadline is fixed here and later ring
        /// additions do not extend it.
        /// </summary>
        private void StartSearch(Vector3 center, Vector3 heading, int key, float now)
        {
            EndPursuitExtras();
            searchKey = key;
            searchUntil = now + PhConfig.SearchSeconds.Value;
            waypoints.Clear();
            waypoints.Add(center);
            waypointIndex = 0;
            dwellUntil = 0f;
            moveFailures = 0;

            heading.y = 0f;
            // A heading over 0.5 m/s sets the first ring angle; Atan2(x, z) matches the Sin/Cos
            // layout used in AddSearchRing.
            searchAngle = heading.sqrMagnitude > 0.25f
                ? Mathf.Atan2(heading.x, heading.z)
                : UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            searchRadius = PhConfig.SearchStartRadius.Value;
            AddSearchRing(center);
        }
        /// <summary>
        /// Lays one spiral ring: each point at the current radius, the radius growing after each
        /// point and the angle advancing a slice plus 0.2–0.6 rad.
        /// </summary>
        private void AddSearchRing(Vector3 center)
        {
            int min = Mathf.Max(1, PhConfig.SearchWaypointsMin.Value);
            int max = Mathf.Max(min, PhConfig.SearchWaypointsMax.Value);
            // Integer Random.Range excludes its maximum, hence the +1 to make the configured
            // maximum reachable.
            int count = UnityEngine.Random.Range(min, max + 1);
            float growth = PhConfig.SearchRadiusGrowth.Value;
            float slice = Mathf.PI * 2f / count;
            for (int i = 0; i < count; i++)
            {
                float a = searchAngle + UnityEngine.Random.Range(-0.3f, 0.3f);
                var point = center + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * searchRadius;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(point, out float y))
                    point.y = y;
                waypoints.Add(point);
                // Start radius 10 with growth 0.5 and four points gives radii 10, 15, 20, 25; the
                // next ring starts at 30.
                searchRadius += PhConfig.SearchStartRadius.Value * growth;
                searchAngle += slice + UnityEngine.Random.Range(0.2f, 0.6f);
            }
        }
        /// <summary>
        /// Order: deadline, regaining the searched player, a heard clue, then a scent resample that
        /// may resume tracking.
        /// </summary>
        private void UpdateSearching(float now)
        {
            if (now >= searchUntil)
            {
                GiveUpOn(searchKey, now, "searched " + F(PhConfig.SearchSeconds.Value) + " s without finding it");
                return;
            }
            var prey = PlayerByKey(searchKey);
            // Only the searched player counts, and not while it is hidden or ignored.
            if (prey != null && !PlayerScent.Hidden(prey) && !IsIgnored(searchKey, now))
            {
                if (CanSee(prey, now))
                {
                    StartPursuit(prey, now, "found it again (in sight)");
                    return;
                }
                if (Vector3.Distance(Position, prey.transform.position) <= PhConfig.ContactRange.Value)
                {
                    StartPursuit(prey, now, "found it again (nose to nose)");
                    return;
                }
            }
            // Heard it: if it is the player being searched for, check around where
            // the sound came from. This replaces the remaining waypoints, but
            // keeps the timeout (hearing a player does not reset the search).
            if (hasClue)
            {
                hasClue = false;
                // Heard clues reshape the route at most once every 5 s.
                if (cluePlayer != null && ScentField.KeyOf(cluePlayer) == searchKey && now >= nextClueUse)
                {
                    nextClueUse = now + 5f;
                    // Drops the current and remaining waypoints; waypoints[0] stays the original
                    // center, which DriveSearch uses for later rings.
                    waypoints.RemoveRange(waypointIndex, waypoints.Count - waypointIndex);
                    var heard = Blur(clue, Vector3.Distance(Position, clue) * HearingClueError);
                    waypoints.Add(heard);
                    searchRadius = PhConfig.SearchStartRadius.Value;
                    AddSearchRing(heard);
                    dwellUntil = 0f;
                    Note("heard it: searching around the noise");
                }
            }

            if (now < nextSample) return;
            nextSample = now + PhConfig.TrackingResampleSeconds.Value;
            var fix = ScentField.Sample(this);
            // Only the searched key at tracking strength resumes Tracking; other scents are
            // ignored during a search.
            if (fix.Valid && fix.Key == searchKey && fix.Intensity >= PhConfig.TrackThreshold.Value)
            {
                Adopt(fix, now);
                Enter(HuntState.Tracking, "picked the scent up again: " + Describe(fix));
            }
        }

        /// <summary>
        /// A cooldown of 5 s ignores the key for 5 s but keeps the creature in GiveUp for 10 s; a
        /// key of 0 is never ignored.
        /// </summary>
        private void GiveUpOn(int key, float now, string why)
        {
            float cooldown = PhConfig.GiveUpCooldownSeconds.Value;
            if (key != 0) Ignore(key, now + cooldown);
            giveUpUntil = now + Mathf.Max(GiveUpMinSeconds, cooldown);
            Access.SetAlerted(Ai, false);
            Enter(HuntState.GiveUp, why + "; ignores it for " + F(cooldown) + " s");
        }

        /// <summary>
        /// After The Dead Remain let go: one that fed long enough is sated for a
        /// while, one that has a target attacks it, furious.
        /// </summary>
        private void LeaveFeeding(float now)
        {
            var target = Access.TargetCreature(Ai);
            // Any live target on release means the feeding was interrupted, and that wins over
            // being sated.
            if (target != null && !target.IsDead())
            {
                StartRage(now);
                StartPursuit(target, now, "interrupted while feeding: attacks (no flight for " + F(PhConfig.FeedRageSeconds.Value) + " s)");
                return;
            }
            // Requires the last phase to be eating and at least FeedSatedAfter seconds since
            // eating began.
            bool ate = lastFeedState == 2 && now - feedStart >= FeedSatedAfter;
            if (ate) satedUntil = now + PhConfig.SatedMinutes.Value * 60f;
            Enter(HuntState.Unaware, ate
                ? "finished feeding, sated for " + F(PhConfig.SatedMinutes.Value) + " min"
                : "left the carcass");
        }

        /// <summary>
        /// Rage removes the forced flight (low health, a target that cannot be
        /// reached, not alerted): until it runs out the creature keeps attacking.
        /// The flags are vanilla's own fields, re-stamped during the rage and
        /// restored when it ends.
        /// </summary>
        private void StartRage(float now)
        {
            // A rage duration of 0 or less turns rage off; the pursuit still starts.
            if (PhConfig.FeedRageSeconds.Value <= 0f) return;
            raging = true;
            rageUntil = now + PhConfig.FeedRageSeconds.Value;
            ApplyRage();
        }
        /// <summary>
        /// Zero health threshold and false flags disable each forced flight for as long as they are
        /// stamped.
        /// </summary>
        private void ApplyRage()
        {
            Ai.m_fleeIfLowHealth = 0f;
            Ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            Ai.m_fleeIfNotAlerted = false;
        }
        private void UpdateRage(float now)
        {
            if (!raging) return;
            // Re-applied on every tick until the rage ends.
            if (now < rageUntil) { ApplyRage(); return; }
            EndRage();
        }
        /// <summary>
        /// Restores the values captured in the constructor; a second call does nothing.
        /// </summary>
        private void EndRage()
        {
            if (!raging) return;
            raging = false;
            if (Ai == null) return;
            Ai.m_fleeIfLowHealth = fleeIfLowHealth;
            Ai.m_fleeIfHurtWhenTargetCantBeReached = fleeIfHurtUnreachable;
            Ai.m_fleeIfNotAlerted = fleeIfNotAlerted;
        }

        /// <summary>
        /// Moves a predator that this mod set going to its scent or search. Returns
        /// false when there is nothing to drive.
        /// </summary>
        internal bool Drive(float dt)
        {
            if (!IsOwner || Dormant) return false;
            float now = Time.time;
            switch (State)
            {
                case HuntState.Interested:
                case HuntState.Tracking:
                    return DriveToScent(dt, now);
                case HuntState.Searching:
                    return DriveSearch(dt, now);
            }
            return false;
        }
        private bool DriveToScent(float dt, float now)
        {
            // Interested walks and Tracking runs; lingering and search dwell override that to
            // walking.
            bool walk = State == HuntState.Interested;
            SetWalk(walk);

            var pos = Position;
            var sourcePos = Fix.Source;

            // The creature is nosing around the reached food source.
            if (lingerUntil > 0f)
            {
                SetWalk(true);
                // Circling is tried first, with a move toward the source as a fallback when Circle
                // returns false.
                if (!Access.Circle(Ai, dt, sourcePos, LingerRadius, false))
                    Access.MoveTo(Ai, dt, sourcePos, LingerRadius, false);
                return true;
            }
            // Handed over to The Dead Remain: stay close to the carcass and wait.
            if (SourceKind == SourceKind.Carcass && handOffSince >= 0f)
            {
                // Holds within 8 m of the carcass, stopping there, until the hand-off succeeds or
                // times out.
                if (Utils.DistanceXZ(pos, sourcePos) > HandOffApproach)
                    Access.MoveTo(Ai, dt, sourcePos, HandOffApproach, false);
                else
                    Ai.StopMoving();
                return true;
            }

            // Unreachable food source (several failures, never got in range):
            // set it aside rather than circling it forever.
            if (moveFailures >= 12)
            {
                Ignore(SourceKey, now + 60f);
                Enter(HuntState.Unaware, "cannot find a way to the " + KindName(SourceKind));
                return false;
            }

            var goal = Estimate;
            // Heads for the blurred Estimate, not the real source position.
            bool stepped = Step(dt, goal, ArriveDistance, false);
            // First arrival only: note the time and pull the next sample within 0.5 s to reassess
            // from here.
            if (stepped && arrivedAt < 0f)
            {
                arrivedAt = now;
                nextSample = Mathf.Min(nextSample, now + 0.5f);
                // Lingering needs the real source within 6 m, because the blurred estimate can
                // land farther off.
                if ((SourceKind == SourceKind.Chest || SourceKind == SourceKind.Food) &&
                    Utils.DistanceXZ(pos, sourcePos) < 6f)
                {
                    lingerUntil = now + PhConfig.FoodLingerSeconds.Value;
                    Note("reached the " + KindName(SourceKind) + "; noses around it for " + F(PhConfig.FoodLingerSeconds.Value) + " s");
                }
            }
            else if (!stepped)
            {
                // Moving away again clears arrival, so a later arrival re-triggers the check
                // above.
                arrivedAt = -1f;
            }
            return true;
        }
        /// <summary>
        /// Each waypoint: move there, dwell 2–5 s looking around, then advance; out of waypoints
        /// adds a new ring around waypoints[0].
        /// </summary>
        private bool DriveSearch(float dt, float now)
        {
            // Paused at a waypoint: look around, then move on.
            if (dwellUntil > 0f)
            {
                SetWalk(true);
                if (now < dwellUntil)
                {
                    Ai.StopMoving();
                    // Turns at 70 degrees a second, offset by instance id so nearby searchers face
                    // different ways.
                    float a = (now * 70f + Character.GetInstanceID() % 360) * Mathf.Deg2Rad;
                    Ai.LookTowards(new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)));
                    return true;
                }
                dwellUntil = 0f;
                waypointIndex++;
                moveFailures = 0;
            }
            if (waypointIndex >= waypoints.Count)
            {
                // Out of waypoints before the timeout fired: add the next ring.
                var center = waypoints.Count > 0 ? waypoints[0] : Position;
                AddSearchRing(center);
            }
            // The first waypoint, the last known spot, is run to; the rest are walked.
            bool first = waypointIndex == 0;
            SetWalk(!first);
            // A waypoint is done when reached, or after MaxMoveFailures refusals so the search
            // does not stall.
            if (Step(dt, waypoints[waypointIndex], 2f, first) || moveFailures >= MaxMoveFailures)
            {
                dwellUntil = now + UnityEngine.Random.Range(2f, 5f);
                moveFailures = 0;
                if (PhConfig.VerboseLogging.Value)
                    Note("search waypoint " + (waypointIndex + 1) + "/" + waypoints.Count);
            }
            return true;
        }

        /// <summary>
        /// One movement step toward a goal. A goal farther than LongGoal is replaced
        /// by a point LegLength along the bearing, and consecutive refused moves are
        /// counted so a creature that cannot get closer gives up instead of shoving
        /// forever. Returns true when the goal is within the arrival distance, or
        /// when a near goal simply cannot be reached.
        /// </summary>
        private bool Step(float dt, Vector3 goal, float arrive, bool run)
        {
            var pos = Position;
            var toGoal = goal - pos;
            toGoal.y = 0f;
            float distance = toGoal.magnitude;
            if (distance <= arrive) return true;

            // Near goals are passed straight through; far ones become a leg point, turned aside
            // after refusals.
            Vector3 move = goal;
            if (distance > LongGoal)
            {
                // Once a step has been refused, try around the obstacle:
                // 35, 70, 105 ... degrees to either side.
                float side = moveFailures == 0 ? 0f
                    : ((moveFailures % 2 == 1 ? 1f : -1f) * 35f * ((moveFailures + 1) / 2));
                var dir = Quaternion.Euler(0f, side, 0f) * (toGoal / distance);
                move = pos + dir * LegLength;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(move, out float y))
                    move.y = y;
            }
            // The leg point only needs to be reached within 1 m, since a new one is made every
            // step.
            bool reached = Access.MoveTo(Ai, dt, move, distance > LongGoal ? 1f : arrive, run);

            // A true from MoveTo while still more than arrive + 1 m from the move point counts as
            // a refusal, at most one per second.
            if (reached && Utils.DistanceXZ(Position, move) > arrive + 1f && Time.time >= nextFailureCount)
            {
                nextFailureCount = Time.time + 1f;
                moveFailures++;
            }
            else if (!reached && moveFailures > 0 && Time.time >= nextFailureCount)
            {
                moveFailures = Mathf.Max(0, moveFailures - 1);
            }
            // Besides arrival, the only true result is a near goal after six refusals; far goals
            // never end this way.
            return moveFailures >= MaxMoveFailures && distance <= LongGoal;
        }
        private void SetWalk(bool walk)
        {
            if (walking == walk) return;
            walking = walk;
            if (Character != null) Character.SetWalk(walk);
        }

        /// <summary>
        /// One cached result serves every target for 0.25 s; it is not tied to which target was
        /// asked.
        /// </summary>
        private bool CanSee(Character target, float now)
        {
            if (now < nextSight) return seenNow;
            nextSight = now + SightCheckInterval;
            seenNow = target != null && Ai.CanSeeTarget(target);
            return seenNow;
        }

        /// <summary>
        /// Whether this creature should sense the player the vanilla way. A player
        /// heard but not seen becomes a clue instead; an ignored player is only
        /// sensed up close; a calm creature only notices players within part of
        /// its view range.
        /// </summary>
        internal bool FilterSense(Player player)
        {
            // Returning true lets vanilla sense the player; false hides it from vanilla this time.
            float now = Time.time;
            if (!IsOwner || Dormant) return true;
            bool seen = Ai.CanSeeTarget(player);
            float distance = Vector3.Distance(Position, player.transform.position);

            // When hearing clues are on, an unseen player is never passed to vanilla, only stored
            // as a clue.
            if (!seen)
            {
                if (!PhConfig.HearingGivesClue.Value) return true;
                // Heard, not seen: keep it as a clue.
                if (!IsIgnored(player, now) || distance <= PhConfig.GiveUpSightRange.Value)
                {
                    hasClue = true;
                    clue = player.transform.position;
                    cluePlayer = player;
                }
                return false;
            }
            // Sighted. If it is one it wants to leave alone, close range still counts.
            if (IsIgnored(player, now) && distance > PhConfig.GiveUpSightRange.Value) return false;
            // Calm creatures only notice a seen player within part of their view range: 30 m at
            // 0.5 gives 15 m.
            if (State == HuntState.Unaware || State == HuntState.GiveUp || State == HuntState.Feeding)
                return distance <= Ai.m_viewRange * PhConfig.UnawareSightFactor.Value;
            return true;
        }

        /// <summary>
        /// The central state switch: undoes whatever the new state does not use, then records
        /// state, time and reason.
        /// </summary>
        private void Enter(HuntState state, string why)
        {
            var old = State;
            // Any state but Pursuit ends bursts and returns the normal agent.
            if (state != HuntState.Pursuit)
                EndPursuitExtras();
            if (state != HuntState.Interested && state != HuntState.Tracking && state != HuntState.Searching)
                SetWalk(false);
            // Lingering and hand-off only survive in the scent-following states.
            if (state != HuntState.Interested && state != HuntState.Tracking)
            {
                lingerUntil = 0f;
                handOffSince = -1f;
            }
            // Only Unaware forgets the source; GiveUp and Searching keep it.
            if (state == HuntState.Unaware)
            {
                SourceKind = SourceKind.None;
                SourceKey = 0;
                sourcePlayer = null;
                Fix = default;
            }
            if (state != HuntState.Pursuit) Target = null;

            State = state;
            StateSince = Time.time;
            Reason = why;
            // The next sample is pulled within 0.5 s so the new state reassesses promptly.
            nextSample = Mathf.Min(nextSample, Time.time + 0.5f);
            if (PhConfig.LogStateChanges.Value)
                Plugin.Event(Name + " " + old + " -> " + state + ": " + why + Conditions());
        }
        private void EndPursuitExtras()
        {
            EndBurst();
            SetAgent(false);
        }
        private void Note(string text)
        {
            if (PhConfig.LogStateChanges.Value)
                Plugin.Event(Name + " (" + State + ") " + text);
        }
        private void Ignore(int key, float until)
        {
            // A key of 0 is never stored.
            if (key == 0) return;
            ignored[key] = until;
        }
        /// <summary>
        /// Collects expired keys first, then removes them, since the dictionary cannot change
        /// during enumeration.
        /// </summary>
        private void PruneIgnored(float now)
        {
            if (ignored.Count == 0) return;
            expired.Clear();
            foreach (var pair in ignored)
                if (now >= pair.Value) expired.Add(pair.Key);
            for (int i = 0; i < expired.Count; i++) ignored.Remove(expired[i]);
        }

        /// <summary>True while this predator holds any change to the creature it controls.</summary>
        internal bool ModifiedAnything => bursting || UsingPursuitAgent || raging || walking;

        /// <summary>
        /// Ownership left this host: hand the creature back in the state it was given
        /// and forget the hunt.
        /// </summary>
        internal void ReleaseLocal(string why)
        {
            // Undoes every override, then resets the hunt without Enter; ignore entries, carcass
            // rolls and satiety are kept.
            EndBurst();
            if (UsingPursuitAgent)
            {
                UsingPursuitAgent = false;
                // Writes the agent directly and skips the write when the AI is gone.
                if (Ai != null) Ai.m_pathAgentType = baseAgent;
            }
            EndRage();
            SetWalk(false);
            if (State != HuntState.Unaware && PhConfig.LogStateChanges.Value)
                Plugin.Event(Name + " " + State + " -> Unaware: " + why);
            State = HuntState.Unaware;
            StateSince = Time.time;
            Reason = why;
            Target = null;
            SourceKind = SourceKind.None;
            SourceKey = 0;
            sourcePlayer = null;
            lingerUntil = 0f;
            handOffSince = -1f;
        }

        private string Conditions() =>
            " [wind " + F(Air.WindIntensity) + " to " + Air.WindBearing.ToString("0") +
            " deg, rain " + F(Air.RainLevel) + "]";

        /// <summary>
        /// Players read by name, with "the trail of" before a trail; other kinds use KindName.
        /// </summary>
        internal string Describe(ScentFix fix)
        {
            if (!fix.Valid) return "nothing";
            string kind = fix.Kind == SourceKind.Player || fix.Kind == SourceKind.Trail
                ? (fix.Kind == SourceKind.Trail ? "the trail of " : "") +
                  (fix.Player != null ? fix.Player.GetPlayerName() : "a player")
                : KindName(fix.Kind);
            return kind + " at " + F(fix.Distance) + " m, intensity " +
                fix.Intensity.ToString("0.00", CultureInfo.InvariantCulture) + " (strength " + F(fix.Strength) +
                ", range " + F(fix.Range) + " m, wind x" + fix.Wind.ToString("0.00", CultureInfo.InvariantCulture) +
                ", rain x" + Air.RainFactor.ToString("0.00", CultureInfo.InvariantCulture) + ")";
        }
        internal static string KindName(SourceKind kind)
        {
            if (kind == SourceKind.Player) return "player";
            if (kind == SourceKind.Trail) return "trail";
            if (kind == SourceKind.Chest) return "food chest";
            if (kind == SourceKind.Carcass) return "carcass";
            if (kind == SourceKind.Food) return "food on the ground";
            return "nothing";
        }
        private static string NameOf(Character c) => c == null
            ? "nothing"
            : (c is Player p ? p.GetPlayerName() : Utils.GetPrefabName(c.gameObject));
        private static bool IsHiddenPlayer(Character c) => c is Player p && PlayerScent.Hidden(p);
        /// <summary>
        /// Players use the scent key and other characters their instance id; null gives 0, which
        /// Ignore skips.
        /// </summary>
        private static int KeyOfTarget(Character c) => c is Player p ? ScentField.KeyOf(p) : (c != null ? c.GetInstanceID() : 0);
        /// <summary>
        /// Linear scan of all players by scent key; a key of 0 finds nobody.
        /// </summary>
        private static Player PlayerByKey(int key)
        {
            if (key == 0) return null;
            var all = Player.GetAllPlayers();
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && ScentField.KeyOf(all[i]) == key) return all[i];
            return null;
        }
        /// <summary>
        /// Offsets within a flat disc of the radius and snaps the height to solid ground when one
        /// is found there.
        /// </summary>
        private static Vector3 Blur(Vector3 p, float radius)
        {
            if (radius <= 0f) return p;
            var flat = UnityEngine.Random.insideUnitCircle * radius;
            var blurred = new Vector3(p.x + flat.x, p.y, p.z + flat.y);
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(blurred, out float y))
                blurred.y = y;
            return blurred;
        }
        /// <summary>
        /// One decimal, invariant culture, so log lines read the same on any locale.
        /// </summary>
        internal static string F(float value) => value.ToString("0.0", CultureInfo.InvariantCulture);
    }
}
