/*
 * Orders two duplicates for sorting: canonical first, then the higher infrastructure count, then
 * ordinal id order.
 */
using System;

namespace BririVel
{
    public static class WarehouseDuplicatePolicy
    {
        public static int Compare(bool leftCanonical, int leftInfrastructure, string leftId, bool rightCanonical, int rightInfrastructure, string rightId)
        {
            if (leftCanonical != rightCanonical)
            {
                return leftCanonical ? -1 : 1;
            }

            if (leftInfrastructure != rightInfrastructure)
            {
                return rightInfrastructure.CompareTo(leftInfrastructure);
            }

            // Under ordinal comparison a null id sorts before any non-null id.
            return string.CompareOrdinal(leftId, rightId);
        }
    }
}
