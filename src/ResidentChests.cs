/*
 * Moves items out of storage chests for settlers across the network. The requesting side gets an
 * id from NewId, then Request records a Pending entry and sends the take RPC to the chest's owning
 * peer. On that peer OnTake gathers facts about the chest and sender, asks ChestTakeGuard for a
 * refusal and, if there is none, removes matching items in TakeHere. It then tries to reply with
 * the count taken, whether or not the take was refused. Back on the requester, OnReply matches the
 * reply to its pending entry and owner, caps the count, hands it to the settler and drops what the
 * settler does not accept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace Renegades
{
    /// <summary>Житель — взятие предметов из сундуков.
    /// Запрос уходит владельцу ZDO сундука через ZRoutedRpc. Владелец
    /// проверяет запрос (ChestTakeGuard), снимает предметы и отвечает
    /// числом снятого. Ответ не от того, кого спрашивали, отбрасывается;
    /// то, что житель не принял, кладётся у сундука.</summary>
    internal static class ResidentChests
    {
        /// <summary>
        /// Both peers register the same names in RegisterRpc, so these strings must match on every
        /// client for requests and replies to be routed.
        /// </summary>
        internal const string TakeRpc = "elralix.Renegades.ResidentChestTake";
        internal const string ReplyRpc = "elralix.Renegades.ResidentChestGive";

        /// <summary>Запросы без ответа старше — вычищаются при следующем запросе.</summary>
        private const float PendingSeconds = 1800f;

        /// <summary>
        /// Must run before any Request; without a routed RPC instance nothing is registered.
        /// </summary>
        internal static void RegisterRpc()
        {
            if (ZRoutedRpc.instance == null) return;
            // The generic argument order here must match the argument order in Request's
            // InvokeRoutedRPC call: chest, item, amount, id, player.
            ZRoutedRpc.instance.Register<ZDOID, string, int, int, long>(TakeRpc, OnTake);
            ZRoutedRpc.instance.Register<int, int>(ReplyRpc, OnReply);
            // Pending entries from an earlier registration are discarded, so late replies to them
            // land in OnReply's unknown-request branch.
            s_pending.Clear();
        }

        /// <summary>Для Resident: новый id запроса. Заодно выгребается
        /// протухшее (чужие ответы могут не дойти никогда).</summary>
        internal static int NewId()
        {
            // Any entry sent more than PendingSeconds ago is removed first; the keys are copied
            // with ToList because the dictionary cannot be modified while it is being enumerated.
            float now = Time.time;
            foreach (
                int stale in s_pending
                    .Where(kv => now - kv.Value.Sent > PendingSeconds)
                    .Select(kv => kv.Key)
                    .ToList())
                s_pending.Remove(stale);
            // Guards against wraparound: after int.MaxValue is returned, s_next++ wraps to
            // int.MinValue, and the next call resets it to 1.
            if (s_next <= 0) s_next = 1;
            return s_next++;
        }

        /// <summary>
        /// The owner argument is the peer the reply must come from; OnReply rejects replies from
        /// anyone else.
        /// </summary>
        internal static void Request(
            Resident who,
            int id,
            ZDOID chest,
            Vector3 at,
            string item,
            int amount,
            long player,
            long owner)
        {
            // Indexer assignment replaces any existing entry with the same id instead of throwing.
            // Amount is clamped to at least 0 and later caps the reply, while the raw amount is
            // what is sent.
            s_pending[id] = new Pending
            {
                Who = who,
                At = at,
                Item = item ?? "",
                Sent = Time.time,
                Owner = owner,
                Amount = Math.Max(0, amount)
            };
            ZRoutedRpc.instance.InvokeRoutedRPC(
                owner,
                TakeRpc,
                chest,
                item ?? "",
                amount,
                id,
                player);
        }

        // ---- Владелец сундука ----

        private static void OnTake(
            long sender,
            ZDOID id,
            string prefab,
            int amount,
            int request,
            long player)
        {
            // Starts at zero and is passed by ref, so items removed before an exception are still
            // counted and reported in the reply.
            int taken = 0;
            try
            {
                TakeHere(sender, id, prefab, amount, player, ref taken);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    "Отступники: житель — выдача из сундука " + id + " (" + Safe(prefab) + "): " +
                    e.Message);
            }

            try
            {
                // Sent even when the guard refused or TakeHere threw, so the requester's pending
                // entry is resolved with 0 rather than waiting for expiry.
                ZRoutedRpc.instance?.InvokeRoutedRPC(sender, ReplyRpc, request, taken);
            }
            catch (Exception rpcError)
            {
                // Снятое уже вынуто из сундука — остаётся только лог.
                Plugin.Log.LogError(
                    "Отступники: житель — ответ о выдаче из сундука " + id + " (" +
                    Safe(prefab) + " ×" + taken + ") не отправлен: " + rpcError.Message);
            }
        }

        /// <summary>Id игрока отправителя: свой узел — локальный игрок,
        /// иначе по списку игроков ZNet, затем по загруженным игрокам.
        /// 0 — игрок неизвестен.</summary>
        private static long PlayerOf(long sender)
        {
            // A request from this peer's own session is attributed to the local player, or 0 when
            // no local player exists.
            if (sender == ZDOMan.GetSessionID())
                return Player.m_localPlayer != null
                    ? Player.m_localPlayer.GetPlayerID()
                    : 0;

            if (ZNet.instance != null)
                foreach (ZNet.PlayerInfo pi in ZNet.instance.GetPlayerList())
                {
                    if (pi.m_characterID.IsNone() || pi.m_characterID.UserID != sender)
                        continue;
                    ZDO playerZdo =
                        ZDOMan.instance != null ? ZDOMan.instance.GetZDO(pi.m_characterID) : null;
                    long resolved = playerZdo != null
                        ? playerZdo.GetLong(ZDOVars.s_playerID, 0L)
                        : 0L;
                    if (resolved != 0L) return resolved;
                }

            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl == null) continue;
                if (pl.GetZDOID().UserID == sender)
                    return pl.GetPlayerID();
            }

            return 0;
        }

        /// <summary>Есть ли в радиусе работы кровать-готовка, чьё укрытие
        /// пускает игрока.</summary>
        private static bool CookBedNear(Vector3 at, long player)
        {
            // Falls back to 90 when the config entry is not bound.
            float radius = ResidentConfig.WorkRadius != null ? ResidentConfig.WorkRadius.Value : 90f;
            // Returns true at the first bed that is within the radius, is a cook bed and sits
            // under a ward that admits the player.
            foreach (ResidentBed bed in ResidentBed.All)
            {
                if (bed == null) continue;
                if (Vector3.Distance(bed.transform.position, at) > radius) continue;
                if (!Resident.IsCookBed(bed)) continue;
                if (ResidentWards.Permitting(bed.transform.position, player) != null)
                    return true;
            }
            return false;
        }

        private static void TakeHere(
            long sender,
            ZDOID id,
            string prefab,
            int amount,
            long player,
            ref int taken)
        {
            // Each lookup tolerates a missing manager or an earlier null, so an unloaded chest
            // simply yields null facts for the guard.
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            ZNetView view = zdo != null && ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(zdo)
                : null;
            Container container = view != null ? view.GetComponentInChildren<Container>() : null;
            GameObject prefabObject = ObjectDB.instance != null && !string.IsNullOrEmpty(prefab)
                ? ObjectDB.instance.GetItemPrefab(prefab)
                : null;
            ItemDrop drop = prefabObject != null ? prefabObject.GetComponent<ItemDrop>() : null;

            long senderPlayer = PlayerOf(sender);
            Piece boxPiece =
                view != null ? view.GetComponent<Piece>() : null;
            // Vector3.zero is only a placeholder; every fact that uses boxPos also requires the
            // container to exist.
            Vector3 boxPos = container != null
                ? container.transform.position
                : Vector3.zero;
            // A null result means the take is allowed; any other string is the refusal reason that
            // is passed to LogRefusal.
            string refusal = Renegades.Core.ChestTakeGuard.Refusal(new Renegades.Core.ChestTakeFacts
            {
                SenderPlayer = senderPlayer,
                ArgPlayer = player,
                Owner = zdo != null && zdo.IsOwner(),
                Loaded = container != null,
                InUse = zdo == null
                    || zdo.GetInt(ZDOVars.s_inUse, 0) == 1
                    || (container != null && container.IsInUse()),
                OnShip = container != null
                    && container.GetComponentInParent<Ship>() != null,
                OnCart = container != null
                    && container.GetComponentInParent<Vagon>() != null,
                Tomb = container != null
                    && container.GetComponentInParent<TombStone>() != null,
                Private = container != null
                    && container.m_privacy == Container.PrivacySetting.Private,
                Creator = boxPiece != null ? boxPiece.GetCreator() : 0L,
                WardPermits = container != null
                    && senderPlayer != 0
                    && ResidentWards.Permitting(boxPos, senderPlayer) != null,
                CookBedNear = container != null
                    && senderPlayer != 0
                    && CookBedNear(boxPos, senderPlayer),
                Amount = amount,
                MaxStack = drop != null
                    ? drop.m_itemData.m_shared.m_maxStackSize
                    : 0
            });
            if (refusal != null)
            {
                LogRefusal(
                    refusal,
                    "сундук " + id + ", " + Safe(prefab) + " ×" + amount +
                    ", от " + sender + " (игрок " + senderPlayer +
                    ", в запросе " + player + ")");
                return;
            }

            // Nothing has been removed by this point, so returning on a null inventory leaves
            // taken at 0.
            Inventory inv = container.GetInventory();

            if (inv == null) return;

            // Снимаются только предметы нужного префаба, начиная с больших стопок.
            foreach (
                ItemDrop.ItemData item in inv.GetAllItems()
                    .Where(Resident.PlainItem)
                    .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab)
                    .OrderByDescending(i => i.m_stack)
                    .ToList())
            {
                // Once taken reaches amount, step becomes 0 and the method stops.
                int step = Math.Min(amount - taken, item.m_stack);

                if (step <= 0) return;

                // A failed removal is not counted, and the loop moves on to the next stack.
                if (inv.RemoveItem(item, step))
                    taken += step;
            }
        }

        /// <summary>Последняя запись в лог по каждой причине отказа.</summary>
        private static readonly Dictionary<string, float> s_logged =
            new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>Короткая безопасная запись имени для лога: только ASCII
        /// буквы, цифры и «_», до 40 знаков.</summary>
        internal static string Safe(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return "-";
            var sb = new System.Text.StringBuilder(Math.Min(prefab.Length, 40));
            foreach (char ch in prefab)
            {
                // The check runs before each character is added, so exactly 40 characters pass
                // unmarked, while a 45-character name becomes 40 characters plus the ellipsis.
                if (sb.Length >= 40)
                {
                    sb.Append('…');
                    break;
                }

                // Non-ASCII characters and punctuation become '?', so names that come from other
                // peers cannot inject odd text into the log.
                sb.Append(ch < 128 && (char.IsLetterOrDigit(ch) || ch == '_')
                    ? ch
                    : '?');
            }

            return sb.ToString();
        }

        /// <summary>Причина отказа — в лог не чаще раза в минуту на причину.
        /// Заметные отказы (игрок, количество, отправитель) — предупреждением,
        /// прочие — только при отладке.</summary>
        private static void LogRefusal(string reason, string what)
        {
            // Reasons are classified by their leading word, so these prefixes must stay in step
            // with the strings ChestTakeGuard returns.
            bool notable = reason.StartsWith("игрок", StringComparison.Ordinal)
                || reason.StartsWith("количество", StringComparison.Ordinal)
                || reason.StartsWith("отправитель", StringComparison.Ordinal);
            bool loud = ResidentConfig.Debug != null && ResidentConfig.Debug.Value;

            if (!notable && !loud) return;

            float now = Time.time;
            float last;

            // Throttled per reason string: a second refusal with the same reason within 60 seconds
            // of the last logged one is dropped, even if the details differ.
            if (s_logged.TryGetValue(reason, out last)
                && now - last < 60f) return;

            s_logged[reason] = now;

            string line =
                "Отступники: житель — выдача из сундука отклонена (" + reason + "): " + what;

            if (notable) Plugin.Log.LogWarning(line);
            else Plugin.Log.LogInfo(line);
        }

        // ---- Родительский хост ----

        private static void OnReply(long sender, int request, int got)
        {
            Pending pending;

            // Covers replies to requests that expired, were cleared by RegisterRpc or already got
            // a reply.
            if (!s_pending.TryGetValue(request, out pending))
            {
                // Лишний ответ (протух/дубль) — предметы на владельце
                // сундука, у родителя их нет: записать возможную потерю.
                if (got > 0)
                    Plugin.Log.LogWarning(
                        "Отступники: житель — ответ сундука без запроса (" + request +
                        ", ×" + got + "): предметы не восстановить.");
                return;
            }

            // The entry is kept on purpose, so the genuine owner's reply can still be accepted
            // until NewId expires it.
            if (sender != pending.Owner)
            {
                // Ответ не от того, кого спрашивали — отбросить;
                // запрос остаётся до истечения срока.
                Plugin.Log.LogWarning(
                    "Отступники: житель — ответ сундука " + request +
                    " не от владельца (" + sender + " вместо " + pending.Owner +
                    "), отброшен.");
                return;
            }

            // Removed before the settler is called, so a duplicate reply after this point takes
            // the unknown-request branch.
            s_pending.Remove(request);
            // Учитывается не больше запрошенного.
            got = Math.Max(0, Math.Min(got, pending.Amount));
            bool consumed = false;

            try
            {
                // If the settler is gone, declines or throws, consumed stays false and the items
                // are dropped at the request point.
                consumed = pending.Who != null
                    && pending.Who.OnChestReply(request, pending.Item, got);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Отступники: житель — ответ сундука: " + e);
            }

            if (!consumed && got > 0)
                DropAt(pending.Item, got, pending.At);
        }

        /// <summary>Кладёт предметы на землю у точки запроса стопками
        /// не больше максимальной.</summary>
        private static void DropAt(string prefab, int amount, Vector3 at)
        {
            GameObject prefabObject =
                ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = prefabObject != null ? prefabObject.GetComponent<ItemDrop>() : null;

            if (drop == null)
            {
                // Имя префаба пришло извне — в лог только через Safe.
                Plugin.Log.LogWarning(
                    "Отступники: житель — " + Safe(prefab) +
                    " ×" + amount + " из сундука некуда положить (нет префаба).");
                return;
            }

            // At least 1 avoids an endless loop on a zero max stack. Example: 120 items with a
            // stack of 50 drop as 50, 50 and 20.
            int stack = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            int left = amount;

            while (left > 0)
            {
                int part = Math.Min(left, stack);
                // Each dropped part gets its own clone, so the prefab's template item data is not
                // handed out or altered.
                ItemDrop.ItemData data = drop.m_itemData.Clone();
                data.m_dropPrefab = prefabObject;
                ItemDrop.DropItem(data, part, at + Vector3.up * 1.2f, Quaternion.identity);
                left -= part;
            }

            Plugin.Log.LogInfo(
                "Отступники: житель — " + Safe(prefab) + " ×" + amount +
                " из сундука положено у сундука (житель не принял).");
        }

        /// <summary>
        /// Remembers one outstanding request: the settler to notify, where leftovers go, the send
        /// time for expiry, the peer that must answer and the cap on what is accepted.
        /// </summary>
        private sealed class Pending
        {
            internal Resident Who;
            internal Vector3 At;
            internal float Sent;
            internal long Owner;
            internal int Amount;
            internal string Item = "";
        }

        /// <summary>Запросы, ждущие ответа, по id.</summary>
        private static readonly Dictionary<int, Pending> s_pending =
            new Dictionary<int, Pending>();

        /// <summary>
        /// Next request id; NewId keeps it positive.
        /// </summary>
        private static int s_next = 1;
    }
}
