/*
 * Runs one processing cycle for a single warehouse id, and separately carries a warehouse rename
 * across linked signs and in-memory state. A cycle rebuilds the topology from all containers and
 * signs. It then sorts the signs tied to this id into request, info, board, stats and endpoint
 * roles and selects opted-in storage chests. Next come cleanup, display refresh, input-to-storage
 * transfer and output requests; refiling, transfer and requests draw on one shared move budget.
 * The `_cycle*Ms` fields record how long each phase took, measured from one stopwatch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using static ItemDrop;
using UnityEngine;
using ServersideQoL;
using ServersideQoL.Processors;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        
        /// <summary>
        /// Topology work always runs. The method stops early when the node for `id` is missing or
        /// invalid, when no input container resolves, or when the input has no registry state or
        /// inventory.
        /// </summary>
        void ProcessWarehouseCore(string id, IReadOnlyList<Peer> peers)
        {
            var stopwatch = Stopwatch.StartNew();
            var language = LanguageForWarehouse(id);
            var chests = AllContainers();
            _cycleContainers = chests.Count;
            _cycleSigns = _signs.Count;
            // Squared so distance checks can skip a square root; a `MarkerDistance` of 3 gives 9.
            var markerRadius2 = ConfigBase<WarehouseConfig>.Instance.MarkerDistance.Value * ConfigBase<WarehouseConfig>.Instance.MarkerDistance.Value;
            var nodes = DiscoverWarehouseNodes(chests, markerRadius2);
            ValidateWarehouseNodes(nodes, markerRadius2);
            ReconcileLegacyWarehouseSigns(nodes);
            // `_knownNodes` is rebuilt from scratch each cycle and keeps only valid nodes, so a
            // node that became invalid drops out.
            _knownNodes.Clear();
            foreach (var node in nodes.Where(warehouse => warehouse.Valid)) _knownNodes[node.Id] = node;
            UpdateInputHelpSigns(nodes);
            UpdateUnpairedInputSigns(nodes);
            // Later phase timings subtract the earlier totals from this same stopwatch, so each
            // field holds only its own phase.
            _cycleTopologyMs = stopwatch.ElapsedMilliseconds;
            var localNode = nodes.FirstOrDefault(warehouse => warehouse.Id == id);
            if (localNode == null || !localNode.Valid) return;
            _localStorage = new HashSet<ServersideQoLZDO>(chests.Where(chest => Vector3.Distance(chest.Position, localNode.Position) <= localNode.StorageRadius));
            // Signs are gathered a little beyond the node radius so that markers and labels on
            // edge chests are still found; a radius of 20 with label 3 and marker 5 gives 20 + 5 +
            // 2 = 27.
            var signRadius = localNode.Radius + Math.Max(ConfigBase<WarehouseConfig>.Instance.LabelDistance.Value, ConfigBase<WarehouseConfig>.Instance.MarkerDistance.Value) + 2f;
            _storageSigns = _signs.Where(sign => Vector3.Distance(sign.Position, localNode.Position) <= signRadius).ToList();
            var endpoints = new HashSet<ServersideQoLZDO>();
            var input = localNode.Input;
            ServersideQoLZDO output = null;
            var requests = new List<Request>();
            var infoSigns = new List<ServersideQoLZDO>();
            var statsSigns = new List<ServersideQoLZDO>();
            var boardSigns = new List<ServersideQoLZDO>();
            var labelRadius2 = ConfigBase<WarehouseConfig>.Instance.LabelDistance.Value * ConfigBase<WarehouseConfig>.Instance.LabelDistance.Value;
            // A sign belongs to this warehouse either through marker text naming the id or through
            // a stored key equal to the id. A sign whose text matches `Marker` is judged only by
            // that text, even if one of its keys also equals the id.
            foreach (var sign in _signs)
            {
                var text = PlainText(sign.Vars.GetText(string.Empty));
                var match = Marker.Match(text);
                var requestId = sign.ZDO.GetString(RequestWarehouseKey, string.Empty);
                var infoId = sign.ZDO.GetString(InfoWarehouseKey, string.Empty);
                var boardId = sign.ZDO.GetString(BoardWarehouseKey, string.Empty);
                var statsId = sign.ZDO.GetString(StatsWarehouseKey, string.Empty);
                // All id comparisons ignore case, so "Main" and "MAIN" name the same warehouse.
                var isRequestSign = !match.Success && requestId.Equals(id, StringComparison.OrdinalIgnoreCase);
                var isInfoSign = !match.Success && infoId.Equals(id, StringComparison.OrdinalIgnoreCase);
                var isBoardSign = !match.Success && boardId.Equals(id, StringComparison.OrdinalIgnoreCase);
                var isStatsSign = !match.Success && statsId.Equals(id, StringComparison.OrdinalIgnoreCase);
                if (!(isRequestSign || isInfoSign || isBoardSign || isStatsSign || (match.Success && match.Groups["id"].Value.Equals(id, StringComparison.OrdinalIgnoreCase)))) continue;
                // When several keys match, the first in the order REQ, INFO, BOARD, STATS decides
                // the role; marker roles are upper-cased to match the literals below.
                var role = isRequestSign ? "REQ" : isInfoSign ? "INFO" : isBoardSign ? "BOARD" : isStatsSign ? "STATS" : match.Groups["role"].Value.ToUpperInvariant();
                // A keyed request sign uses its whole trimmed text as the request, while a marker
                // request uses only the payload group after the marker.
                if (role == "REQ") requests.Add(new Request(sign, isRequestSign ? PlainText(sign.Vars.GetText(string.Empty)).Trim() : match.Groups["payload"].Value.Trim()));
                else if (role == "INFO") infoSigns.Add(sign);
                else if (role == "BOARD") boardSigns.Add(sign);
                else if (role == "STATS") statsSigns.Add(sign);
                else
                {
                    // Any other marker role binds to the nearest container within marker range;
                    // with no container in range the sign is skipped. Bound containers are
                    // endpoints and are kept out of storage.
                    var container = NearestContainer(sign, chests, markerRadius2);
                    if (container == null) continue;
                    endpoints.Add(container);
                    if (role == "IN" && container == localNode.Input) input = container;
                    // With several OUT markers, the one met last in `_signs` order becomes the
                    // output.
                    if (role == "OUT") output = container;
                }
            }
            if (input == null) return;
            var registry = Instance<ContainerRegistryProcessor>();
            var inputState = registry.GetState(input);
            if (inputState == null) return;
            var inventory = InventoryFor(registry, input);
            if (inventory == null) return;
            var radius2 = localNode.Radius * localNode.Radius;
            var ignored = DiscoverIgnored(chests, markerRadius2);
            RefreshAutomaticLabels(chests, labelRadius2, registry, language);
            var labels = DiscoverLabels(chests, labelRadius2, null, true);
            var blanks = DiscoverBlankSigns(chests, labelRadius2);
            // When superseded generated labels are removed, labels and blanks are discovered again
            // so the dictionaries below do not refer to removed signs.
            if (RemoveSupersededGeneratedLabels(blanks, chests, labelRadius2)) { labels = DiscoverLabels(chests, labelRadius2, null, true); blanks = DiscoverBlankSigns(chests, labelRadius2); }
            RepairGeneratedLabelPlacement(chests, labelRadius2);
            // A chest opts into storage by having a label or a blank sign near it.
            var optedIn = new HashSet<ServersideQoLZDO>(labels.Keys); optedIn.UnionWith(blanks.Keys);
            // Stores exclude the input, endpoints, ignored, private and non-opted-in chests and
            // anything outside the storage area. They are ordered nearest first, and that order
            // breaks ties in the target sort below.
            var stores = chests.Where(chest => chest != input && chest != inputState.ZDO && localNode.StorageContains(chest.Position) && !endpoints.Contains(chest) && !ignored.Contains(chest) && chest != output && optedIn.Contains(chest) && !IsPrivateContainer(chest)).OrderBy(chest => (chest.Position - localNode.Position).sqrMagnitude).ToList();
            var forbiddenRemoved = SanitizeForbiddenItems(stores, registry, chests, labelRadius2);
            if (forbiddenRemoved > 0) Logger.LogWarning($"Warehouse '{id}' janitor purged {forbiddenRemoved} forbidden internal item(s) " + "from signed managed storage; IN was left untouched.");
            _cycleStores = stores.Count;
            // The budget is at least 1 even when `MaxMoves` is configured as 0 or negative.
            var moveBudget = Math.Max(1, ConfigBase<WarehouseConfig>.Instance.MaxMoves.Value);
            // Passed by ref, so moves spent refiling misplaced items are no longer available for
            // input transfer or requests.
            var correctedMisfiled = CorrectMisfiledItems(id, stores, labels, registry, ref moveBudget);
            if (correctedMisfiled > 0) Logger.LogInfo($"Warehouse '{id}' janitor refiled {correctedMisfiled} valid misplaced item(s) in total.");
            // History lives on the first stats sign that has a non-blank group; without one, the
            // statistics steps are skipped.
            var statsSign = statsSigns.FirstOrDefault(sign => !string.IsNullOrWhiteSpace(sign.ZDO.GetString(StatsGroupKey, string.Empty)));
            var statsHistory = statsSign == null ? null : WarehouseStatsHistory.Parse(statsSign.ZDO.GetString(StatsHistoryKey, string.Empty));
            // The snapshot is taken before transfers; a second one after transfers and requests
            // lets the history see the change.
            statsHistory?.SetSnapshot(stores, chest => InventoryFor(registry, chest)?.Items ?? (IEnumerable<ItemData>)Array.Empty<ItemData>());
            // Stacks are summed per shared item name, falling back to the prefab name and then to
            // the empty string; stacks of 50 and 30 with the same name give 80.
            var stockCounts = stores.SelectMany(chest => InventoryFor(registry, chest)?.Items ?? (IEnumerable<ItemData>)Array.Empty<ItemData>()).Where(item => item.m_stack > 0 && IsWarehouseItem(item)).GroupBy(item => item.m_shared?.m_name ?? item.m_dropPrefab?.name ?? string.Empty).ToDictionary(group => group.Key, group => group.Sum(item => item.m_stack), StringComparer.Ordinal);
            // The stock cache is saved only when the counts differ from the last snapshot for this
            // id, so unchanged cycles cause no write.
            if (!_warehouseStockSnapshots.TryGetValue(id, out var previousStock) || !StockEqual(previousStock, stockCounts))
            {
                _warehouseStockSnapshots[id] = stockCounts;
                _warehouseStockTimes[id] = DateTime.UtcNow;
                SaveStockCache();
            }
            _cycleClassifyMs = stopwatch.ElapsedMilliseconds - _cycleTopologyMs;
            WhitenWarehouseLabels(stores.Concat(endpoints).Concat(ignored).Distinct().ToList(), chests, labelRadius2);
            // Labelling works on the local storage set filtered by `CanManageContainer`, not on
            // `stores`, so chests that are not yet opted in can still receive labels.
            LabelHomogeneousStores(_localStorage.Where(chest => CanManageContainer(chest, endpoints, ignored, true)).ToList(), labels, blanks, registry, language);
            WriteWarehouseInfo(id, language, infoSigns, stores, labels, registry);
            WriteShoppingLists(id, language, requests.Select(request => request.Sign), stores, registry);
            WriteWarehouseBoard(id, language, boardSigns, stores, registry, peers, nodes, chests, markerRadius2);
            _cycleDisplayMs = stopwatch.ElapsedMilliseconds - _cycleTopologyMs - _cycleClassifyMs;
            var moved = 0;
            var movedByItem = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            var movedChests = new HashSet<ServersideQoLZDO>();
            // Ownership of the input is requested only when it holds warehouse items and is not in
            // use; the `&&` short-circuit means `Own` is not called otherwise.
            var hasWarehouseItems = inventory.Items.Any(IsWarehouseItem);
            var inputInUse = input.Vars.GetInUse(false);
            var startedOwner = inputState.ZDO.IsOwnerOrUnassigned();
            var ownershipGranted = hasWarehouseItems && !inputInUse && Own(inputState);
            var matchingTargets = 0; var missingStates = 0; var blockedOwnership = 0; var zeroMovements = 0;
            if (hasWarehouseItems && !inputInUse && ownershipGranted)
            {
                // Iterates over a copy because `Move` changes the input inventory during the loop.
                foreach (var item in inventory.Items.ToList())
                {
                    // Running out of budget ends the whole pass, not just this item.
                    if (moveBudget <= 0 || item == null) break;
                    if (item.m_stack <= 0 || !IsWarehouseItem(item)) continue;
                    var rest = item.m_stack;
                    // Targets need free space and either no label or a matching label. They are
                    // ordered by how much of the item they already hold, so a stack consolidates
                    // into chests that have it; the sort is stable, so ties keep nearest-first
                    // order.
                    foreach (var target in stores.Where(store => store.Vars.Inventory.GetRemainingSpace(item) > 0 && (!labels.TryGetValue(store, out var storeLabel) || LabelMatches(store, storeLabel, item, registry))).OrderByDescending(store => store.Vars.Inventory.GetTotalItemCount(item.m_dropPrefab)))
                    {
                        if (moveBudget <= 0) break;
                        if (rest <= 0) break;
                        // These counters exist only for the diagnostic log below.
                        ++matchingTargets;
                        var targetState = registry.GetState(target);
                        if (targetState == null) { ++missingStates; continue; }
                        if (!Own(targetState)) { ++blockedOwnership; continue; }
                        var targetInventory = InventoryFor(registry, target);
                        // The auto-label check runs before `Move`, so it sees the chest's contents
                        // as they were before this placement.
                        var autoLabel = !labels.ContainsKey(target) && IsSingleItemType(targetInventory, item); var placed = Move(inventory, targetInventory, item, rest);
                        if (placed <= 0) ++zeroMovements;
                        if (placed > 0)
                        {
                            // Each successful placement costs one move whatever its size; placing
                            // 40 and then 10 of one stack into two chests uses 2 moves.
                            var movedName = LocalizedItemName(item, language); movedByItem[movedName] = movedByItem.TryGetValue(movedName, out var cumulative) ? cumulative + placed : placed; moved += placed; statsHistory?.AddInput(item.m_shared.m_name, placed); rest -= placed; moveBudget--; movedChests.Add(target);
                            if (autoLabel && ConfigBase<WarehouseConfig>.Instance.AutoCreateLabels.Value)
                            {
                                // The new label is recorded in `labels`, so later items in this
                                // pass are checked against it.
                                var label = CreateAutomaticLabel(target, item, blanks, language);
                                if (!string.IsNullOrEmpty(label)) labels[target] = label;
                            }
                        }
                    }
                }
            }
            // Logs why nothing moved when the input still holds items, gated per warehouse by
            // `ShouldLogTransferDiagnostic`.
            if (inventory.Items.Any(item => item != null && item.m_stack > 0) && moved == 0 && ShouldLogTransferDiagnostic(id))
            {
                var itemNames = string.Join(", ", inventory.Items.Where(item => item != null && item.m_stack > 0 && item.m_dropPrefab != null).Select(item => $"{item.m_shared.m_name}:{item.m_stack}:{item.m_dropPrefab.name}"));
                var rejected = inventory.Items.Count(item => item != null && item.m_stack > 0 && !IsWarehouseItem(item));
                Logger.LogWarning($"Warehouse '{id}': transfer diagnostic; input=[" + itemNames + "], " + $"warehouseItems={hasWarehouseItems}, rejectedItemStacks={rejected}, " + $"INInUse={inputInUse}, sourceOwnerBefore={startedOwner}, " + $"sourceOwnershipGranted={ownershipGranted}, stores={stores.Count}, " + $"matchingTargets={matchingTargets}, missingTargetStates={missingStates}, " +
                    $"targetOwnershipBlocked={blockedOwnership}, moveReturnedZero={zeroMovements}.");
            }
            if (moved > 0)
            {
                // The delivery notice stays up for at least 2 seconds, whatever the configured
                // duration.
                _deliveryNotices[id] = new DeliveryNotice(movedByItem, DateTime.UtcNow.AddSeconds(Math.Max(2f, ConfigBase<WarehouseConfig>.Instance.DeliveryNoticeSeconds.Value)));
                Logger.LogInfo($"Warehouse '{id}': stored {moved} item(s) into {movedChests.Count} chest(s); {stores.Count} candidate chest(s) scanned.");
            }
            // Requests run only when an OUT container was found, and they share whatever move
            // budget is left.
            if (output != null) foreach (var request in requests) ProcessRequest(id, language, request, output, stores, registry, statsHistory, ref moveBudget, nodes, chests, markerRadius2);
            if (statsHistory != null)
            {
                statsHistory.SetSnapshot(stores, chest => InventoryFor(registry, chest)?.Items ?? (IEnumerable<ItemData>)Array.Empty<ItemData>());
                // History is written back to the sign only when it changed, which avoids a network
                // write every cycle.
                if (statsHistory.Changed) statsSign.ZDO.Set(StatsHistoryKey, statsHistory.Serialize());
                WriteStatisticsBoard(id, language, statsSigns, statsHistory, stores, registry, peers, nodes, chests, markerRadius2);
            }
            _cycleTransferMs = stopwatch.ElapsedMilliseconds - _cycleTopologyMs - _cycleClassifyMs - _cycleDisplayMs;
        }

        /// <summary>
        /// The maximum is the configured radius but at least 10, and the minimum is clamped into
        /// [1, maximum]. `R=` or `RADIUS=` must start the payload or follow whitespace, and a comma
        /// decimal is accepted. With Radius 30 and MinimumRadius 5, "R=12,5" gives 12.5, "radius =
        /// 2" gives 5, and no match gives 30.
        /// </summary>
        static float ParseInputRadius(string payload)
        {
            var maximum = Mathf.Max(10f, ConfigBase<WarehouseConfig>.Instance.Radius.Value);
            var minimum = Mathf.Clamp(ConfigBase<WarehouseConfig>.Instance.MinimumRadius.Value, 1f, maximum);
            var match = Regex.Match(payload ?? string.Empty, @"(?:^|\s)R(?:ADIUS)?\s*=\s*(?<radius>\d+(?:[\.,]\d+)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return match.Success && float.TryParse(match.Groups["radius"].Value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? Mathf.Clamp(parsed, minimum, maximum) : maximum;
        }

        /// <summary>
        /// True when any sign other than `inputSign` carries an IN marker with the same id,
        /// compared without case.
        /// </summary>
        bool HasOtherInputWithId(ServersideQoLZDO inputSign, string id)
        {
            foreach (var sign in _signs)
            {
                if (sign == inputSign) continue;
                var match = Marker.Match(PlainText(sign.Vars.GetText(string.Empty)));
                if (match.Success && match.Groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase) && match.Groups["id"].Value.Equals(id, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Board and stats group names are collected before any rewrite, from signs linked to
        /// either the old or the new id. That way every sign sharing such a group follows the
        /// rename, even one whose own key names neither id.
        /// </summary>
        void MigrateWarehouseSigns(ServersideQoLZDO inputSign, string oldId, string newId, float radius)
        {
            var migrated = 0;
            var helpGroup = inputSign.ZDO.GetString(HelpGroupKey, string.Empty);
            var boardGroups = new HashSet<string>(_signs.Where(sign => sign.ZDO.GetString(BoardWarehouseKey, string.Empty).Equals(oldId, StringComparison.OrdinalIgnoreCase) || sign.ZDO.GetString(BoardWarehouseKey, string.Empty).Equals(newId, StringComparison.OrdinalIgnoreCase)).Select(sign => sign.ZDO.GetString(BoardGroupKey, string.Empty)).Where(group => !string.IsNullOrWhiteSpace(group)), StringComparer.Ordinal);
            var statsGroups = new HashSet<string>(_signs.Where(sign => sign.ZDO.GetString(StatsWarehouseKey, string.Empty).Equals(oldId, StringComparison.OrdinalIgnoreCase) || sign.ZDO.GetString(StatsWarehouseKey, string.Empty).Equals(newId, StringComparison.OrdinalIgnoreCase)).Select(sign => sign.ZDO.GetString(StatsGroupKey, string.Empty)).Where(group => !string.IsNullOrWhiteSpace(group)), StringComparer.Ordinal);
            foreach (var sign in _signs.ToList())
            {
                // The input sign is left to the caller except for its help key, which is set after
                // the loop.
                if (sign == inputSign) continue;
                var changed = false;
                // A sign is counted once in `migrated`, however many of its keys or texts change.
                foreach (var key in new[] { RequestWarehouseKey, InfoWarehouseKey, BoardWarehouseKey, StatsWarehouseKey, HelpWarehouseKey })
                {
                    if (!sign.ZDO.GetString(key, string.Empty).Equals(oldId, StringComparison.OrdinalIgnoreCase)) continue;
                    SetWarehouseKey(sign, key, newId); changed = true;
                }
                var boardGroup = sign.ZDO.GetString(BoardGroupKey, string.Empty);
                if (!string.IsNullOrWhiteSpace(boardGroup) && boardGroups.Contains(boardGroup) && !sign.ZDO.GetString(BoardWarehouseKey, string.Empty).Equals(newId, StringComparison.OrdinalIgnoreCase))
                {
                    SetWarehouseKey(sign, BoardWarehouseKey, newId); changed = true;
                }
                var statsGroup = sign.ZDO.GetString(StatsGroupKey, string.Empty);
                if (!string.IsNullOrWhiteSpace(statsGroup) && statsGroups.Contains(statsGroup) && !sign.ZDO.GetString(StatsWarehouseKey, string.Empty).Equals(newId, StringComparison.OrdinalIgnoreCase))
                {
                    SetWarehouseKey(sign, StatsWarehouseKey, newId); changed = true;
                }
                // Help child signs follow when they share the input sign's help group.
                if (!string.IsNullOrWhiteSpace(helpGroup) && sign.ZDO.GetBool(HelpChildKey, false) && sign.ZDO.GetString(HelpGroupKey, string.Empty) == helpGroup && !sign.ZDO.GetString(HelpWarehouseKey, string.Empty).Equals(newId, StringComparison.OrdinalIgnoreCase))
                {
                    SetWarehouseKey(sign, HelpWarehouseKey, newId); changed = true;
                }
                var text = PlainText(sign.Vars.GetText(string.Empty));
                var legacy = Marker.Match(text);
                // IN markers are not rewritten. Other legacy markers with the old id become
                // "[WH:newId:ROLE]payload" with the role upper-cased and the payload kept.
                if (legacy.Success && !legacy.Groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase) && legacy.Groups["id"].Value.Equals(oldId, StringComparison.OrdinalIgnoreCase))
                {
                    var updated = $"[WH:{newId}:{legacy.Groups["role"].Value.ToUpperInvariant()}]{legacy.Groups["payload"].Value}";
                    // Ownership is claimed before the text is set.
                    if (!sign.IsOwnerOrUnassigned()) sign.ClaimOwnership();
                    sign.Vars.SetText(updated); changed = true;
                }
                if (changed) migrated++;
            }
            MigrateWarehouseRuntimeState(oldId, newId);
            // Marks the new id for processing whether or not anything migrated.
            _warehousesDirty.Add(newId);
            inputSign.ZDO.Set(HelpWarehouseKey, newId);
            Logger.LogInfo($"Warehouse renamed '{oldId}' -> '{newId}': migrated {migrated} linked sign(s), including {boardGroups.Count} stock-board and {statsGroups.Count} statistics-board group(s) by persistent group identity (legacy radius {radius:0.#} m); board state and statistics history retained.");
        }

        /// <summary>
        /// The old id's stock snapshot replaces any snapshot under the new id, and the new id's
        /// stock time is cleared even when the old id had none. The cache is saved only if the old
        /// id had stock data. Other per-id values move without overwriting, timing and performance
        /// entries for the old id are dropped, and the network overview is reset so it is rebuilt.
        /// </summary>
        void MigrateWarehouseRuntimeState(string oldId, string newId)
        {
            var hadStock = _warehouseStockSnapshots.TryGetValue(oldId, out var stock);
            var hadStockTime = _warehouseStockTimes.TryGetValue(oldId, out var stockTime);
            _warehouseStockSnapshots.Remove(oldId); _warehouseStockTimes.Remove(oldId);
            if (hadStock) { _warehouseStockSnapshots.Remove(newId); _warehouseStockSnapshots[newId] = stock; }
            _warehouseStockTimes.Remove(newId); if (hadStockTime) _warehouseStockTimes[newId] = stockTime;
            if (hadStock || hadStockTime) SaveStockCache();
            MoveRuntimeValue(_warehouseNextRun, oldId, newId);
            MoveRuntimeValue(_lastAwake, oldId, newId);
            MoveRuntimeValue(_lastCompleted, oldId, newId);
            _slowCycleLoggedAt.Remove(oldId); _slowSampleAt.Remove(oldId); _performanceWindows.Remove(oldId); _knownNodes.Remove(oldId);
            // The dirty flag carries over to the new id.
            var wasDirty = _warehousesDirty.Remove(oldId);
            MoveRuntimeValue(_deliveryNotices, oldId, newId);
            MoveRuntimeValue(_requestSearchNotices, oldId, newId);
            MoveRuntimeValue(_boardAwakeUntil, oldId, newId);
            if (wasDirty) _warehousesDirty.Add(newId);
            if (_freshlyReadWarehouses.Remove(oldId)) _freshlyReadWarehouses.Add(newId);
            _networkOverview = null; _networkOverviewDirty = true;
        }

        /// <summary>
        /// Moves a value to the new key only when that key is still free; the old key is removed
        /// either way. With {old: 5, new: 7}, the result is {new: 7}.
        /// </summary>
        static void MoveRuntimeValue<T>(Dictionary<string,T> values, string oldId, string newId)
        {
            if (!values.TryGetValue(oldId, out var value)) return;
            values.Remove(oldId); if (!values.ContainsKey(newId)) values[newId] = value;
        }

    }

    
}
