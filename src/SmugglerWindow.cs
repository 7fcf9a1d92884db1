/*
 * Runs the client half of the smuggler trade: a static window that sells black metal and hires
 * squads by sending requests to the server over RPC, then applies the server's answers to the
 * local inventory. Open builds the panel, resets the coin balance to unknown, asks the server for
 * it and blocks game input. Tick polls key presses and frame state, so it relies on running once
 * per frame: it expires unanswered requests, retries the balance query and closes the window on
 * death, distance, another game screen or Esc. Each request is kept in Asks until its answer
 * matches it, and while any is pending _waiting keeps the buttons locked. Items leave the
 * inventory only after the server approves, and coins never change locally.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Renegades.Core;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Renegades
{
	// Клиентская сторона: окно контрабандиста — продажа чёрного металла за монеты счёта и наём отрядов.
	internal static class SmugglerWindow
	{
		private const float Width = 600f;
		private const float RowHeight = 46f;
		/// <summary>
		/// Read once when the type initialises; on a dedicated server RegisterServer, Open and Tick
		/// all return at once, so no handlers or widgets exist there.
		/// </summary>
		private static readonly bool Headless = GUIManager.IsHeadless();

		/// <summary>
		/// _trader through _sellAllText point into the current panel; Close nulls them all, and Say
		/// and Refresh check each one for null, so nothing touches widgets of a destroyed panel.
		/// </summary>
		private static SmugglerTalk _trader;
		private static GameObject _panel;
		private static Text _have;
		private static Text _answer;
		private static Button _sellStack;
		private static Button _sellAll;
		private static Text _sellAllText;
		/// <summary>
		/// Holds only the hire buttons; the two sell buttons are kept apart because their state
		/// also depends on the metal count.
		/// </summary>
		private static readonly List<Button> Buttons = new List<Button>();
		private static bool _open;
		/// <summary>
		/// Records whether this window itself called BlockInput(true), so Open never stacks a
		/// second block and Close releases it once.
		/// </summary>
		private static bool _blocked;
		private static int _closedFrame = -1; // кадр закрытия: его Esc не должен дойти до меню игры

		// Запросы к серверу ждут ответа в реестре Core/SmugglerAsks; тексты и расчёты — Core/SmugglerTrade.
		private static readonly SmugglerAsks Asks = new SmugglerAsks();
		private static bool _waiting;    // хоть на один запрос окно ещё ждёт: кнопки нажать нельзя
		private static long _coins = SmugglerTrade.Unknown; // -2: ответ ещё не приходил; -1: сервер ответил, что баланса нет
		/// <summary>
		/// Together with _coins these are what SmugglerTrade.RetryState uses to decide whether to
		/// send another balance query.
		/// </summary>
		private static int _stateTries;
		private static double _stateAskedAt;

		// Пока окно открыто и в кадре его закрытия игра ввод не получает.
		internal static bool BlocksGame => _open || Time.frameCount == _closedFrame;

		/// <summary>
		/// Null on the server side or with no network instance, so every send path simply sends
		/// nothing there.
		/// </summary>
		private static ZRpc ServerRpc()
		{
			return ZNet.instance != null && !ZNet.instance.IsServer() ? ZNet.instance.GetServerRPC() : null;
		}

		/// <summary>
		/// Called for each new connection by the connection patch; the two handlers receive request
		/// answers and the coin balance.
		/// </summary>
		internal static void RegisterServer(ZRpc rpc)
		{
			if (!Headless)
			{
				rpc.Register<int, int, int, string>("elralix.Renegades.SmugglerAnswer", OnAnswer);
				rpc.Register<long>("elralix.Renegades.SmugglerState", OnState);
			}
		}

		// Окно не открывается, пока видимы экраны с полем ввода или своим управлением: чат, консоль,
		// меню игры, инвентарь, карта, лавка.
		private static bool GameUiOpen()
		{
			return Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())
				|| Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible();
		}

		/// <summary>
		/// Null when the object database is not loaded or the prefab is missing; Count then gives 0
		/// and Take does nothing.
		/// </summary>
		private static ItemDrop Item(string prefab)
		{
			GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
			return go != null ? go.GetComponent<ItemDrop>() : null;
		}

		/// <summary>
		/// CountItems matches on the item's shared name, so the prefab is looked up first to get
		/// that name.
		/// </summary>
		private static int Count(string prefab)
		{
			ItemDrop drop = Item(prefab);
			Player player = Player.m_localPlayer;
			return drop != null && player != null
				? player.GetInventory().CountItems(drop.m_itemData.m_shared.m_name) : 0;
		}

		// amount считается по инвентарю в момент списания, не из памяти.
		private static void Take(string prefab, int amount)
		{
			ItemDrop drop = Item(prefab);
			if (drop != null && amount > 0)
			{
				Player.m_localPlayer.GetInventory().RemoveItem(drop.m_itemData.m_shared.m_name, amount);
			}
		}

		/// <summary>
		/// The guard refuses a second open, a dead player or an open game screen; an exception
		/// while building goes to Close, which undoes a partial panel and the input block.
		/// </summary>
		internal static void Open(SmugglerTalk trader)
		{
			try
			{
				Player player = Player.m_localPlayer;
				if (Headless || _open || player == null || trader == null || player.IsDead() || GameUiOpen()
					|| GUIManager.Instance == null || GUIManager.CustomGUIFront == null)
				{
					return;
				}
				_trader = trader;
				// A panel left from an earlier opening is destroyed before rebuilding, so only one
				// window object exists.
				if (_panel != null)
				{
					UnityEngine.Object.Destroy(_panel);
				}
				Build(player);
				_open = true;
				// The balance is reset on every opening, so the panel shows the unknown state
				// until OnState receives the server's reply.
				_coins = SmugglerTrade.Unknown;
				_stateTries = 0;
				AskState();
				if (!_blocked)
				{
					GUIManager.BlockInput(true); // с курсором мышь играла бы за спиной окна
					_blocked = true;
				}
				Refresh();
				Plugin.Log.LogInfo("Отступники: окно контрабандиста открыто.");
			}
			catch (Exception e)
			{
				Plugin.Log.LogError("Отступники: окно контрабандиста не открыто: " + e);
				Close("ошибка при открытии");
			}
		}

		internal static void Tick()
		{
			if (Headless)
			{
				return;
			}
			try
			{
				if (Asks.Count > 0 || _waiting)
				{
					TickAsks(); // ответ и сброс после закрытия окна: запрос в воздухе должен дождаться своей строки
				}
				if (!_open)
				{
					return;
				}
				// When RetryState returns true a new query goes out and AskState advances both the
				// try count and the ask time.
				if (SmugglerTrade.RetryState(_coins, _stateTries, _stateAskedAt, Time.realtimeSinceStartup))
				{
					AskState();
				}
				// Checked before Esc, so a vanished trader or player closes with its own reason
				// even if Esc was pressed in the same frame.
				string why = WhyClose(Player.m_localPlayer);
				if (why != null)
				{
					Close(why);
					return;
				}
				// Close stamps _closedFrame, so BlocksGame stays true for the rest of this frame
				// and the menu prefix and input postfix also swallow this key press.
				if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))
				{
					Close("Esc");
				}
			}
			catch (Exception e)
			{
				Plugin.Log.LogError("Отступники: окно контрабандиста: " + e);
				Close("ошибка");
			}
		}

		private static void AskState()
		{
			// The try count advances even when there is no server RPC and nothing is sent.
			_stateTries++;
			_stateAskedAt = Time.realtimeSinceStartup;
			ZRpc rpc = ServerRpc();
			// The balance query is not put into Asks: its reply comes through SmugglerState, not
			// through the answer handler.
			rpc?.Invoke("elralix.Renegades.SmugglerAsk", SmugglerTrade.State, 0);
		}

		private static void TickAsks()
		{
			// Losing the server connection drops every pending request at once, since no answer
			// can arrive any more.
			if (ServerRpc() == null)
			{
				Plugin.Log.LogInfo(string.Format("Отступники: окно контрабандиста — выход из мира, запросов без ответа забыто: {0}.",
					Asks.Count));
				Asks.Clear();
				_waiting = false;
				return;
			}
			double now = Time.realtimeSinceStartup;
			// Every request held longer than SmugglerAsks.KeepSeconds is removed here and logged;
			// nothing was taken from the inventory for it.
			foreach (SmugglerAsk lost in Asks.Expire(now))
			{
				Plugin.Log.LogWarning("Отступники: окно контрабандиста — на запрос (" + Describe(lost.Kind, lost.Arg)
					+ ") сервер не ответил за " + string.Format("{0:0} с: запрос снят, плата за него не списана.", SmugglerAsks.KeepSeconds));
			}
			// Once nothing counts as busy the buttons unlock; the "not answering" message appears
			// only while Asks still holds entries.
			if (_waiting && !Asks.Busy(now))
			{
				_waiting = false;
				if (_open)
				{
					if (Asks.Count > 0)
					{
						Say("Контрабандист не отвечает.");
					}
					Refresh();
				}
			}
		}

		private static string Describe(int kind, int arg)
		{
			// Used only in log lines; an unknown kind or a hire index outside 0..Kinds-1, for
			// example -1, prints the raw kind and argument.
			return kind == SmugglerTrade.Hire && arg >= 0 && arg < MercRules.Kinds
				? "наём, " + MercRules.Name((SquadKind)arg)
				: kind == SmugglerTrade.Sell
					? "продажа, чёрного металла " + arg
					: string.Format("вид {0}, аргумент {1}", kind, arg);
		}

		private static string WhyClose(Player player)
		{
			// Returns null to keep the window open, otherwise the reason that Close logs.
			if (player == null || ZNet.instance == null || _panel == null)
			{
				return "игрок или панель исчезли (выход из мира?)";
			}
			if (player.IsDead())
			{
				return "игрок погиб";
			}
			if (_trader == null)
			{
				return "контрабандист исчез";
			}
			Character traderCharacter = _trader.GetComponent<Character>();
			ZNetView view = _trader.GetComponent<ZNetView>();
			// The trader also counts as gone when its Character is missing or dead or its ZNetView
			// is no longer valid.
			if (traderCharacter == null || traderCharacter.IsDead() || view == null || !view.IsValid())
			{
				return "контрабандист исчез";
			}
			if (GameUiOpen())
			{
				return "открылось окно игры";
			}
			float distance = SmugglerConfig.Numbers().TradeDistance + SmugglerTrade.CloseMargin; // запас 3 м сверх дистанции торговли
			return Vector3.Distance(player.transform.position, _trader.transform.position) > distance
				? "игрок отошёл от контрабандиста" : null;
		}

		private static void Close(string reason)
		{
			// _open is cleared and the frame stamped before anything is destroyed, and the panel
			// and the input release each have their own try, so one failure cannot leave the other
			// undone.
			bool wasOpen = _open;
			_open = false;
			_closedFrame = Time.frameCount;
			_trader = null;
			Buttons.Clear();
			_have = null;
			_answer = null;
			_sellStack = null;
			_sellAll = null;
			_sellAllText = null;
			try
			{
				if (_panel != null)
				{
					UnityEngine.Object.Destroy(_panel);
				}
			}
			catch (Exception e)
			{
				Plugin.Log.LogError("Отступники: окно контрабандиста — панель: " + e);
			}

			_panel = null;
			if (_blocked)
			{
				_blocked = false;
				try
				{
					GUIManager.BlockInput(false);
				}
				catch (Exception e)
				{
					Plugin.Log.LogError("Отступники: окно контрабандиста — ввод игрока не освобождён: " + e);
				}
			}
			// Only a real close is logged, so repeated calls stay quiet.
			if (wasOpen)
			{
				Plugin.Log.LogInfo("Отступники: окно контрабандиста закрыто: " + reason + ".");
			}
		}

		private static void Build(Player player)
		{
			GUIManager gui = GUIManager.Instance;
			Vector2 center = new Vector2(0.5f, 0.5f);
			Vector2 top = new Vector2(0.5f, 1f);
			Vector2 bottom = new Vector2(0.5f, 0f);
			SmugglerNumbers cfg = SmugglerConfig.Numbers();

			// раскрытые отряды — по порогу, который дают глобальные ключи мира
			int tier = CampPlanner.OpenTier(new HashSet<string>(ZoneSystem.instance.GetGlobalKeys()));
			List<SquadKind> open = new List<SquadKind>();
			if (cfg.MercsEnabled)
			{
				for (int i = 0; i < MercRules.Kinds; i++)
				{
					if (MercRules.Available((SquadKind)i, tier))
					{
						open.Add((SquadKind)i);
					}
				}
			}
			// продажа всегда есть, поэтому фрейм не схлопывается к голому наёму, когда открытых отрядов нет
			int rows = 2 + Math.Max(1, open.Count); // строка продажи × 2 (стак и всё) + список раскрытых отрядов
			float height = 300f + rows * RowHeight;
			Buttons.Clear();

			_panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
				center, center, Vector2.zero, Width, height, true);
			_panel.name = "ElralixSmugglerWindow";

			Label(gui, "Контрабандист", top, -40f, gui.AveriaSerifBold, 30, gui.ValheimOrange, 50f);
			_have = Label(gui, "", top, -85f, gui.AveriaSerif, 18, Color.white, 30f);

			// Rows are laid out downwards from the top edge in RowHeight steps, matching the
			// height computed above.
			float y = -135f;
			// продажа идёт первой
			_sellStack = AddButton(gui, SmugglerTrade.SellStackButton(cfg.MetalPrice), y, () => AskSell(false));
			y -= RowHeight;
			// The sell-all label starts at 0 metal; the Refresh at the end of Open rewrites it
			// with the real count.
			_sellAll = AddButton(gui, SmugglerTrade.SellAllButton(0, cfg.MetalPrice), y, () => AskSell(true));
			_sellAllText = _sellAll.GetComponentInChildren<Text>();
			y -= RowHeight;

			// кнопки отрядов — только раскрытые игроку
			if (open.Count == 0)
			{
				// With hiring switched off the spare row says so; with hiring on but nothing
				// unlocked it stays an empty label that keeps the row.
				Label(gui, cfg.MercsEnabled ? "" : "Наём отрядов закрыт.",
					top, y, gui.AveriaSerif, 18, Color.white, 40f);
				y -= RowHeight;
			}
			foreach (SquadKind kind in open)
			{
				// Each click handler captures its own squad kind.
				SquadKind hireKind = kind;
				int price = SmugglerDeals.CoinsFor(kind, cfg);
				Buttons.Add(AddButton(gui, SmugglerTrade.SquadButton(kind, cfg.TokenCost, price),
					y, () => AskHire(hireKind)));
				y -= RowHeight;
			}

			Label(gui, SmugglerTrade.MetalHint(cfg.MetalPrice), top, y - 5f, gui.AveriaSerif, 18, Color.white, 30f);
			_answer = Label(gui, "", bottom, 110f, gui.AveriaSerif, 18, gui.ValheimOrange, 50f);

			Button close = gui.CreateButton("Закрыть (Esc)", _panel.transform,
				bottom, bottom, new Vector2(0f, 45f), 220f, 40f).GetComponent<Button>();
			close.onClick.AddListener(() => Close("кнопка «Закрыть»"));
		}

		/// <summary>
		/// Text is the panel width minus 40 wide, and best fit lets the font shrink from size down
		/// to 12 so that long text fits.
		/// </summary>
		private static Text Label(GUIManager gui, string text, Vector2 anchor, float y,
			Font font, int size, Color colour, float height)
		{
			Text result = gui.CreateText(text, _panel.transform,
				anchor, anchor, new Vector2(0f, y), font, size, colour,
				true, Color.black, Width - 40f, height).GetComponent<Text>();
			result.alignment = TextAnchor.MiddleCenter;
			result.resizeTextForBestFit = true;
			result.resizeTextMinSize = 12;
			result.resizeTextMaxSize = size;
			return result;
		}

		private static Button AddButton(GUIManager gui, string text, float y, Action click)
		{
			Vector2 top = new Vector2(0.5f, 1f);
			Button result = gui.CreateButton(text, _panel.transform, top, top, new Vector2(0f, y), 520f, 40f).GetComponent<Button>();
			result.onClick.AddListener(() => Click(click));
			return result;
		}

		/// <summary>
		/// Every button goes through this gate: clicks while a request is pending, after closing or
		/// without a player are ignored, and an exception is logged and shown as a failed deal
		/// instead of escaping the UI callback.
		/// </summary>
		private static void Click(Action click)
		{
			try
			{
				// пока запрос в полёте, кнопки ничего не делают
				if (_open && !_waiting && Player.m_localPlayer != null)
				{
					click();
				}
			}
			catch (Exception e)
			{
				Plugin.Log.LogError("Отступники: окно контрабандиста — кнопка: " + e);
				Say("Сделка не состоялась.");
			}
		}

		private static void Say(string text)
		{
			if (_answer != null)
			{
				_answer.text = text ?? "";
			}
		}

		/// <summary>
		/// Recomputed from the live inventory each time. Sell buttons need the general unlock and a
		/// positive SellAsk for their mode; hire buttons need only the unlock, because a lack of
		/// tokens is reported on click by AskHire.
		/// </summary>
		private static void Refresh()
		{
			if (!_open || _panel == null)
			{
				return;
			}
			int metal = Count("BlackMetal");
			bool now = !_waiting && _coins != SmugglerTrade.Closed; // если у сервера нет счёта, кнопки заперты
			if (_have != null)
			{
				_have.text = SmugglerTrade.Have(_coins, Count("ElralixClanToken"), metal);
			}
			if (_sellAllText != null)
			{
				_sellAllText.text = SmugglerTrade.SellAllButton(metal, SmugglerConfig.Numbers().MetalPrice);
			}
			if (_sellStack != null)
			{
				_sellStack.interactable = now && SmugglerTrade.SellAsk(false, metal) > 0;
			}
			if (_sellAll != null)
			{
				_sellAll.interactable = now && SmugglerTrade.SellAsk(true, metal) > 0;
			}
			foreach (Button button in Buttons)
			{
				if (button != null)
				{
					button.interactable = now;
				}
			}
		}

		/// <summary>
		/// The request is entered in Asks and _waiting set before Invoke, so the answer finds its
		/// entry and the buttons are already locked when the request leaves.
		/// </summary>
		private static void Send(int kind, int arg)
		{
			ZRpc rpc = ServerRpc();
			if (rpc == null)
			{
				Say("Контрабандист не отвечает.");
				return;
			}
			Asks.Add(kind, arg, Time.realtimeSinceStartup);
			_waiting = true;
			Say("Контрабандист считает…");
			Refresh();
			rpc.Invoke("elralix.Renegades.SmugglerAsk", kind, arg);
		}

		private static void AskSell(bool all)
		{
			if (_coins == SmugglerTrade.Closed)
			{
				Say("Торговля закрыта: счёт монет недоступен.");
				return;
			}
			int metal = Count("BlackMetal");
			// The amount comes from the current metal count in stack or all mode; zero or less
			// sends nothing to the server.
			int ask = SmugglerTrade.SellAsk(all, metal);
			if (ask <= 0)
			{
				Say("У вас нет чёрного металла.");
				Refresh();
				return;
			}
			Send(SmugglerTrade.Sell, ask);
		}

		private static void AskHire(SquadKind kind)
		{
			if (_coins == SmugglerTrade.Closed)
			{
				Say("Торговля закрыта: счёт монет недоступен.");
				return;
			}
			// Only tokens are checked here; coins sit on the server account, so that check is left
			// to the server's answer.
			string problem = SmugglerTrade.HireProblem(Count("ElralixClanToken"), SmugglerConfig.Numbers().TokenCost);
			if (problem != null)
			{
				Say(problem); // сервер всё равно проверит; здесь — чтобы не ждать ответа
				return;
			}
			// The squad travels as its enum index, which OnAnswer and Describe cast back.
			Send(SmugglerTrade.Hire, (int)kind);
		}

		private static void OnState(ZRpc rpc, long coins)
		{
			try
			{
				// Any negative value becomes Closed, which locks every button in Refresh and makes
				// AskSell and AskHire refuse.
				_coins = coins < 0 ? SmugglerTrade.Closed : coins; // -1: у сервера нет счёта
				Refresh();
			}
			catch (Exception e)
			{
				Plugin.Log.LogError("Отступники: окно контрабандиста — баланс от сервера: " + e);
			}
		}

		private static void OnAnswer(ZRpc rpc, int kind, int arg, int granted, string text)
		{
			try
			{
				Player player = Player.m_localPlayer;
				if (player == null || ZNet.instance == null)
				{
					return;
				}
				// ответ без своего запроса (чужой или запоздалый) отбрасывается
				if (Asks.Take(kind, arg, granted) == null)
				{
					Plugin.Log.LogWarning(string.Format("Отступники: окно контрабандиста — ответ без запроса отброшен ({0}, разрешено {1}).",
						Describe(kind, arg), granted));
					return;
				}
				_waiting = Asks.Busy(Time.realtimeSinceStartup);

				// одобренное сервером списывается из инвентаря; монеты лежат на счёте у сервера
				if (granted > 0 && kind == SmugglerTrade.Sell)
				{
					int metal = Count("BlackMetal");
					// Example: the server paid for 30 while only 20 are left, so 20 are taken and
					// the shortfall is logged.
					int take = SmugglerTrade.SellTaken(granted, metal); // сколько металла из оплаченного ещё есть в инвентаре
					Take("BlackMetal", take);
					if (take < granted)
					{
						Plugin.Log.LogWarning(string.Format("Отступники: окно контрабандиста — сервер оплатил {0} чёрного металла, а в инвентаре только {1}: списано {2}.", granted, metal, take));
					}
					Plugin.Log.LogInfo(string.Format("Отступники: окно контрабандиста — продано чёрного металла {0}, списано из инвентаря {1}.", granted, take));
				}
				else if (granted > 0)
				{
					SquadKind squad = (SquadKind)arg;
					SmugglerNumbers cfg = SmugglerConfig.Numbers();
					int price = SmugglerDeals.CoinsFor(squad, cfg);
					Take("ElralixClanToken", cfg.TokenCost);
					Plugin.Log.LogInfo("Отступники: окно контрабандиста — нанят отряд «" + MercRules.Name(squad)
						+ "» за " + price + " монет со счёта " + "и " + cfg.TokenCost + " жетонов.");
				}
				// If the window closed in the meantime, non-empty answer text goes to the centre
				// of the screen instead.
				if (_open)
				{
					Say(text);
					Refresh();
				}
				else if (!string.IsNullOrEmpty(text))
				{
					player.Message(MessageHud.MessageType.Center, text); // окно уже закрыто — ответ в центр экрана
				}
			}
			catch (Exception e)
			{
				Plugin.Log.LogError("Отступники: окно контрабандиста — ответ сервера: " + e);
			}
		}
	}
}
