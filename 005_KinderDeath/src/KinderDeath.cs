using BepInEx;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace KinderDeath
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    class KinderDeath : BaseUnityPlugin
    {
        public const string PluginGUID = "com.oblevik." + PluginName;
        public const string PluginName = "KinderDeath";
        public const string PluginVersion = "0.0.1";
        
        private void Awake()
        {
            Harmony harmony = new Harmony(PluginGUID);

            harmony.Patch(
                original: AccessTools.Method(typeof(Skills), nameof(Skills.LowerAllSkills), new[]
                {
                    typeof(float)
                }),
                prefix: new HarmonyMethod(typeof(KinderDeath), nameof(OnLowerAllSkills_Prefix))
            );
        }

        private static bool OnLowerAllSkills_Prefix(Skills __instance, float factor)
        {
            foreach (var keyValue in __instance.m_skillData)
            {
                // The plugin-name prefix keeps these entries apart from other custom data.
                var key = PluginName+keyValue.Key.ToString();
                var oldLevel = keyValue.Value.m_level;
                var oldLevelInt = (int)oldLevel;
                string customData;
                if (__instance.m_player.m_customData.TryGetValue(key, out customData))
                {
                    // The stored record only ever rises. A stored value that isn't an integer
                    // makes int.Parse throw.
                    oldLevelInt = Math.Max(int.Parse(customData), oldLevelInt);
                    __instance.m_player.m_customData[key] = oldLevelInt.ToString();
                }
                else
                {
                    __instance.m_player.m_customData.Add(key, oldLevelInt.ToString());
                }
                var loss = oldLevel * factor;
                // Example: level 30.4, record 30, factor 0.25 gives 22.8, so the floor of 25
                // applies.
                keyValue.Value.m_level = Math.Max(keyValue.Value.m_level - loss, oldLevelInt - 5f);
                keyValue.Value.m_accumulator = 0f;
            }
            __instance.m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered");
            // Returning false skips the original LowerAllSkills, so this prefix must do all of its
            // work, including the message.
            return false;
        }
    }
}
