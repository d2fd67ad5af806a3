using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace PredatorsHunt
{
    // What food smells like, and how much of it someone is carrying.
    internal static class FoodScent
    {
        internal const int None = 0;
        internal const int Raw = 1;
        internal const int Cooked = 2;

        private static readonly Dictionary<string, int> KindByName = new Dictionary<string, int>();
        /// <summary>
        /// -1 never equals a real ListVersion, so the first call always clears and syncs.
        /// </summary>
        private static int listVersion = -1;

        // Raw by the configured lists; cooked when it is a consumable with food value and not listed as scentless.
        internal static int Classify(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return None;

            if (listVersion != PhConfig.ListVersion)
            {
                // A list was edited: every memoised name is stale
                KindByName.Clear();
                listVersion = PhConfig.ListVersion;
            }

            // The prefab name is the key; the shared name is only the fallback
            string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
            // An item with no usable name is never cached and counts as no food.
            if (string.IsNullOrEmpty(name)) return None;

            int cached;
            if (KindByName.TryGetValue(name, out cached)) return cached;

            int kind;
            // NotRawFoodSet overrides RawFoodSet; a name on both is not raw and may still be
            // classed cooked.
            if (PhConfig.RawFoodSet.Matches(name) && !PhConfig.NotRawFoodSet.Matches(name))
                kind = Raw;
            else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                     item.m_shared.m_food > 0f &&
                     !PhConfig.ScentlessFoodSet.Matches(name))
                kind = Cooked;
            else
                kind = None;

            // Kinds are memoised per name until a list edit bumps ListVersion.
            KindByName[name] = kind;
            return kind;
        }

        internal static Load Count(Inventory inventory)
        {
            Load load = new Load();
            if (inventory == null) return load;

            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int i = 0; i < items.Count; i++) Add(ref load, items[i]);
            return load;
        }

        internal static void Add(ref Load load, ItemDrop.ItemData item)
        {
            int kind = Classify(item);
            // A stack of zero or less still counts as one item.
            if (kind == Raw) load.RawCount += Mathf.Max(1, item.m_stack);
            else if (kind == Cooked) load.CookedCount += Mathf.Max(1, item.m_stack);
        }

        // One formula for every food source: both kinds sum, each scaled by its own stack factor.
        internal static float Of(int raw, int cooked)
        {
            float s = 0f;
            // Each kind is only included when present, so an empty inventory gives 0.
            if (raw > 0) s += PhConfig.RawFoodScent.Value * StackFactor(raw);
            if (cooked > 0) s += PhConfig.CookedFoodScent.Value * StackFactor(cooked);
            return s;
        }

        // 1 + growth * log2(count), capped.
        internal static float StackFactor(int count)
        {
            if (count <= 1) return 1f;
            // With growth 0.5, a stack of 8 gives 1 + 0.5 * 3 = 2.5, then capped at
            // MaxStackFactor.
            float f = 1f + PhConfig.StackGrowth.Value * Mathf.Log(count, 2f);
            return Mathf.Min(PhConfig.MaxStackFactor.Value, f);
        }

        internal struct Load
        {
            internal int RawCount;
            internal int CookedCount;

            internal float Strength { get { return FoodScent.Of(RawCount, CookedCount); } }
            internal bool Any { get { return RawCount > 0 || CookedCount > 0; } }
        }
    }
}
