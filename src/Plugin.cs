using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PredatorsHunt
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(DeadRemainLink.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("bradatro.valheim.migratingcreatures", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "bradatro.valheim.predatorshunt";
        public const string Name = "Predators Hunt";
        public const string Version = "0.1.0";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this instance.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        private Harmony harmony;
        /// <summary>
        /// Starts true so that a config already set to off releases creatures on the first in-world
        /// frame.
        /// </summary>
        private bool wasEnabled = true;
        /// <summary>
        /// Tracks whether the previous frame was in a world, so the reset runs once on leaving
        /// rather than every frame in the menu.
        /// </summary>
        private bool worldLoaded;

        // Log each broken thing once, not sixty times a second.
        private static readonly HashSet<string> LoggedOnce = new HashSet<string>();

        // One row per subsystem, run in this order every frame: the air first, then the players, the food and the
        // carcasses, then the creatures that smell them.
        private static readonly KeyValuePair<string, Action>[] Ticks = new KeyValuePair<string, Action>[]
        {
            new KeyValuePair<string, Action>("air", () => Air.Tick(Time.deltaTime)),
            new KeyValuePair<string, Action>("player scent", PlayerScent.Tick),
            new KeyValuePair<string, Action>("stored food", StoredFood.Tick),
            new KeyValuePair<string, Action>("dropped food", ScentField.Tick),
            new KeyValuePair<string, Action>("carcasses", DeadRemainLink.Tick),
            new KeyValuePair<string, Action>("predators", Predators.Tick),
        };

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            PhConfig.Bind(Config);

            // The Harmony id is the plugin Guid, so UnpatchSelf in OnDestroy removes only these
            // patches.
            harmony = new Harmony(Guid);
            Hooks.Install(harmony);
            PhCommands.Register();

            // Say it loudly if the creatures' AI members are missing, so a game update does not fail quietly.
            if (!Access.Ready)
            {
                Logger.LogWarning("Predators Hunt: AI members missing (" + Access.Missing +
                                  "); predators stay vanilla.");
            }

            Logger.LogInfo(Name + " " + Version + " loaded. Patches: " + Hooks.Summary());
        }

        // Separate from Awake: the load order of the two mods does not matter.
        private void Start()
        {
            // Chainloader.PluginInfos is only complete once every plugin's Awake has run, which is
            // why the check waits for Start.
            DeadRemainLink.Bind();
            Logger.LogInfo(Name + ": The Dead Remain " + DeadRemainLink.Status + ".");
        }

        private void OnDestroy()
        {
            // Release and unpatch share one try, so a failure in ReleaseAll skips UnpatchSelf; the
            // error is logged, not rethrown.
            try
            {
                Predators.ReleaseAll("unloaded");
                if (harmony != null) harmony.UnpatchSelf();
            }
            catch (Exception e)
            {
                Logger.LogWarning("Shutdown: " + e.Message);
            }

            // Another instance may already have replaced the static, so only our own reference is
            // cleared.
            if (Instance == this) Instance = null;
        }

        // One place drives every subsystem, in a fixed order.
        private void Update()
        {
            // ZNet.instance exists only while a world is loaded, on a client or a server.
            bool inWorld = ZNet.instance != null;
            if (!inWorld)
            {
                // Leaving a world clears everything kept for it, so the next world starts clean.
                if (worldLoaded)
                {
                    worldLoaded = false;
                    ResetWorldState();
                }
                return;
            }
            worldLoaded = true;

            // Turned off: release every creature that still belongs to us.
            bool enabled = PhConfig.Enabled.Value;
            // Acts only on the edge, so ReleaseAll runs once per switch-off rather than every
            // frame while off.
            if (enabled != wasEnabled)
            {
                wasEnabled = enabled;
                if (!enabled) Predators.ReleaseAll("Predators Hunt switched off");
                Log.LogInfo(Name + " " + (enabled ? "on" : "off") + ".");
            }
            if (!enabled) return;

            // Each tick has its own try, so one failing subsystem neither stops the later ones nor
            // spams the log; its key is warned once.
            for (int i = 0; i < Ticks.Length; i++)
            {
                try { Ticks[i].Value(); }
                catch (Exception e)
                {
                    LogOnce("tick-" + Ticks[i].Key, Name + ": " + Ticks[i].Key + " threw (" + e + ").");
                }
            }
        }

        // Every subsystem keeps per-world memory; it is dropped when the world goes.
        private static void ResetWorldState()
        {
            // Creatures are released before the table is cleared, otherwise they would stay
            // modified with nothing tracking them.
            Predators.ReleaseAll("world unloaded");
            Predators.Clear();
            PlayerScent.Reset();
            StoredFood.Reset();
            ScentField.Reset();
            DeadRemainLink.Reset();
            Air.Reset();
        }

        // Warn once per key.
        internal static void LogOnce(string key, string message)
        {
            // HashSet.Add returns false for a key already seen; the set is never cleared, so each
            // key warns once per session.
            if (!LoggedOnce.Add(key)) return;
            if (Log != null) Log.LogWarning(message);
        }

        internal static void Event(string text)
        {
            if (Log != null) Log.LogInfo("[ph] " + text);
        }
    }

    // The weather and the wind, read once a frame so every caller agrees within the frame. Rain eases linearly
    // between 0 and 1, so no sense snaps at the moment a shower arrives.
    internal static class Air
    {
        // 0 clear .. 1 raining.
        internal static float RainLevel { get; private set; }

        /// <summary>
        /// dt is the frame time; at a ramp of 4 seconds the level moves 0.25 per second, so a full
        /// shower takes 4 seconds to reach 1.
        /// </summary>
        internal static void Tick(float dt)
        {
            bool raining = EnvMan.instance != null && IsRaining();
            float ramp = PhConfig.RainRampSeconds.Value;
            float target = raining ? 1f : 0f;
            // A ramp of zero or less snaps to the target and avoids a divide by zero.
            RainLevel = ramp <= 0f ? target : Mathf.MoveTowards(RainLevel, target, dt / ramp);
        }

        internal static void Reset()
        {
            RainLevel = 0f;
        }

        private static bool IsRaining()
        {
            EnvSetup env = EnvMan.instance.GetCurrentEnvironment();
            return env != null && env.m_isWet;
        }

        // The current environment's name; "?" when there is none.
        internal static string EnvironmentName
        {
            get
            {
                if (EnvMan.instance == null) return "?";
                EnvSetup env = EnvMan.instance.GetCurrentEnvironment();
                return env == null ? "?" : env.m_name;
            }
        }

        // The world's wind: flat and unit length, zero when calm or when there is no EnvMan.
        internal static Vector3 WindDir
        {
            get
            {
                if (EnvMan.instance == null) return Vector3.zero;
                Vector3 dir = EnvMan.instance.GetWindDir();
                dir.y = 0f;
                // A wind near zero length is treated as calm, since normalising it would give an
                // unstable direction.
                return dir.sqrMagnitude <= 1e-6f ? Vector3.zero : dir.normalized;
            }
        }

        internal static float WindIntensity
        {
            get { return EnvMan.instance == null ? 0f : EnvMan.instance.GetWindIntensity(); }
        }

        internal static float WindBearing
        {
            get
            {
                Vector3 d = WindDir;
                if (d == Vector3.zero) return 0f;
                // Atan2(x, z) gives a compass bearing: 0 along +z, 90 along +x; negatives are
                // wrapped into 0..360.
                float b = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                return b < 0f ? b + 360f : b;
            }
        }

        // How much a scent carried from a source to a listener is helped or hindered by the wind: downwind along a
        // cone of configurable sharpness, upwind linearly, both scaled by how strong the wind is.
        internal static float WindFactor(Vector3 source, Vector3 listener)
        {
            Vector3 wind = WindDir;
            Vector3 toListener = listener - source;
            toListener.y = 0f;
            // Under a tenth of a metre apart the direction is meaningless, so the wind has no
            // effect.
            if (wind == Vector3.zero || toListener.sqrMagnitude < 0.01f)
                return 1f;

            // Intensity at or above FullEffectWindIntensity gives the full effect; half of it
            // gives half. The 0.01 floor keeps a zero setting from dividing by zero.
            float effect = Mathf.Clamp01(WindIntensity / Mathf.Max(0.01f, PhConfig.FullEffectWindIntensity.Value));
            float alignment = Vector3.Dot(wind, toListener.normalized);
            float sharpness = PhConfig.WindConeSharpness.Value;
            // Downwind, sharpness above 1 narrows the cone: at alignment 0.5 and sharpness 2 only
            // a quarter of the downwind bonus applies. Upwind, the penalty grows linearly with
            // -alignment.
            float factor = alignment >= 0f
                ? Mathf.Lerp(1f, PhConfig.DownwindMultiplier.Value, Mathf.Pow(alignment, sharpness))
                : Mathf.Lerp(1f, PhConfig.UpwindMultiplier.Value, -alignment);
            // A calm wind (effect 0) always gives 1, whatever the multipliers.
            return Mathf.Lerp(1f, factor, effect);
        }

        // The rain's two effects, continuous in RainLevel.
        internal static float RainFactor
        {
            // At RainLevel 0.5 with a range multiplier of 0.6 the factor is 0.8.
            get { return Mathf.Lerp(1f, PhConfig.RainRangeMultiplier.Value, RainLevel); }
        }

        internal static float TrailWashout
        {
            // Used as a multiplier on elapsed time in trail decay, so a value above 1 makes trails
            // fade faster in rain.
            get { return Mathf.Lerp(1f, PhConfig.RainTrailWashout.Value, RainLevel); }
        }
    }
}
