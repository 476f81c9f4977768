/*
 * Holds the warehouse processor's shared state and its low-level helpers. Regexes recognise sign
 * markers, and per-sign and per-warehouse dictionaries hold caches, throttle timestamps and
 * readiness flags. Move transfers part of a stack between inventories, using CanStack and Equal to
 * decide which stacks can merge. InventoryFor resolves inventories through a per-cycle cache, then
 * a longer-lived index, then the registry. Per-cycle timings and network figures, gathered by
 * CapturePeerMetrics, are folded into PerfWindow objects by RecordPerformance. AppendPerformance
 * then writes them out as pipe-separated SLOW and SUMMARY lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ServersideQoL;
using ServersideQoL.Processors;
using ServersideQoL.Processors.ContainerState;
using UnityEngine;
using ServersideQoL.Utilities;
using YamlDotNet.Serialization;
namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        /// <summary>
        /// Matches text that opens with a bracketed tag of an id (letters, digits, underscore or
        /// hyphen) and one of six roles, in any letter case. Everything after the tag, newlines
        /// included, is captured as payload. For example, "[wh:Main_1:req] wood" gives id Main_1,
        /// role req and payload " wood".
        /// </summary>
        static readonly Regex Marker = new Regex(@"^\s*\[WH:(?<id>[A-Za-z0-9_-]+):(?<role>IN|OUT|REQ|INFO|BOARD|STATS)\](?<payload>[\s\S]*)$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Unlike Marker, the three single-word markers must make up the whole text apart from
        /// surrounding whitespace, so any trailing content stops a match.
        /// </summary>
        static readonly Regex IgnoreMarker = new Regex(@"^\s*\[WH:IGNORE\]\s*$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex DeleteMarker = new Regex(@"^\s*\[WH:DELETE\]\s*$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex CleanMarker = new Regex(@"^\s*\[WH:CLEAN\]\s*$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// The name tables are static, so every processor instance shares them, and they use the
        /// default case-sensitive string comparison.
        /// </summary>
        static readonly Dictionary<string, string> GermanNames = new Dictionary<string, string>();
        static readonly Dictionary<string, string> GermanDisplayNames = new Dictionary<string, string>();
        static readonly Dictionary<string, string> EnglishNames = new Dictionary<string, string>();
        static readonly Dictionary<string, string> EnglishDisplayNames = new Dictionary<string, string>();
        static readonly Dictionary<string, string> PrefabNames = new Dictionary<string, string>();
        /// <summary>
        /// Each key maps to the set of owners that claim it, so more than one owner per alias can
        /// be detected. Keys compare ordinally, so letter case matters.
        /// </summary>
        static readonly Dictionary<string, HashSet<string>> AliasOwners = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        readonly HashSet<ServersideQoLZDO> _signs = new HashSet<ServersideQoLZDO>();
        readonly Dictionary<ServersideQoLZDO, PendingLabel> _pendingLabels = new Dictionary<ServersideQoLZDO, PendingLabel>();
        readonly Dictionary<ServersideQoLZDO, string> _labelItemTokens = new Dictionary<ServersideQoLZDO, string>();
        readonly Dictionary<ServersideQoLZDO, DateTime> _requestClearAt = new Dictionary<ServersideQoLZDO, DateTime>();
        readonly Dictionary<string, DateTime> _orphanBoardSeenAt = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        readonly Dictionary<string, BoardControl> _boardControls = new Dictionary<string, BoardControl>(StringComparer.Ordinal);
        readonly Dictionary<ServersideQoLZDO, DateTime> _helpPendingAt = new Dictionary<ServersideQoLZDO, DateTime>();
        readonly Dictionary<string, DateTime> _boardEnsurePendingAt = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        readonly HashSet<string> _boardReadyGroups = new HashSet<string>(StringComparer.Ordinal);
        readonly Dictionary<string, DateTime> _statsEnsurePendingAt = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        readonly HashSet<string> _statsReadyGroups = new HashSet<string>(StringComparer.Ordinal);
        readonly Dictionary<string, StatsControl> _statsControls = new Dictionary<string, StatsControl>(StringComparer.Ordinal);
        readonly Dictionary<string, DeliveryNotice> _deliveryNotices = new Dictionary<string, DeliveryNotice>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, BoardVisitState> _boardVisits = new Dictionary<string, BoardVisitState>(StringComparer.Ordinal);
        /// <summary>
        /// Starts set, so the overview reads as dirty until something clears the flag.
        /// </summary>
        bool _networkOverviewDirty = true;
        /// <summary>
        /// Dictionaries keyed by warehouse id compare case-insensitively, so "Main" and "main"
        /// share one entry.
        /// </summary>
        readonly Dictionary<string, DateTime> _warehouseNextRun = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _warehousesRunning = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _warehousesDirty = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, WarehouseNode> _knownNodes = new Dictionary<string, WarehouseNode>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, bool> _lastAwake = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, DateTime> _lastCompleted = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// List&lt;T&gt; compares by reference, so a lookup is found only for the exact list
        /// instance it was built for, never for another list with the same contents.
        /// </summary>
        readonly Dictionary<List<ServersideQoLZDO>, SpatialLookup<ServersideQoLZDO>> _spatialLookups = new Dictionary<List<ServersideQoLZDO>, SpatialLookup<ServersideQoLZDO>>();
        readonly Dictionary<string, DateTime> _slowCycleLoggedAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, DateTime> _slowSampleAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, DateTime> _transferDiagnosticAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, PerfWindow> _performanceWindows = new Dictionary<string, PerfWindow>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, DateTime> _boardAwakeUntil = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Dictionary<string, int>> _warehouseStockSnapshots = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, DateTime> _warehouseStockTimes = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _freshlyReadWarehouses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> _globalInputErrors = new Dictionary<string, string>(StringComparer.Ordinal);
        readonly Dictionary<string, RequestSearchNotice> _requestSearchNotices = new Dictionary<string, RequestSearchNotice>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Unlike the per-cycle cache, this index keeps non-null inventories across cycles, and
        /// InventoryFor is the only code here that fills it.
        /// </summary>
        readonly Dictionary<ServersideQoLZDO, IInventory> _inventoryIndex = new Dictionary<ServersideQoLZDO, IInventory>();
        /// <summary>
        /// Moves up to wanted units of item from source to destination and returns the count
        /// actually moved, with 0 meaning nothing changed.
        /// </summary>
        static int Move(IInventory source, IInventory destination, ItemDrop.ItemData item, int wanted)
        {
            // Clamped to at least 1, so a zero stack size cannot zero out every space calculation.
            int max = Math.Max(1, item.m_shared.m_maxStackSize);
            // Free room in existing stacks that could merge. With max 50 and compatible stacks of
            // 30 and 45, this is 20 + 5 = 25.
            int compatibleSpace = destination.Items.Where(x => CanStack(x, item)).Sum(x => Math.Max(0, max - x.m_stack));
            // Each item entry occupies one slot, so an 8x4 grid holding 10 entries leaves 22 empty
            // slots.
            int emptySlots = destination.Inventory.GetWidth() * destination.Inventory.GetHeight() - destination.Items.Count;
            int amount = WarehouseContainerPolicy.TransferAmount(item.m_stack, wanted, max, compatibleSpace, emptySlots);
            if (amount <= 0) return 0;
            var transfer = item.Clone(); transfer.m_stack = amount;
            // The destination is filled first. If AddItem refuses, nothing has left the source yet
            // and the call simply returns 0.
            if (!destination.Inventory.AddItem(transfer)) return 0;
            // If the source cannot give up the amount, the copy just added is removed again so no
            // items are duplicated.
            if (!source.Inventory.RemoveItem(item, amount)) { destination.Inventory.RemoveItem(transfer, amount); return 0; }
            // Both inventories are saved only after both sides succeed.
            destination.Save(); source.Save(); return amount;
        }
        static bool HasItem(IInventory inventory, ItemDrop.ItemData item) => inventory != null && inventory.Items.Any(x => CanStack(x, item));
        /// <summary>
        /// Two items stack only when name, quality, world level, variant and custom data all match.
        /// A null on either side always gives false.
        /// </summary>
        static bool CanStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            return a != null && b != null && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel && a.m_variant == b.m_variant && Equal(a.m_customData, b.m_customData);
        }
        /// <summary>
        /// Resolves the inventory behind a container ZDO, checking the per-cycle cache, then the
        /// persistent index, then the registry.
        /// </summary>
        IInventory InventoryFor(ContainerRegistryProcessor registry, ServersideQoLZDO zdo)
        {
            if (zdo == null) return null;
            // The cycle cache is checked first. Because it also records null results, a missing
            // inventory is looked up at most once per cycle.
            if (_cycleInventories != null && _cycleInventories.TryGetValue(zdo, out var inventory)) return inventory;
            if (!_inventoryIndex.TryGetValue(zdo, out inventory))
            {
                inventory = registry.GetState(zdo)?.GetInventory();
                // Null results are not indexed, so a container without state is asked of the
                // registry again in a later cycle.
                if (inventory != null) _inventoryIndex[zdo] = inventory;
                // Counts every miss of the persistent index. Index hits and cycle-cache hits do
                // not add to it.
                _cycleInventoryReads++;
            }
            if (_cycleInventories != null) _cycleInventories[zdo] = inventory;
            return inventory;
        }
        /// <summary>
        /// Returns the open window for id, creating one that starts now if none exists.
        /// </summary>
        PerfWindow PerformanceWindow(string id)
        {
            if (_performanceWindows.TryGetValue(id, out var stored)) return stored;
            stored = new PerfWindow { Since = DateTime.UtcNow };
            _performanceWindows[id] = stored;
            return stored;
        }
        /// <summary>
        /// Folds one cycle's measurements into the id's window. Phase times, reads, peers, ping and
        /// traffic keep their maximum and link quality keeps its minimum. Container, sign and store
        /// counts are overwritten with the latest cycle's values.
        /// </summary>
        void RecordPerformance(string id, bool awake, long elapsedMs)
        {
            var stored = PerformanceWindow(id);
            stored.Cycles++;
            if (awake) stored.AwakeCycles++; else stored.SleepingCycles++;
            stored.TotalMs += elapsedMs;
            stored.MaxMs = Math.Max(stored.MaxMs, elapsedMs);
            stored.TopologyMs = Math.Max(stored.TopologyMs, _cycleTopologyMs);
            stored.ClassifyMs = Math.Max(stored.ClassifyMs, _cycleClassifyMs);
            stored.DisplayMs = Math.Max(stored.DisplayMs, _cycleDisplayMs);
            stored.TransferMs = Math.Max(stored.TransferMs, _cycleTransferMs);
            stored.Containers = _cycleContainers; stored.Signs = _cycleSigns; stored.Stores = _cycleStores;
            stored.InventoryReads = Math.Max(stored.InventoryReads, _cycleInventoryReads);
            stored.Peers = Math.Max(stored.Peers, _cyclePeers);
            stored.PingAverage = Math.Max(stored.PingAverage, _cyclePingAverage);
            stored.PingMaximum = Math.Max(stored.PingMaximum, _cyclePingMaximum);
            stored.LocalQualityMinimum = Math.Min(stored.LocalQualityMinimum, _cycleLocalQualityMinimum);
            stored.RemoteQualityMinimum = Math.Min(stored.RemoteQualityMinimum, _cycleRemoteQualityMinimum);
            stored.OutBytesPerSecond = Math.Max(stored.OutBytesPerSecond, _cycleOutBytesPerSecond);
            stored.InBytesPerSecond = Math.Max(stored.InBytesPerSecond, _cycleInBytesPerSecond);
            // A cycle of 50 ms or more is logged on its own, but at most once every 10 seconds per
            // id. Its average and maximum are both that cycle's time, and its cycle count is 1.
            if (elapsedMs >= 50 && (!_slowSampleAt.TryGetValue(id, out var lastSaved) || (DateTime.UtcNow - lastSaved).TotalSeconds >= 10))
            {
                _slowSampleAt[id] = DateTime.UtcNow;
                AppendPerformance("SLOW", id, awake ? "awake" : "sleeping", 1, stored.Skipped, elapsedMs, elapsedMs, _cycleTopologyMs, _cycleClassifyMs, _cycleDisplayMs, _cycleTransferMs,
                    _cycleContainers, _cycleSigns, _cycleStores, _cycleInventoryReads, _cyclePeers, _cyclePingAverage, _cyclePingMaximum,
                    _cycleLocalQualityMinimum, _cycleRemoteQualityMinimum, _cycleOutBytesPerSecond, _cycleInBytesPerSecond);
            }
            // A summary is written only once the window is at least 30 seconds old. Until then the
            // call returns after updating the window.
            if ((DateTime.UtcNow - stored.Since).TotalSeconds < 30) return;
            // The average is TotalMs divided by Cycles, so 120 cycles totalling 600 ms gives 5.0.
            // A window with no cycles reports 0 rather than dividing by zero.
            AppendPerformance("SUMMARY", id, $"awake={stored.AwakeCycles};sleeping={stored.SleepingCycles}", stored.Cycles, stored.Skipped,
                stored.Cycles == 0 ? 0 : (double)stored.TotalMs / stored.Cycles, stored.MaxMs, stored.TopologyMs, stored.ClassifyMs, stored.DisplayMs, stored.TransferMs,
                stored.Containers, stored.Signs, stored.Stores, stored.InventoryReads, stored.Peers, stored.PingAverage, stored.PingMaximum,
                stored.LocalQualityMinimum, stored.RemoteQualityMinimum, stored.OutBytesPerSecond, stored.InBytesPerSecond);
            // The window is replaced after its summary is written, so the next summary covers only
            // later cycles.
            _performanceWindows[id] = new PerfWindow { Since = DateTime.UtcNow };
        }
        /// <summary>
        /// Returns true at most once per 30 seconds for each id. The timestamp is updated only when
        /// it returns true, so refused calls do not push the next allowed time back.
        /// </summary>
        bool ShouldLogTransferDiagnostic(string id)
        {
            var now = DateTime.UtcNow;
            if (_transferDiagnosticAt.TryGetValue(id, out var last) && (now - last).TotalSeconds < 30) return false;
            _transferDiagnosticAt[id] = now;
            return true;
        }
        /// <summary>
        /// Appends one line with 22 pipe-separated fields in a fixed order. The order runs:
        /// timestamp, kind, id, state, cycles, skipped, average, maximum, the four phase times,
        /// container, sign and store counts, inventory reads, peers, ping average and maximum,
        /// local and remote quality, then out and in bytes per second.
        /// </summary>
        void AppendPerformance(string kind, string id, string state, int cycles, int skipped, double averageMs, long maximumMs, long topologyMs, long classifyMs, long displayMs, long transferMs,
            int containers, int signs, int stores, int inventoryReads, int peers, int pingAverage, int pingMaximum,
            float localQualityMinimum, float remoteQualityMinimum, float outBytesPerSecond, float inBytesPerSecond)
        {
            // Does nothing once logging has been disabled or when no path is set.
            if (_performanceLogDisabled || string.IsNullOrWhiteSpace(_performanceLogPath)) return;
            try
            {
                // The timestamp uses the round-trip "O" format, and fractional values use the
                // invariant culture so the decimal separator does not depend on server locale.
                var line = string.Join(" | ", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), kind, id, state,
                    cycles.ToString(), skipped.ToString(), averageMs.ToString("0.0", CultureInfo.InvariantCulture), maximumMs.ToString(),
                    topologyMs.ToString(), classifyMs.ToString(), displayMs.ToString(), transferMs.ToString(),
                    containers.ToString(), signs.ToString(), stores.ToString(), inventoryReads.ToString(),
                    peers.ToString(), pingAverage.ToString(), pingMaximum.ToString(),
                    localQualityMinimum.ToString("0.000", CultureInfo.InvariantCulture),
                    remoteQualityMinimum.ToString("0.000", CultureInfo.InvariantCulture),
                    outBytesPerSecond.ToString("0", CultureInfo.InvariantCulture), inBytesPerSecond.ToString("0", CultureInfo.InvariantCulture));
                File.AppendAllText(_performanceLogPath, line + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception exception)
            {
                // A failed write sets the disabled flag, so every later call returns early instead
                // of retrying and warning each cycle.
                _performanceLogDisabled = true;
                Logger.LogWarning("Warehouse performance log disabled after write failure: " + exception.Message);
            }
        }
        /// <summary>
        /// Fills the per-cycle network fields that RecordPerformance reads.
        /// </summary>
        void CapturePeerMetrics(IReadOnlyList<Peer> peers)
        {
            // Neutral values are set first: zero peers, ping and traffic, and quality 1. If ZNet
            // is absent or a call throws, those values remain.
            _cyclePeers = 0;
            _cyclePingAverage = _cyclePingMaximum = 0;
            _cycleLocalQualityMinimum = _cycleRemoteQualityMinimum = 1f;
            _cycleOutBytesPerSecond = _cycleInBytesPerSecond = 0f;
            if (ZNet.instance == null) return;
            try
            {
                ZNet.instance.GetNetStats(out var localQuality, out var remoteQuality, out var ping, out var outBytes, out var inBytes);
                _cyclePeers = Math.Max(0, ZNet.instance.GetNrOfPlayers());
                // GetNetStats reports a single ping, so the average and the maximum receive the
                // same value, clamped to be non-negative.
                _cyclePingAverage = _cyclePingMaximum = Math.Max(0, ping);
                _cycleLocalQualityMinimum = localQuality;
                _cycleRemoteQualityMinimum = remoteQuality;
                _cycleOutBytesPerSecond = Math.Max(0f, outBytes);
                _cycleInBytesPerSecond = Math.Max(0f, inBytes);
            }
            catch { }
        }
        /// <summary>
        /// Deletes the file at path if it exists. A failed delete only logs a warning and never
        /// throws to the caller.
        /// </summary>
        void DeleteLegacyLog(string path, string kind)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
            try
            {
                File.Delete(path);
                Logger.LogInfo("Removed legacy warehouse " + kind + " log: " + path);
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not remove legacy warehouse " + kind + " log '" + path + "': " + exception.Message);
            }
        }
        /// <summary>
        /// Compares two string dictionaries by content. Two nulls, or the same instance, count as
        /// equal, while one null, different counts or any key with a different or missing value
        /// make them unequal.
        /// </summary>
        static bool Equal(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Count != b.Count) return false;
            foreach (var pair in a) if (!b.TryGetValue(pair.Key, out var other) || other != pair.Value) return false;
            return true;
        }
        /// <summary>
        /// Flattens every container group into one list. Distinct keeps a container listed in
        /// several groups only once, and a null source yields an empty list.
        /// </summary>
        List<ServersideQoLZDO> AllContainers() => _containers != null
            ? _containers.Values.SelectMany(x => x).Distinct().ToList()
            : new List<ServersideQoLZDO>();
        /// <summary>
        /// Returns the squared distance, which avoids a square root, so callers compare it against
        /// a squared range.
        /// </summary>
        static float Distance2(ServersideQoLZDO a, ServersideQoLZDO b) => (a.ZDO.GetPosition() - b.ZDO.GetPosition()).sqrMagnitude;
        /// <summary>
        /// True when any non-null peer is within distance of any non-null cell. Null peers or no
        /// cells give false, and a distance of 20 compares squared lengths against 400.
        /// </summary>
        static bool IsPanelAwake(IReadOnlyList<Peer> peers, IEnumerable<ServersideQoLZDO> cells, float distance)
        {
            if (peers == null) return false;
            float distance2 = distance * distance;
            var positions = cells.Where(cell => cell != null).Select(cell => cell.ZDO.GetPosition()).ToList();
            return peers.Any(peer => peer != null && positions.Any(position => (peer.RefPos - position).sqrMagnitude <= distance2));
        }

        /// <summary>
        /// Finds the nearest persisted object that is a container, within a squared range, using a
        /// spatial index over world positions.
        /// </summary>
        sealed class PersistedContainerSpatialLookup
        {
            readonly SpatialLookup<ZDO> lookup;
            readonly HashSet<ZDO> checkedObjects = new HashSet<ZDO>();
            readonly HashSet<ZDO> containers = new HashSet<ZDO>();

            internal PersistedContainerSpatialLookup(List<ZDO> objects)
            {
                lookup = new SpatialLookup<ZDO>(objects, zdo => zdo.GetPosition().x, zdo => zdo.GetPosition().y, zdo => zdo.GetPosition().z);
            }

            /// <summary>
            /// range2 is a squared distance, matching how Distance2 measures.
            /// </summary>
            internal ZDO Nearest(ZDO sign, float range2)
            {
                var position = sign.GetPosition();
                return lookup.Nearest(position.x, position.y, position.z, range2, IsContainer, true);
            }

            /// <summary>
            /// Memoises results per ZDO, so each candidate's prefab is inspected at most once per
            /// lookup instance.
            /// </summary>
            bool IsContainer(ZDO candidate)
            {
                if (containers.Contains(candidate)) return true;
                if (checkedObjects.Contains(candidate)) return false;
                checkedObjects.Add(candidate);
                // When ZNetScene is unavailable or the prefab has no Container component, the
                // candidate is recorded as checked and stays a non-container for this instance's
                // lifetime.
                if (ZNetScene.instance?.GetPrefab(candidate.GetPrefab())?.GetComponent<Container>() == null) return false;
                containers.Add(candidate);
                return true;
            }
        }
        /// <summary>
        /// Pairs a sign with its payload text.
        /// </summary>
        sealed class Request { public Request(ServersideQoLZDO sign, string payload) { Sign = sign; Payload = payload; } public ServersideQoLZDO Sign { get; } public string Payload { get; } }
        sealed class RequestSuggestion
        {
            public string Token { get; set; }
            public string Name { get; set; }
            public int Score { get; set; }
            /// <summary>
            /// Amounts and statuses are keyed case-insensitively.
            /// </summary>
            public Dictionary<string, int> Amounts { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Statuses { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Holds a search query, its matches, and the start and end times between which it applies.
        /// All of these are fixed at construction.
        /// </summary>
        sealed class RequestSearchNotice
        {
            public RequestSearchNotice(string query, List<RequestSuggestion> matches, DateTime startedAt, DateTime until)
            {
                Query = query;
                Matches = matches;
                StartedAt = startedAt;
                Until = until;
            }

            public string Query { get; }
            public List<RequestSuggestion> Matches { get; }
            public DateTime StartedAt { get; }
            public DateTime Until { get; }
        }
        sealed class PersistedSign
        {
            public PersistedSign(ZDO zdo, string text) { Zdo = zdo; Text = text; }
            public ZDO Zdo { get; }
            public string Text { get; }
        }
        sealed class PersistedContainer
        {
            /// <summary>
            /// A null item list becomes an empty list, so Items is never null.
            /// </summary>
            public PersistedContainer(ZDO zdo, List<ItemDrop.ItemData> items) { Zdo = zdo; Items = items ?? new List<ItemDrop.ItemData>(); }
            public ZDO Zdo { get; }
            public List<ItemDrop.ItemData> Items { get; }
        }
        sealed class PersistedWarehouse
        {
            public PersistedWarehouse(string id, ZDO sign, ZDO input, float radius) { Id = id; Sign = sign; Input = input; Radius = radius; }
            public string Id { get; }
            public ZDO Sign { get; }
            public ZDO Input { get; }
            public float Radius { get; }
        }
        sealed class PersistedInputCandidate
        {
            /// <summary>
            /// Bundles an input candidate with its infrastructure count and a canonical flag for
            /// comparison with other candidates.
            /// </summary>
            public PersistedInputCandidate(string id, ZDO sign, ZDO input, int infrastructure, bool canonical) { Id = id; Sign = sign; Input = input; Infrastructure = infrastructure; Canonical = canonical; }
            public string Id { get; }
            public ZDO Sign { get; }
            public ZDO Input { get; }
            public int Infrastructure { get; }
            public bool Canonical { get; }
        }
        /// <summary>
        /// Describes a warehouse whose storage area is a sphere of the given radius around its
        /// input container.
        /// </summary>
        sealed class WarehouseNode
        {
            public WarehouseNode(string id, ServersideQoLZDO sign, ServersideQoLZDO input, float radius, string language) { Id = id; Sign = sign; Input = input; Radius = radius; Language = language; }
            public string Id { get; }
            public ServersideQoLZDO Sign { get; }
            public ServersideQoLZDO Input { get; }
            public float Radius { get; }
            public Vector3 Position => Input.Position;
            public float StorageRadius => Radius;
            /// <summary>
            /// The boundary counts as inside. With radius 10, a point 6 and 8 units away on two
            /// axes gives 100 &lt;= 100, so it is contained.
            /// </summary>
            public bool StorageContains(Vector3 position) => (position - Position).sqrMagnitude <= StorageRadius * StorageRadius;
            public string Language { get; }
            /// <summary>
            /// A node starts valid with an empty error, and callers may mark it invalid and set an
            /// error later.
            /// </summary>
            public bool Valid { get; set; } = true;
            public string Error { get; set; } = string.Empty;
        }
        sealed class NetworkOverview
        {
            /// <summary>
            /// Keeps the rows of an overview together with a signature string that identifies that
            /// set of rows.
            /// </summary>
            public NetworkOverview(string signature, List<BoardMessage> rows) { Signature = signature; Rows = rows; }
            public string Signature { get; }
            public List<BoardMessage> Rows { get; }
        }
        sealed partial class PerfWindow { public DateTime Since { get; set; } public int Cycles { get; set; } public int Skipped { get; set; } public int AwakeCycles { get; set; } public int SleepingCycles { get; set; } public long TotalMs { get; set; } public long MaxMs { get; set; } public long TopologyMs { get; set; } public long ClassifyMs { get; set; } public long DisplayMs { get; set; } }
    }
}
