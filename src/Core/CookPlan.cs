/*
 * Plans how to cook a number of units of one item through a graph that maps each item to its
 * producers. Plan clamps the depth and calls the recursive Produce. Produce tries every producer
 * against its own copy of a Ledger, covering each need from stock, then from leftovers of earlier
 * batches, then from pending amounts, and only then by recursing into that need's own producers.
 * Better keeps the best attempt. PlanOrder calls Plan with halving amounts until a plan is
 * complete. CookTakeSplit holds the separate result of splitting ingredients between beds and
 * chests.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    // The plan for cooking some units of one item: the steps in order, and what is missing.
    public sealed class CookPlan
    {
        public string Item = "";
        public int Units;
        public List<CookStepPlan> Steps = new List<CookStepPlan>();
        /// <summary>
        /// Item name to the units no source or sub-recipe could cover, summed over every step that
        /// needed it.
        /// </summary>
        public Dictionary<string, int> Missing = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Station of the first producer rejected by the station check, set only when an item had
        /// no producer that passed.
        /// </summary>
        public string NoStation = "";
        // Some input is still on its way.
        public bool Waits;

        /// <summary>
        /// Needs at least one step, so the empty plan Plan returns for a null graph, an unknown
        /// item or non-positive units never counts as complete.
        /// </summary>
        public bool Complete { get { return Steps.Count > 0 && Missing.Count == 0 && NoStation.Length == 0; } }
        public int MissingTotal { get { return Missing.Values.Sum(); } }
        /// <summary>
        /// FromStock is true only when a step's needs all came from stock. Sub-steps are listed
        /// before the step that uses them, so this is the earliest step that can be cooked now, or
        /// null when there is none.
        /// </summary>
        public CookStepPlan Next { get { return Steps.FirstOrDefault(s => s.FromStock); } }

        public string FirstMissing
        {
            get
            {
                if (Missing.Count == 0) return "";
                // Ordinal order makes the pick independent of culture and dictionary order;
                // uppercase sorts before lowercase, so "Bread" comes before "apple".
                return Missing.Keys.OrderBy(k => k, StringComparer.Ordinal).First();
            }
        }
    }

    // Plans a cook through the recipe graph: stock first, then leftovers of earlier steps,
    // then what is pending, and only then the intermediate recipes, down to a set depth.
    public static class CookPlanner
    {
        /// <summary>
        /// Plan clamps any requested depth into MinDepth..MaxDepth.
        /// </summary>
        public const int DefaultDepth = 3;
        public const int MinDepth = 1;
        public const int MaxDepth = 5;

        public static CookPlan Plan(IDictionary<string, List<CookProducer>> graph, string item, int units,
            Func<string, int> stock, Func<string, int> pending, Func<CookProducer, bool> station, int depth)
        {
            var plan = new CookPlan { Item = item ?? "", Units = units };
            // Returns a plan with no steps, which is therefore not Complete.
            if (graph == null || string.IsNullOrEmpty(item) || units <= 0 || !graph.ContainsKey(item)) return plan;
            var ledger = new Ledger { Stock = stock, Pending = pending };
            // A null station check lets every producer through. A depth of 0 becomes 1 and 9
            // becomes 5. The path set starts empty for the cycle check in Produce.
            var result = Produce(graph, item, units, ledger, station ?? (p => true),
                Math.Max(MinDepth, Math.Min(MaxDepth, depth)), new HashSet<string>(StringComparer.Ordinal));
            plan.Steps = result.Steps;
            plan.Missing = result.Missing;
            plan.NoStation = result.NoStation;
            plan.Waits = result.Waits;
            return plan;
        }

        // The largest order, halving down from `want`, that plans completely; otherwise the
        // last attempt.
        public static CookPlan PlanOrder(IDictionary<string, List<CookProducer>> graph, string item, int want,
            Func<string, int> stock, Func<string, int> pending, Func<CookProducer, bool> station, int depth)
        {
            CookPlan last = null;
            // The amounts tried for want 10 are 10, 5, 2, 1; for want 3 they are 3, 1. After n
            // reaches 1 the step sets it to 0 and the loop ends. A want of 0 or less runs no
            // attempt.
            for (int n = Math.Max(0, want); n >= 1; n = n == 1 ? 0 : Math.Max(1, n / 2))
            {
                last = Plan(graph, item, n, stock, pending, station, depth);
                if (last.Complete) return last;
            }
            // Without any attempt, the result is an empty plan with Units 0.
            return last ?? new CookPlan { Item = item ?? "" };
        }

        private static Result Produce(IDictionary<string, List<CookProducer>> graph, string item, int units,
            Ledger ledger, Func<CookProducer, bool> station, int depth, HashSet<string> path)
        {
            Result best = null;
            string noStation = null;
            List<CookProducer> producers;
            // producers stays null when the item has no graph entry; the loop below then runs over
            // an empty list.
            graph.TryGetValue(item, out producers);
            // The item stays on the path while its producers are tried, so a need that leads back
            // to it is marked missing instead of recursing forever. It is removed afterwards so
            // sibling needs may still produce it.
            path.Add(item);
            foreach (var p in producers ?? new List<CookProducer>())
            {
                if (!station(p))
                {
                    // Only the first rejected station is kept, and it is reported only when no
                    // producer passes.
                    noStation = noStation ?? p.Station;
                    continue;
                }
                // Each producer starts from a clone, so what one failed attempt takes never
                // reduces what the next attempt sees.
                var r = new Result { L = ledger.Clone() };
                // Rounds up: 5 units from a producer making 2 per batch gives 3 batches. The 1
                // surplus unit is stored as extra below.
                int batches = (units + p.Amount - 1) / p.Amount;
                bool fromStock = true;
                foreach (var need in CookGraph.Needs(p))
                {
                    // Per-batch need times batches: a need of 2 over 3 batches asks for 6.
                    int left = need.Value * batches;
                    left -= r.L.TakeStock(need.Key, left);
                    if (left > 0)
                    {
                        // Extra holds surplus output of steps already planned in this attempt.
                        // Using it makes this step depend on them, so it no longer counts as from
                        // stock.
                        int extra = r.L.TakeExtra(need.Key, left);
                        if (extra > 0) { fromStock = false; left -= extra; }
                    }
                    if (left > 0)
                    {
                        // Pending amounts count as covered but mark the plan as waiting.
                        int waiting = r.L.TakePending(need.Key, left);
                        if (waiting > 0) { fromStock = false; r.Waits = true; left -= waiting; }
                    }
                    if (left <= 0) continue;
                    fromStock = false;
                    // Recurses only while depth remains, when the need is not already being
                    // produced higher up, and when it has producers; otherwise the shortfall is
                    // recorded as missing.
                    if (depth > 1 && !path.Contains(need.Key) && graph.ContainsKey(need.Key))
                    {
                        // The sub-plan starts from this attempt's ledger, so it sees what earlier
                        // needs already took.
                        var sub = Produce(graph, need.Key, left, r.L, station, depth - 1, path);
                        r.Steps.AddRange(sub.Steps);
                        foreach (var m in sub.Missing)
                        {
                            int have;
                            r.Missing.TryGetValue(m.Key, out have);
                            r.Missing[m.Key] = have + m.Value;
                        }
                        // Keeps the first station name found, matching how Produce reports its
                        // own.
                        if (r.NoStation.Length == 0) r.NoStation = sub.NoStation;
                        r.Waits |= sub.Waits;
                        // Adopting the sub-plan's ledger makes its takes and surplus visible to
                        // the remaining needs and to later siblings.
                        r.L = sub.L;
                    }
                    else
                    {
                        int have;
                        r.Missing.TryGetValue(need.Key, out have);
                        r.Missing[need.Key] = have + left;
                    }
                }
                // Surplus of the rounded-up batches, e.g. 3 batches of 2 for 5 units leaves 1,
                // goes to Extra for later steps.
                r.L.AddExtra(item, batches * p.Amount - units);
                // Added after its sub-steps, so Steps stays in cooking order.
                r.Steps.Add(new CookStepPlan { Producer = p, Batches = batches, FromStock = fromStock });
                if (best == null || Better(r, best)) best = r;
            }
            path.Remove(item);
            if (best != null) return best;
            // Uses the caller's ledger unchanged, because nothing was taken.
            var none = new Result { L = ledger };
            // Reports a missing station rather than a missing item when producers existed but none
            // passed the check; with no producers at all, the whole amount is missing.
            if (noStation != null) none.NoStation = noStation;
            else none.Missing[item] = units;
            return none;
        }

        // Complete beats incomplete, then fewer steps, then less missing.
        private static bool Better(Result a, Result b)
        {
            // A complete attempt wins outright. Among equals, 2 steps beat 3, and then missing 4
            // beats missing 6. On a full tie the earlier producer stays.
            if (a.Incomplete != b.Incomplete) return !a.Incomplete;
            if (a.Steps.Count != b.Steps.Count) return a.Steps.Count < b.Steps.Count;
            return a.MissingTotal < b.MissingTotal;
        }

        // What one plan has used so far of stock, pending and leftover output.
        private sealed class Ledger
        {
            /// <summary>
            /// Shared by all clones. Stock and pending are read live and offset by what this plan
            /// has already used.
            /// </summary>
            internal Func<string, int> Stock;
            internal Func<string, int> Pending;
            internal Dictionary<string, int> UsedStock = new Dictionary<string, int>(StringComparer.Ordinal);
            internal Dictionary<string, int> UsedPending = new Dictionary<string, int>(StringComparer.Ordinal);
            /// <summary>
            /// Remaining surplus per item, counted down as it is taken rather than tracked as used.
            /// </summary>
            internal Dictionary<string, int> Extra = new Dictionary<string, int>(StringComparer.Ordinal);

            /// <summary>
            /// The delegates are shared while the dictionaries are copied, so takes on the clone
            /// leave the original as it was.
            /// </summary>
            internal Ledger Clone()
            {
                return new Ledger
                {
                    Stock = Stock,
                    Pending = Pending,
                    UsedStock = new Dictionary<string, int>(UsedStock, StringComparer.Ordinal),
                    UsedPending = new Dictionary<string, int>(UsedPending, StringComparer.Ordinal),
                    Extra = new Dictionary<string, int>(Extra, StringComparer.Ordinal),
                };
            }

            /// <summary>
            /// Takes at most what is left after earlier takes, never negative. With stock 10, 7
            /// already used and a request of 5, it takes 3 and records 10 used.
            /// </summary>
            private static int Take(Dictionary<string, int> used, int have, string item, int n)
            {
                int already;
                used.TryGetValue(item, out already);
                int take = Math.Min(Math.Max(0, have - already), Math.Max(0, n));
                if (take > 0) used[item] = already + take;
                return take;
            }

            internal int TakeStock(string item, int n)
            {
                // A null Stock delegate means nothing in stock.
                return Take(UsedStock, Stock != null ? Stock(item) : 0, item, n);
            }

            internal int TakePending(string item, int n)
            {
                return Take(UsedPending, Pending != null ? Pending(item) : 0, item, n);
            }

            internal int TakeExtra(string item, int n)
            {
                int have;
                Extra.TryGetValue(item, out have);
                // A negative request takes nothing.
                int take = Math.Min(have, Math.Max(0, n));
                if (take > 0) Extra[item] = have - take;
                return take;
            }

            internal void AddExtra(string item, int n)
            {
                // Zero or negative surplus, as when batches match units exactly, adds nothing.
                if (n <= 0) return;
                int have;
                Extra.TryGetValue(item, out have);
                Extra[item] = have + n;
            }
        }

        /// <summary>
        /// The outcome of one attempt; L is the ledger as it stands after that attempt's takes.
        /// </summary>
        private sealed class Result
        {
            internal Ledger L;
            internal bool Waits;
            internal List<CookStepPlan> Steps = new List<CookStepPlan>();
            internal Dictionary<string, int> Missing = new Dictionary<string, int>(StringComparer.Ordinal);
            internal string NoStation = "";
            /// <summary>
            /// Complete when nothing is missing and every station was found, whether or not it
            /// waits on pending input.
            /// </summary>
            internal bool Incomplete { get { return Missing.Count > 0 || NoStation.Length > 0; } }
            internal int MissingTotal { get { return Missing.Values.Sum(); } }
        }
    }

    // A withdrawal of one item from one chest.
    public sealed class CookChestTake
    {
        /// <summary>
        /// The Id of the CookChest the withdrawal comes from.
        /// </summary>
        public int Chest;
        public int Amount;
        public string Item = "";
    }

    // The round's ingredients split between beds and chests, each chest withdrawal at most
    // one stack.
    public sealed class CookTakeSplit
    {
        // Beds first; what they cannot supply is looked for in the chests, nearest first.
        // What neither holds is missing.
        public Dictionary<string, int> FromBeds = new Dictionary<string, int>(StringComparer.Ordinal);
        public List<CookChestTake> FromChests = new List<CookChestTake>();
        public Dictionary<string, int> Missing = new Dictionary<string, int>(StringComparer.Ordinal);
        public bool Complete { get { return Missing.Count == 0; } }

        /// <summary>
        /// Sums withdrawals per item, e.g. takes of 20 and 5 of one item give 25.
        /// </summary>
        public Dictionary<string, int> ChestTotals()
        {
            var totals = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var t in FromChests)
            {
                int have;
                totals.TryGetValue(t.Item, out have);
                totals[t.Item] = have + t.Amount;
            }
            return totals;
        }
    }
}
