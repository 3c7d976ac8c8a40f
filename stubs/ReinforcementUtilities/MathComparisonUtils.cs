// Part of the working replacement for ReinforcementUtilities, a library of the add-in's maker: comparisons of doubles.
using System;

namespace ReinforcementUtilities
{
    /// <summary>
    /// Compares doubles with an absolute tolerance of 1e-9.
    /// </summary>
    public static class MathComparisonUtils
    {
        private const double Tolerance = 1e-9;

        public static bool IsAlmostZero(double value)
        {
            return Math.Abs(value) <= Tolerance;
        }

        public static bool IsAlmostEqual(double first, double second)
        {
            return IsAlmostZero(first - second);
        }

        public static bool IsLessThan(double first, double second)
        {
            return first < second - Tolerance;
        }

        public static bool IsGreaterThan(double first, double second)
        {
            return first > second + Tolerance;
        }
    }
}
