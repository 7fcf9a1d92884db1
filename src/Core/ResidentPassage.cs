/*
 * Decides, from periodic position samples, how a resident should walk towards a point: it follows
 * a path, then heads straight at the point, then gives up. Observe compares each timed window
 * against the last one and returns true whenever the mode changes. ShouldJump arms a short commit
 * window during which Observe ignores samples. Wall ends a direct walk that stays blocked.
 * CrossDirection and LaunchBoost are pure helpers for steering and jumping. Reset must run before
 * reuse, because Mode keeps the enum's default value until then.
 */
using System;

namespace Renegades.Core
{
    public sealed class ResidentPassage
    {
        public const float WindowSeconds = 1f;
        public const float PathWindowSeconds = 2.5f;
        public const int ReturnWindows = 3;
        public const float MinProgress = 0.30f;
        public const float JumpCooldown = 1f;
        public const int MaxFails = 4;

        public const float FacingDot = 0.95f;
        public const float JumpDistance = 0.8f;
        public const float CommitSeconds = 1f;

        public const float JumpForwardSpeed = 3.5f;

        public const float CrossDot = 0.5f;

        public const float WallSeconds = 1.5f;

        public PassageMode Mode { get; private set; }
        public int Fails { get; private set; }
        public int Jumps { get; private set; }
        public bool Waiting { get; private set; }

        /// <summary>
        /// Puts every counter and timestamp back to its starting value. The -1000 timestamps mean
        /// the first jump is never held back by the cooldown.
        /// </summary>
        public void Reset()
        {
            Mode = PassageMode.Path;
            Fails = 0;
            Jumps = 0;
            _windowAt = -1f;
            _lastJump = -1000f;
            _commitUntil = -1000f;
            _wallSince = -1f;
            _good = 0;
            _jumped = false;
            Waiting = false;
        }

        public bool Committed(float now) { return now < _commitUntil; }

        /// <summary>
        /// Returns true only when Mode changes. A Path window lasts 2.5 s and measures how far the
        /// resident moved; a Direct window lasts 1 s and measures how much closer it got. For
        /// example, a Direct window starting at dist 5 and ending at dist 4.8 gives 0.2, which is
        /// under 0.30 and counts one fail. Four such windows in a row end in GaveUp.
        /// </summary>
        public bool Observe(float now, float x, float z, float dist, bool noPath, bool blocked = false)
        {
            if (Mode == PassageMode.GaveUp) return false;

            // While a jump is committed, the window is dropped so the jump's arc is not scored;
            // measuring starts again afterwards.
            if (Committed(now)) { _windowAt = -1f; return false; }

            if (Mode == PassageMode.Path && noPath)
            {
                Mode = PassageMode.Direct;
                Fails = 0;
                _good = 0;
                _jumped = false;
                Window(now, x, z, dist);
                return true;
            }

            // A blocked resident is only waiting, so the window restarts and no fail is counted.
            if (blocked) { Waiting = true; Window(now, x, z, dist); return false; }
            Waiting = false;

            if (_windowAt < 0f)
            {
                Window(now, x, z, dist);
                return false;
            }

            float span = Mode == PassageMode.Path ? PathWindowSeconds : WindowSeconds;
            if (now - _windowAt < span) return false;

            float progress = Mode == PassageMode.Path
                ? (float)Math.Sqrt((double)((x - _x) * (x - _x) + (z - _z) * (z - _z)))
                : _dist - dist;
            Window(now, x, z, dist);

            if (progress >= MinProgress)
            {
                Fails = 0;
                // Direct goes back to Path after three good windows in a row, or after one good
                // window if a jump happened since the last bad one.
                if (Mode == PassageMode.Direct && (++_good >= ReturnWindows || _jumped))
                {
                    Mode = PassageMode.Path;
                    _good = 0;
                    _jumped = false;
                    _wallSince = -1f;
                    return true;
                }
                return false;
            }

            _good = 0;
            _jumped = false;
            // A single poor Path window is enough to switch to Direct. For example, moving 0.22 m
            // in 2.5 s switches it.
            if (Mode == PassageMode.Path)
            {
                Mode = PassageMode.Direct;
                Fails = 0;
                return true;
            }

            if (++Fails >= MaxFails)
            {
                Mode = PassageMode.GaveUp;
                return true;
            }
            return false;
        }

        public bool GiveUp()
        {
            if (Mode == PassageMode.GaveUp) return false;
            Mode = PassageMode.GaveUp;
            return true;
        }

        // Straight at the point and blocked for a long while: the walk runs out.
        public bool Wall(float now, bool blocked)
        {
            // Any call that is not blocked in Direct mode resets the timer, so only 1.5 s of
            // unbroken blocking gives up.
            if (Mode != PassageMode.Direct || !blocked) { _wallSince = -1f; return false; }
            if (_wallSince < 0f) { _wallSince = now; return false; }
            if (now - _wallSince < WallSeconds) return false;
            Mode = PassageMode.GaveUp;
            return true;
        }

        public void Pause() { _windowAt = -1f; }

        /// <summary>
        /// Each check must pass in order: Direct mode, on the ground, facing within the dot limit,
        /// an obstacle at knee height but clear at head height, within 0.8 m, and at least 1 s
        /// since the last jump. On success the jump is recorded and a 1 s commit starts.
        /// </summary>
        public bool ShouldJump(float now, bool enabled, bool onGround, float facingDot,
            bool kneeHit, float kneeDistance, bool headHit)
        {
            if (!enabled || Mode != PassageMode.Direct) return false;
            if (!onGround) return false;
            if (facingDot < FacingDot) return false;
            if (!kneeHit || headHit) return false;
            if (kneeDistance > JumpDistance) return false;
            if (now - _lastJump < JumpCooldown) return false;
            _lastJump = now;
            _commitUntil = now + CommitSeconds;
            _jumped = true;
            Jumps++;
            return true;
        }

        // Against the wall's normal, when the goal lies clearly that way.
        public static void CrossDirection(float wx, float wz, float nx, float nz,
            out float cx, out float cz)
        {
            // Normalizes the wall normal and flips it. For example, n=(0,-2) gives a=(0,1); with
            // w=(0.6,0.8) the dot is 0.8, which is at least 0.5, so (0,1) is used. A near-zero
            // normal falls back to w.
            float n = (float)Math.Sqrt((double)(nx * nx + nz * nz));
            if (n > 0.0001f)
            {
                float ax = -nx / n, az = -nz / n;
                if (ax * wx + az * wz >= CrossDot)
                {
                    cx = ax;
                    cz = az;
                    return;
                }
            }
            cx = wx; cz = wz;
        }

        // The speed the jump lends on its own; top up only the shortfall.
        public static float LaunchBoost(float alongNow)
        {
            // For example, a speed along the direction of 1.5 gives a boost of 2.0; at 3.5 or
            // above it gives 0.
            return alongNow >= JumpForwardSpeed ? 0f : JumpForwardSpeed - alongNow;
        }

        private void Window(float now, float x, float z, float dist)
        {
            _windowAt = now;
            _x = x;
            _z = z;
            _dist = dist;
        }

        private float _windowAt = -1f;
        private float _x;
        private float _z;
        private float _dist;
        private float _lastJump = -1000f;
        private float _commitUntil = -1000f;
        private float _wallSince = -1f;
        private int _good;
        private bool _jumped;
    }
}
