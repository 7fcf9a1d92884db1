using System;

namespace Renegades.Core
{
    /// <summary>
    /// Известное море для подбора маршрута. Глубина может быть неизвестной (float.NaN) —
    /// такая точка не считается сушей. Запрещённая область проверяется раньше глубины.
    /// </summary>
    public sealed class PirateSea
    {
        readonly Func<float, float, float> _depth;
        readonly Func<float, float, string> _forbidden;

        public PirateSea(Func<float, float, float> depth, Func<float, float, string> forbidden = null)
        {
            // A depth source is required. A forbidden source is optional.
            _depth = depth ?? throw new ArgumentNullException("depth");
            _forbidden = forbidden;
        }

        /// <summary>Глубина в точке; NaN — неизвестна.</summary>
        public float Depth(float x, float z) { return _depth(x, z); }

        /// <summary>Причина запрета для точки или null, если запрета нет.</summary>
        public string Forbidden(float x, float z) { return _forbidden == null ? null : _forbidden(x, z); }

        /// <param name="need">Минимум воды для осадки.</param>
        public string Check(float x, float z, float need)
        {
            // The forbidden check runs first, so its reason wins over land or shallows.
            string forbidden = Forbidden(x, z);
            if (forbidden != null) return forbidden;

            float depth = _depth(x, z);
            // An unknown depth (NaN) fails both comparisons, so it is neither land nor shallow and
            // passes.
            if (depth <= 0f) return "суша";
            return depth < need ? "мелко" : null;
        }
    }

    /// <summary>Все числа подбора маршрута.</summary>
    public sealed class PirateRouteSettings
    {
        public int Points = 10;
        public float MinDepth = 6f;
        public float ApproachDepth = 3.5f;
        public float ApproachSide = 8f;
        public float LoopSide = PirateRoute.SideOffset;
        public float OpenRadius = 50f;
        public float OpenDistance = 1500f;
        public float OpenStep = 50f;
        public int OpenDirections = 24;
        public float StartSkip = 20f;
        public float StartWater = 0.3f;
        public float ShuttleMin = 150f;
        public float ShuttleMax = 800f;
        public int ShuttleDirections = 24;
        public float TurnRadius = 25f;
        public int OpenBudget = 30000;
        public int LoopBudget = 40000;
        public int ShuttleBudget = 10000;
    }
}
