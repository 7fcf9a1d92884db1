/*
 * Decides each tick which pirate crew members need their ownership handed over or should be
 * removed, working only from a snapshot the caller builds; the caller applies the returned
 * actions. PirateCrewWatch keeps per-member timers keyed by PirateWatchMember.Key, and they stay
 * valid only while the same ship key and owner remain client-driven; any change wipes them. Tick
 * must be called repeatedly with a rising now. A member missing from a snapshot loses its timers,
 * and a setting of 0 turns off handovers or removal.
 */
using System;
using System.Collections.Generic;

namespace Renegades.Core
{
    // Сторож команды корабля. Этот код не трогает ZDO: он смотрит на сводку и только решает,
    // что сделать; сами действия — в другом коде.
    public sealed class PirateWatchSettings
    {
        public const float FarFactor = 2f;
        public float HandoverSeconds = 5f;    // участник не у клиента — передача не чаще раза в N с; 0 выключает
        public float LostSeconds = 20f;       // после первой передачи или вдали от корабля столько с — участник убирается; 0 выключает
        /// <summary>
        /// A value of 0 or less turns the far check off.
        /// </summary>
        public float FarDistance = 30f;       // дальше от корабля — «не в зоне»
    }

    // Один участник команды в сводке: кто его ведёт (2 — клиент), расстояние от своего корабля
    // и есть ли ему место в зоне.
    public sealed class PirateWatchMember
    {
        /// <summary>
        /// Only kind 2 counts as driven by a client; any other value starts the bad timer.
        /// </summary>
        public int OwnerKind;
        public float Distance;
        /// <summary>
        /// False restarts the removal countdowns and blocks removal for that tick.
        /// </summary>
        public bool SeatInArea = true;
        /// <summary>
        /// Empty keys are skipped, and for a duplicate key only the first entry in a tick counts.
        /// </summary>
        public string Key = "";        // стабильный ключ между тиками
    }

    // Что должен сделать мир.
    public sealed class PirateWatchAction
    {
        public PirateWatchKind Kind;
        public string Key = "";
        /// <summary>
        /// Seconds since the member left a client, or since it went far for a far removal.
        /// </summary>
        public float Waited;
        public int Handovers;
        public string Why = "";
    }

    // Сторож команды корабля: одна проверка на участника за Tick, время считается по now.
    public sealed class PirateCrewWatch
    {
        private readonly Dictionary<string, Track> _tracks = new Dictionary<string, Track>();
        /// <summary>
        /// The ship key and owner for the current session; _since is its start time, or -1 when not
        /// active.
        /// </summary>
        private string _ship = "";
        private long _owner;
        private double _since = -1;

        public int HandoversTotal { get; private set; }
        public int RemovedTotal { get; private set; }
        public string LastReset { get; private set; } = "";
        public double Since { get { return _since; } }
        public bool Active { get { return _since >= 0; } }
        /// <summary>
        /// Members currently not driven by a client.
        /// </summary>
        public int Waiting
        {
            get
            {
                int n = 0;
                foreach (var t in _tracks.Values)
                    if (t.BadSince >= 0) n++;
                return n;
            }
        }

        public void Reset(string why)
        {
            // LastReset changes only when there was something to clear, so repeated resets while
            // the ship is off client keep the first reason; counters are untouched.
            if (_since >= 0 || _tracks.Count > 0)
                LastReset = why ?? "";
            _tracks.Clear();
            _ship = "";
            _owner = 0;
            _since = -1;
        }

