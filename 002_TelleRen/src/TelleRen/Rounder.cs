/*
 * Rounds decimal amounts to a multiple of 0.05, either down or to the nearest one, or to two
 * decimals with halves away from zero.
 */
using System;

namespace TelleRen
{
    public static class Rounder
    {
        public static decimal RoundToNearestDown(decimal amount)
        {
            return Math.Floor(amount * 20) / 20;
        }

        public static decimal FullRound(decimal amount)
        {
            // Math.Round without a mode sends halves to even: 12.325 times 20 is 246.5, which
            // becomes 246, giving 12.30.
            return Math.Round(amount * 20) / 20;
        }
        public static decimal Round(decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }
    }
}
