/*
 * Declares two internal enums whose members carry no explicit values, so each numbers from zero in
 * listed order.
 */
using UnityEngine;

namespace PredatorsHunt
{
    internal enum HuntState
    {
        Unaware,
        Interested,
        Tracking,
        Pursuit,
        Searching,
        GiveUp,
        Feeding,
    }

    internal enum SourceKind
    {
        None,
        Player,
        Trail,
        Chest,
        Carcass,
        Food,
    }
}
