/*
 * Classifies kitchen outcomes and builds the kitchen's producer graph. CookHold decides which
 * CookOutcome values count as waits worth holding for, maps outcomes to wait-counter codes and
 * display text, and says whether a step belongs to another specialty. CookGraph drops producers
 * that cannot run and indexes the rest by output item in Id order. It also totals each producer's
 * per-batch inputs and turns station keys into short readable names.
 */
namespace Renegades.Core
{
    using System;
    using System.Linq;

    // Что считать удержанием этапа кухни.
    //
    // Удержание — этап, который стоит ждать:
    //   StationSkip — станция пропущена;
    //   StationBusy — станция занята другим жителем;
    //   ChestWait   — ингредиент в занятом сундуке;
    //   StepWait    — шаг рецепта ещё не начался;
    //   SourceWait  — для станции нечего взять сейчас.
    public static class CookHold
    {
        /// <summary>
        /// Missing, NoStation and NoSlot are not holds, so those outcomes are not waited on. Keep
        /// this list in step with Code, which gives each hold a non-empty counter code.
        /// </summary>
        public static bool Holds(CookOutcome o)
        {
            return o == CookOutcome.StationSkip || o == CookOutcome.StationBusy
                || o == CookOutcome.ChestWait || o == CookOutcome.StepWait
                || o == CookOutcome.SourceWait;
        }

        /// <summary>
        /// True for any step other than Idle, TakeDone or Guard whose owner, as given by
        /// ResidentSpecialties.Owner, is not Cook.
        /// </summary>
        public static bool Skips(KitchenStep step)
        {
            return step != KitchenStep.Idle && step != KitchenStep.TakeDone && step != KitchenStep.Guard
                && ResidentSpecialties.Owner(step) != ResidentSpecialty.Cook;
        }

        // Код счётчика ожиданий по исходу разбора.
        // Пустая строка — попытка состоялась или её нечем объяснить.
        public static string Code(CookOutcome o)
        {
            // ChestWait, StepWait and SourceWait share the "chestwait" counter, so the counters
            // cannot tell them apart; Text still can.
            switch (o)
            {
                case CookOutcome.StationSkip:
                    return "stationskip";
                case CookOutcome.StationBusy:
                    return "stationbusy";
                case CookOutcome.ChestWait:
                case CookOutcome.StepWait:
                case CookOutcome.SourceWait:
                    return "chestwait";
                default:
                    return "";
            }
        }

        // Текст исхода для свода ожиданий.
        public static string Text(CookOutcome o)
        {
            // The default branch catches every remaining outcome, including any added later, and
            // shows it as switched off.
            switch (o)
            {
                case CookOutcome.Started: return "начат";
                case CookOutcome.Pending: return "уже готовится";
                case CookOutcome.NoStation: return "нет станции";
                case CookOutcome.StationSkip: return "станция пропущена (не дошёл недавно)";
                case CookOutcome.StationBusy: return "станция занята другим жителем";
                case CookOutcome.Missing: return "не хватает ингредиента";
                case CookOutcome.ChestWait: return "ингредиент в занятом сундуке";
                case CookOutcome.StepWait: return "шаг рецепта не начался";
                case CookOutcome.SourceWait: return "нечего взять для станции сейчас";
                case CookOutcome.NoSlot: return "нет свободной станции";
                default: return "выключено";
            }
        }
    }

    // Граф кухни: какой узел производит предмет.
    public static class CookGraph
    {
        // Станции рецептов — Cauldron, Preptable, MeadCauldron.
        public static readonly string[] RecipeStations = new[] { "$piece_cauldron", "$piece_preptable", "$piece_meadcauldron" };

        /// <summary>
        /// Compared case-insensitively, but only with the "$" forms in RecipeStations.
        /// "piece_cauldron" without "$" is therefore not a recipe station here, although
        /// StationName accepts both forms.
        /// </summary>
        public static bool RecipeStation(string name)
        {
            return !string.IsNullOrEmpty(name) && RecipeStations.Any(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase));
        }

        // Еда из пира и приманка — не продукция обычной станции.
        public static bool Excluded(string item)
        {
            // The ordinal prefix check means "feastX" in lower case is not excluded. Null or empty
            // counts as excluded, which keeps Usable from accepting nameless outputs.
            return string.IsNullOrEmpty(item) || item.StartsWith("Feast", StringComparison.Ordinal)
                || item.StartsWith("FishingBait", StringComparison.Ordinal);
        }

        // Узел участвует в графе, только если может сработать: станция и входы.
        public static bool Usable(CookProducer p)
        {
            // Single-kind producers qualify only on a recipe station. Every input must be named,
            // have a positive amount and differ from the output. For example, a producer of Honey
            // that lists Honey as an input is dropped.
            return p != null && p.Enabled && !p.OnlyOneIngredient && !Excluded(p.Item) && p.Amount > 0
                && !string.IsNullOrEmpty(p.Station) && (p.Kind != CookKind.Single || RecipeStation(p.Station))
                && p.Inputs != null && p.Inputs.Count > 0 && p.Inputs.All(i => i != null
                    && !string.IsNullOrEmpty(i.Item) && i.Amount > 0 && i.Item != p.Item);
        }

        // Выход предмета: предмет → узлы по порядку Id.
        public static System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<CookProducer>> Build(
            System.Collections.Generic.IEnumerable<CookProducer> producers)
        {
            // Keys are compared ordinally; null input gives an empty map.
            var outputs = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<CookProducer>>(StringComparer.Ordinal);
            if (producers == null) return outputs;
            // Ordering by Id makes each list start with the lowest-Id producer of that item;
            // OrderBy is stable, so equal Ids keep their input order.
            foreach (var p in producers.Where(Usable).OrderBy(p => p.Id))
            {
                System.Collections.Generic.List<CookProducer> list;
                if (!outputs.TryGetValue(p.Item, out list)) outputs[p.Item] = list = new System.Collections.Generic.List<CookProducer>();
                list.Add(p);
            }
            return outputs;
        }

        // Сколько чего нужно узлу на одну партию (суммируя повторы).
        public static System.Collections.Generic.Dictionary<string, int> Needs(CookProducer p)
        {
            // Does not call Usable, so callers should pass producers that already passed it.
            var need = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            if (p == null || p.Inputs == null) return need;
            foreach (var input in p.Inputs)
            {
                // Null, unnamed or non-positive inputs are skipped, and repeats are summed. For
                // example, Honey 1 and Honey 2 give Honey:3.
                if (input == null || string.IsNullOrEmpty(input.Item) || input.Amount <= 0) continue;
                int value; need.TryGetValue(input.Item, out value);
                need[input.Item] = value + input.Amount;
            }
            return need;
        }

        // Станция кратко, как её видит хозяин.
        public static string StationName(string key)
        {
            // Null becomes "", which the default branch returns as "". The cooking station, oven
            // and fermenter keys match only without "$". Unknown keys just lose their leading "$".
            switch ((key ?? "").ToLowerInvariant())
            {
                case "$piece_cauldron": case "piece_cauldron": return "котёл";
                case "piece_preptable": case "$piece_preptable": return "разделочный стол";
                case "$piece_meadcauldron": case "piece_meadcauldron": return "котёл для медовух";
                case "piece_cookingstation": return "стойка для готовки";
                case "piece_cookingstation_iron": return "железная стойка для готовки";
                case "piece_oven": return "каменная печь";
                case "fermenter": return "ферментёр";
                default: return string.IsNullOrEmpty(key) ? "" : key.TrimStart('$');
            }
        }
    }
}
