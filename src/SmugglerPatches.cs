using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;

namespace Renegades
{
	// Патчи контрабандиста вешаются по одному: если метода нет или патч не встал, в журнале видно, что потеряно.
	internal static class SmugglerPatches
	{
		private static bool _hoverFailed;

		internal static void Apply(Harmony harmony)
		{
			// Applied on a dedicated server too: the server registers request handlers through the
			// same patch.
			Patch(harmony, typeof(ZNet), "OnNewConnection", null, nameof(NewConnectionPostfix),
				"окно контрабандиста не работает: наём и баланс счёта недоступны");
			if (GUIManager.IsHeadless())
			{
				return; // клиентские патчи интерфейса — выделенный сервер ничего из этого не рисует
			}
			Patch(harmony, typeof(Character), "GetHoverText", null, nameof(HoverPostfix),
				"у контрабандиста нет подсказки «Торговать» ([E] работает)");
			Patch(harmony, typeof(PlayerController), "TakeInput", null, nameof(TakeInputPostfix),
				"кадр закрытия окна контрабандиста может дойти до игры");
			Patch(harmony, typeof(Player), "TakeInput", null, nameof(TakeInputPostfix),
				"кадр закрытия окна контрабандиста может дойти до игры");
			Patch(harmony, typeof(Menu), "Update", nameof(MenuUpdatePrefix), null,
				"Esc в окне контрабандиста откроет и меню игры");
		}

		/// <summary>
		/// Each patch stands alone: a missing method or a Harmony failure is logged with what is
		/// lost, and the other patches still go on.
		/// </summary>
		private static void Patch(Harmony harmony, Type type, string method, string prefix, string postfix, string lost)
		{
			string where = type.Name + "." + method;
			try
			{
				MethodInfo original = AccessTools.Method(type, method);
				if (original == null)
				{
					Plugin.Log.LogError("Отступники: метода " + where + " нет в игре — " + lost + ".");
					return;
				}
				harmony.Patch(original,
					prefix: prefix == null ? null : new HarmonyMethod(typeof(SmugglerPatches), prefix),
					postfix: postfix == null ? null : new HarmonyMethod(typeof(SmugglerPatches), postfix));
			}
			catch (Exception e)
			{
				Plugin.Log.LogError(string.Format("Отступники: патч {0} не применён ({1}): {2}", where, lost, e));
			}
		}

		// Вызовы окна и счёта лежанок регистрируются на каждом новом соединении: на сервере — приём запросов, на клиенте — ответы.
		private static void NewConnectionPostfix(ZNet __instance, ZNetPeer peer)
		{
			try
			{
				// Connections without an RPC object are skipped.
				if (peer?.m_rpc == null)
				{
					return;
				}
				if (__instance.IsServer())
				{
					SmugglerHost.RegisterPeer(peer.m_rpc);
					ResidentHost.RegisterPeer(peer.m_rpc);
				}
				else
				{
					SmugglerWindow.RegisterServer(peer.m_rpc);
					ResidentPlacement.RegisterServer(peer.m_rpc);
				}
			}
			catch (Exception e)
			{
				Plugin.Log.LogError("Отступники: вызовы окна контрабандиста не зарегистрированы для соединения: " + e);
			}
		}

		private static void HoverPostfix(Character __instance, ref string __result)
		{
			// After one failure the hover hint stays off for the rest of the session.
			if (_hoverFailed || __instance == null || __instance.GetComponent<SmugglerTalk>() == null)
			{
				return;
			}
			try
			{
				// $KEY_Use is localized to the player's bound use key.
				string key = Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] ");
				__result = __instance.GetHoverName() + key + "Торговать";
			}
			catch (Exception e)
			{
				// без патча у контрабандиста лишь нет подсказки — E и окно всё равно работают
				_hoverFailed = true;
				Plugin.Log.LogError("Отступники: подсказка контрабандиста (выключена до перезапуска): " + e);
			}
		}

		// Пока окно открыто и в кадре его закрытия игра не читает мышь и клавиши игрока.
		private static void TakeInputPostfix(ref bool __result)
		{
			// Patched on both PlayerController and Player so neither reads input while BlocksGame
			// holds.
			if (SmugglerWindow.BlocksGame)
			{
				__result = false;
			}
		}

		// Esc сначала открыл бы меню игры, закрыв окно лишь следующим кадром.
		private static bool MenuUpdatePrefix()
		{
			// False skips Menu.Update for the whole frame.
			return !SmugglerWindow.BlocksGame;
		}
	}
}
