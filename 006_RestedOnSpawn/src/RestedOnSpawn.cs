/*
 * Patches the player's spawn and respawn methods so that each sets a shared static flag. On every
 * fixed update, the plugin waits for that flag and for the local player's comfort level to be
 * above zero. It then clears the flag and sets the resting status effect's time to 20, once per
 * spawn.
 */
using BepInEx;
using HarmonyLib;

namespace RestedOnSpawn
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    class RestedOnSpawn : BaseUnityPlugin
    {
        public const string PluginGUID = "com.oblevik.RestedOnSpawn";
        public const string PluginName = "RestedOnSpawn";
        public const string PluginVersion = "0.0.2";

        /// <summary>
        /// Set by both postfixes and cleared by FixedUpdate, so each spawn or respawn triggers at
        /// most one adjustment.
        /// </summary>
        private static bool m_spawned = false;

        private void Awake()
        {
            var harmony = new Harmony(PluginGUID);
            // Postfixes run after the original method returns, so the flag is raised only once
            // spawning has finished.
            harmony.Patch(AccessTools.Method(typeof(Player), "OnSpawned"), postfix: new HarmonyMethod(typeof(RestedOnSpawn), nameof(OnSpawned_Postfix)));
            harmony.Patch(AccessTools.Method(typeof(Player), "OnRespawn"), postfix: new HarmonyMethod(typeof(RestedOnSpawn), nameof(OnRespawn_Postfix)));
        }

        private void FixedUpdate()
        {
            // The flag is checked first, so the local player is only read after a spawn has
            // happened. With a comfort level of zero or less, the flag stays set and the check
            // repeats on the next tick.
            if (!m_spawned || Player.m_localPlayer.m_comfortLevel <= 0)
            {
                return;
            }

            // Cleared even when no resting effect is found, so a missing effect is not retried.
            m_spawned = false;
            var restedEffect = Player.m_localPlayer.m_seman.GetStatusEffect(SEMan.s_statusEffectResting);
            if (restedEffect != null)
            {
                restedEffect.m_time = 20f;
            }
        }
        
        private static void OnSpawned_Postfix()
        {
            m_spawned = true;
        }
        
        private static void OnRespawn_Postfix()
        {
            m_spawned = true;
        }
    }
}
