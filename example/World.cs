/*
 * Builds the game side of the world in code. MakePrefabs registers template objects by name: three
 * creatures, the player, four build pieces shaped by box colliders and three items. Enter creates
 * the world's systems on one root object, hands them those prefabs and items, lays a flat ground
 * box and spawns the local player, so it has to follow MakePrefabs. Leave destroys what Frames
 * lists as live, apart from plug-ins and the console.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Example
{
    // The game's part of the world: the prefabs the jobs use, flat terrain, the world's systems and the local player.
    internal static class World
    {
        internal static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        private static readonly List<GameObject> Items = new List<GameObject>();
        private static GameObject root;
        private static GameObject terrain;

        internal static void MakePrefabs()
        {
            // Runs once: a second call finds Prefabs filled and returns, so Items is not filled
            // twice either.
            if (Prefabs.Count > 0) return;
            // The arguments are health, walk, normal and run speeds, then view and hearing range:
            // a Wolf has 80 health, sees 30 m and hears 40 m.
            Creature("Wolf", 80f, 2f, 5f, 8f, 30f, 40f);
            Creature("Greydwarf", 60f, 1.6f, 4f, 6f, 20f, 25f);
            Creature("Boar", 40f, 1.6f, 4f, 6f, 15f, 20f);

            GameObject player = Prefab("Player", "character");
            player.AddComponent<ZNetView>();
            player.AddComponent<Player>();

            GameObject floor = Piece("wood_floor");
            // Box centers are relative to the object: this one spans y −0.25 to 0, so the floor's
            // top is level with its origin, and the pole below stands from 0 to 2 m.
            Box(floor, new Vector3(0f, -0.125f, 0f), new Vector3(2f, 0.25f, 2f));
            GameObject pole = Piece("wood_pole2");
            Box(pole, new Vector3(0f, 1f, 0f), new Vector3(0.2f, 2f, 0.2f));
            GameObject chest = Piece("piece_chest_wood");
            chest.AddComponent<Container>();
            // The chest's box spans 0 to 0.8 m in height and sits on the object AddChild gives for
            // "model".
            Box(chest.AddChild("model"), new Vector3(0f, 0.4f, 0f), new Vector3(1f, 0.8f, 0.6f));
            // Four steps of 0.25 m over 2 m, climbing toward the piece's forward: each rise is under the Humanoid climb.
            GameObject stair = Piece("wood_stair");
            // Step i is a box 0.5 m deep centered at z −0.75 + 0.5i, rising from the ground to (i
            // + 1) × 0.25 m: tops at 0.25, 0.5, 0.75 and 1 m across z −1 to 1.
            for (int i = 0; i < 4; i++)
                Box(stair, new Vector3(0f, (i + 1) * 0.125f, -0.75f + i * 0.5f), new Vector3(1f, (i + 1) * 0.25f, 0.5f));

            Item("RawMeat", "$item_meat_raw", ItemDrop.ItemData.ItemType.None, 0f);
            Item("CookedMeat", "$item_meat_cooked", ItemDrop.ItemData.ItemType.Consumable, 30f);
            Item("Raspberry", "$item_raspberries", ItemDrop.ItemData.ItemType.Consumable, 7f);
        }

        private static GameObject Prefab(string name, string layer)
        {
            GameObject go = new GameObject(name, true) { layer = LayerMask.NameToLayer(layer) };
            // A later prefab of the same name replaces the earlier one in the table.
            Prefabs[name] = go;
            return go;
        }

        private static void Creature(string name, float health, float walk, float speed, float run, float view, float hear)
        {
            GameObject go = Prefab(name, "character");
            go.AddComponent<ZNetView>();
            Humanoid body = go.AddComponent<Humanoid>();
            body.m_health = health;
            body.m_walkSpeed = walk;
            body.m_speed = speed;
            body.m_runSpeed = run;
            MonsterAI ai = go.AddComponent<MonsterAI>();
            ai.m_viewRange = view;
            ai.m_hearRange = hear;
        }

        private static GameObject Piece(string name)
        {
            GameObject go = Prefab(name, "piece");
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>();
            go.AddComponent<WearNTear>();
            return go;
        }

        private static void Box(GameObject go, Vector3 center, Vector3 size)
        {
            Collider box = go.AddComponent<Collider>();
            box.center = center;
            box.size = size;
        }

        private static void Item(string name, string sharedName, ItemDrop.ItemData.ItemType type, float food)
        {
            GameObject go = Prefab(name, "item");
            go.AddComponent<ZNetView>();
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = sharedName;
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_food = food;
            drop.m_itemData.m_dropPrefab = go;
            Items.Add(go);
        }

        // Loads the world: its systems (the navmesh agents are set up here), the ground, and the local player at the origin.
        internal static void Enter()
        {
            root = new GameObject("_World");
            root.AddComponent<ZNet>();
            ZNetScene scene = root.AddComponent<ZNetScene>();
            // Every prefab, items included, is entered in the scene's named-prefab table under its
            // own name.
            foreach (KeyValuePair<string, GameObject> prefab in Prefabs) scene.m_namedPrefabs[prefab.Key] = prefab.Value;
            // Only item templates go to ObjectDB, where give and drop look items up by name.
            root.AddComponent<ObjectDB>().m_items.AddRange(Items);
            root.AddComponent<ZoneSystem>();
            root.AddComponent<EnvMan>();
            WorldGenerator.instance = new WorldGenerator();
            terrain = new GameObject("terrain") { layer = LayerMask.NameToLayer("terrain") };
            // The ground is 4000 m square and 100 m deep, centered at y −50, so its top lies at y
            // 0.
            Box(terrain, new Vector3(0f, -50f, 0f), new Vector3(4000f, 100f, 4000f));
            root.AddComponent<Pathfinding>();
            SpawnPlayer();
        }

        /// <summary>
        /// Each call makes a new player at the origin and repoints m_localPlayer; an earlier player
        /// object is not removed here.
        /// </summary>
        internal static void SpawnPlayer() =>
            Player.m_localPlayer = Object.Instantiate(Prefabs["Player"], Vector3.zero, Quaternion.identity).GetComponent<Player>();

        // Leaves the world: every object in it goes, the loader's plug-ins and the console stay.
        internal static void Leave()
        {
            // A copy is walked because destroying objects changes what is live; the whole
            // GameObject of every other live component goes.
            foreach (MonoBehaviour mb in Frames.Live.ToArray())
                if (mb is not BepInEx.BaseUnityPlugin && mb is not Terminal) Object.DestroyImmediate(mb.gameObject);
            // Objects still holding a collider go next, which takes the ground box as well.
            foreach (Collider c in Frames.Colliders.ToArray()) Object.DestroyImmediate(c.gameObject);
            WorldGenerator.instance = null;
        }
    }
}
