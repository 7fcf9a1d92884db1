/*
 * Works out how much to order into a storage chest to top up partly filled stacks, and how much of
 * a chest's content to hold back. A separate staged count is kept apart from the player's own
 * share, which is the chest total above that count; Wanted, Orders and Reserved all work from that
 * share. StagedAfterPut, StagedAfterTake and Reconcile keep the staged count within the chest
 * total as items move, and ParseStaged and StagedText store it as text. Shortfall and Affordable
 * size batches from CookGraph.Needs.
 */
namespace Renegades.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    public sealed class CookStack
    {
        public int Stack;

        public string Item = "";

        /// <summary>
        /// A Max of 1 or less marks the stack as unstackable; Wanted and Orders never order for
        /// such stacks.
        /// </summary>
        public int Max = 1;
    }

    public sealed class CookOrder
    {
        /// <summary>
        /// Have is the cell's stack size and Max its capacity when the order was built. Cell
        /// indexes the list passed to Orders, and Want is how much to add to that cell.
        /// </summary>
        public int Have;

        public int Max;

        public int Cell;

        public int Want;

        public string Item = "";
    }

    // Заказ в кладовой: частично заполненные клетки дозаказываются
    // до вместимости клетки.
    public static class CookOrders
    {
        // Значения по умолчанию настройки.
        public const bool DefaultOrders = true;

        public const bool DefaultFromChests = true;

        // Ожидание ответа кладовой на заказ и ожидание занятого сундука.
        public const float ChestReplySeconds = 6f;

        public const float ChestBusySeconds = 30f;

        // Есть ли в сундуке что-то сверх выложенного.
        public static bool Ordered(int total, int staged)
        {
            // Needs at least one item above the staged count.
            return PlayerCount(total, staged) >= 1;
        }

        // Своё игрока — содержимое сундука сверх выложенного.
        public static int PlayerCount(int total, int staged)
        {
            // Negative totals count as 0, and the staged count is clamped to 0..total. For
            // example, total 10 with staged 4 gives 6, with staged 15 gives 0, and with staged -3
            // gives 10.
            return Math.Max(0, total) - Math.Max(0, Math.Min(staged, Math.Max(0, total)));
        }

        // Сколько всего дозаказать, чтобы запас дополнился до целых стопок (кратно вместимости стопки).
        public static int Wanted(int total, int staged, int max)
        {
            // Unstackable items (max ≤ 1) and chests with nothing of the player's own get no
            // order.
            int current = PlayerCount(total, staged);
            if (current < 1 || max <= 1)
            {
                return 0;
            }

            // Rounds the player's own share up to whole stacks, then subtracts the full total. For
            // example, total 30, staged 5 and max 20 give an own share of 25, so 2 stacks: 40 - 30
            // = 10. Total 45 with staged 25 gives 1 stack, 20 - 45, clamped to 0.
            int cells = (current + max - 1) / max;
            return Math.Max(0, cells * max - Math.Max(0, total));
        }

        // Сколько предмета во всех стопках.
        public static int Total(IEnumerable<CookStack> stacks, string item)
        {
            // Matches the item exactly; a null list gives 0, and negative stacks add 0.
            return stacks == null ? 0 : stacks.Where(s => s != null && s.Item == item).Sum(s => Math.Max(0, s.Stack));
        }

        // Заказ по частично заполненным клеткам; Cell — индекс стопки.
        public static List<CookOrder> Orders(IList<CookStack> stacks, Func<string, bool> isProduct, Func<string, bool> isTool, Func<string, int> staged)
        {
            var result = new List<CookOrder>();
            // Without isProduct nothing can qualify, so an empty list is returned.
            if (stacks == null || isProduct == null) return result;
            // Остаток заказа по предмету делится между клетками по порядку.
            var residual = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < stacks.Count; i++)
            {
                var s = stacks[i];
                // Only partial stacks of stackable, non-tool products are topped up; empty, full
                // and unstackable cells are passed over.
                if (s == null || string.IsNullOrEmpty(s.Item) || s.Max <= 1 || s.Stack <= 0 || s.Stack >= s.Max
                    || !isProduct(s.Item) || (isTool != null && isTool(s.Item))) continue;
                int remaining;
                // Wanted is worked out once, at an item's first partial cell, and the rest is
                // carried to later cells. For example, X at 15 and 12 with max 20 and staged 0
                // wants 40 - 27 = 13. The first cell takes 5, leaving 8 for the second.
                if (!residual.TryGetValue(s.Item, out remaining)) remaining = Wanted(Total(stacks, s.Item), staged != null ? staged(s.Item) : 0, s.Max);
                int take = Math.Min(s.Max - s.Stack, remaining);
                // The stored remainder can reach 0 but not below, so later cells of that item get
                // no order.
                residual[s.Item] = remaining - Math.Max(0, take);
                if (take > 0)
                {
                    result.Add(new CookOrder { Item = s.Item, Have = s.Stack, Max = s.Max, Cell = i, Want = take });
                }
            }

            return result;
        }

        // Резерв предмета в сундуке.
        public static int Reserved(IList<CookStack> stacks, string item, Func<string, bool> isProduct, Func<string, bool> isTool, int staged)
        {
            // Tools are held back in full whatever the staged count. Products are held back only
            // when the player has some of their own, and anything else holds back nothing.
            if (stacks == null || string.IsNullOrEmpty(item)) return 0;
            int total = Total(stacks, item);
            if (total <= 0) return 0;
            // Инструмент — не продукция: резервируется весь.
            if (isTool != null && isTool(item)) return total;
            if (isProduct == null || !isProduct(item) || !Ordered(total, staged)) return 0;
            int capacity = 0;
            foreach (var s in stacks)
            {
                // A full stack adds 1 and any other stack adds its count. For example, stacks of
                // 20 and 7 with max 20 give capacity 8, so 8 of 27 are held back.
                if (s != null && s.Item == item && s.Stack > 0) capacity += s.Max > 1 && s.Stack >= s.Max ? 1 : s.Stack;
            }

            return Math.Min(total, capacity);
        }

        // Учёт выложенного: загрузка прибавляет, выдача вычитает, пересчёт приводит к остатку.
        public static int StagedAfterPut(int staged, int totalBefore, int put)
        {
            // The old staged count is first clamped to what the chest held before. For example,
            // staged 5, totalBefore 3 and put 4 give 3 + 4 = 7.
            return Math.Max(0, Math.Min(staged, Math.Max(0, totalBefore))) + Math.Max(0, put);
        }

        public static int StagedAfterTake(int staged, int totalAfter, int taken)
        {
            // Removes the amount taken and clamps to what remains. For example, staged 7, taken 2
            // and totalAfter 4 give min(5, 4) = 4; a negative taken counts as 0.
            return Math.Max(0, Math.Min(staged - Math.Max(0, taken), Math.Max(0, totalAfter)));
        }

        public static int Reconcile(int staged, int seen, int total)
        {
            int value = Math.Max(0, staged);
            // When the total is lower than the last seen value, the staged count drops by the
            // difference. For example, staged 6, seen 10 and total 7 give 3. A rise in the total
            // changes nothing beyond the final clamp.
            if (seen > total)
            {
                value = Math.Max(0, value - (seen - total));
            }

            return Math.Min(value, Math.Max(0, total));
        }

        // Запись счётчиков выложенного — «предмет:число», разделитель «,».
        public static Dictionary<string, int> ParseStaged(string text)
        {
            var map = new Dictionary<string, int>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text))
            {
                return map;
            }

            foreach (var part in text.Split(','))
            {
                // Splits at the last colon, so the item keeps any earlier colons; a part with no
                // colon, or nothing before it, is skipped.
                int sep = part.LastIndexOf(':');
                if (sep <= 0)
                {
                    continue;
                }

                var item = part.Substring(0, sep).Trim();
                int count;
                // Non-integer and non-positive counts are dropped and repeated items are summed,
                // so "Honey:2,Honey:3" gives Honey:5.
                if (item.Length > 0 && int.TryParse(part.Substring(sep + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out count) && count > 0)
                {
                    int prev;
                    map.TryGetValue(item, out prev);
                    map[item] = prev + count;
                }
            }

            return map;
        }

        public static string StagedText(IDictionary<string, int> staged)
        {
            // Drops zero counts and empty keys and sorts keys ordinally, so equal maps give equal
            // text. For example, {b:2, a:1} gives "a:1,b:2".
            return staged == null ? "" : string.Join(",",
                staged.Where(kv => kv.Value > 0 && !string.IsNullOrEmpty(kv.Key)).OrderBy(kv => kv.Key, StringComparer.Ordinal)
                    .Select(kv => kv.Key + ":" + kv.Value.ToString(CultureInfo.InvariantCulture)).ToArray());
        }

        // Дефицит узла на партии сверх того, что уже есть.
        public static Dictionary<string, int> Shortfall(CookProducer p, int batches, Func<string, int> inBeds)
        {
            var shortfall = new Dictionary<string, int>(StringComparer.Ordinal);
            if (p == null || batches <= 0) return shortfall;
            foreach (var kv in CookGraph.Needs(p))
            {
                // Per input this is the per-batch need times batches, minus what inBeds reports,
                // and only positive results are kept. For example, Honey 2 per batch over 3
                // batches with 4 present leaves 2 short.
                int left = kv.Value * batches - Math.Max(0, inBeds != null ? inBeds(kv.Key) : 0);
                if (left > 0) shortfall[kv.Key] = left;
            }

            return shortfall;
        }

        // Сколько партий узла хватает по запасу.
        public static int Affordable(CookProducer p, Func<string, int> stock)
        {
            var need = CookGraph.Needs(p);
            if (need.Count == 0 || stock == null) return 0;
            int batches = int.MaxValue;
            // Integer division per input, taking the smallest result. For example, Honey 2 with
            // stock 7 allows 3 batches, and Raspberry 1 with stock 2 lowers that to 2.
            foreach (var kv in need) batches = Math.Min(batches, Math.Max(0, stock(kv.Key)) / kv.Value);
            return batches != int.MaxValue ? batches : 0;
        }

        // Подробность заказа: «предмет/было/вместимость».
        public static string Detail(string item, int have, int max)
        {
            // For example, Detail("Honey", 3, 20) gives "Honey/3/20", which ParseDetail reads
            // back.
            return item + "/" + have.ToString(CultureInfo.InvariantCulture) + "/" + max.ToString(CultureInfo.InvariantCulture);
        }

        public static bool ParseDetail(string detail, out string item, out int have, out int max)
        {
            item = "";
            have = 0;
            max = 0;
            if (string.IsNullOrEmpty(detail)) return false;
            var parts = detail.Split('/');
            // Anything other than exactly three parts returns false but leaves the whole text in
            // item, so the caller can still show it. When a part is not a number, item is set and
            // the result is false.
            if (parts.Length != 3)
            {
                item = detail;
                return false;
            }

            item = parts[0];
            return int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out have)
                && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out max);
        }
    }
}
