/*
 * Registers two Harmony prefixes when the plugin starts. One clears the secret flag on every
 * achievement before the game's Initialize runs. The other draws each stat row that is not yet
 * complete as a gray row with its name and progress, and leaves completed rows to the original
 * method.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using System;
using System.Linq;
using UnityEngine;

namespace JotunnModStub
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    internal class JotunnModStub : BaseUnityPlugin
    {
        public const string PluginGUID = "com.oblevik.achievements";
        public const string PluginName = "Achievements";
        public const string PluginVersion = "0.0.1";

        private void Awake()
        {
            Harmony harmony = new Harmony(PluginGUID);

            harmony.Patch(
                original: AccessTools.Method(typeof(Achievements), "Initialize"),
                prefix: new HarmonyMethod(typeof(JotunnModStub), nameof(OnInitialize_Prefix))
            );

            harmony.Patch(
                original: AccessTools.Method(typeof(AchievementsGui), "CreateStatRow"),
                prefix: new HarmonyMethod(typeof(JotunnModStub), nameof(OnCreateStatRow_Prefix))
            );
        }

		private static bool OnInitialize_Prefix(Achievements __instance)
		{
			// This runs before the original, so Initialize sees every achievement as non-secret;
			// returning true lets the original still run.
			__instance.m_achievementLists
				.SelectMany(o => o.m_achievements)
				.Do(o => { o.m_isSecret = false; });
			return true;
		}

		private static bool OnCreateStatRow_Prefix(
			AchievementsGui __instance,
			string statKey, float currentAmount, float totalAmount)
		{
			// A completed row, such as 5 of 5, goes to the original method unchanged.
			if (currentAmount >= totalAmount)
			{
				return true;
			}

			var instance = UnityEngine.Object.Instantiate(
				__instance.m_achievementDetailsElementPrefab,
				__instance.m_achievementDetailsListRoot
			);
			instance.gameObject.SetActive(true);

			var rowUI = instance.GetComponent<AchievementDetailUnlockCondition>();

			// Only keys that parse as a PlayerStatType get the $stat_ token prefix; other keys are
			// localized as given.
			if (Enum.TryParse(statKey, out PlayerStatType result))
			{
				statKey = $"$stat_{statKey}";
			}

			if (currentAmount < totalAmount)
			{
				rowUI.StatName.color = Color.gray;
				rowUI.Progress.color = Color.gray;

				rowUI.StatName.text = Localization.instance.Localize(statKey);
				if (string.IsNullOrEmpty(rowUI.StatName.text))
				{
					rowUI.StatName.text = statKey;
				}

				rowUI.Progress.text = $"{currentAmount} / {totalAmount}";
			}

			// Returning false skips the original, so the incomplete row is built only here.
			return false;
		}
	}
}
