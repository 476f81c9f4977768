/*
 * Pure string checks for renaming a warehouse id: resolving the earlier id, deciding whether the
 * rename may go ahead, and deciding whether a blocked one should be logged.
 */
using System;

namespace BririVel
{
    public static class WarehouseRenamePolicy
    {
        /// <summary>
        /// Succeeds only when both ids are non-blank and differ after trimming, ignoring case; for
        /// example "ore " and "Iron" gives "ore", while " Ore" and "ore" fails with an empty
        /// previousId.
        /// </summary>
        public static bool TryResolvePreviousId(string rememberedId, string currentId, out string previousId)
        {
            previousId = string.Empty;
            if (string.IsNullOrWhiteSpace(currentId))
            {
                return false;
            }

            var trimmedCurrent = currentId.Trim();
            if (string.IsNullOrWhiteSpace(rememberedId))
            {
                return false;
            }

            var trimmedRemembered = rememberedId.Trim();
            if (trimmedRemembered.Equals(trimmedCurrent, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            previousId = trimmedRemembered;
            return true;
        }

        public static bool CanApplyRename(string previousId, string currentId, bool targetAlreadyExists)
        {
            return !string.IsNullOrWhiteSpace(previousId)
                && !string.IsNullOrWhiteSpace(currentId)
                && !previousId.Trim().Equals(currentId.Trim(), StringComparison.OrdinalIgnoreCase)
                && !targetAlreadyExists;
        }

        /// <summary>
        /// Does not look at the current id.
        /// </summary>
        public static bool ShouldLogRenameConflict(string previousId, bool targetAlreadyExists)
        {
            return !string.IsNullOrWhiteSpace(previousId) && targetAlreadyExists;
        }
    }
}
