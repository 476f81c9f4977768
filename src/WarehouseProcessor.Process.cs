/*
 * Handles one pass over a single warehouse sign and runs the warehouse cycle that its role calls
 * for. Process reads the sign's plain text and handles the clean and delete markers first. It then
 * registers the sign in _signs and stores any role marker (REQ, INFO, BOARD, STATS, IN) in ZDO
 * keys, so the role stays after the sign's text is later overwritten. Each role then leads to
 * ProcessWarehouse, which decides from the shared schedule dictionaries whether the warehouse
 * actually runs. ProcessWarehouse runs one warehouse at a time per key, resets the per-cycle
 * caches and records timings. Most paths return a reprocessing delay that follows the configured
 * scan or board-page interval.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using ServersideQoL;
using ServersideQoL.Processors.ContainerState;
using UnityEngine;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        /// <summary>
        /// Handles each marker case in a fixed order: clean, delete, role registration, then one
        /// role-specific branch. Most branches end by returning a ScheduleReprocessing delay;
        /// clean, delete and orphaned-board removal return Destroyed instead.
        /// </summary>
        protected override ProcessResult Process(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers, ProcessorPrefabInfo<Sign> prefabInfo)
        {
            // Marks the piece as removable every time the sign is processed, whatever its text.
            zdo.Fields<Piece>().Set(() => x => x.m_canBeRemoved, true);
            var plain = PlainText(zdo.Vars.GetText(""));
            if (CleanMarker.IsMatch(plain))
            {
                // Collects the other mod-created signs whose Distance2 to this one is below
                // 0.0025, so a stack of signs placed on the same spot is cleared in one go. ToList
                // materialises the query before any Destroy call runs.
                var stacked = _signs.Where(other => other != zdo && other.IsModCreator() && Distance2(other, zdo) < 0.0025f).ToList();
                foreach (var extra in stacked) extra.Destroy();
                _signs.Remove(zdo);
                // The count adds one for the sign carrying the marker, which leaves the set here
                // and is reported through the Destroyed result.
                Logger.LogInfo($"Cleaned warehouse sign stack: removed {stacked.Count + 1} sign(s).");
                return ProcessResult.Destroyed;
            }
            if (DeleteMarker.IsMatch(plain))
            {
                // A delete marker on any sign of a board group removes the whole group, including
                // this sign, because it carries the same group key.
                var group = zdo.ZDO.GetString(BoardGroupKey, string.Empty);
                if (!string.IsNullOrWhiteSpace(group))
                {
                    foreach (var sign in _signs.Where(x => x.ZDO.GetString(BoardGroupKey, string.Empty) == group).ToList())
                    {
                        _signs.Remove(sign);
                        sign.Destroy();
                    }
                    Logger.LogInfo($"Deleted warehouse board group '{group}'.");
                    return ProcessResult.Destroyed;
                }
                // Only tried when the sign has no board group; a sign with neither group key is
                // dropped on its own.
                var statsGroup = zdo.ZDO.GetString(StatsGroupKey, string.Empty);
                if (!string.IsNullOrWhiteSpace(statsGroup))
                {
                    foreach (var sign in _signs.Where(x => x.ZDO.GetString(StatsGroupKey, string.Empty) == statsGroup).ToList())
                    {
                        _signs.Remove(sign);
                        sign.Destroy();
                    }
                    Logger.LogInfo($"Deleted warehouse statistics group '{statsGroup}'.");
                    return ProcessResult.Destroyed;
                }
                _signs.Remove(zdo);
                Logger.LogInfo("Deleted warehouse sign marked [WH:DELETE].");
                return ProcessResult.Destroyed;
            }
            // Add is false for a sign that is already registered, so the Destroyed handler is
            // attached only once per sign and the set drops the sign when it is destroyed.
            var added = _signs.Add(zdo);
            if (added)
                zdo.Destroyed += destroyed => { _signs.Remove(destroyed); };
            var match = Marker.Match(plain);
            // A newly seen marker flags its warehouse as dirty, which ProcessWarehouse passes to
            // WarehouseSchedule.CanRun so that warehouse is not held back by its timer.
            if (added && match.Success) _warehousesDirty.Add(match.Groups["id"].Value);

            // Roles are read from the stored keys first, so a sign whose text no longer matches
            // the marker keeps its role. The blocks below overwrite these values only when the
            // current text carries a marker.
            var requestId = zdo.ZDO.GetString(RequestWarehouseKey, string.Empty);
            var infoId = zdo.ZDO.GetString(InfoWarehouseKey, string.Empty);
            var boardId = zdo.ZDO.GetString(BoardWarehouseKey, string.Empty);
            var statsId = zdo.ZDO.GetString(StatsWarehouseKey, string.Empty);
            if (match.Success && match.Groups["role"].Value.Equals("REQ", StringComparison.OrdinalIgnoreCase))
            {
                requestId = match.Groups["id"].Value;
                zdo.ZDO.Set(RequestWarehouseKey, requestId);
            }
            if (match.Success && match.Groups["role"].Value.Equals("INFO", StringComparison.OrdinalIgnoreCase))
            {
                infoId = match.Groups["id"].Value;
                zdo.ZDO.Set(InfoWarehouseKey, infoId);
            }
            if (match.Success && match.Groups["role"].Value.Equals("BOARD", StringComparison.OrdinalIgnoreCase))
            {
                boardId = match.Groups["id"].Value;
                zdo.ZDO.Set(BoardWarehouseKey, boardId);
                // The group id is created only once, so re-saving the anchor text keeps the
                // existing group and its cells.
                if (string.IsNullOrWhiteSpace(zdo.ZDO.GetString(BoardGroupKey, string.Empty))) zdo.ZDO.Set(BoardGroupKey, Guid.NewGuid().ToString("N"));
                zdo.ZDO.Set(BoardCellKey, BoardAnchorCell);
                EnsureBoard(zdo, boardId);
            }
            if (match.Success && match.Groups["role"].Value.Equals("STATS", StringComparison.OrdinalIgnoreCase))
            {
                statsId = match.Groups["id"].Value;
                zdo.ZDO.Set(StatsWarehouseKey, statsId);
                if (string.IsNullOrWhiteSpace(zdo.ZDO.GetString(StatsGroupKey, string.Empty))) zdo.ZDO.Set(StatsGroupKey, Guid.NewGuid().ToString("N"));
                zdo.ZDO.Set(StatsCellKey, StatsAnchorCell);
                EnsureStatsBoard(zdo, statsId);
            }
            // IN markers name the warehouse; a rename is applied only when WarehouseRenamePolicy
            // allows it, given the stored previous id and whether another IN sign already uses the
            // new name.
            if (match.Success && match.Groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase))
            {
                var newId = match.Groups["id"].Value.Trim();
                var radius = ParseInputRadius(match.Groups["payload"].Value);
                WarehouseRenamePolicy.TryResolvePreviousId(zdo.ZDO.GetString(InputWarehouseKey, string.Empty), newId, out var previousId);
                bool duplicate = HasOtherInputWithId(zdo, newId);

                if (WarehouseRenamePolicy.CanApplyRename(previousId, newId, duplicate))
                {
                    MigrateWarehouseSigns(zdo, previousId, newId, radius);
                    zdo.ZDO.Set(InputWarehouseKey, newId);
                }
                else if (string.IsNullOrWhiteSpace(previousId) && !duplicate)
                {
                    zdo.ZDO.Set(InputWarehouseKey, newId);
                }
                else if (WarehouseRenamePolicy.ShouldLogRenameConflict(previousId, duplicate))
                {
                    Logger.LogWarning($"Warehouse rename to '{newId}' was not applied: another IN marker already uses that name.");
                }

                zdo.ZDO.Set(InputRadiusKey, ParseInputRadius(match.Groups["payload"].Value));
                EnsureHelpSign(zdo, newId, ResolveLanguage(match.Groups["payload"].Value));
            }

            if (!string.IsNullOrWhiteSpace(requestId))
            {
                // With a marker the command is the text after it; a sign that keeps its REQ role
                // but lost its marker text is read whole.
                var rawText = match.Success ? match.Groups["payload"].Value.Trim() : plain.Trim();
                var renderedText = zdo.ZDO.GetString(RequestRenderedTextKey, string.Empty);
                if (string.IsNullOrWhiteSpace(rawText))
                {
                    // Blank input drops any pending result timeout and puts the prompt back on the
                    // sign.
                    _requestClearAt.Remove(zdo);
                    WriteRequestPrompt(zdo, requestId, LanguageForWarehouse(requestId));
                    return ScheduleReprocessing(Mathf.Max(1f, ConfigBase<WarehouseConfig>.Instance.ScanInterval.Value));
                }
                if (rawText.StartsWith("SOLL ", StringComparison.OrdinalIgnoreCase) || rawText.StartsWith("TARGET ", StringComparison.OrdinalIgnoreCase))
                {
                    // The command word plus its trailing space is cut off: "SOLL " is 5 characters
                    // and "TARGET " is 7, so "TARGET Wood 1000" leaves "Wood 1000" for
                    // TryParseTargets.
                    var commandLength = rawText.StartsWith("SOLL ", StringComparison.OrdinalIgnoreCase) ? 5 : 7;
                    if (TryParseTargets(rawText.Substring(commandLength).Trim(), out var targets))
                    {
                        zdo.ZDO.Set(RequestTargetsKey, SerializeTargets(targets));
                        Logger.LogInfo($"Warehouse '{requestId}': saved {targets.Count} target stock value(s).");
                        // Forced so the new targets are acted on now instead of waiting for the
                        // warehouse's next scheduled run.
                        ProcessWarehouse(requestId, peers, true);
                    }
                    else
                    {
                        var language = LanguageForWarehouse(requestId);
                        // The error text is written to the sign but no targets are stored, so the
                        // previous targets remain in the ZDO.
                        WriteRequestText(zdo, "<color=#ff6666>" + WarehouseLocalization.Text(language, "request.error_example") + "\n<color=white>" + WarehouseLocalization.Text(language, "request.target") + " Wood 1000");
                    }
                    return ScheduleReprocessing(Mathf.Max(1f, ConfigBase<WarehouseConfig>.Instance.ScanInterval.Value));
                }
                if (IsRequestPrompt(rawText))
                {
                    ProcessWarehouse(requestId, peers);
                    return ScheduleReprocessing(Mathf.Max(1f, ConfigBase<WarehouseConfig>.Instance.ScanInterval.Value));
                }
                // The sign still shows exactly what the processor last rendered, so this is not
                // new input from a player.
                if (!string.IsNullOrWhiteSpace(renderedText) && string.Equals(rawText, renderedText, StringComparison.Ordinal))
                {
                    // A rendered status line gets a display deadline once; the timer is not
                    // restarted on later passes.
                    if (IsStatus(rawText) && !_requestClearAt.ContainsKey(zdo))
                        _requestClearAt[zdo] = DateTime.UtcNow.AddSeconds(RequestDisplayPolicy.ClampResultSeconds(ConfigBase<WarehouseConfig>.Instance.RequestResultSeconds.Value));
                    // When the deadline has passed the prompt is restored and the warehouse is
                    // forced to run; before then it runs on its normal schedule.
                    if (_requestClearAt.TryGetValue(zdo, out var clearAt) && DateTime.UtcNow >= clearAt)
                    {
                        _requestClearAt.Remove(zdo);
                        WriteRequestPrompt(zdo, requestId, LanguageForWarehouse(requestId));
                        ProcessWarehouse(requestId, peers, true);
                    }
                    else ProcessWarehouse(requestId, peers);
                    return ScheduleReprocessing(Mathf.Max(1f, ConfigBase<WarehouseConfig>.Instance.ScanInterval.Value));
                }
                // A status text that differs from the rendered text only counts down its display
                // time and resets to the prompt; no warehouse cycle runs on this path.
                if (IsStatus(rawText))
                {
                    if (!_requestClearAt.TryGetValue(zdo, out var clearAt)) { clearAt = DateTime.UtcNow.AddSeconds(RequestDisplayPolicy.ClampResultSeconds(ConfigBase<WarehouseConfig>.Instance.RequestResultSeconds.Value)); _requestClearAt[zdo] = clearAt; }
                    if (DateTime.UtcNow >= clearAt) { WriteRequestPrompt(zdo, requestId, LanguageForWarehouse(requestId)); _requestClearAt.Remove(zdo); }
                    return ScheduleReprocessing(Mathf.Max(1f, ConfigBase<WarehouseConfig>.Instance.ScanInterval.Value));
                }
                // Any other text is treated as a fresh request: the pending timeout is cleared and
                // a forced run handles it.
                _requestClearAt.Remove(zdo);
                ProcessWarehouse(requestId, peers, true);
                return ScheduleReprocessing(Mathf.Max(1f, ConfigBase<WarehouseConfig>.Instance.ScanInterval.Value));
            }
            if (!string.IsNullOrWhiteSpace(infoId))
            {
                ProcessWarehouse(infoId, peers);
                return ScheduleReprocessing(Mathf.Max(1f, ConfigBase<WarehouseConfig>.Instance.ScanInterval.Value));
            }
            if (!string.IsNullOrWhiteSpace(boardId))
            {
                var boardGroup = zdo.ZDO.GetString(BoardGroupKey, string.Empty);
                var cell = zdo.ZDO.GetInt(BoardCellKey, -1);
                // Every cell of the board, not only the anchor, gets its control input captured
                // before the orphan check.
                CaptureBoardControlInput(zdo, boardGroup, cell);
                if (!string.IsNullOrWhiteSpace(boardGroup))
                {
                    // A group whose anchor cell is still registered is healthy and its orphan
                    // timer is cleared.
                    if (_signs.Any(sign => sign.ZDO.GetString(BoardGroupKey, string.Empty) == boardGroup && sign.ZDO.GetInt(BoardCellKey, -1) == BoardAnchorCell))
                    {
                        _orphanBoardSeenAt.Remove(boardGroup);
                    }
                    else if (!_orphanBoardSeenAt.TryGetValue(boardGroup, out var orphanSeenAt))
                    {
                        _orphanBoardSeenAt[boardGroup] = DateTime.UtcNow;
                    }
                    else if ((DateTime.UtcNow - orphanSeenAt).TotalSeconds >= 10)
                    {
                        // After 10 seconds without an anchor, every remaining sign of the group is
                        // destroyed, this one included.
                        var orphans = _signs.Where(sign => sign.ZDO.GetString(BoardGroupKey, string.Empty) == boardGroup).ToList();
                        foreach (var orphan in orphans)
                        {
                            _signs.Remove(orphan);
                            orphan.Destroy();
                        }
                        _orphanBoardSeenAt.Remove(boardGroup);
                        Logger.LogInfo($"Removed {orphans.Count} orphaned stock-board sign(s) from group '{boardGroup}'.");
                        return ProcessResult.Destroyed;
                    }
                }
                // Only the anchor cell builds the board and drives the warehouse run; the other
                // cells just hold their text.
                if (cell == BoardAnchorCell) EnsureBoard(zdo, boardId);
                if (cell == BoardAnchorCell) ProcessWarehouse(boardId, peers);
                // Boards are revisited at half the page time, held between 0.5 and 1 second: 6 s
                // pages give 3, capped to 1; 0.4 s pages give 0.2, raised to 0.5.
                return ScheduleReprocessing(Mathf.Min(1f, Mathf.Max(0.5f, ConfigBase<WarehouseConfig>.Instance.BoardPageSeconds.Value / 2f)));
            }
            if (!string.IsNullOrWhiteSpace(statsId))
            {
                var cell = zdo.ZDO.GetInt(StatsCellKey, -1);
                var statsGroup = zdo.ZDO.GetString(StatsGroupKey, string.Empty);
                // A sign stored with cell 6 that also has history triggers the migration: every
                // other sign of its group is destroyed and this sign becomes the anchor.
                if (cell == 6 && !string.IsNullOrWhiteSpace(zdo.ZDO.GetString(StatsHistoryKey, string.Empty)))
                {
                    foreach (var sign in _signs.Where(x => !ReferenceEquals(x, zdo) && x.ZDO.GetString(StatsGroupKey, string.Empty) == statsGroup).ToList())
                    {
                        _signs.Remove(sign);
                        sign.Destroy();
                    }
                    zdo.ZDO.Set(StatsCellKey, StatsAnchorCell);
                    // The group's ready and pending entries are cleared so EnsureStatsBoard below
                    // rebuilds the layout from scratch.
                    _statsReadyGroups.Remove(statsGroup);
                    _statsEnsurePendingAt.Remove(statsGroup);
                    Logger.LogInfo($"Warehouse '{statsId}': migrated 3x3 statistics board to 4x4.");
                    cell = StatsAnchorCell;
                }
                if (cell == StatsAnchorCell) EnsureStatsBoard(zdo, statsId);
                // Signs flagged with the stats control key also drive a run, besides the anchor.
                if (cell == StatsAnchorCell || zdo.ZDO.GetBool(StatsControlKey, false)) ProcessWarehouse(statsId, peers);
                return ScheduleReprocessing(Mathf.Min(1f, Mathf.Max(0.5f, ConfigBase<WarehouseConfig>.Instance.BoardPageSeconds.Value / 2f)));
            }
            // Reached only by signs with no stored or marked REQ, INFO, BOARD or STATS role, such
            // as IN signs or ignored ones.
            if (match.Success || IgnoreMarker.IsMatch(plain))
                WriteWhite(zdo, plain);
            if (match.Success)
                ProcessWarehouse(match.Groups["id"].Value, peers);
            return ScheduleReprocessing(Mathf.Max(1f, ConfigBase<WarehouseConfig>.Instance.ScanInterval.Value));
        }

        string LanguageForWarehouse(string id)
        {
            // Use the warehouse' own IN marker first; fall back to server config only if no IN exists yet.
            foreach (var sign in _signs)
            {
                var match = Marker.Match(PlainText(sign.Vars.GetText("")));
                if (match.Success && match.Groups["id"].Value.Equals(id, StringComparison.OrdinalIgnoreCase) && match.Groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase))
                    return ResolveLanguage(match.Groups["payload"].Value);
            }
            return ResolveLanguage(string.Empty);
        }

        /// <summary>
        /// Looks for a line such as "LANG=de" or "language = en_US" in the payload: the name must
        /// start with a letter and stand alone on its line. Without one, the configured server
        /// language is passed to WarehouseLocalization.Resolve.
        /// </summary>
        static string ResolveLanguage(string payload)
        {
            var inline = Regex.Match(payload ?? string.Empty, @"(?:^|[\r\n])\s*LANG(?:UAGE)?\s*=\s*(?<language>[A-Za-z][A-Za-z0-9_-]*)\s*(?:$|[\r\n])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return WarehouseLocalization.Resolve(inline.Success ? inline.Groups["language"].Value : ConfigBase<WarehouseConfig>.Instance.Language.Value);
        }

        /// <summary>
        /// Runs one coordinated cycle for a warehouse id when the schedule allows it; force, a
        /// dirty flag or a board that has just woken can make it run early.
        /// </summary>
        void ProcessWarehouse(string id, IReadOnlyList<Peer> peers, bool force = false)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            // The trimmed id is the key for every schedule dictionary below, so " A" and "A" share
            // a schedule.
            var key = id.Trim();
            var now = DateTime.UtcNow;
            // A call for a warehouse that is already mid-cycle, for example from code reached
            // inside ProcessWarehouseCore, is counted as skipped rather than run again.
            if (_warehousesRunning.Contains(key))
            {
                PerformanceWindow(key).Skipped++;
                return;
            }
            var awake = HasAwakeBoard(key, peers);
            // Counts as newly awake on the first check of a key or when the previous check found
            // no board nearby.
            var becameAwake = awake && (!_lastAwake.TryGetValue(key, out var wasAwake) || !wasAwake);
            _lastAwake[key] = awake;
            _warehouseNextRun.TryGetValue(key, out var nextRun);
            _lastCompleted.TryGetValue(key, out var lastCompleted);
            if (!WarehouseSchedule.CanRun(now, nextRun, lastCompleted, force, becameAwake, _warehousesDirty.Contains(key)))
            {
                PerformanceWindow(key).Skipped++;
                return;
            }
            // The dirty flag is cleared only once the run is allowed, so a blocked dirty warehouse
            // stays dirty.
            _warehousesDirty.Remove(key);
            var baseInterval = Math.Max(1.0, ConfigBase<WarehouseConfig>.Instance.ScanInterval.Value);
            // Awake warehouses run every second; sleeping ones wait ten times the scan interval,
            // at least 30 s: an interval of 2 gives 30 s, an interval of 5 gives 50 s.
            var interval = awake ? 1.0 : Math.Max(30.0, baseInterval * 10.0);
            _warehouseNextRun[key] = now.AddSeconds(interval);
            _warehousesRunning.Add(key);
            // Per-cycle caches and counters start empty for each run and are read by the cycle
            // code and by RecordPerformance.
            _cycleInventories = new Dictionary<ServersideQoLZDO, IInventory>();
            _cycleContainers = _cycleSigns = _cycleStores = _cycleInventoryReads = 0;
            _cycleTopologyMs = _cycleClassifyMs = _cycleDisplayMs = _cycleTransferMs = 0;
            CapturePeerMetrics(peers);
            var timer = Stopwatch.StartNew();
            try { ProcessWarehouseCore(key, peers); }
            finally
            {
                timer.Stop();
                _cycleInventories = null;
                _spatialLookups.Clear();
                _storageSigns = null;
                _localStorage = null;
                _warehousesRunning.Remove(key);
                _lastCompleted[key] = DateTime.UtcNow;
                // The next run is measured again from completion, so a slow cycle does not lead
                // straight into another one.
                _warehouseNextRun[key] = DateTime.UtcNow.AddSeconds(interval);
                RecordPerformance(key, awake, timer.ElapsedMilliseconds);
                // Slow-cycle warnings use 150 ms for awake boards and 250 ms for sleeping ones,
                // and are logged at most once every 120 s per warehouse.
                var threshold = awake ? 150L : 250L;
                if (timer.ElapsedMilliseconds >= threshold && (!_slowCycleLoggedAt.TryGetValue(key, out var lastSlowAt) || (DateTime.UtcNow - lastSlowAt).TotalSeconds >= 120))
                {
                    _slowCycleLoggedAt[key] = DateTime.UtcNow;
                    Logger.LogWarning($"Warehouse '{key}': slow coordinated cycle {timer.ElapsedMilliseconds} ms " +
                        $"(board {(awake ? "awake" : "sleeping")}).");
                }
            }
        }

        /// <summary>
        /// Reports whether any board or statistics sign of this warehouse has a peer within the
        /// wake distance; ids are compared without regard to case.
        /// </summary>
        bool HasAwakeBoard(string id, IReadOnlyList<Peer> peers)
        {
            if (peers == null || peers.Count == 0) return false;
            // The wake distance is at least 1 and squared to compare with sqrMagnitude: a distance
            // of 20 becomes 400.
            var distance2 = Mathf.Pow(Mathf.Max(1f, ConfigBase<WarehouseConfig>.Instance.BoardWakeDistance.Value), 2f);
            return _signs.Any(sign =>
            {
                var boardId = sign.ZDO.GetString(BoardWarehouseKey, string.Empty);
                var statsId = sign.ZDO.GetString(StatsWarehouseKey, string.Empty);
                return (boardId.Equals(id, StringComparison.OrdinalIgnoreCase) || statsId.Equals(id, StringComparison.OrdinalIgnoreCase)) &&
                    peers.Any(peer => peer != null && (peer.RefPos - sign.ZDO.GetPosition()).sqrMagnitude <= distance2);
            });
        }
    }
}
