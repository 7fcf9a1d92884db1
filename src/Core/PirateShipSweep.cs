using System;
using System.Collections.Generic;
using System.Globalization;

namespace Renegades.Core
{
    // the fleet sweep that decides each ship's fate.
    public sealed class PirateShipInfo
    {
        public string Key;
        public string Event;
        public bool Smuggler;
    }

    public sealed class PirateShipVerdict
    {
        public string Key;
        public string Event;
        public PirateShipFate Fate;
    }

    public sealed class PirateShipPlan
    {
        // the hull the round tracks, else the lowest key of the round's hulls
        public string Kept;
        // everything the plan removes: other rounds' strays, and this round's copies. anything else is not ours to touch
        public List<PirateShipVerdict> Remove = new List<PirateShipVerdict>();
    }

    public static class PirateShipSweep
    {
        // a smuggler belongs to its own director and is neither a copy nor a stray
        public static bool IsSmuggler(string label, bool smugglerKey)
        {
            // Either the key flag or the label is enough to mark a smuggler.
            return smugglerKey || SmugglerLabels.IsLabel(label);
        }

        // "user:id", numeric. Anything else sorts as a string
        public static int CompareKeys(string a, string b)
        {
            long au, ai, bu, bi;
            // Example: "2:10" sorts before "10:1" by user, and "3:2" before "3:10" by id, where
            // ordinal order would put "10:1" and "3:10" first. If either key fails to parse, both
            // compare ordinally.
            if (Split(a, out au, out ai) && Split(b, out bu, out bi))
            {
                var user = au.CompareTo(bu);
                return user != 0 ? user : ai.CompareTo(bi);
            }
            return string.CompareOrdinal(a, b);
        }

        // the lowest key, or null when there are none
        public static string First(IEnumerable<string> keys)
        {
            string best = null;
            foreach (var key in keys)
            {
                if (key == null) continue;
                // Null keys are skipped, and on a tie the first key seen stays.
                if (best == null || CompareKeys(key, best) < 0) best = key;
            }
            return best;
        }

        // ships of other events are strays; of this event's ships the tracked hull (else the lowest key) stays
        // and the rest are copies. With no eventId every non-smuggler ship is a stray
        public static PirateShipPlan Plan(IList<PirateShipInfo> ships, string eventId, string tracked)
        {
            var plan = new PirateShipPlan();
            var have = !string.IsNullOrEmpty(eventId);

            var ours = new List<PirateShipInfo>();
            foreach (var s in ships)
            {
                // Null ships, ships without an event, and smugglers never enter the plan.
                if (s == null || string.IsNullOrEmpty(s.Event) || IsSmuggler(s.Event, s.Smuggler)) continue;
                if (have && s.Event == eventId) { ours.Add(s); continue; }
                plan.Remove.Add(new PirateShipVerdict { Key = s.Key, Event = s.Event, Fate = PirateShipFate.Orphan });
            }
            // Kept stays null here.
            if (ours.Count == 0) return plan; // nothing carries the number

            string kept = null;
            if (!string.IsNullOrEmpty(tracked))
                foreach (var s in ours) if (s.Key == tracked) { kept = tracked; break; }
            if (kept == null)
            {
                var keys = new List<string>();
                foreach (var s in ours) keys.Add(s.Key);
                kept = First(keys);
            }
            plan.Kept = kept;

            var left = false;
            foreach (var s in ours)
            {
                // Only the first ship with the kept key stays. A second hull with the same key is
                // removed as a copy.
                if (s.Key == kept && !left) { left = true; continue; }
                plan.Remove.Add(new PirateShipVerdict { Key = s.Key, Event = s.Event, Fate = PirateShipFate.Copy });
            }
            return plan;
        }

        private static bool Split(string key, out long user, out long id)
        {
            user = 0; id = 0;
            if (string.IsNullOrEmpty(key)) return false;
            var i = key.IndexOf(':');
            // The user part must be non-empty and both parts must parse as signed longs, so "5" or
            // ":5" fail.
            return i > 0
                && long.TryParse(key.Substring(0, i), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out user)
                && long.TryParse(key.Substring(i + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out id);
        }
    }

    // the fleet sweep's demand for two sightings: a removal goes only when two sweeps in a row
    // kept the same hull and both planned that same removal.
    public sealed class PirateShipConfirm
    {
        private string _kept;
        private bool _has;

        /// <summary>
        /// The first call after creation or Clear returns nothing.
        /// </summary>
        public List<PirateShipVerdict> Confirm(PirateShipPlan plan)
        {
            var done = new List<PirateShipVerdict>();
            // Kept compares ordinally, so two plans that both keep null also match.
            if (_has && string.Equals(_kept, plan.Kept, StringComparison.Ordinal))
                foreach (var v in plan.Remove)
                    if (_candidates.Contains(Id(v))) done.Add(v);

            _has = true;
            _kept = plan.Kept;
            // Candidates are replaced, not merged, so a removal has to appear in two consecutive
            // sweeps. If one sweep plans {A} and the next {A, B}, A goes now and B needs a third
            // sweep.
            _candidates.Clear();
            foreach (var v in plan.Remove) _candidates.Add(Id(v));
            return done;
        }

        public void Clear()
        {
            _has = false;
            _kept = null;
            _candidates.Clear();
        }

        private static string Id(PirateShipVerdict v)
        {
            // Key, fate and event together, so the same key under another event or fate is a
            // different candidate.
            return v.Key + "\n" + ((int)v.Fate).ToString() + "\n" + v.Event;
        }

        private readonly HashSet<string> _candidates = new HashSet<string>(StringComparer.Ordinal);
    }
}
