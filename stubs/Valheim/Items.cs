// Stand-in for the game's items and pieces (ItemDrop, Inventory, Container, Piece, WearNTear, Ship, TombStone,
// StaticTarget). Not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    // Each item on the ground has data of its own, copied from its prefab's.
    private void Awake()
    {
        m_itemData = m_itemData.Clone();
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        internal ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType
        {
            None = 0,
            Consumable = 2,
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public float m_food;
            public float m_aiAttackRange = 2f;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    // Adds to the stack of the same item, or starts one.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        ItemDrop.ItemData stack = m_inventory.Find(i => i.m_dropPrefab == prefab);
        if (stack == null)
        {
            stack = drop.m_itemData.Clone();
            stack.m_dropPrefab = prefab;
            stack.m_stack = 0;
            m_inventory.Add(stack);
        }
        stack.m_stack += amount;
        return true;
    }
}

public class Container : MonoBehaviour
{
    private Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

public class StaticTarget : MonoBehaviour
{
}

public class Piece : StaticTarget
{
    // The player has just built this piece: the game's own effects are not played here, only the hook runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnPlaced()
    {
    }
}

public class WearNTear : MonoBehaviour
{
    public bool m_noSupportWear = true;
}

public class Ship : MonoBehaviour
{
}

public class TombStone : MonoBehaviour
{
}
