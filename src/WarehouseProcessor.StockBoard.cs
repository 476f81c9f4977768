/*
 * Renders the stock boards for one warehouse. It totals the items in the warehouse's chests and
 * works out chest occupancy, then writes one text per sign cell for each group of signs that
 * shares a board group value. An asleep group shows a wake hint. An awake group shows the first
 * that applies of: a request search notice, a delivery notice, a since-last-visit summary, a
 * network overview page, or a page of stock. State kept in _boardVisits, _boardControls,
 * _requestSearchNotices and _deliveryNotices carries over between calls, so each render depends on
 * earlier calls and on the clock. GetNetworkOverview builds the network page and caches it.
 */
using ServersideQoL;
using ServersideQoL.Processors;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using YamlDotNet.Serialization;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        /// <summary>
        /// Cells 0 to 3 of every layout are the header (name, status or label, page, chest
        /// capacity), and cells 4 to BoardPageSize+3 hold the body, so a board needs
        /// BoardPageSize+4 sign cells to show everything.
        /// </summary>
        private void WriteWarehouseBoard(
            string id,
            string language,
            IEnumerable<ServersideQoLZDO> boardSigns,
            List<ServersideQoLZDO> stores,
            ContainerRegistryProcessor registry,
            IReadOnlyList<Peer> peers,
            List<WarehouseNode> network,
            List<ServersideQoLZDO> containers,
            float markerRange2)
        {
            // Stacks from every store are merged by their shared item name, so the same item
            // spread over several chests becomes one entry with the summed amount. Null items,
            // empty stacks and items without shared data are dropped, and a store with no
            // inventory contributes nothing.
            List<StockEntry> allEntries = stores
                .SelectMany(store => InventoryFor(registry, store)?.Items ?? Enumerable.Empty<ItemDrop.ItemData>())
                .Where(item => item != null && item.m_stack > 0 && item.m_shared != null)
                .GroupBy(item => item.m_shared.m_name)
                .Select(group => new StockEntry(group.Key, LocalizedItemName(group.First(), language), group.Sum(item => item.m_stack)))
                .OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // A chest counts as free only when the registry has state for it and it holds no
            // non-empty stack. For example, 10 stores with 3 free gives 7 used and an occupancy of
            // 0.7.
            int freeChests = stores.Count(store => registry.GetState(store) != null
                && !InventoryFor(registry, store).Items.Any(item => item != null && item.m_stack > 0));
            // Clamping at zero keeps the used count from going negative.
            int usedChests = Math.Max(0, stores.Count - freeChests);
            double occupancy = stores.Count == 0 ? 0 : (double)usedChests / stores.Count;
            // Percent settings become fractions. The critical percent is raised to at least the
            // warning percent, so the critical colour never takes effect below the warning level.
            double warningThreshold = Mathf.Clamp(ConfigBase<WarehouseConfig>.Instance.CapacityWarningPercent.Value, 0, 100) / 100d;
            double criticalThreshold = Mathf.Clamp(
                ConfigBase<WarehouseConfig>.Instance.CapacityCriticalPercent.Value,
                ConfigBase<WarehouseConfig>.Instance.CapacityWarningPercent.Value,
                100) / 100d;
            // With warning 70 and critical 90, an occupancy of 0.7 gives orange and 0.95 gives
            // red.
            string capacityColor = occupancy >= criticalThreshold ? "#ff6666"
                : occupancy >= warningThreshold ? "#ffb347"
                : "#80ff80";
            // At critical occupancy, the capacity cell shows the localized expand hint instead of
            // the used / total count.
            string capacityValue = occupancy >= criticalThreshold ? WarehouseLocalization.Text(language, "board.expand")
                : usedChests + " / " + stores.Count;
            // The snapshot is keyed ordinally by Token and serves as the baseline for the
            // since-last-visit change lists.
            Dictionary<string, StockEntry> currentSnapshot = allEntries.ToDictionary(entry => entry.Token, entry => entry, StringComparer.Ordinal);
            // Signs with a blank group value are ignored. Each remaining group value forms one
            // board.
            foreach (IGrouping<string, ServersideQoLZDO> group in boardSigns
                .Where(sign => !string.IsNullOrWhiteSpace(sign.ZDO.GetString(BoardGroupKey, string.Empty)))
                .GroupBy(sign => sign.ZDO.GetString(BoardGroupKey, string.Empty)))
            {
                // Signs without a cell value land in cell -1. When two signs claim the same cell,
                // only the first is written.
                Dictionary<int, ServersideQoLZDO> panelByCell = group
                    .GroupBy(sign => sign.ZDO.GetInt(BoardCellKey, -1))
                    .ToDictionary(x => x.Key, x => x.First());

                // The wake distance is at least 1 even if the setting is lower.
                float wakeDistance = Mathf.Max(1f, ConfigBase<WarehouseConfig>.Instance.BoardWakeDistance.Value);
                bool awakeNow = IsPanelAwake(peers, panelByCell.Values, wakeDistance);
                // On first sight of a group, the current stock becomes its baseline and no summary
                // is produced.
                if (!_boardVisits.TryGetValue(group.Key, out BoardVisitState visitState))
                {
                    visitState = new BoardVisitState
                    {
                        Awake = awakeNow,
                        Baseline = CloneSnapshot(currentSnapshot)
                    };
                    _boardVisits[group.Key] = visitState;
                }
                else if (visitState.Awake && !awakeNow)
                {
                    visitState.Awake = false;
                    visitState.Changes.Clear();
                }
                else if (!visitState.Awake && awakeNow)
                {
                    // On waking, the changes against the baseline become the summary and the
                    // current stock becomes the new baseline. The summary is shown for at least 2
                    // seconds.
                    visitState.Awake = true;
                    visitState.Changes = CalculateChanges(visitState.Baseline, currentSnapshot);
                    visitState.Baseline = CloneSnapshot(currentSnapshot);
                    visitState.SummaryUntil = DateTime.UtcNow.AddSeconds(Math.Max(2f, ConfigBase<WarehouseConfig>.Instance.VisitSummarySeconds.Value));
                }

                if (!awakeNow)
                {
                    // The search notice is dropped only when no sign of any group of this
                    // warehouse is awake, so it survives while another board of the same warehouse
                    // is still being watched.
                    if (!IsPanelAwake(peers, boardSigns, wakeDistance)) _requestSearchNotices.Remove(id);
                    WriteBoardCell(panelByCell, 0, "<color=#80ffff>" + WarehouseLocalization.Text(language, "board.warehouse") + "\n" + id.ToUpperInvariant());
                    WriteBoardCell(panelByCell, 1, "<color=#8090a0>" + WarehouseLocalization.Text(language, "board.display_sleeping"));
                    WriteBoardCell(panelByCell, 2, "<color=white>" + WarehouseLocalization.Format(language, "board.wake", wakeDistance.ToString("0.#", CultureInfo.InvariantCulture)));
                    WriteBoardCell(panelByCell, 3, "<color=" + capacityColor + ">" + WarehouseLocalization.Text(language, "board.chests") + "\n" + capacityValue);
                    // The sleep word is laid out over the body cells. Cells below LabelLength are
                    // drawn in cyan, and the rest in grey.
                    SleepDisplayPolicy.Layout sleepWord = SleepDisplayPolicy.Create(WarehouseLocalization.Text(language, "board.sleep_word"), BoardPageSize);
                    for (int cell = 0; cell < BoardPageSize; cell++)
                    {
                        string sleepColor = cell < sleepWord.LabelLength ? "#80ffff" : "#8090a0";
                        WriteBoardCell(panelByCell, cell + 4, "<color=" + sleepColor + "><size=200%>" + sleepWord.Text[cell]);
                    }
                    continue;
                }
                // Notices are keyed by warehouse id, not by board group, so every awake board of
                // the warehouse shows them. Expired notices are removed here, so any later group
                // in this loop skips them.
                if (_requestSearchNotices.TryGetValue(id, out RequestSearchNotice requestNotice))
                {
                    if (DateTime.UtcNow < requestNotice.Until)
                    {
                        WriteRequestSearchBoard(panelByCell, id, language, requestNotice, capacityColor, capacityValue);
                        continue;
                    }
                    _requestSearchNotices.Remove(id);
                }

                if (_deliveryNotices.TryGetValue(id, out DeliveryNotice notice))
                {
                    if (DateTime.UtcNow < notice.Until)
                    {
                        WriteBoardMessage(
                            panelByCell,
                            id,
                            language,
                            WarehouseLocalization.Text(language, "board.deposited"),
                            notice.Items.Select(x => new BoardMessage(x.Key, "+" + FormatAmount(x.Value), "#80ff80")).ToList(),
                            capacityColor,
                            capacityValue);
                        continue;
                    }
                    _deliveryNotices.Remove(id);
                }
                // The visit summary shows gains in green with a plus sign and losses in orange.
                if (DateTime.UtcNow < visitState.SummaryUntil && visitState.Changes.Count > 0)
                {
                    WriteBoardMessage(
                        panelByCell,
                        id,
                        language,
                        WarehouseLocalization.Text(language, "board.since_visit"),
                        visitState.Changes.Select(x => new BoardMessage(x.Name, (x.Amount > 0 ? "+" : string.Empty) + FormatSignedAmount(x.Amount), x.Amount > 0 ? "#80ff80" : "#ffb347")).ToList(),
                        capacityColor,
                        capacityValue);
                    continue;
                }

                BoardControl control = null;
                // A board control lapses 60 seconds after its last change and is then deleted, so
                // the board falls back to rotating pages.
                if (_boardControls.TryGetValue(group.Key, out BoardControl storedControl))
                {
                    if ((DateTime.UtcNow - storedControl.ChangedAt).TotalSeconds >= 60)
                    {
                        _boardControls.Remove(group.Key);
                    }
                    else
                    {
                        control = storedControl;
                    }
                }

                List<StockEntry> filteredEntries = allEntries;
                // Both the prefix and the item names pass through Normalize before an ordinal
                // case-insensitive prefix match. The original entry names are still displayed.
                if (control != null && !string.IsNullOrWhiteSpace(control.Prefix))
                {
                    string prefix = Normalize(control.Prefix);
                    filteredEntries = allEntries
                        .Where(entry => Normalize(entry.Name).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                }

                // The network page is offered only while no control is active and at least two
                // nodes are valid.
                bool showNetwork = control == null && network.Count(x => x.Valid) > 1;
                // This is a ceiling division with a minimum of one page, plus one page for the
                // network. For example, 25 entries with a page size of 8 give (25+7)/8 = 4 stock
                // pages, making 5 pages with the network page.
                int warehousePageCount = Math.Max(1, (filteredEntries.Count + BoardPageSize - 1) / BoardPageSize) + (showNetwork ? 1 : 0);
                double pageSeconds = Math.Max(2f, ConfigBase<WarehouseConfig>.Instance.BoardPageSeconds.Value);
                // Without a control, the page follows Unix seconds divided by the page time, so
                // boards with equal page counts turn pages in step. With a control, the 1-based
                // Page value (default 1) is clamped into range.
                int pageIndex = control == null
                    ? (int)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds / pageSeconds) % warehousePageCount
                    : Mathf.Clamp((control.Page ?? 1) - 1, 0, warehousePageCount - 1);

                if (showNetwork && pageIndex == 0)
                {
                    // Overview rows past BoardPageSize are not written. Node rows come first, so
                    // with many nodes the totals at the end are the rows dropped.
                    NetworkOverview overview = GetNetworkOverview(language, network, containers, markerRange2, registry);
                    WriteBoardCell(panelByCell, 0, "<color=#80ffff>" + WarehouseLocalization.Text(language, "network.active"));
                    WriteBoardCell(panelByCell, 1, "<color=white>" + WarehouseLocalization.Text(language, "network.local") + "\n" + id.ToUpperInvariant());
                    WriteBoardCell(panelByCell, 2, "<color=white>" + WarehouseLocalization.Text(language, "board.page") + "\n1 / " + warehousePageCount);
                    WriteBoardCell(panelByCell, 3, "<color=" + capacityColor + ">" + WarehouseLocalization.Text(language, "board.chests") + "\n" + capacityValue);
                    for (int cell = 0; cell < BoardPageSize; cell++)
                    {
                        string value = cell < overview.Rows.Count
                            ? "<color=white>" + overview.Rows[cell].Name + "\n<color=" + overview.Rows[cell].Color + ">" + overview.Rows[cell].Value
                            : "<color=white>-";
                        WriteBoardCell(panelByCell, cell + 4, value);
                    }
                    continue;
                }

                // When the network page occupies index 0, stock pages shift down by one, so
                // pageIndex 1 shows the first slice of entries.
                int warehousePage = pageIndex - (showNetwork ? 1 : 0);
                List<StockEntry> page = filteredEntries
                    .Skip(warehousePage * BoardPageSize)
                    .Take(BoardPageSize)
                    .ToList();
                // The stock label spans the initials of the first and last names on the page, for
                // example "A - C". An empty slice shows the no-matches text.
                string letters = page.Count == 0
                    ? WarehouseLocalization.Text(language, "board.no_matches")
                    : Initial(page.First().Name) + " - " + Initial(page.Last().Name);
                WriteBoardCell(panelByCell, 0, "<color=#80ffff>" + WarehouseLocalization.Text(language, "board.warehouse") + "\n" + id.ToUpperInvariant());
                string label = control != null && !string.IsNullOrWhiteSpace(control.Prefix)
                    ? control.Prefix.ToUpperInvariant()
                    : letters;
                // Orange header text signals that a control, not the rotation, chose the page or
                // filter.
                string boardColor = control == null ? "white" : "#ffb347";
                WriteBoardCell(panelByCell, 1, "<color=" + boardColor + ">" + WarehouseLocalization.Text(language, "board.stock") + "\n" + label);
                WriteBoardCell(panelByCell, 2, "<color=" + boardColor + ">" + WarehouseLocalization.Text(language, "board.page") + "\n"
                    + (pageIndex + 1) + " / " + warehousePageCount);
                WriteBoardCell(panelByCell, 3, "<color=" + capacityColor + ">" + WarehouseLocalization.Text(language, "board.chests") + "\n" + capacityValue);
                // Unused body cells are filled with "-" so stale text from an earlier page does
                // not remain.
                for (int cell = 0; cell < BoardPageSize; cell++)
                {
                    string value = cell < page.Count
                        ? "<color=white>" + page[cell].Name + "\n<color=#80ffff>" + FormatAmount(page[cell].Amount)
                        : "<color=white>-";
                    WriteBoardCell(panelByCell, cell + 4, value);
                }
            }
        }

        private NetworkOverview GetNetworkOverview(
            string language,
            List<WarehouseNode> network,
            List<ServersideQoLZDO> containers,
            float markerRange2,
            ContainerRegistryProcessor registry)
        {
            // The signature combines the resolved language with each valid node's id, radius and
            // input position, sorted by id. A change to any of these forces a rebuild.
            string signature = WarehouseLocalization.Resolve(language) + "|" + string.Join("|", network
                .Where(x => x.Valid)
                .OrderBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Id.ToUpperInvariant() + ":" + x.Radius.ToString("0.###", CultureInfo.InvariantCulture) + ":" + x.Input.ZDO.GetPosition()));
            // The cached overview is reused only when it is not marked dirty, its signature
            // matches, and it is younger than the scan interval, which counts as at least 3
            // seconds.
            if (_networkOverview != null && !_networkOverviewDirty && _networkOverview.Signature == signature
                && (DateTime.UtcNow - _networkOverviewAt).TotalSeconds < Math.Max(3f, ConfigBase<WarehouseConfig>.Instance.ScanInterval.Value))
            {
                return _networkOverview;
            }

            List<BoardMessage> rows = new List<BoardMessage>();
            int chestCount = 0;
            int itemCount = 0;
            // Item types are counted by distinct shared name with ordinal comparison, across all
            // nodes together.
            HashSet<string> types = new HashSet<string>(StringComparer.Ordinal);
            foreach (WarehouseNode node in network.Where(x => x.Valid).OrderBy(x => x.Id, StringComparer.OrdinalIgnoreCase))
            {
                // Chests are gathered per node, and the chest and stock totals are summed over the
                // nodes.
                List<ServersideQoLZDO> nodeChests = StoresForNode(node, containers, markerRange2, registry);
                List<ItemDrop.ItemData> nodeItems = nodeChests
                    .SelectMany(x => InventoryFor(registry, x)?.Items ?? Enumerable.Empty<ItemDrop.ItemData>())
                    .Where(x => x != null && x.m_stack > 0 && x.m_shared != null)
                    .ToList();
                int nodeStock = nodeItems.Sum(x => x.m_stack);
                chestCount += nodeChests.Count;
                itemCount += nodeStock;
                foreach (ItemDrop.ItemData item in nodeItems)
                {
                    types.Add(item.m_shared.m_name);
                }
                // Each node row reads as stock followed by its chest count, for example "1.2k /
                // 6K" depending on FormatAmount.
                rows.Add(new BoardMessage(node.Id.ToUpperInvariant(), FormatAmount(nodeStock) + " / " + nodeChests.Count + "K", "#80ffff"));
            }

            // The four summary rows follow the node rows: valid warehouse count, chests, total
            // stock and distinct types.
            rows.Add(new BoardMessage(WarehouseLocalization.Text(language, "network.warehouses"), network.Count(x => x.Valid).ToString(CultureInfo.InvariantCulture), "#80ff80"));
            rows.Add(new BoardMessage(WarehouseLocalization.Text(language, "network.chests_world"), chestCount.ToString(CultureInfo.InvariantCulture), "#80ff80"));
            rows.Add(new BoardMessage(WarehouseLocalization.Text(language, "network.stock_world"), FormatAmount(itemCount), "#80ff80"));
            rows.Add(new BoardMessage(WarehouseLocalization.Text(language, "network.types_world"), types.Count.ToString(CultureInfo.InvariantCulture), "#80ff80"));
            // The rebuild stores its timestamp and clears the dirty flag, so later calls within
            // the interval return this same object.
            _networkOverview = new NetworkOverview(signature, rows);
            _networkOverviewAt = DateTime.UtcNow;
            _networkOverviewDirty = false;
            return _networkOverview;
        }
    }
}
