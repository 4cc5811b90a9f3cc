/*
 * Changes crafting recipes and upgrade costs once items are registered. Every recipe with an
 * upgrader requirement gets all of its amounts halved. That upgrader item is set never to break
 * and always to upgrade. A Harmony prefix on Piece.Requirement.GetAmount then bases upgrader costs
 * on the amount-per-level value stored by ModifyRecipes.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Linq;
using HarmonyLib;

namespace ForgeDeMesCouilles
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    internal class ForgeDeMesCouilles : BaseUnityPlugin
    {
        public const string PluginGUID = "com.jotunn.ForgeDeMesCouilles";
        public const string PluginName = "ForgeDeMesCouilles";
        public const string PluginVersion = "0.0.1";

        /// <summary>
        /// Keeps ModifyRecipes from running twice, which would halve the amounts again.
        /// </summary>
        private static bool done = false;

        public static CustomLocalization Localization = LocalizationManager.Instance.GetLocalization();

        // Use this class to add your own localization to the game
        // https://valheim-modding.github.io/Jotunn/tutorials/localization.html

        private void Awake()
        {
            // Recipe edits wait until items are registered, so ObjectDB recipes are populated.
            ItemManager.OnItemsRegistered += ModifyRecipes;

            var harmony = new Harmony(PluginGUID);
            harmony.Patch(
                AccessTools.Method(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount)),
                new HarmonyMethod(typeof(ForgeDeMesCouilles), nameof(OnGetAmount_Prefix))
            );
        }

        private static void ModifyRecipes()
        {
            if (done)
                return;

            foreach (Recipe recipe in ObjectDB.instance.m_recipes) {
                if (recipe == null || recipe.m_resources == null)
                    continue;

                // Only recipes holding an upgrader requirement that has an item are changed.
                Piece.Requirement req = recipe.m_resources.FirstOrDefault(r => r != null && r.m_upgraderResource);
                if (req == null || req.m_resItem == null)
                    continue;
                foreach (Piece.Requirement requirement in recipe.m_resources) {
                    // Halving rounds up, so 5 becomes 3 and 1 stays 1.
                    requirement.m_amount = (int) Math.Ceiling(requirement.m_amount / 2f);
                    requirement.m_amountPerLevel = (int) Math.Ceiling(requirement.m_amountPerLevel / 2f);
                }
                // Overwrites the halved value; the GetAmount prefix reads this field as the item's
                // maximum quality.
                req.m_amountPerLevel = recipe.m_item.m_itemData.m_shared.m_maxQuality;
                req.m_resItem.m_itemData.m_shared.m_breakChance = 0;
                req.m_resItem.m_itemData.m_shared.m_upgradeChance = 1f;
            }
            done = true;
        }

        private static bool OnGetAmount_Prefix(Piece.Requirement __instance, int qualityLevel, ref int __result) {
            // Ordinary requirements fall through to the original GetAmount.
            if (!__instance.m_upgraderResource)
                return true;

            // With maximum quality 4, level 3 gives Max(1, -1) = 1.
            __result = Math.Max(1, qualityLevel - __instance.m_amountPerLevel);

            return false;
        }
    }
}
