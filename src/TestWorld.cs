/*
 * Spawns test creatures and builds a wooden platform with a chest near the local player. Every
 * networked object it creates goes into one list, so Clear can destroy them all later. Before
 * placing pieces, BuildCache measures each prefab's solid collider bounds on a short-lived dummy
 * spawned far below the world. It then stacks poles under a floor so the surface lands at the
 * requested height. It saves the platform's centre, outward direction, top and half-width in
 * static fields, which BuildRamp needs and which Clear invalidates.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PredatorsHunt
{
    /// <summary>
    /// Dev tooling: build a small raised platform with a chest on it in
    /// front of the player, so cache scenarios can be reproduced quickly.
    /// The pieces are tracked so they can be removed again afterwards.
    /// </summary>
    internal static class TestWorld
    {
        /// <summary>
        /// Every ZNetView created by Spawn or Place, in creation order. Entries can become null or
        /// invalid if the object is destroyed elsewhere, and Clear skips those.
        /// </summary>
        private static readonly List<ZNetView> Made = new List<ZNetView>();

        // Candidates by preference.
        private static readonly string[] PoleNames =
            { "wood_pole_log_4", "wood_pole2", "wood_pole" };

        /// <summary>
        /// Places the prefab distance metres from the player at a bearing in degrees from world +Z
        /// toward +X (sin for x, cos for z). For example, bearing 90 and distance 10 puts it 10 m
        /// along +X. Failures return an anonymous object with ok false and a reason.
        /// </summary>
        internal static object Spawn(string prefabName, float bearing, float distance, int level)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null)
            {
                return new { ok = false, reason = "not in a world" };
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                return new { ok = false, reason = "no prefab " + prefabName };
            }
            float ang = bearing * Mathf.Deg2Rad;
            Vector3 probe = player.transform.position + new Vector3(
                Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * distance;
            // If no solid height is found, the probe keeps the player's own height.
            if (ZoneSystem.instance.GetSolidHeight(probe, out float gh))
            {
                probe.y = gh + 0.2f;
            }
            // The creature is turned to face the player. When the horizontal gap is under 0.1 m
            // (squared 0.01), LookRotation would get a near-zero vector, so identity is used
            // instead.
            Vector3 toPlayer = player.transform.position - probe;
            toPlayer.y = 0f;
            GameObject go = UnityEngine.Object.Instantiate(prefab, probe,
                toPlayer.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toPlayer) : Quaternion.identity);
            Character c = go.GetComponent<Character>();
            // Levels of 1 or less leave the prefab's default level untouched.
            if (c != null && level > 1)
            {
                c.SetLevel(level);
            }
            // Only objects with a ZNetView are tracked, so Clear cannot remove anything without
            // one.
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv != null)
            {
                Made.Add(nv);
            }
            Plugin.Event("test: spawned " + prefabName + " " +
                (nv != null && nv.IsValid() ? nv.GetZDO().m_uid.ToString() : "?") +
                " at bearing " + bearing.ToString("0") + ", " + distance.ToString("0") + " m");
            return new
            {
                ok = true,
                name = prefabName,
                id = nv != null && nv.IsValid() ? nv.GetZDO().m_uid.ToString() : "?",
                instanceId = go.GetInstanceID(),
                x = probe.x,
                y = probe.y,
                z = probe.z,
            };
        }

        /// <summary>
        /// Sets up a test cache: a raised platform with one wooden chest on
        /// it, containing a stack of food. The platform is the elevated
        /// component: if its surface ends up above the hider's head, the
        /// chest cannot be reached without a way up.
        /// <paramref name="height"/> 0 puts the chest on the ground instead.
        /// </summary>
        internal static object BuildCache(float height, float forward, int raw, string item)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null)
            {
                return new { ok = false, reason = "not in a world" };
            }
            // Snaps the player's facing to the nearest world axis. For example, forward (0.6, 0,
            // -0.8) has the larger z, giving (0, 0, -1); ties go to z.
            Vector3 fwd = player.transform.forward;
            Vector3 axis = Mathf.Abs(fwd.x) > Mathf.Abs(fwd.z)
                ? new Vector3(Mathf.Sign(fwd.x), 0f, 0f)
                : new Vector3(0f, 0f, Mathf.Sign(fwd.z));
            Vector3 mid = player.transform.position + axis * forward;
            // mid keeps the player's height if no ground height is found.
            if (ZoneSystem.instance.GetGroundHeight(mid, out float gh))
            {
                mid.y = gh;
            }
            Quaternion rot = Quaternion.LookRotation(axis);

            List<string> pieces = new List<string>();
            float top = mid.y;
            // Heights of 0.2 m or less skip the platform and put the chest on the ground. They
            // also clear haveTestPlatform, so BuildRamp will refuse.
            if (height > 0.2f)
            {
                GameObject floorPrefab = ZNetScene.instance.GetPrefab("wood_floor");
                GameObject polePrefab = null;
                for (int i = 0; i < PoleNames.Length && polePrefab == null; i++)
                {
                    polePrefab = ZNetScene.instance.GetPrefab(PoleNames[i]);
                }
                // Nothing has been placed yet at this point, so this failure leaves no pieces
                // behind.
                if (floorPrefab == null || polePrefab == null)
                {
                    return new { ok = false, reason = "wood_floor or a wood pole prefab missing" };
                }
                top = mid.y + height;
                Bounds fb = Measure(floorPrefab, rot);
                // Half-width is the floor's larger horizontal extent. It sets how far in the poles
                // go and where BuildRamp starts the stairs.
                testPlatformHalf = Mathf.Max(fb.extents.x, fb.extents.z);
                // Floor first, with its top surface at the platform height.
                Place(floorPrefab, new Vector3(mid.x, top - fb.max.y, mid.z), rot, pieces);
                // Four corner supports, each a whole number of pole spans
                // from the ground, so every joint sits at the same height.
                Bounds pb = Measure(polePrefab, rot);
                // Worked example: top 3 m above ground with a 0.5 m thick floor gives bottom =
                // 2.5. With 2 m poles, segs = ceil((2.5 + 0.2) / 2) = 2 and joinY = 2.5 - 4 =
                // -1.5, so the lowest pole starts 1.5 m underground and the top pole ends at the
                // floor's underside. The 0.5 floor on span guards against a tiny divisor.
                float span = Mathf.Max(0.5f, pb.size.y);
                float bottom = top - fb.size.y;
                int segs = Mathf.CeilToInt((bottom - mid.y + 0.2f) / span);
                float joinY = bottom - segs * span;
                // Inset by the pole's half-width so each pole's outer face stays inside the floor
                // edge; rot turns the corners to follow the chosen axis.
                float foot = testPlatformHalf - Mathf.Max(pb.extents.x, pb.extents.z);
                for (int sx = -1; sx <= 1; sx += 2)
                {
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        Vector3 col = mid + rot * new Vector3(sx * foot, 0f, sz * foot);
                        for (int s = 0; s < segs; s++)
                        {
                            float cy = joinY + s * span;
                            // Subtracting pb.min.y puts the pole's lowest collider point exactly
                            // at cy.
                            Place(polePrefab, new Vector3(col.x, cy - pb.min.y, col.z), rot, pieces);
                        }
                    }
                }
                haveTestPlatform = true;
                // Saved for BuildRamp. testPlatformAway is the opposite of axis, pointing from the
                // platform back toward the player's side.
                testPlatformMid = mid;
                testPlatformAway = -axis;
                testPlatformTop = top;
            }
            else
            {
                haveTestPlatform = false;
            }

            GameObject chestPrefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
            // Reaching this failure after a raised platform leaves its floor and poles in place
            // and in Made.
            if (chestPrefab == null)
            {
                return new { ok = false, reason = "piece_chest_wood missing" };
            }
            Bounds cb = Measure(chestPrefab, rot);
            // The chest's lowest collider point sits 0.02 m above top, which is the ground height
            // when no platform was built.
            ZNetView chest = Place(chestPrefab,
                new Vector3(mid.x, top + 0.02f - cb.min.y, mid.z), rot, pieces);

            int added = 0;
            Container c = chest != null ? chest.GetComponent<Container>() : null;
            GameObject itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            // added stays 0 when there is no Container, ObjectDB is missing or lacks the item, raw
            // is 0 or less, or AddItem returns false.
            if (c != null && itemPrefab != null && raw > 0 && c.GetInventory().AddItem(itemPrefab, raw))
            {
                added = raw;
            }
            // Called whether or not any food went in.
            StoredFood.MarkDirty(mid, 20f);
            Plugin.Event("test: built a cache " + height.ToString("0.0") + " m up at " +
                mid.ToString("F1") + " with " + added + " " + item + " (" + pieces.Count + " pieces)");
            return new
            {
                ok = true,
                x = mid.x,
                baseY = mid.y,
                z = mid.z,
                height,
                topY = top,
                pieces = pieces.Count,
                item = added,
                chest = chest != null ? chest.gameObject.GetInstanceID() : 0,
            };
        }

        /// <summary>
        /// Adds a flight of stairs between the test cache and the player:
        /// enough "wood_stair" pieces to reach the platform's height.
        /// <see cref="BuildCache"/> first.
        /// </summary>
        internal static object BuildRamp()
        {
            // Relies on the fields saved by BuildCache's raised branch; Clear and low-height
            // builds reset the flag.
            if (!haveTestPlatform)
            {
                return new { ok = false, reason = "build a raised cache first (ph/build_cache)" };
            }
            GameObject stairPrefab = ZNetScene.instance.GetPrefab("wood_stair");
            if (stairPrefab == null)
            {
                return new { ok = false, reason = "wood_stair missing" };
            }
            // The flight runs from the ground up onto the platform's edge.
            // If the model climbs the other way, it is turned around.
            Vector3 away = -testPlatformAway;
            Quaternion rot = Quaternion.LookRotation(away);
            Bounds sb = Measure(stairPrefab, rot);
            // away points from the player side toward the platform, so the stairs should rise
            // along it. If the model's surface gets lower along its facing, it is turned around
            // and measured again.
            bool onTop = SurfaceHigherAhead(stairPrefab, rot);
            if (!onTop)
            {
                rot = Quaternion.LookRotation(-away);
                sb = Measure(stairPrefab, rot);
            }
            // Rise is the piece's collider height. Run is its size along the flight axis: since
            // away is axis-aligned, the dot product picks either size.x or size.z. Both are
            // floored at 0.3 m.
            float rise = Mathf.Max(0.3f, sb.size.y);
            float run = Mathf.Max(0.3f,
                Mathf.Abs(Vector3.Dot(sb.size, new Vector3(Mathf.Abs(away.x), 0f, Mathf.Abs(away.z)))));
            // The flight starts at the platform's edge on the player's side.
            Vector3 start = testPlatformMid + testPlatformAway * testPlatformHalf;
            // For example, a 2.5 m platform with a 1 m rise needs ceil(2.5) = 3 pieces, and the
            // lowest one sinks partly below ground.
            int flights = Mathf.CeilToInt((testPlatformTop - testPlatformMid.y) / rise);
            List<string> pieces = new List<string>();
            for (int s = 0; s < flights; s++)
            {
                // Piece s sits (s + 0.5) runs out from the edge, with its top one rise lower than
                // the previous piece's, starting level with the platform top.
                Vector3 spot = start + testPlatformAway * (run * 0.5f + s * run);
                float cy = testPlatformTop - s * rise;
                // Subtracting sb.center horizontally centres the collider on spot; subtracting
                // sb.max.y puts its top at cy.
                Vector3 pos = new Vector3(spot.x - sb.center.x, cy - sb.max.y, spot.z - sb.center.z);
                Place(stairPrefab, pos, rot, pieces);
            }
            StoredFood.MarkDirty(testPlatformMid, 20f);
            Plugin.Event("test: built " + flights + " flights of stairs up to the test platform (rise " +
                rise.ToString("0.00") + " m, run " + run.ToString("0.00") + " m)");
            return new { ok = true, flights, rise, run, onTop };
        }

        /// <summary>
        /// Destroys every still-valid tracked object, claiming ownership first where this client
        /// lacks it, and counts only those. The saved platform fields other than the flag keep
        /// their old values.
        /// </summary>
        internal static object Clear()
        {
            int n = 0;
            for (int i = 0; i < Made.Count; i++)
            {
                ZNetView nv = Made[i];
                if (nv == null || !nv.IsValid())
                {
                    continue;
                }
                if (!nv.IsOwner())
                {
                    nv.ClaimOwnership();
                }
                ZNetScene.instance.Destroy(nv.gameObject);
                n++;
            }
            Made.Clear();
            haveTestPlatform = false;
            return new { ok = true, removed = n };
        }

        /// <summary>
        /// Instantiates a piece, tracks its ZNetView in Made and appends the prefab name to log. It
        /// returns null when the piece has no ZNetView.
        /// </summary>
        private static ZNetView Place(GameObject prefab, Vector3 pos, Quaternion rot, List<string> log)
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            WearNTear w = go.GetComponent<WearNTear>();
            if (w != null)
            {
                // Turning off the wear of unsupported pieces keeps the test platform standing
                // however well its poles support it.
                w.m_noSupportWear = false;
            }
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv != null)
            {
                Made.Add(nv);
            }
            log.Add(prefab.name);
            return nv;
        }

        /// <summary>
        /// Where measuring dummies are spawned, far below the world.
        /// </summary>
        private static readonly Vector3 GhostSpot = new Vector3(0, -5000f, 0);

        /// <summary>
        /// Bounds of the prefab's solid colliders in a rotation, relative to
        /// its position: spawn a dummy far below the world without network
        /// initialisation, measure its colliders, then remove it.
        /// </summary>
        private static Bounds Measure(GameObject prefab, Quaternion rot)
        {
            GameObject ghost = MakeGhost(prefab, GhostSpot, rot);
            Bounds bounds = SolidBounds(ghost);
            UnityEngine.Object.DestroyImmediate(ghost);
            // Subtracting GhostSpot makes the bounds relative to the prefab's pivot; extents and
            // size are unchanged.
            bounds.center -= GhostSpot;
            return bounds;
        }

        private static GameObject MakeGhost(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            // The flag is set only around the Instantiate call, and finally restores it even if
            // Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            GameObject ghost;
            try
            {
                ghost = UnityEngine.Object.Instantiate(prefab, pos, rot);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            // Syncs transforms so the colliders' bounds reflect the new position before they are
            // read.
            Physics.SyncTransforms();
            return ghost;
        }

        private static Bounds SolidBounds(GameObject go)
        {
            Collider[] cs = go.GetComponentsInChildren<Collider>();
            bool any = false;
            // With no solid colliders, this zero-size box at the object's position is returned, so
            // Measure yields a zero-size box at the pivot.
            Bounds b = new Bounds(go.transform.position, Vector3.zero);
            for (int i = 0; i < cs.Length; i++)
            {
                if (cs[i].isTrigger)
                {
                    continue;
                }
                // The first solid collider seeds the box, so the object's pivot is not forced
                // inside the result.
                if (!any)
                {
                    b = cs[i].bounds;
                    any = true;
                }
                else
                {
                    b.Encapsulate(cs[i].bounds);
                }
            }
            return b;
        }

        /// <summary>
        /// Does this prefab's solid surface get higher as you move along its
        /// own facing? Raycast straight down just ahead of its centre and
        /// just behind it on that axis and compare the hit heights.
        /// </summary>
        private static bool SurfaceHigherAhead(GameObject prefab, Quaternion rot)
        {
            GameObject ghost = MakeGhost(prefab, GhostSpot, rot);
            try
            {
                Bounds b = SolidBounds(ghost);
                Vector3 forward = rot * Vector3.forward;
                // Probes 60% of the larger horizontal half-extent either side of centre, casting
                // from 1 m above the top of the bounds.
                float probe = Mathf.Max(b.extents.x, b.extents.z) * 0.6f;
                float ahead = SurfaceY(ghost, b.center + forward * probe, b.max.y + 1f);
                float behind = SurfaceY(ghost, b.center - forward * probe, b.max.y + 1f);
                // Ties, such as a flat surface or two misses that both give float.MinValue, count
                // as higher ahead, so the stairs are not turned.
                return ahead >= behind;
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(ghost);
            }
        }

        private static float SurfaceY(GameObject ghost, Vector3 p, float fromY)
        {
            // Stays float.MinValue when no solid collider is hit.
            float best = float.MinValue;
            Ray ray = new Ray(new Vector3(p.x, fromY, p.z), Vector3.down);
            Collider[] cs = ghost.GetComponentsInChildren<Collider>();
            for (int i = 0; i < cs.Length; i++)
            {
                if (cs[i].isTrigger)
                {
                    continue;
                }
                // Collider.Raycast tests this collider alone, ignoring the rest of the scene,
                // within 50 m.
                if (cs[i].Raycast(ray, out RaycastHit hit, 50f))
                {
                    best = Mathf.Max(best, hit.point.y);
                }
            }
            return best;
        }

        /// <summary>
        /// Only BuildCache's raised branch sets this true; BuildRamp reads the four fields below
        /// only while it is set.
        /// </summary>
        private static bool haveTestPlatform;
        private static Vector3 testPlatformMid;
        private static Vector3 testPlatformAway;
        private static float testPlatformTop;
        private static float testPlatformHalf;
    }
}
