/*
 * Turns scene object names into effect names and limits how often effect events are logged:
 * FirstDetach reports each name only once, and WarningDue allows at most one warning per
 * WarnSeconds.
 */
using System;
using System.Collections.Generic;

namespace Renegades.Core
{
    public sealed class NetEffectNotes
    {
        public const double WarnSeconds = 60.0;

        public static string EffectName(string objectName)
        {
            if (string.IsNullOrEmpty(objectName)) { return ""; }
            var open = objectName.IndexOf('(');
            // For example, "Sword(Clone)" gives "Sword". A '(' at position 0 keeps the whole name.
            return (open > 0 ? objectName.Substring(0, open) : objectName).Trim();
        }

        // Первое отделение эффекта — один раз на имя
        private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);
        public bool FirstDetach(string effectName) { return _seen.Add(effectName ?? ""); }

        // Раз в минуту в логе достаточно
        private bool _warned;
        private double _lastWarning;
        public bool WarningDue(double now)
        {
            // If the clock goes backwards, the warning is let through and the one-minute window
            // starts again.
            if (_warned && now >= _lastWarning && now - _lastWarning < WarnSeconds) { return false; }
            _warned = true;
            _lastWarning = now;
            return true;
        }
    }
}
