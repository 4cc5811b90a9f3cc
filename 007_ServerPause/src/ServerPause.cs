/*
 * Lets a lone client pause a networked session. The client forwards its pause and unpause to the
 * server as "solopause." remote commands. The server keeps the requesting connection in m_rpc and
 * skips its net-time update while that peer is the only connection. When another peer connects,
 * the server sends an unpause back and clears m_rpc.
 */
using BepInEx;
using HarmonyLib;

namespace ServerPause
{
	[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
	internal class ServerPause : BaseUnityPlugin
	{
		public const string PluginGUID = "com.oblevik.ServerPause";
		public const string PluginName = "ServerPause";
		public const string PluginVersion = "0.0.1";

		private static ZRpc m_rpc = null!;

		private void Awake()
		{
			var harmony = new Harmony(PluginGUID);

			harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.Pause)), postfix: new(typeof(ServerPause), nameof(OnPause_Postfix)));
			harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.Unpause)), postfix: new(typeof(ServerPause), nameof(OnUnpause_Postfix)));
			harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.CanPause)), prefix: new(typeof(ServerPause), nameof(OnCanPause_Prefix)));
			harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.RPC_RemoteCommand), [typeof(ZRpc), typeof(string)]), prefix: new(typeof(ServerPause), nameof(OnRPC_RemoteCommand_Prefix)));
			harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.UpdateNetTime)), prefix: new(typeof(ServerPause), nameof(OnRPC_UpdateNetTime_Prefix)));
		}

		private static void OnPause_Postfix()
		{
			if (ZNet.instance?.IsServer() == false)
			{
				ZNet.instance.RemoteCommand("solopause.pause");
			}
		}

		private static void OnUnpause_Postfix()
		{
			if (ZNet.instance?.IsServer() == false)
			{
				ZNet.instance.RemoteCommand("solopause.unpause");
			}
		}

		/// <summary>
		/// Returning false skips the original CanPause, so a client counting exactly one player may
		/// pause.
		/// </summary>
		private static bool OnCanPause_Prefix(ref bool __result)
		{
			if (!ZNet.instance.IsServer() && ZNet.instance.GetNrOfPlayers() == 1)
			{
				__result = true;
				return false;
			}

			return true;
		}

		private static bool OnRPC_RemoteCommand_Prefix(ZRpc rpc, string command)
		{
			// Commands with this prefix are always consumed, so the original handler never sees
			// them; other commands pass through.
			if (command.StartsWith("solopause."))
			{
				// The pausing connection is recorded only with exactly one peer, so a pause from
				// one of several clients is ignored.
				if (ZNet.instance.IsServer() && ZNet.instance.GetPeerConnections() == 1)
				{
					if (command.EndsWith(".pause"))
					{
						m_rpc = rpc;
					}
					if (command.EndsWith(".unpause"))
					{
						m_rpc = null;
					}
				}
				else if (!ZNet.instance.IsServer())
				{
					// On a client, an unpause sent by the server resumes the game.
					if (command.EndsWith(".unpause"))
					{
						Game.Unpause();
					}
				}
				return false;
			}

			return true;
		}

		private static bool OnRPC_UpdateNetTime_Prefix()
		{
			if (ZNet.instance.IsServer())
			{
				// m_rpc is cleared once its connection drops, so time resumes.
				if (m_rpc != null)
				{
					if (!m_rpc.IsConnected())
					{
						m_rpc = null;
					}
					else
					{
						// When a second peer joins, 2 > 1: the client is told to unpause and m_rpc
						// is cleared. The update then runs in this same call.
						if (ZNet.instance.GetPeerConnections() > 1)
						{
							m_rpc.Invoke("RPC_RemoteCommand", "solopause.unpause");
							m_rpc = null;
						}
						else
						{
							return false;
						}
					}
				}
			}
			return true;
		}
	}
}
