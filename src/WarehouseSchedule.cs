/*
 * Runs when forced, woken or due; otherwise only a dirty state at least one second after
 * completion triggers a run.
 */
using System;

namespace BririVel
{
    internal static class WarehouseSchedule
    {
        internal static bool CanRun(DateTime now, DateTime next, DateTime completed, bool force, bool woke, bool dirty)
        {
            if (force || woke || now >= next)
            {
                return true;
            }

            return dirty && (now - completed).TotalSeconds >= 1d;
        }
    }
}
