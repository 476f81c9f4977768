/*
 * Tells whether a distance lies strictly below a minimum; an equal distance is far enough.
 */
namespace BririVel
{
    public static class WarehouseDistancePolicy
    {
        public static bool IsTooClose(float distance, float minimum)
        {
            return distance < minimum;
        }
    }
}