        // Сброс всего отсчёта: корабль не у клиента, сменился ZDO корабля или его владелец.
        // Участник, которого нет в сводке, теряет свой отсчёт.
        public List<PirateWatchAction> Tick(double now, string shipKey, long shipOwner, bool clientDriven,
                                            IList<PirateWatchMember> crew, PirateWatchSettings s)
        {
            var actions = new List<PirateWatchAction>();

            if (!clientDriven || string.IsNullOrEmpty(shipKey) || shipOwner == 0)
            {
                Reset("корабль не у клиента");
                return actions;
            }

            if (_since < 0 || shipKey != _ship || shipOwner != _owner)
            {
                // On a first start why is empty, and since nothing is tracked yet LastReset keeps
                // its old value.
                var why = _since < 0 ? "" : (shipKey != _ship ? "новый ZDO корабля" : "сменился владелец корабля");
                Reset(why);
                _ship = shipKey;
                _owner = shipOwner;
                _since = now;
            }

            // Time since the session began; it delays both handovers and far removals right after
            // a reset.
            double elapsed = now - _since;
            var seen = new HashSet<string>();
            foreach (var m in crew)
            {
                if (m == null || string.IsNullOrEmpty(m.Key) || !seen.Add(m.Key)) continue;

                Track t;
                if (!_tracks.TryGetValue(m.Key, out t))
                    _tracks[m.Key] = t = new Track();

                bool bad = m.OwnerKind != 2;
                bool far = s.FarDistance > 0 && m.Distance > s.FarDistance;

                if (bad)
                {
                    if (t.BadSince < 0) t.BadSince = now;
                }
                else
                {
                    // Back on a client clears the handover history as well as the bad timer.
                    t.BadSince = -1;
                    t.FirstHandover = -1;
                    t.LastHandover = -1;
                }
                if (far)
                {
                    if (t.FarSince < 0) t.FarSince = now;
                }
                else
                {
                    t.FarSince = -1;
                }

                // нет места в зоне — отсчёт уборки заново
                if (!m.SeatInArea)
                {
                    // If a handover has already happened, its time moves to now, restarting the
                    // lost countdown; the far timer restarts too.
                    t.FirstHandover = t.FirstHandover >= 0 ? now : -1;
                    t.FarSince = far ? now : -1;
                }

                if (s.LostSeconds > 0 && m.SeatInArea)
                {
                    // With LostSeconds 20 and the first handover at 105, a member still not on a
                    // client is removed on the first tick at or after 125.
                    if (bad && t.FirstHandover >= 0 && now - t.FirstHandover >= s.LostSeconds)
                    {
                        actions.Add(new PirateWatchAction
                        {
                            Kind = PirateWatchKind.Remove,
                            Key = m.Key,
                            Waited = (float)(now - t.BadSince),
                            Handovers = t.Handovers,
                            Why = "после передачи не у клиента " + (now - t.FirstHandover).ToString("0") + " с"
                        });
                        _tracks.Remove(m.Key);
                        RemovedTotal++;
                        // Skips the handover check for the removed member.
                        continue;
                    }

                    // Needs both 20 s far and a session at least 20 s old under the default.
                    if (far && now - t.FarSince >= s.LostSeconds && elapsed >= s.LostSeconds)
                    {
                        actions.Add(new PirateWatchAction
                        {
                            Kind = PirateWatchKind.Remove,
                            Key = m.Key,
                            Waited = (float)(now - t.FarSince),
                            Handovers = t.Handovers,
                            Why = "в " + m.Distance.ToString("0") + " м от корабля (предел " + s.FarDistance.ToString("0") + " м) " +
                                  (now - t.FarSince).ToString("0") + " с"
                        });
                        _tracks.Remove(m.Key);
                        RemovedTotal++;
                        continue;
                    }
                }

                // передача — не раньше HandoverSeconds от начала отсчёта и от потери клиента,
                // и не чаще раза в HandoverSeconds
                bool handoverDue = s.HandoverSeconds > 0 && bad && elapsed >= s.HandoverSeconds &&
                     now - t.BadSince >= s.HandoverSeconds &&
                    (t.LastHandover < 0 || now - t.LastHandover >= s.HandoverSeconds);

                if (handoverDue)
                {
                    if (t.FirstHandover < 0) t.FirstHandover = now;
                    t.LastHandover = now;
                    t.Handovers++;
                    HandoversTotal++;
                    actions.Add(new PirateWatchAction
                    {
                        Kind = PirateWatchKind.Handover,
                        Key = m.Key,
                        Waited = (float)(now - t.BadSince),
                        Handovers = t.Handovers,
                        Why = OwnerWord(m.OwnerKind)
                    });
                }
            }

            // кто ушёл из сводки — отсчёт заново
            var gone = new List<string>();
            // Members not in this snapshot are collected first because the dictionary cannot be
            // changed while it is enumerated.
            foreach (var key in _tracks.Keys)
                if (!seen.Contains(key))
                    gone.Add(key);
            foreach (var key in gone)
                _tracks.Remove(key);

            return actions;
        }

        // полное обнуление, вместе со счётчиками
        public void Clear()
        {
            // Unlike Reset, this also zeroes the counters and the last reason.
            Reset("");
            HandoversTotal = 0;
            RemovedTotal = 0;
            LastReset = "";
        }

        // одна строка о работе сторожа
        public string Describe(PirateWatchSettings s)
        {
            // Off only when both handovers and removal are off.
            if (s.HandoverSeconds <= 0 && s.LostSeconds <= 0)
                return "сторож команды выключен";
            return "сторож команды: передач " + HandoversTotal + ", убрано " + RemovedTotal +
                   (Active ? ", корабль у клиента без перерыва, ждут " + Waiting : ", не работает (корабль не у клиента)");
        }

        /// <summary>
        /// Any kind other than 0, 1 or 3, including 2, reads as client-owned.
        /// </summary>
        public static string OwnerWord(int kind)
        {
            switch (kind)
            {
                case 3: return "был у неподключённого";
                case 1: return "был у сервера";
                case 0: return "был ничей";
                default: return "был у клиента";
            }
        }

        /// <summary>
        /// Per-member timestamps on the Tick clock, each -1 while unset.
        /// </summary>
        private sealed class Track
        {
            public double BadSince = -1;
            public double FarSince = -1;
            public double FirstHandover = -1;
            public double LastHandover = -1;
            public int Handovers;
        }
    }
}
