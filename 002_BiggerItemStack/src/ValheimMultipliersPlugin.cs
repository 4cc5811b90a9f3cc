/*
 * Scales item stack limits, item weights and base player carry capacity from three admin-only
 * settings synchronized through Jotunn, and restores the originals on destroy. Awake binds the
 * settings, subscribes to change, sync and item-registration events, installs the Harmony patches
 * and calls RefreshValues. RefreshValues bumps a revision counter and reapplies multipliers to
 * ObjectDB prefabs, tracked shared data and players. Awake patches cover newly created objects.
 * The inventory weight patches compare each inventory's stamped revision with the current one, so
 * cached totals are recalculated after a change.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace BiggerItemStack;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class ValheimMultipliersPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "org.bepinex.plugins.bigger_item_Stack";
    public const string PluginName = "Bigger Item Stack";
    public const string PluginVersion = "0.2.0";

    static ValheimMultipliersPlugin? instance;
    static ConfigEntry<double> stackMultiplier = null!;
    static ConfigEntry<float> itemWeightMultiplier = null!;
    static ConfigEntry<float> playerWeightMultiplier = null!;
    /// <summary>
    /// Bound once by name through reflection, so totals can be recalculated on demand from the read
    /// patch and from OnDestroy.
    /// </summary>
    static readonly Action<Inventory> RecalculateInventoryWeight = AccessTools.MethodDelegate<Action<Inventory>>(AccessTools.Method(typeof(Inventory), "UpdateTotalWeight"));

    readonly ItemDefaultsCache<ItemDrop.ItemData.SharedData> itemDefaults = new();
    readonly ConditionalWeakTable<Player, PlayerDefaults> playerDefaults = new();
    readonly ConditionalWeakTable<Inventory, InventoryState> inventoryStates = new();
    Harmony harmony = null!;
    /// <summary>
    /// Incremented on every refresh; any inventory stamped with an older value is stale.
    /// </summary>
    long revision;

    sealed class PlayerDefaults(float carryWeight) { internal readonly float CarryWeight = carryWeight; }
    /// <summary>
    /// Starts at -1, which the revision counter never equals, so a newly seen inventory is always
    /// recalculated once.
    /// </summary>
    sealed class InventoryState { internal long Revision = -1L; }

    void Awake()
    {
        instance = this;
        BindConfiguration();
        stackMultiplier.SettingChanged += OnSettingChanged;
        itemWeightMultiplier.SettingChanged += OnSettingChanged;
        playerWeightMultiplier.SettingChanged += OnSettingChanged;
        SynchronizationManager.OnConfigurationSynchronized += OnConfigurationSynchronized;
        ItemManager.OnItemsRegistered += RefreshValues;
        ItemManager.OnItemsRegisteredFejd += RefreshValues;
        harmony = new Harmony(PluginGuid);
        harmony.PatchAll(typeof(ValheimMultipliersPlugin).Assembly);
        RefreshValues();
        Logger.LogInfo($"{PluginName} {PluginVersion} by Quavitec; Jotunn configuration synchronization enabled.");
    }

    void BindConfiguration()
    {
        stackMultiplier = Config.Bind("Multiplier", "ItemMaxStackMultiplier", 2.0, new ConfigDescription("Maximum stack multiplier. Unstackable items stay unstackable; stack limits are capped at 65535.", new AcceptableValueRange<double>(0.01, MultiplierMath.MaximumMultiplier), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        itemWeightMultiplier = Config.Bind("Multiplier", "ItemWeightMultiplier", 1f, new ConfigDescription("Item weight multiplier. Zero makes items weightless.", new AcceptableValueRange<float>(0f, 1000f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        playerWeightMultiplier = Config.Bind("Multiplier", "PlayerWeightMultiplier", 1f, new ConfigDescription("Base player carry capacity multiplier. Equipment and status-effect bonuses are then applied by Valheim.", new AcceptableValueRange<float>(0.01f, 1000f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    void OnSettingChanged(object sender, EventArgs args) => RefreshValues();

    void OnConfigurationSynchronized(object? sender, ConfigurationSynchronizationEventArgs args)
    {
        // Ignores synchronizations that only touched other plugins, except the initial one.
        if (!args.InitialSynchronization && !args.UpdatedPluginGUIDs.Contains(PluginGuid)) return;
        RefreshValues();
        Logger.LogInfo($"Synchronized multipliers: stacks={stackMultiplier.Value}, item weight={itemWeightMultiplier.Value}, carry capacity={playerWeightMultiplier.Value}");
    }

    void RefreshValues()
    {
        revision++;
        ApplyPrefabs(ObjectDB.instance);
        itemDefaults.ForEach(ApplySharedData);
        foreach (Player player in Player.GetAllPlayers()) ApplyPlayer(player);
    }

    void ApplyPrefabs(ObjectDB database)
    {
        // Unity's overloaded boolean check also treats destroyed objects as missing.
        if (!database || database.m_items == null) return;
        foreach (GameObject? prefab in database.m_items)
        {
            if (!prefab) continue;
            ItemDrop? itemDrop = prefab!.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData? shared = itemDrop ? itemDrop!.m_itemData?.m_shared : null;
            if (shared == null) continue;
            // Because TrackPrefab keeps first-seen values, the current (possibly scaled) values
            // matter only the first time a shared object appears.
            ItemDefaults defaults = itemDefaults.TrackPrefab(prefab!.name, shared, shared.m_maxStackSize, shared.m_weight);
            ApplySharedData(shared, defaults);
        }
    }

    void ApplyItem(ItemDrop.ItemData? item)
    {
        if (item?.m_shared == null) return;
        GameObject? prefab = item.m_dropPrefab;
        string? prefabName = prefab ? prefab!.name : null;
        // Registers the drop prefab first, so TrackItem below can inherit its originals instead of
        // trusting the item's current values.
        if (prefab)
        {
            ItemDrop? itemDrop = prefab!.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData? shared = itemDrop ? itemDrop!.m_itemData?.m_shared : null;
            if (shared != null) itemDefaults.TrackPrefab(prefabName!, shared, shared.m_maxStackSize, shared.m_weight);
        }

        ItemDrop.ItemData.SharedData itemShared = item.m_shared;
        ItemDefaults defaults = itemDefaults.TrackItem(prefabName, itemShared, itemShared.m_maxStackSize, itemShared.m_weight);
        ApplySharedData(itemShared, defaults);
    }

    static void ApplySharedData(ItemDrop.ItemData.SharedData shared, ItemDefaults defaults)
    {
        shared.m_maxStackSize = MultiplierMath.StackSize(defaults.StackSize, stackMultiplier.Value);
        shared.m_weight = MultiplierMath.ItemWeight(defaults.Weight, itemWeightMultiplier.Value);
    }

    void ApplyPlayer(Player? player)
    {
        if (!player) return;
        // Captures the carry weight on first sight of each player; later calls scale from that
        // stored value.
        PlayerDefaults defaults = playerDefaults.GetValue(player!, static owner => new PlayerDefaults(owner.m_maxCarryWeight));
        player!.m_maxCarryWeight = MultiplierMath.CarryWeight(defaults.CarryWeight, playerWeightMultiplier.Value);
    }

    void TrackInventory(Inventory inventory)
    {
        // Runs before UpdateTotalWeight sums the items, so every item already carries the current
        // weight when totals are computed.
        foreach (ItemDrop.ItemData item in inventory.GetAllItems()) ApplyItem(item);
        InventoryState state = inventoryStates.GetValue(inventory, static _ => new InventoryState());
        // Stamps the inventory as up to date for the current revision.
        state.Revision = revision;
    }

    void OnDestroy()
    {
        stackMultiplier.SettingChanged -= OnSettingChanged;
        itemWeightMultiplier.SettingChanged -= OnSettingChanged;
        playerWeightMultiplier.SettingChanged -= OnSettingChanged;
        SynchronizationManager.OnConfigurationSynchronized -= OnConfigurationSynchronized;
        ItemManager.OnItemsRegistered -= RefreshValues;
        ItemManager.OnItemsRegisteredFejd -= RefreshValues;
        harmony?.UnpatchSelf();
        // Writes the recorded originals back into every live tracked shared object.
        itemDefaults.ForEach(static (shared, defaults) => { shared.m_maxStackSize = defaults.StackSize; shared.m_weight = defaults.Weight; });
        foreach (Player player in Player.GetAllPlayers())
            if (player && playerDefaults.TryGetValue(player, out PlayerDefaults defaults))
            {
                player.m_maxCarryWeight = defaults.CarryWeight;
                // Recomputes the total because item weights were just restored.
                RecalculateInventoryWeight(player.GetInventory());
            }
        instance = null;
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class ObjectDatabaseAwakePatch
    {
        static void Postfix(ObjectDB __instance) => instance?.ApplyPrefabs(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    static class ObjectDatabaseCopyPatch
    {
        static void Postfix(ObjectDB __instance) => instance?.ApplyPrefabs(__instance);
    }

    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    static class ItemAwakePatch
    {
        static void Postfix(ItemDrop __instance) => instance?.ApplyItem(__instance.m_itemData);
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    static class PlayerAwakePatch
    {
        static void Postfix(Player __instance) => instance?.ApplyPlayer(__instance);
    }

    [HarmonyPatch(typeof(Inventory), "UpdateTotalWeight")]
    static class InventoryWeightUpdatePatch
    {
        static void Prefix(Inventory __instance) => instance?.TrackInventory(__instance);
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetTotalWeight))]
    static class InventoryWeightReadPatch
    {
        static void Prefix(Inventory __instance)
        {
            if (instance == null) return;
            // Example: a setting change moves revision from 3 to 4. An inventory stamped 3 then
            // triggers UpdateTotalWeight, whose prefix rescales its items and stamps 4, before the
            // total is returned.
            if (instance.inventoryStates.GetValue(__instance, static _ => new InventoryState()).Revision != instance.revision) RecalculateInventoryWeight(__instance);
        }
    }
}
