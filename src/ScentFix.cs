/*
 * Carries one scent detection: its source kind and key, where the scent came from and where to
 * head, and the numbers behind its score. It is valid for any Kind other than None.
 */
using UnityEngine;

namespace PredatorsHunt
{
    internal struct ScentFix
    {
        internal SourceKind Kind;
        internal int Key;
        internal Vector3 Source;   // where the scent came from
        internal Vector3 Goal;
        internal float Intensity;
        internal float Score;
        internal float Distance;
        internal float Range;
        internal float Wind;
        internal float Strength;   // the source's own strength
        internal Player Player;

        internal bool Valid { get { return Kind != SourceKind.None; } }
    }
}
