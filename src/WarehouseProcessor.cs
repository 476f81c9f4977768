/*
 * Links sign ZDOs to named warehouses. It schedules warehouse reprocessing when stored containers
 * change, and it keeps a per-session performance log and a persistent last-known stock cache.
 * Initialize first empties every per-session collection, then opens the log, reloads stock from
 * disk, and finally subscribes to the container registry. OnContainerChanged drops the cached
 * inventory for the changed container and marks each affected warehouse dirty, at most once per
 * warehouse. SaveStockCache writes the snapshot dictionaries back through a temporary file.
 * WarehouseId resolves a sign's warehouse first from stored ZDO strings, then from a marker in the
 * sign text.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using BririVel;
using ServersideQoL;
using ServersideQoL.Processors;
using UnityEngine;

namespace BririVel
{
    [Processor("1f3823e7-1db0-4857-b8b8-e377bd8cd191")]
    [RunAfter<ContainerRegistryProcessor>]
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        /// <summary>
        /// ZDO string keys for per-sign metadata; WarehouseId reads the request, info, board and
        /// stats warehouse keys in that order and takes the first non-blank value.
        /// </summary>
        private const string RequestWarehouseKey = "BririVel.RequestWarehouse";
        private const string InfoWarehouseKey = "BririVel.InfoWarehouse";
        private const string BoardWarehouseKey = "BririVel.BoardWarehouse";
        private const string BoardGroupKey = "BririVel.BoardGroup";
        private const string BoardCellKey = "BririVel.BoardCell";
        private const string BoardRenderedTextKey = "BririVel.BoardRenderedText";
        private const string StatsWarehouseKey = "BririVel.StatsWarehouse";
        private const string StatsGroupKey = "BririVel.StatsGroup";
        private const string StatsCellKey = "BririVel.StatsCell";
        private const string StatsHistoryKey = "BririVel.StatsHistory";
        private const string StatsControlKey = "BririVel.StatsControl";
        private const string RequestRenderedTextKey = "BririVel.RequestRenderedText";
        private const string RequestTargetsKey = "BririVel.RequestTargets";
        private const string HelpGroupKey = "BririVel.HelpGroup";
        private const string HelpChildKey = "BririVel.HelpChild";
        private const string HelpWarehouseKey = "BririVel.HelpWarehouse";
        private const int BoardColumns = 4;
        private const int BoardRows = 4;
        /// <summary>
        /// Evaluates to 16 cells for the 4 by 4 board grid.
        /// </summary>
        private const int BoardCellCount = BoardColumns * BoardRows;
        private const int BoardPageSize = 12;
        private const int BoardAnchorCell = 12;
        private const int StatsColumns = 4;
        private const int StatsRows = 4;
        /// <summary>
        /// Evaluates to 16 cells for the 4 by 4 statistics grid.
        /// </summary>
        private const int StatsCellCount = StatsColumns * StatsRows;
        private const int StatsAnchorCell = 12;
        private const string AutoChestXKey = "BririVel.AutoChestX";
        private const string AutoChestYKey = "BririVel.AutoChestY";
        private const string AutoChestZKey = "BririVel.AutoChestZ";
        private const string AutoLabelItemKey = "BririVel.AutoLabelItem";
        private const string AutoLabelManagedKey = "BririVel.AutoLabelManaged";
        private const string InputRadiusKey = "BririVel.InputRadius";
        private const string InputWarehouseKey = "BririVel.InputWarehouse";
        private const string InputCanonicalKey = "BririVel.InputCanonical";
        private const float GroupRecoveryDistance = 50f;
        private static bool _germanNamesLoaded;
        /// <summary>
        /// Sector-indexed sets of container ZDOs, assigned from the registry in Initialize.
        /// </summary>
        private ServersideQoL.Utilities.SectorDictionary<System.Collections.Generic.HashSet<ServersideQoL.ServersideQoLZDO>> _containers;
        private WarehouseProcessor.NetworkOverview _networkOverview;
        private System.DateTime _networkOverviewAt;
        /// <summary>
        /// When null, StorageSigns falls back to the full _signs collection.
        /// </summary>
        private System.Collections.Generic.List<ServersideQoL.ServersideQoLZDO> _storageSigns;
        private System.Collections.Generic.HashSet<ServersideQoL.ServersideQoLZDO> _localStorage;
        private System.DateTime _globalInputValidationAt;
        private string _validatedTopology;
        /// <summary>
        /// Per-cycle cache of inventory reads; OnContainerChanged removes the changed container
        /// through a null-conditional call because this may be null.
        /// </summary>
        private System.Collections.Generic.Dictionary<ServersideQoL.ServersideQoLZDO, ServersideQoL.Processors.ContainerState.IInventory> _cycleInventories;
        private string _performanceLogPath;
        private string _stockCachePath;
        private bool _performanceLogDisabled;
        /// <summary>
        /// Per-cycle counters and timings whose names match the columns of the header line written
        /// by InitializePerformanceLog.
        /// </summary>
        private int _cycleContainers;
        private int _cycleSigns;
        private int _cycleStores;
        private int _cycleInventoryReads;
        private long _cycleTopologyMs;
        private long _cycleClassifyMs;
        private long _cycleDisplayMs;
        private long _cycleTransferMs;
        private int _cyclePeers;
        private int _cyclePingAverage;
        private int _cyclePingMaximum;
        private float _cycleLocalQualityMinimum;
        private float _cycleRemoteQualityMinimum;
        private float _cycleOutBytesPerSecond;
        private float _cycleInBytesPerSecond;
        private System.Collections.Generic.IEnumerable<ServersideQoL.ServersideQoLZDO> StorageSigns
        {
            get
            {
                // Assigned to the interface type first so the null-coalescing fallback to _signs
                // compiles with a single result type.
                System.Collections.Generic.IEnumerable<ServersideQoL.ServersideQoLZDO> signs = _storageSigns;
                return signs ?? _signs;
            }
        }

        protected override void Initialize()
        {
            // Every cache, schedule and snapshot is emptied before the stock cache is reloaded
            // below, so the reload starts from empty dictionaries rather than merging into stale
            // ones.
            _signs.Clear();
            _pendingLabels.Clear(); _requestClearAt.Clear(); _orphanBoardSeenAt.Clear(); _boardControls.Clear(); _helpPendingAt.Clear(); _boardEnsurePendingAt.Clear(); _boardReadyGroups.Clear(); _statsEnsurePendingAt.Clear(); _statsReadyGroups.Clear(); _statsControls.Clear(); _deliveryNotices.Clear(); _boardVisits.Clear(); _networkOverview = null; _networkOverviewDirty = true;
            _warehouseNextRun.Clear(); _warehousesRunning.Clear(); _warehousesDirty.Clear(); _knownNodes.Clear(); _validatedTopology = null;
            _lastAwake.Clear(); _lastCompleted.Clear(); _spatialLookups.Clear(); _storageSigns = null; _localStorage = null;
            _slowCycleLoggedAt.Clear(); _slowSampleAt.Clear(); _performanceWindows.Clear(); _boardAwakeUntil.Clear();
            _warehouseStockSnapshots.Clear(); _warehouseStockTimes.Clear(); _freshlyReadWarehouses.Clear();
            _globalInputErrors.Clear();
            // Reset to the earliest possible time, matching the other cleared validation state.
            _globalInputValidationAt = System.DateTime.MinValue;
            _requestSearchNotices.Clear();
            _inventoryIndex.Clear();
            // The log is recreated before the stock cache loads, and both run before the registry
            // subscription.
            InitializePerformanceLog();
            InitializeStockCache();

            ContainerRegistryProcessor registry = Processor.Instance<ContainerRegistryProcessor>();
            _containers = registry.GetContainers(100f);
            // Removing the handler before adding it keeps a repeated Initialize from registering
            // OnContainerChanged twice, which would double every notification.
            registry.ContainerChanged -= OnContainerChanged;
            registry.ContainerChanged += OnContainerChanged;
            WarehouseLocalization.Initialize(message => Logger.LogInfo(message));
            LoadGermanNames();
            Logger.LogInfo(
                "BririVel " + WarehousePlugin.Version + ": localization, configurable capacity alerts, player-safe input ownership, solo-friendly visit deltas, target stock shopping list, delivery confirmation, automatic IN help sign, interactive rotating 4x4 stock board, rolling 4x4 statistics board, persistent linked automatic signs, safe transfers and multi-item withdrawal initialized; " +
                $"{GermanNames.Count} EN/DE item names loaded.");
            Logger.LogInfo("Performance revision spatial-local-20260923: local labels, spatial links, coalesced scheduling, on-demand world reads.");
        }

        /// <summary>
        /// Marks the overview dirty and invalidates cached inventory for the changed container,
        /// then decides which warehouses need another pass.
        /// </summary>
        private void OnContainerChanged(ServersideQoLZDO changed, ContainerState state)
        {
            _networkOverviewDirty = true;
            if (changed != null)
            {
                _inventoryIndex.Remove(changed);
                _cycleInventories?.Remove(changed);
            }
            // Case-insensitive so several signs of one warehouse, even with differently cased ids,
            // are considered only once; the first sign found is the one scheduled.
            var scheduledWarehouses = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var sign in _signs)
            {
                var id = WarehouseId(sign);
                if (string.IsNullOrWhiteSpace(id) || !scheduledWarehouses.Add(id)) continue;
                // Skips a warehouse only when its node is known and the changed container lies
                // outside its radius, comparing squared distances to avoid a square root. Example:
                // radius 10 and a container 12 away give 144 > 100, so it is skipped. With a null
                // change or an unknown node, the warehouse is scheduled.
                if (changed != null && _knownNodes.TryGetValue(id, out var node)
                    && Distance2(changed, node.Input) > node.Radius * node.Radius)
                    continue;
                // HashSet.Add returns false for a warehouse already marked dirty, so a burst of
                // changes schedules each warehouse once, with a 0.5 delay.
                if (_warehousesDirty.Add(id)) ScheduleReprocessing(sign, 0.5f);
            }
        }

        /// <summary>
        /// Truncates the log on every initialization and writes a UTF-8 header with a byte order
        /// mark. Any I/O failure disables logging for the session instead of throwing.
        /// </summary>
        private void InitializePerformanceLog()
        {
            _performanceLogDisabled = false;
            var folder = System.IO.Path.Combine(Paths.PluginPath, "BririVel");
            _performanceLogPath = System.IO.Path.Combine(folder, "BririVel-performance.log");
            try
            {
                System.IO.Directory.CreateDirectory(folder);
                System.IO.File.WriteAllText(
                    _performanceLogPath,
                    "BririVel " + WarehousePlugin.Version + " performance log\r\n" +
                    $"Started UTC: {System.DateTime.UtcNow:O}\r\n" +
                    "Revision: spatial-local-20260923; SUMMARY phase times are independent maxima; SLOW sampled at most once per 10s; skipped means throttled callbacks, not failed work.\r\n" +
                    "UTC | kind | warehouse | state | cycles | skipped | avg_ms | max_ms | topology_ms | classify_ms | display_ms | transfer_ms | containers | signs | stores | inventory_reads | peers | ping_avg_ms | ping_max_ms | local_quality_min | remote_quality_min | out_Bps | in_Bps\r\n",
                    new System.Text.UTF8Encoding(true));
                // Also removes a file of the same name under the BepInEx root through
                // DeleteLegacyLog.
                DeleteLegacyLog(System.IO.Path.Combine(Paths.BepInExRootPath, "BririVel-performance.log"), "performance");
                Logger.LogInfo("Performance log reset: " + _performanceLogPath);
            }
            catch (System.Exception ex)
            {
                _performanceLogDisabled = true;
                Logger.LogWarning("Could not create warehouse performance log: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads tab-separated lines of base64 warehouse key, base64 item name, positive amount and
        /// an optional ISO timestamp. Lines with fewer than three fields or an unparsable or
        /// non-positive amount are skipped. Invalid base64 throws into the catch, which stops the
        /// load but keeps lines already read.
        /// </summary>
        private void InitializeStockCache()
        {
            string folder = System.IO.Path.Combine(Paths.PluginPath, "BririVel");
            _stockCachePath = System.IO.Path.Combine(folder, "BririVel-stock-cache.tsv");
            try
            {
                System.IO.Directory.CreateDirectory(folder);
                // A missing file is not an error; the folder is still created so a later save can
                // succeed.
                if (!System.IO.File.Exists(_stockCachePath)) return;
                foreach (string line in System.IO.File.ReadAllLines(_stockCachePath, Encoding.UTF8))
                {
                    string[] parts = line.Split('\t');
                    if (parts.Length < 3 || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount) || amount <= 0)
                        continue;
                    string key = Encoding.UTF8.GetString(System.Convert.FromBase64String(parts[0]));
                    string item = Encoding.UTF8.GetString(System.Convert.FromBase64String(parts[1]));
                    if (!_warehouseStockSnapshots.TryGetValue(key, out var stocks))
                    {
                        stocks = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
                        _warehouseStockSnapshots[key] = stocks;
                    }
                    stocks[item] = amount;
                    // Parsed and stored as UTC. Because every item line of a warehouse carries the
                    // timestamp, the last line read for a warehouse sets it.
                    if (parts.Length >= 4 && System.DateTime.TryParse(parts[3], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out System.DateTime time))
                        _warehouseStockTimes[key] = time.ToUniversalTime();
                }
                Logger.LogInfo($"Loaded last-known stock for {_warehouseStockSnapshots.Count} warehouse(s).");
            }
            catch (System.Exception ex) { Logger.LogWarning("Could not read warehouse stock cache: " + ex.Message); }
        }

        /// <summary>
        /// Writes a temporary file first and replaces the cache only after that write succeeds, so
        /// a failed write leaves the previous cache in place.
        /// </summary>
        private void SaveStockCache()
        {
            if (string.IsNullOrWhiteSpace(_stockCachePath)) return;
            try
            {
                string tempPath = _stockCachePath + ".tmp";
                // Sorting by warehouse and item makes output deterministic. Zero or negative
                // amounts are dropped, so a warehouse with no positive stock writes no lines and
                // is absent after the next load.
                var lines = _warehouseStockSnapshots
                    .OrderBy(pair => pair.Key, System.StringComparer.OrdinalIgnoreCase)
                    .SelectMany(warehouse => warehouse.Value
                        .Where(stock => stock.Value > 0)
                        .OrderBy(stock => stock.Key, System.StringComparer.Ordinal)
                        .Select(stock =>
                        {
                            // Without a timestamp the fourth field is empty, which TryParse
                            // rejects on load, so no time is restored for that warehouse.
                            string updated = _warehouseStockTimes.TryGetValue(warehouse.Key, out var time)
                                ? time.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
                                : string.Empty;
                            return System.Convert.ToBase64String(Encoding.UTF8.GetBytes(warehouse.Key)) + "\t" +
                                   System.Convert.ToBase64String(Encoding.UTF8.GetBytes(stock.Key)) + "\t" +
                                   stock.Value.ToString(CultureInfo.InvariantCulture) + "\t" + updated;
                        }));
                System.IO.File.WriteAllLines(tempPath, lines, Encoding.UTF8);
                if (System.IO.File.Exists(_stockCachePath)) System.IO.File.Delete(_stockCachePath);
                System.IO.File.Move(tempPath, _stockCachePath);
            }
            catch (System.Exception ex) { Logger.LogWarning("Could not save warehouse stock cache: " + ex.Message); }
        }

        /// <summary>
        /// Same reference, including both null, counts as equal; one null does not. Equal counts
        /// plus every left key found in the right dictionary with the same value prove equality.
        /// For example, {A:1} versus {A:1, B:0} is false because the counts differ.
        /// </summary>
        private static bool StockEqual(
            System.Collections.Generic.Dictionary<string, int> left,
            System.Collections.Generic.Dictionary<string, int> right)
        {
            if (ReferenceEquals(left, right)) return true;
            return left != null && right != null && left.Count == right.Count &&
                   left.All(pair => right.TryGetValue(pair.Key, out int value) && value == pair.Value);
        }

        private static string WarehouseId(ServersideQoLZDO sign)
        {
            foreach (var key in new[] { RequestWarehouseKey, InfoWarehouseKey, BoardWarehouseKey, StatsWarehouseKey })
            {
                string value = sign.ZDO.GetString(key, string.Empty);
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            // Falls back to the "id" group of Marker matched against the sign's plain text,
            // returning an empty string when nothing matches.
            var match = Marker.Match(PlainText(sign.Vars.GetText()));
            return match.Success ? match.Groups["id"].Value.Trim() : string.Empty;
        }

        /// <summary>
        /// Returns false for every ZDO, so this processor never claims one exclusively.
        /// </summary>
        protected override bool ClaimExclusive(ServersideQoLZDO zdo) => false;
    }
}
