using System;
using System.Linq;

namespace ZalreLor
{
    /// <summary>Maidenhead locators of 2, 4, 6 or 8 characters: field A–R, square 0–9, subsquare A–X, extended square 0–9.</summary>
    public static class MaidenheadLocator
    {
        /// <summary>The locator upper-cased without white space, or null when it is not a valid locator.</summary>
        public static string CompactGrid(string grid)
        {
            if (grid == null) return null;
            string compact = new string(grid.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
            return IsValidLocator(compact) ? compact : null;
        }

        /// <summary>The centre of the locator at its own precision.</summary>
        public static bool TryGridToLatLon(string grid, out double lat, out double lon)
        {
            lat = 0;
            lon = 0;
            string locator = grid?.ToUpperInvariant();
            if (!IsValidLocator(locator)) return false;

            double lonStep = 20.0, latStep = 10.0;
            lon = -180.0;
            lat = -90.0;
            for (int i = 0; i < locator.Length; i += 2)
            {
                bool digits = IsDigitPair(i);
                // Each pair after the field divides its cell: squares by 10, subsquares by 24.
                if (i > 0)
                {
                    double divisor = digits ? 10.0 : 24.0;
                    lonStep /= divisor;
                    latStep /= divisor;
                }
                char zero = digits ? '0' : 'A';
                lon += (locator[i] - zero) * lonStep;
                lat += (locator[i + 1] - zero) * latStep;
            }
            lon += lonStep / 2.0;
            lat += latStep / 2.0;
            return true;
        }

        /// <summary>
        /// Finite values within ±90 and ±180. 0,0 is the unset home of a new DynamicOperatorProfile,
        /// so it does not count.
        /// </summary>
        public static bool IsValidCoordinate(double lat, double lon)
        {
            return Math.Abs(lat) <= 90.0 && Math.Abs(lon) <= 180.0 && !(lat == 0.0 && lon == 0.0);
        }

        private static bool IsValidLocator(string locator)
        {
            if (locator == null || locator.Length == 0 || locator.Length > 8 || locator.Length % 2 != 0) return false;
            for (int i = 0; i < locator.Length; i++)
            {
                char c = locator[i];
                bool valid = IsDigitPair(i) ? c >= '0' && c <= '9' : c >= 'A' && c <= (i < 2 ? 'R' : 'X');
                if (!valid) return false;
            }
            return true;
        }

        private static bool IsDigitPair(int index) => (index / 2) % 2 == 1;
    }

    public static class AntennaBeamConfig
    {
        /// <summary>The default antenna profile: the first entry of the map's antenna list.</summary>
        public const string DefaultAntennaProfile = "Directional / Hexbeam";
    }
}
