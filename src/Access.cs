/*
 * Binds private fields and methods of Valheim's BaseAI, MonsterAI and ItemDrop once, as the static
 * field initializers run, and exposes them through small wrappers. Each helper catches a failed
 * lookup, logs it through Plugin.LogOnce and leaves that binding null. Every wrapper checks its
 * own binding first and falls back to a neutral result instead of throwing. Ready and Missing
 * report the four bindings the mod cannot do without. SetTarget and ClearTarget write several
 * MonsterAI fields together so the target state stays consistent.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

using Object = UnityEngine.Object;

namespace PredatorsHunt;

/// <summary>
/// Every private piece of Valheim's monster AI this mod touches, bound once with AccessTools. A
/// missing member switches the dependent behaviour off instead of corrupting it: the roles are
/// optional on top of whatever Valheim itself does to this monster.
/// </summary>
internal static class Access
{
    /// <summary>
    /// Only these four bindings gate Ready; any of the others can be null, which just disables the
    /// wrappers that use it.
    /// </summary>
    internal static bool Ready => MoveToFn != null && SetAlertedFn != null && TargetCreatureRef != null && NViewRef != null;

    internal static string Missing
    {
        get
        {
            // Each missing name is appended with a leading space and the result is trimmed. With
            // MoveTo and m_nview unbound this returns "MoveTo m_nview", and it returns an empty
            // string when Ready holds.
            string result = "";
            if (MoveToFn == null)
            {
                result += " MoveTo";
            }
            if (SetAlertedFn == null)
            {
                result += " SetAlerted";
            }
            if (TargetCreatureRef == null)
            {
                result += " m_targetCreature";
            }
            if (NViewRef == null)
            {
                result += " m_nview";
            }
            return result.Trim();
        }
    }

    /// <summary>
    /// Returns a by-reference accessor to an instance field, or null after logging under a key
    /// built from the type and field name.
    /// </summary>
    private static AccessTools.FieldRef<TObject, TField> Field<TObject, TField>(string field) where TObject : class
    {
        try
        {
            return AccessTools.FieldRefAccess<TObject, TField>(field);
        }
        catch (Exception error)
        {
            Plugin.LogOnce("field-" + typeof(TObject).Name + "." + field,
                "Predators Hunt: field " + typeof(TObject).Name + "." + field + " not found (" + error.Message + ").");
            return null;
        }
    }

    private static AccessTools.FieldRef<TField> StaticField<TObject, TField>(string field)
    {
        try
        {
            // The field is looked up first and then wrapped; an exception from either step ends in
            // the catch below.
            return AccessTools.StaticFieldRefAccess<TField>(AccessTools.Field(typeof(TObject), field));
        }
        catch (Exception error)
        {
            Plugin.LogOnce("sfield-" + typeof(TObject).Name + "." + field,
                "Predators Hunt: static field " + typeof(TObject).Name + "." + field + " not found (" + error.Message + ").");
            return null;
        }
    }

    /// <summary>
    /// There are two failure paths. A lookup that returns null falls through to the not-found
    /// message below, while an exception during lookup or binding logs that error; both use the
    /// same log key.
    /// </summary>
    private static TDelegate Method<TDelegate>(Type type, string name, Type[] parameters) where TDelegate : Delegate
    {
        try
        {
            var info = AccessTools.Method(type, name, parameters);
            if (info != null)
            {
                // The delegate's first parameter receives the instance, which is why every
                // delegate type below starts with BaseAI.
                return AccessTools.MethodDelegate<TDelegate>(info);
            }
        }
        catch (Exception error)
        {
            Plugin.LogOnce("method-" + type.Name + "." + name,
                "Predators Hunt: " + type.Name + "." + name + " could not be bound (" + error.Message + ").");
            return null;
        }
        Plugin.LogOnce("method-" + type.Name + "." + name, "Predators Hunt: " + type.Name + "." + name + " not found in this Valheim build.");
        return null;
    }

    /// <summary>
    /// Assigning through these references writes straight into the AI's private field, as SetTarget
    /// and ClearTarget do.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreatureRef = Field<MonsterAI, Character>("m_targetCreature");
    private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> TargetStaticRef = Field<MonsterAI, StaticTarget>("m_targetStatic");
    private static readonly AccessTools.FieldRef<MonsterAI, Vector3> LastKnownPosRef = Field<MonsterAI, Vector3>("m_lastKnownTargetPos");
    private static readonly AccessTools.FieldRef<MonsterAI, bool> BeenAtLastPosRef = Field<MonsterAI, bool>("m_beenAtLastPos");
    private static readonly AccessTools.FieldRef<MonsterAI, float> TimeSinceSensedRef = Field<MonsterAI, float>("m_timeSinceSensedTargetCreature");
    private static readonly AccessTools.FieldRef<MonsterAI, float> UpdateTargetTimerRef = Field<MonsterAI, float>("m_updateTargetTimer");

    private static readonly AccessTools.FieldRef<BaseAI, ZNetView> NViewRef = Field<BaseAI, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<BaseAI, float> TimeSinceHurtRef = Field<BaseAI, float>("m_timeSinceHurt");

    private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveToFn =
        Method<Func<BaseAI, float, Vector3, float, bool, bool>>(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
    private static readonly Action<BaseAI, bool> SetAlertedFn =
        Method<Action<BaseAI, bool>>(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) });
    private static readonly Action<BaseAI, Vector3> LookAtFn =
        Method<Action<BaseAI, Vector3>>(typeof(BaseAI), "LookAt", new[] { typeof(Vector3) });
    private static readonly Action<BaseAI, float, Vector3, float, bool> CircleFn =
        Method<Action<BaseAI, float, Vector3, float, bool>>(typeof(BaseAI), "RandomMovementArroundPoint", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });

    /// <summary>
    /// ItemDrop's static list is read through a static reference that takes no instance argument.
    /// </summary>
    private static readonly AccessTools.FieldRef<List<ItemDrop>> ItemDropsRef =
        StaticField<ItemDrop, List<ItemDrop>>("s_instances");

    /// <summary>
    /// Unbound readers return null, so callers cannot tell an unbound field from an empty one.
    /// </summary>
    internal static ZNetView NView(BaseAI ai) => NViewRef == null ? null : NViewRef(ai);
    internal static Character TargetCreature(MonsterAI ai) => TargetCreatureRef == null ? null : TargetCreatureRef(ai);
    internal static StaticTarget TargetStatic(MonsterAI ai) => TargetStaticRef == null ? null : TargetStaticRef(ai);
    /// <summary>
    /// Unbound, this returns 9999 rather than 0, so a missing field reads as hurt long ago instead
    /// of just now.
    /// </summary>
    internal static float TimeSinceHurt(BaseAI ai) => TimeSinceHurtRef == null ? 9999f : TimeSinceHurtRef(ai);

    /// <summary>All items on the ground; returns null when the field could not be bound.</summary>
    internal static List<ItemDrop> ItemDrops() => ItemDropsRef == null ? null : ItemDropsRef();

    internal static void SetTarget(MonsterAI ai, Character target)
    {
        if (TargetCreatureRef == null)
        {
            return;
        }
        TargetCreatureRef(ai) = target;
        // A null target only clears the creature field and leaves the static target and last-seen
        // state as they were.
        if (target == null)
        {
            return;
        }
        // A fresh creature target must not drag a stale static target or "last seen" state along.
        if (TargetStaticRef != null)
        {
            TargetStaticRef(ai) = null;
        }
        if (LastKnownPosRef != null)
        {
            // The last known position becomes the target's position at the moment of assignment,
            // and the sensed timer restarts at zero.
            LastKnownPosRef(ai) = target.transform.position;
        }
        if (BeenAtLastPosRef != null)
        {
            BeenAtLastPosRef(ai) = false;
        }
        if (TimeSinceSensedRef != null)
        {
            TimeSinceSensedRef(ai) = 0f;
        }
    }

    internal static void ClearTarget(MonsterAI ai, float holdOff)
    {
        if (TargetCreatureRef != null)
        {
            TargetCreatureRef(ai) = null;
        }
        // Hold off Valheim's own target search after releasing one, or the
        // next tick hands the predator straight back to the player it just lost.
        if (UpdateTargetTimerRef != null)
        {
            // Max never shortens a pending wait: a timer of 3 with holdOff 2 stays 3, while a
            // timer of 0.5 rises to 2.
            UpdateTargetTimerRef(ai) = Mathf.Max(UpdateTargetTimerRef(ai), holdOff);
        }
    }

    internal static bool MoveTo(BaseAI ai, float dt, Vector3 point, float dist, bool run)
    {
        // When unbound, this returns true without moving the AI.
        return MoveToFn == null || MoveToFn(ai, dt, point, dist, run);
    }

    internal static void SetAlerted(BaseAI ai, bool alerted)
    {
        if (SetAlertedFn != null)
        {
            SetAlertedFn(ai, alerted);
        }
    }

    internal static void LookAt(BaseAI ai, Vector3 point)
    {
        if (LookAtFn != null)
        {
            LookAtFn(ai, point);
        }
    }

    /// <summary>
    /// Returns only whether the call could be made, since the bound method returns nothing; false
    /// means circling is unavailable.
    /// </summary>
    internal static bool Circle(BaseAI ai, float dt, Vector3 point, float distance, bool run)
    {
        if (CircleFn == null)
        {
            return false;
        }
        CircleFn(ai, dt, point, distance, run);
        return true;
    }
}
