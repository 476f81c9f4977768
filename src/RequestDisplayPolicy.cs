/*
 * Keeps a result display time between one and eight seconds, and a NaN duration gets the longest
 * time.
 */
using System;

namespace BririVel
{
    public static class RequestDisplayPolicy
    {
        private const float MinimumResultSeconds = 1f;
        private const float MaximumResultSeconds = 8f;

        public static float ClampResultSeconds(float seconds)
        {
            if (float.IsNaN(seconds))
            {
                return MaximumResultSeconds;
            }

            // Example: 0.2 gives 1, 12 gives 8 and 3.5 stays 3.5.
            return Math.Max(MinimumResultSeconds, Math.Min(MaximumResultSeconds, seconds));
        }
    }
}
