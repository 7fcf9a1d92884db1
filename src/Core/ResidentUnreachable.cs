/*
 * Remembers targets that could not be reached, each until its own expiry time. Live entries can be
 * merged into the set of taken keys, so planning skips them.
 */
using System;
using System.Collections.Generic;

namespace Renegades.Core
{
    public sealed class ResidentUnreachable
    {
        readonly Dictionary<string, float> _until = new Dictionary<string, float>(StringComparer.Ordinal);

        public int Count { get { return _until.Count; } }

        /// <summary>
        /// Marking again overwrites the expiry instead of extending it.
        /// </summary>
        public bool Mark(string key, float now, float seconds)
        {
            if (string.IsNullOrEmpty(key) || seconds <= 0f) return false;
            _until[key] = now + seconds;
            return true;
        }

        public bool Skipped(string key, float now)
        {
            return key != null && _until.TryGetValue(key, out float until) && until > now;
        }

        /// <summary>
        /// Adds live keys to the set and counts only the ones that were not already there. Expired
        /// entries are gathered first and removed after the loop, because a dictionary cannot be
        /// changed while it is being enumerated.
        /// </summary>
        public int AddTo(ISet<string> taken, float now)
        {
            if (_until.Count == 0) return 0;
            var expired = new List<string>();
            int added = 0;
            foreach (var kv in _until)
            {
                if (kv.Value <= now) { expired.Add(kv.Key); continue; }
                if (taken != null && taken.Add(kv.Key)) added++;
            }
            foreach (string k in expired) _until.Remove(k);
            return added;
        }

        public void Clear() { _until.Clear(); }
    }
}
