// Stand-in for the game's item database, items, inventories, recipes and build requirements:
// fields the plug-ins read and write, plain bodies for the patched methods.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds items and recipes in a database, item data whose shared part clones shallowly, an
/// inventory that recomputes its cached total weight (each item's weight times its stack) on every
/// AddItem, and requirements whose amount at level 3 is (3 - 1) × m_amountPerLevel.
/// </summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    /// <summary>Takes the other database's items and recipes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_maxQuality = 1;
            public float m_breakChance;
            public float m_upgradeChance;

            public SharedData Clone() => (SharedData)MemberwiseClone();
        }

        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public int m_stack = 1;

        public float GetWeight() => m_shared.m_weight * m_stack;
    }

    public ItemData m_itemData = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_itemData.m_stack = Mathf.Min(m_itemData.m_stack, m_itemData.m_shared.m_maxStackSize);
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new();
    float m_totalWeight;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
        UpdateTotalWeight();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) m_totalWeight += item.GetWeight();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetTotalWeight() => m_totalWeight;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        /// <summary>The amount needed to craft (level 1) or to upgrade to the given level.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}
