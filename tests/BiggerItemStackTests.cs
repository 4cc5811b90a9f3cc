/*
 * These tests drive the stack-and-weight multiplier plug-in through the Start helper. One test
 * loads the plug-in and checks its config file and the clamping of a negative value. It then
 * checks that spawned prefabs, items, a player and an inventory pick up the multipliers, and that
 * live config edits apply again from the originals rather than compounding. It also checks that a
 * config sync refreshes only when it names this plug-in's GUID, and that destroying the plug-in
 * restores the original values. The other two tests pin the limits of the MultiplierMath helpers
 * directly.
 */
using System.IO;
using BepInEx;
using BiggerItemStack;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

public class BiggerItemStackTests
{
    /// <summary>
    /// The prefab starts inactive, and its drop prefab points back at itself, which lets an item's
    /// shared data be traced to the prefab's originals. Here stack and weight are those originals.
    /// </summary>
    static GameObject Prefab(string name, int stack, float weight)
    {
        GameObject prefab = new(name);
        prefab.SetActive(false);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new() { m_name = name, m_maxStackSize = stack, m_weight = weight };
        drop.m_itemData.m_dropPrefab = prefab;
        return prefab;
    }

    [Fact]
    public void MultipliersReachPrefabsItemsAndPlayersAndUnloadRestores()
    {
        BaseUnityPlugin plugin = Start.Plugin("002_BiggerItemStack");
        string cfg = File.ReadAllText(plugin.Config.ConfigFilePath);
        Assert.Contains("[Multiplier]", cfg);
        Assert.Contains("ItemMaxStackMultiplier = 2", cfg);
        // Writing -1 reads back as 0, so negative weight multipliers are expected to clamp to
        // zero. The next line restores 1, so that weights stay unscaled until the test changes
        // them later.
        plugin.Config["Multiplier", "ItemWeightMultiplier"].BoxedValue = -1f;
        Assert.Equal(0f, plugin.Config["Multiplier", "ItemWeightMultiplier"].BoxedValue);
        plugin.Config["Multiplier", "ItemWeightMultiplier"].BoxedValue = 1f;

        GameObject wood = Prefab("Wood", 50, 2f), sword = Prefab("Sword", 1, 3f);
        ItemDrop.ItemData.SharedData woodShared = wood.GetComponent<ItemDrop>().m_itemData.m_shared;
        ItemDrop.ItemData.SharedData swordShared = sword.GetComponent<ItemDrop>().m_itemData.m_shared;
        // With the default stack multiplier of 2, registering the prefabs scales wood from 50 to
        // 100. Sword keeps a stack size of 1.
        Start.Spawn<ObjectDB>(db => db.m_items.AddRange([wood, sword]));
        Assert.Equal(100, woodShared.m_maxStackSize);
        Assert.Equal(1, swordShared.m_maxStackSize);

        Player player = Start.Spawn<Player>();
        Assert.Equal(300f, player.m_maxCarryWeight);

        plugin.Config["Multiplier", "ItemMaxStackMultiplier"].BoxedValue = 3.0;
        plugin.Config["Multiplier", "PlayerWeightMultiplier"].BoxedValue = 1.5f;
        // The new factor of 3 is applied to the original 50, not to 100, giving 150. The carry
        // weight becomes 300 × 1.5 = 450.
        Assert.Equal(150, woodShared.m_maxStackSize);
        Assert.Equal(450f, player.m_maxCarryWeight);
        Assert.Contains("ItemMaxStackMultiplier = 3", File.ReadAllText(plugin.Config.ConfigFilePath));

        // An item whose shared data is a copy of the already scaled prefab's takes the prefab's originals.
        ItemDrop item = Start.Spawn<ItemDrop>(drop => drop.m_itemData = new() { m_shared = woodShared.Clone(), m_dropPrefab = wood, m_stack = 10 });
        Assert.Equal(150, item.m_itemData.m_shared.m_maxStackSize);

        player.GetInventory().AddItem(item.m_itemData);
        // Ten wood at weight 2 give 20. Halving the weight multiplier makes each 1, for a total of
        // 10.
        Assert.Equal(20f, player.GetInventory().GetTotalWeight());
        plugin.Config["Multiplier", "ItemWeightMultiplier"].BoxedValue = 0.5f;
        Assert.Equal(10f, player.GetInventory().GetTotalWeight());
        Assert.Equal(1f, woodShared.m_weight);

        // A sync naming another plug-in changes nothing; one naming this plug-in refreshes.
        int logged = Start.Log.FindAll(l => l.Contains("Synchronized multipliers")).Count;
        SynchronizationManager.RaiseConfigurationSynchronized(false, "some.other.mod");
        Assert.Equal(logged, Start.Log.FindAll(l => l.Contains("Synchronized multipliers")).Count);
        SynchronizationManager.RaiseConfigurationSynchronized(false, ValheimMultipliersPlugin.PluginGuid);
        Assert.Equal(logged + 1, Start.Log.FindAll(l => l.Contains("Synchronized multipliers")).Count);

        // Destroying the plug-in is expected to undo every change. The prefab and the spawned item
        // go back to a stack size of 50 and a weight of 2, and the player's carry weight returns
        // to 300.
        Object.Destroy(plugin);
        Assert.Equal(50, woodShared.m_maxStackSize);
        Assert.Equal(2f, woodShared.m_weight);
        Assert.Equal(50, item.m_itemData.m_shared.m_maxStackSize);
        Assert.Equal(300f, player.m_maxCarryWeight);
        Assert.Equal(20f, player.GetInventory().GetTotalWeight());
        Object.Destroy(player.gameObject);
    }

    [Fact]
    public void StackSizesKeepTheirLimits()
    {
        // Stack sizes stay between 1 and 65535. A stack of 1 never grows, 50 × 0.01 still gives 1,
        // and 100 × 1000 caps at 65535. A NaN factor gives 100 from 50, the same as a factor of 2.
        Assert.Equal(1, MultiplierMath.StackSize(1, 1000));
        Assert.Equal(1, MultiplierMath.StackSize(50, 0.01));
        Assert.Equal(65535, MultiplierMath.StackSize(100, 1000));
        Assert.Equal(100, MultiplierMath.StackSize(50, double.NaN));
    }

    [Fact]
    public void WeightsKeepTheirLimits()
    {
        // A factor of 0 makes an item weightless, and NaN leaves the weight at 5. Carry weight at
        // a factor of 0 gives 3 rather than 0. Overflowing products stop at float.MaxValue instead
        // of becoming infinity.
        Assert.Equal(0f, MultiplierMath.ItemWeight(5f, 0f));
        Assert.Equal(5f, MultiplierMath.ItemWeight(5f, float.NaN));
        Assert.Equal(3f, MultiplierMath.CarryWeight(300f, 0f));
        Assert.Equal(float.MaxValue, MultiplierMath.ItemWeight(float.MaxValue, 1000f));
    }
}
