/*
 * Holds the rules for how many items fit into chests and which chests the warehouse may manage.
 */
using System;

namespace BririVel
{
    public static class WarehouseContainerPolicy
    {
        public static int TransferAmount(int stack, int wanted, int maxStack, int compatibleSpace, int emptySlots)
        {
            // Long arithmetic keeps emptySlots*maxStack from overflowing, and negative inputs
            // count as zero. Example: stack 50, wanted 30, space 5, one empty slot of 20 gives
            // min(30, 25)=25.
            var freeSpace = Math.Max(0, compatibleSpace) + (long)Math.Max(0, emptySlots) * Math.Max(0, maxStack);
            var amount = Math.Min(Math.Min(stack, wanted), freeSpace);
            return (int)Math.Max(0L, amount);
        }

        public static bool IsPrivatePrefab(string prefabName)
        {
            if (prefabName == null)
            {
                return false;
            }

            var normalizedPrefab = prefabName.ToLowerInvariant();
            // Case-insensitive substring match, so any name containing either part counts as
            // private.
            return normalizedPrefab.Contains("chest_private") || normalizedPrefab.Contains("personal");
        }

        public static bool CanManage(bool isEndpoint, bool isIgnored, bool isPrivate, bool inUse, bool hasStorageSign)
        {
            return !isEndpoint && !isIgnored && !isPrivate && !inUse && hasStorageSign;
        }
    }
}
