/*
 * Turns a resident's work state into a short status line for the keeper. It packs a code and an
 * optional detail into one wire string and unpacks it again. It maps each code to readable Russian
 * text, naming items by their display names. ResidentStatusGate holds that line back until it has
 * changed and enough time has passed. MissingSeeds and MissingFuel work out which item is lacking,
 * so it can go into the detail.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Renegades.Core
{
    // The keeper's one readable line about what his people are doing.
    //
    // Wire form is "code" or "code|detail" and nothing else: the detail loses the separator and
    // angle brackets so the text stays plain.
    public static class ResidentStatus
    {
        public const char Separator = '|';

        // How often the line may be rewritten, and how long a note is held.
        public const float WriteGapSeconds = 2f;
        public const float NoteSeconds = 60f;

        public const int MaxDetail = 40;

        /// <summary>
        /// An empty code always encodes to "" whatever the detail is, and Decode reads that back as
        /// false.
        /// </summary>
        public static string Encode(string code, string detail)
        {
            if (string.IsNullOrEmpty(code)) return "";
            if ((detail ?? "").Length == 0) return code;
            // Cleaning happens before the length cut, so MaxDetail counts the characters that are
            // actually sent.
            var t = detail!.Replace(Separator, ' ').Replace("<", "").Replace(">", "");
            if (t.Length > MaxDetail) t = t.Substring(0, MaxDetail);
            return code + Separator + t;
        }

        public static bool Decode(string? text, out string code, out string detail)
        {
            code = "";
            detail = "";
            if (string.IsNullOrEmpty(text)) return false;
            // The split is at the first separator only. Text made by Encode has no separator in
            // its detail, but other text may keep further separators inside the detail.
            int i = text.IndexOf(Separator);
            if (i < 0) code = text.Trim();
            else
            {
                code = text.Substring(0, i).Trim();
                detail = text.Substring(i + 1).Trim();
            }
            // A line such as "|wood" has an empty code, so it decodes to false even though it has
            // a detail.
            return code.Length > 0;
        }

        // An item's display name to the player, from its prefab. Falls back to the
        // prefab itself.
        public static string Item(string? prefab, Func<string, string?>? name)
        {
            if (string.IsNullOrEmpty(prefab)) return "";
            // Wood is called by the plain word for firewood.
            if (prefab == "Wood") return "дрова";
            var n = name != null ? name(prefab!) : null;
            // A display name from the lookup is trimmed and lowercased so it fits mid-sentence. If
            // the lookup is missing or returns blank, the raw prefab is returned unchanged.
            return string.IsNullOrWhiteSpace(n) ? prefab! : n!.Trim().ToLowerInvariant();
        }

        // The readable line for a status code; an unknown code reads as nothing.
        public static string Describe(string? code, string? detail, Func<string, string?>? name)
        {
            // The detail is always read as an item prefab here, even for "skip", where it holds
            // minutes. The "skip" case reads the raw detail through Minutes instead.
            string what = ResidentStatus.Item(detail, name);
            switch (code)
            {
                case "rest": return "отдыхает";
                case "off": return "работа жителей выключена";
                case "nobed": return "не видит своей лежанки";
                case "noward": return "нет оберега хозяина у лежанки — не работает";
                case "nofuel":
                    // Either no item or wood gives the plain wood wording; any other fuel is
                    // named.
                    return what.Length == 0 || what == "дрова" ? "нет дров в лежанке" : "нет топлива в лежанке: " + what;
                case "skip":
                    return "не может дойти — пропускает" + (Minutes(detail, out var m) ? " (" + m + " мин)" : "");
                case "bedfull": return "лежанка полна — сложил у неё";
                case "nofuelw":
                    return what.Length == 0 || what == "дрова" ? "нет дров в лежанках оберега" : "нет топлива в лежанках оберега: " + what;
                case "bedsfull": return "все лежанки оберега полны — сложил у лежанки";
                case "tobed": return what.Length == 0 ? "идёт к лежанке" : "идёт к лежанке за: " + what;
                case "fire": return what.Length == 0 || what == "дрова" ? "таскает дрова к очагу" : "несёт к огню: " + what;
                case "feed": return "подкладывает в огонь";
                case "back": return what.Length == 0 ? "относит ношу в лежанку" : "относит в лежанку: " + what;
                case "harvest": return "собирает урожай";
                case "harvest0": return "собирает урожай без пересадки — семян нет" + (what.Length > 0 ? " (" + what + ")" : "");
                case "hives": return "собирает мёд и сок";
                case "load": return what.Length == 0 ? "заправляет станции" : "заправляет станции: " + what;
                case "collect": return "снимает готовое";
                case "watch": return "следит за готовкой";
                case "repair": return "чинит постройки";
                case "patrol": return "на обходе";
                case "guard": return "охраняет";
                case "fight": return "в бою";
                case "seedwait": return "ждёт семян" + (what.Length > 0 ? " (" + what + ")" : "") + " — грядку не трогает";
                case "gather": return what.Length == 0 ? "подбирает собранное с земли" : "подбирает с земли: " + what;
                case "dropsleft": return "лежанки полны — собранное осталось на земле";
                default: return "";
            }
        }

        // A note replaces the directive line while the directive is "rest" or "patrol";
        // every other directive line keeps its place.
        public static string Pick(string? job, string? note)
            => !string.IsNullOrEmpty(note) && (job == "rest" || job == "patrol") ? note! : job!;

        // A detail that is not a positive number gives no minutes.
        static bool Minutes(string? detail, out string text)
        {
            text = "";
            // Text that does not parse, zero and negative values all give false, so "skip" then
            // shows no time in brackets.
            if (!float.TryParse(detail, NumberStyles.Float, CultureInfo.InvariantCulture, out float m) || m <= 0f) return false;
            // One decimal place, with a comma as the decimal mark, so "1.5" becomes "1,5".
            text = m.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',');
            return true;
        }

        // Seconds as minutes for the detail; nothing when there is no time.
        public static string MinutesDetail(float seconds)
            => seconds > 0f ? (seconds / 60f).ToString("0.#", CultureInfo.InvariantCulture) : "";

        // The seed a harvest trip lacks when it should replant a grown crop; null when
        // nothing is missing.
        public static string? MissingSeeds(CropTable table, HarvestTrip? trip, bool replant)
        {
            // Seeds only count as missing when the trip should replant and takes no seed at all.
            if (!replant || table == null || trip == null || trip.SeedTake > 0) return null;
            // A crop with no sapling cannot be replanted, so it never lacks seeds.
            if (!table.Grown.TryGetValue(trip.Prefab ?? "", out var grown) || grown.Sapling.Length == 0) return null;
            if (ResidentFarm.Classify(table, trip.Prefab, true, 0L) != CropKind.Grown) return null;
            return grown.SeedItem;
        }

        // The fuel of the nearest fire in the ward and within reach of the bed that needs
        // refuelling while the stock holds none of it; null when nothing is owed.
        public static string? MissingFuel(System.Collections.Generic.IEnumerable<FireInfo>? fires,
            float bedX, float bedZ, float workRadius, float refuelBelow,
            System.Func<string, int>? stock)
        {
            if (fires == null || stock == null) return null;
            // Distances are compared squared, so no square root is needed.
            float r2 = workRadius * workRadius;
            // A fire qualifies only if it is in the ward, has a fuel item, lies within the work
            // radius, needs refuelling and has none of its fuel in stock. The nearest one wins,
            // and ties go to the lower Id.
            var fire = fires
                .Where(f => f != null && f.InWard && !string.IsNullOrEmpty(f.FuelItem)
                    && Dist2(f.X, f.Z, bedX, bedZ) <= r2
                    && ResidentRules.NeedsRefuel(f.Fuel, f.MaxFuel, refuelBelow)
                    && !(stock(f.FuelItem!) > 0))
                .OrderBy(f => Dist2(f.X, f.Z, bedX, bedZ)).ThenBy(f => f.Id)
                .FirstOrDefault();
            return fire?.FuelItem;
        }

        static float Dist2(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx, dz = az - bz;
            return dx * dx + dz * dz;
        }
    }

    // Whether a status line is worth writing now: it differs from the last written one
    // and `gap` has passed since that write.
    public sealed class ResidentStatusGate
    {
        // null means nothing has been written yet.
        public string? Written { get; private set; }

        // Last moment a line was written, in the caller's clock: -∞ until anything has
        // been written.
        public float WrittenAt { get; private set; } = float.NegativeInfinity;

        /// <summary>
        /// The first line is always due because WrittenAt starts at negative infinity, and a null
        /// value is never due. For example, after "rest" is written at 10 with a gap of 2, "feed"
        /// is held back at 11 and due at 12, while "rest" stays not due for as long as it is
        /// unchanged.
        /// </summary>
        public bool Due(string? value, float now, float gap)
            => value != null && value != Written && now - WrittenAt >= gap;

        /// <summary>
        /// The caller has to call this after each write, or the same line keeps coming back as due.
        /// </summary>
        public void Wrote(string value, float now) { Written = value; WrittenAt = now; }

        // Forgets what was written, so the next line goes out.
        public void Reset() { Written = null; WrittenAt = float.NegativeInfinity; }
    }
}
