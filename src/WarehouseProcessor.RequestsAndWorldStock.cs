/*
 * Reads warehouse stock straight from the world's stored objects and handles the text of request
 * signs. RefreshPersistedWorldStockIndex scans every stored object, ties marker signs and label
 * signs to their nearest containers, and decodes the inventories of labelled storage. It then sums
 * item stacks per warehouse into the shared snapshot, timestamp and fresh-read collections that
 * StockStatus reads back. The other helpers parse request and target text, rank item-name
 * suggestions by edit distance, write prompts and statuses onto signs, and place one help sign per
 * IN marker after a short delay.
 */
using BepInEx;
using ServersideQoL;
using ServersideQoL.Processors;
using ServersideQoL.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        /// <summary>
        /// markerRange2 is a squared distance, matching labelRange2 below, which is passed to the
        /// same Nearest call. Returns false when the object table can't be read, when no IN marker
        /// has a container in range, or when anything throws. Otherwise it returns true once any
        /// valid warehouse is processed, because each node sets refreshed after its timestamp
        /// update, whether or not its stock changed.
        /// </summary>
        private Boolean RefreshPersistedWorldStockIndex(Single markerRange2)
        {
            Stopwatch totalWatch = Stopwatch.StartNew();
            // Stage timings are cumulative readings of one stopwatch, so each later stage
            // subtracts the ones before it.
            Int64 objectScanMs = 0, signCollectMs = 0, inventoryDecodeMs = 0;
            try
            {
                // The object table is read by reflection from a non-public field of the ZDO
                // manager; if the field or instance is absent the cast yields null and the scan
                // stops.
                System.Collections.IDictionary objectsByID = typeof(ZDOMan).GetField("m_objectsByID", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(ZDOMan.instance) as System.Collections.IDictionary;
                if (objectsByID == null)
                {
                    return false;
                }

                List<ZDO> zdos = new List<ZDO>(objectsByID.Count);
                List<PersistedSign> persistedSigns = new List<PersistedSign>();
                foreach (System.Collections.DictionaryEntry entry in objectsByID)
                {
                    if (entry.Value is ZDO zdo)
                    {
                        // Every object is kept, not only signs, because the spatial lookup needs
                        // all candidate containers.
                        zdos.Add(zdo);
                        String signText = zdo.GetString(ZDOVars.s_text, String.Empty);
                        if (!String.IsNullOrWhiteSpace(signText))
                        {
                            // Only objects with non-blank text are treated as signs; markup is
                            // stripped once here so every later regex test sees plain text.
                            persistedSigns.Add(new PersistedSign(zdo, PlainText(signText)));
                        }
                    }
                }

                objectScanMs = totalWatch.ElapsedMilliseconds;
                // One spatial lookup serves all three sign passes below, each with its own squared
                // range.
                PersistedContainerSpatialLookup spatial = new PersistedContainerSpatialLookup(zdos);

                List<PersistedWarehouse> candidateWarehouses = new List<PersistedWarehouse>();
                foreach (PersistedSign sign in persistedSigns)
                {
                    Match match = Marker.Match(sign.Text);
                    // Only IN markers define warehouses; the id is trimmed and the radius comes
                    // from the rest of the marker text.
                    if (match.Success && match.Groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase))
                    {
                        ZDO nearest = spatial.Nearest(sign.Zdo, markerRange2);
                        if (nearest != null)
                        {
                            candidateWarehouses.Add(new PersistedWarehouse(match.Groups["id"].Value.Trim(), sign.Zdo, nearest, ParseInputRadius(match.Groups["payload"].Value)));
                        }
                    }
                }

                if (candidateWarehouses.Count == 0)
                {
                    return false;
                }

                // A second pass over all signs marks the containers next to IN or OUT markers as
                // endpoints and those next to ignore markers as ignored, so neither counts as
                // storage later.
                HashSet<ZDO> endpoints = new HashSet<ZDO>();
                HashSet<ZDO> ignored = new HashSet<ZDO>();
                foreach (PersistedSign sign in persistedSigns)
                {
                    Match match = Marker.Match(sign.Text);
                    Boolean endpoint = match.Success && (match.Groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase) || match.Groups["role"].Value.Equals("OUT", StringComparison.OrdinalIgnoreCase));
                    Boolean ignoredMarker = IgnoreMarker.IsMatch(sign.Text);
                    if (endpoint || ignoredMarker)
                    {
                        ZDO nearest = spatial.Nearest(sign.Zdo, markerRange2);
                        if (nearest != null)
                        {
                            if (endpoint) endpoints.Add(nearest);
                            if (ignoredMarker) ignored.Add(nearest);
                        }
                    }
                }

                // The label range is squared here so it can be compared with squared distances
                // without a square root, e.g. a label distance of 2 gives 4.
                Single labelRange2 = ConfigBase<WarehouseConfig>.Instance.LabelDistance.Value * ConfigBase<WarehouseConfig>.Instance.LabelDistance.Value;
                HashSet<ZDO> labelledChests = new HashSet<ZDO>();
                foreach (PersistedSign sign in persistedSigns)
                {
                    String text = sign.Text ?? String.Empty;
                    // A sign counts as a plain label only if it matches no marker pattern and
                    // carries none of the help, request, info, board or stats keys. Such signs are
                    // the only thing that makes a container storage.
                    Boolean ordinarySign = !Marker.IsMatch(text) && !IgnoreMarker.IsMatch(text) && !DeleteMarker.IsMatch(text) && !CleanMarker.IsMatch(text) && !sign.Zdo.GetBool(HelpChildKey, false) && String.IsNullOrWhiteSpace(sign.Zdo.GetString(RequestWarehouseKey, String.Empty)) && String.IsNullOrWhiteSpace(sign.Zdo.GetString(InfoWarehouseKey, String.Empty)) && String.IsNullOrWhiteSpace(sign.Zdo.GetString(BoardWarehouseKey, String.Empty)) && String.IsNullOrWhiteSpace(sign.Zdo.GetString(StatsWarehouseKey, String.Empty));
                    if (ordinarySign)
                    {
                        ZDO labelledChest = spatial.Nearest(sign.Zdo, labelRange2);
                        if (labelledChest != null) labelledChests.Add(labelledChest);
                    }
                }

                signCollectMs = totalWatch.ElapsedMilliseconds - objectScanMs;
                // Candidates whose input sign has a non-blank global error are dropped. Duplicate
                // ids, compared case-insensitively, then keep only their first candidate in scan
                // order, so "A" and "a" collapse to one warehouse.
                List<PersistedWarehouse> validNodes = candidateWarehouses
                    .Where(candidate => !_globalInputErrors.TryGetValue(candidate.Sign.m_uid.ToString(), out String globalError) || String.IsNullOrWhiteSpace(globalError))
                    .GroupBy(candidate => candidate.Id, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToList();
                // A chest is eligible when it is labelled, is neither an endpoint nor ignored, and
                // lies within at least one valid warehouse's radius. For example, radius 10
                // accepts a squared distance up to 100.
                HashSet<ZDO> eligibleStorage = new HashSet<ZDO>(labelledChests.Where(chest => !endpoints.Contains(chest) && !ignored.Contains(chest) && validNodes.Any(node => (chest.GetPosition() - node.Input.GetPosition()).sqrMagnitude <= node.Radius * node.Radius)));
                List<PersistedContainer> persistedContainers = new List<PersistedContainer>(eligibleStorage.Count);
                foreach (ZDO chest in eligibleStorage)
                {
                    byte[] data = chest.GetByteArray(ZDOVars.s_items, null);
                    // Containers with no stored item bytes are skipped without being decoded.
                    if (data == null || data.Length == 0) continue;
                    PersistedContainer container = ReadPersistedContainer(chest, data);
                    if (container != null) persistedContainers.Add(container);
                }

                inventoryDecodeMs = totalWatch.ElapsedMilliseconds - objectScanMs - signCollectMs;
                Boolean refreshed = false;
                DateTime now = DateTime.UtcNow;
                foreach (PersistedWarehouse node in validNodes)
                {
                    Single radius2 = node.Radius * node.Radius;
                    // Stacks are summed per shared item name across every eligible container
                    // inside this node's radius. A chest inside two overlapping warehouses
                    // therefore counts toward both totals.
                    Dictionary<String, Int32> aggregate = persistedContainers
                        .Where(container => eligibleStorage.Contains(container.Zdo) && (container.Zdo.GetPosition() - node.Input.GetPosition()).sqrMagnitude <= radius2)
                        .SelectMany(container => container.Items)
                        .Where(item => item != null && item.m_stack > 0 && item.m_shared != null && IsWarehouseItem(item))
                        .GroupBy(item => item.m_shared.m_name)
                        .ToDictionary(group => group.Key, group => group.Sum(item => item.m_stack), StringComparer.Ordinal);

                    // The snapshot is replaced only when the totals differ from the stored ones,
                    // but the read time and fresh flag are updated for every node.
                    if (!_warehouseStockSnapshots.TryGetValue(node.Id, out Dictionary<String, Int32> previous) || !StockEqual(previous, aggregate))
                    {
                        _warehouseStockSnapshots[node.Id] = aggregate;
                        refreshed = true;
                    }
                    _warehouseStockTimes[node.Id] = now;
                    _freshlyReadWarehouses.Add(node.Id);
                    refreshed = true;
                }

                totalWatch.Stop();
                // Only scans taking at least 100 ms are logged, with the per-stage breakdown.
                if (totalWatch.ElapsedMilliseconds >= 100L)
                {
                    Logger.LogInfo(
                        $"Global read-only stock query: {candidateWarehouses.Count} warehouse(s), " +
                        $"{persistedContainers.Count}/{eligibleStorage.Count} eligible stocked container(s), " +
                        $"{zdos.Count} world objects, {persistedSigns.Count} signs; " +
                        $"{totalWatch.ElapsedMilliseconds} ms (scan {objectScanMs}, " +
                        $"signs {signCollectMs}, inventory decode {inventoryDecodeMs}).");
                }
                return refreshed;
            }
            catch (Exception ex)
            {
                // On failure the snapshots stay as they were, so status lines keep reporting the
                // last stored data.
                Logger.LogWarning("Global read-only stock query failed; using indexed/last-known data. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds a container's inventory from its serialized bytes using the prefab's size and
        /// name. Returns null when the prefab has no Container component, or when its lowercased
        /// name contains "chest_private" or "personal", so those chests never add to stock.
        /// </summary>
        private static PersistedContainer ReadPersistedContainer(ZDO zdo, Byte[] data)
        {
            GameObject prefab = ZNetScene.instance?.GetPrefab(zdo.GetPrefab());
            Container prefabData = prefab?.GetComponent<Container>();
            if (prefabData == null) return null;
            String normalizedPrefab = prefab.name.ToLowerInvariant();
            if (normalizedPrefab.Contains("chest_private") || normalizedPrefab.Contains("personal")) return null;
            Inventory inventory = new Inventory(prefabData.m_name, prefabData.m_bkg, prefabData.m_width, prefabData.m_height);
            inventory.Load(new ZPackage(data));
            return new PersistedContainer(zdo, inventory.GetAllItems());
        }
        /// <summary>
        /// Reports stock as live when this warehouse was read in the current fresh set, and unknown
        /// when no read time was ever stored. Otherwise it shows the local time of the last read:
        /// "HH:mm" if that was today, else "dd.MM HH:mm".
        /// </summary>
        private String StockStatus(String warehouseId, String language)
        {
            if (_freshlyReadWarehouses.Contains(warehouseId))
            {
                return WarehouseLocalization.Text(language, "request.stock_live");
            }
            if (!_warehouseStockTimes.TryGetValue(warehouseId, out DateTime timestamp))
            {
                return WarehouseLocalization.Text(language, "request.stock_unknown");
            }
            String timestampText = timestamp.ToLocalTime().Date == DateTime.Now.Date
                ? timestamp.ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture)
                : timestamp.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.CurrentCulture);
            return WarehouseLocalization.Format(language, "request.stock_seen", timestampText);
        }

        /// <summary>
        /// Scores how well a query matches an item token, lower being better. An exact match with
        /// the normalized token, display name, or German or English name gives 0. Containment
        /// either way gives 1, and a substring edit distance of 0 or 1 gives 2 or 3. With no match
        /// at all the result is -1. The query is compared unchanged, so it must already be in
        /// normalized form. Example: "wod" against "wood" is not contained either way but has
        /// distance 1, so the score is 3.
        /// </summary>
        private static Int32 SuggestionScore(String query, String token, String display)
        {
            String[] candidates = new[] { Normalize(token), Normalize(display), Normalize(LocalizedTokenName(token, "de")), Normalize(LocalizedTokenName(token, "en")) };
            Int32 best = Int32.MaxValue;
            foreach (String candidate in candidates.Where(value => !String.IsNullOrWhiteSpace(value)).Distinct())
            {
                if (candidate == query)
                {
                    return 0;
                }
                if (candidate.Contains(query) || query.Contains(candidate))
                {
                    best = Math.Min(best, 1);
                }
                Int32 distance = BestSubstringDistance(query, candidate);
                if (distance <= 1) best = Math.Min(best, 2 + distance);
            }
            return best == Int32.MaxValue ? -1 : best;
        }

        /// <summary>
        /// When the name is no longer than the query, the two are compared whole. Otherwise every
        /// substring of the name whose length is within one of the query's length is tried, and the
        /// smallest distance wins. Example: query "wod" and name "wood" try lengths 2 to 4; "woo"
        /// and "wood" both give 1.
        /// </summary>
        private static Int32 BestSubstringDistance(String query, String name)
        {
            if (name.Length <= query.Length) return DamerauDistance(query, name);
            Int32 best = Int32.MaxValue;
            // The lower bound stays at least 1, so a one-character query never compares against
            // empty substrings.
            Int32 minimum = Math.Max(1, query.Length - 1);
            Int32 maximum = Math.Min(name.Length, query.Length + 1);
            for (Int32 length = minimum; length <= maximum; length++)
                for (Int32 start = 0; start + length <= name.Length; start++)
                    best = Math.Min(best, DamerauDistance(query, name.Substring(start, length)));
            return best;
        }

        /// <summary>
        /// Edit distance counting insertions, deletions, substitutions and swaps of two adjacent
        /// characters, filled in a full table. Example: "ab" to "ba" costs 1 through the swap rule
        /// rather than 2. An empty left side returns the right side's length, or 0 when it is null.
        /// </summary>
        private static Int32 DamerauDistance(String left, String right)
        {
            if (String.IsNullOrEmpty(left)) return right?.Length ?? 0;
            if (String.IsNullOrEmpty(right)) return left.Length;
            Int32[,] distances = new Int32[left.Length + 1, right.Length + 1];
            for (Int32 i = 0; i <= left.Length; i++) distances[i, 0] = i;
            for (Int32 j = 0; j <= right.Length; j++) distances[0, j] = j;
            for (Int32 i = 1; i <= left.Length; i++)
            {
                for (Int32 j = 1; j <= right.Length; j++)
                {
                    Int32 cost = left[i - 1] == right[j - 1] ? 0 : 1;
                    distances[i, j] = Math.Min(Math.Min(distances[i - 1, j] + 1, distances[i, j - 1] + 1), distances[i - 1, j - 1] + cost);
                    // The swap check looks two cells back, so it only applies once both strings
                    // have at least two characters consumed.
                    if (i > 1 && j > 1 && left[i - 1] == right[j - 2] && left[i - 2] == right[j - 1])
                        distances[i, j] = Math.Min(distances[i, j], distances[i - 2, j - 2] + 1);
                }
            }
            return distances[left.Length, right.Length];
        }

        /// <summary>
        /// Plain edit distance without swaps, keeping only two table rows and swapping them after
        /// each row. After the last swap, previous holds the final row.
        /// </summary>
        private static Int32 LevenshteinDistance(String left, String right)
        {
            if (String.IsNullOrEmpty(left)) return right?.Length ?? 0;
            if (String.IsNullOrEmpty(right)) return left.Length;
            Int32[] previous = Enumerable.Range(0, right.Length + 1).ToArray();
            Int32[] current = new Int32[right.Length + 1];
            for (Int32 i = 1; i <= left.Length; i++)
            {
                current[0] = i;
                for (Int32 j = 1; j <= right.Length; j++)
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + (left[i - 1] == right[j - 1] ? 0 : 1));
                Int32[] swap = previous;
                previous = current;
                current = swap;
            }
            return previous[right.Length];
        }
        /// <summary>
        /// Only the first line of the payload is read. The lazy item group lets the last run of
        /// digits become the amount, with an optional x before it: "Wood 2 x50" gives item "Wood 2"
        /// and amount 50. Amounts must be digits only and between 1 and 10000.
        /// </summary>
        private static Boolean TryParseRequest(String payload, out String query, out Int32 amount)
        {
            query = String.Empty;
            amount = 0;
            String text = payload.Replace("\r", String.Empty).Split('\n')[0].Trim();
            Match match = Regex.Match(text, @"^(?<item>.+?)\s+(?:x)?(?<amount>\d+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            if (!match.Success || !Int32.TryParse(match.Groups["amount"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out amount) || amount <= 0 || amount > 10000) return false;
            query = match.Groups["item"].Value.Trim();
            return query.Length > 0;
        }

        private static Boolean IsStatus(String payload)
        {
            // Recognizes sign text already written as a result, so it isn't parsed again as a new
            // request.
            return WarehouseLocalization.StartsWithAnyTranslation(payload, "request.done", "request.partial", "request.output_full", "request.not_found", "request.error", "request.error_example", "request.suggestions", "request.shown_on_board");
        }

        private static Boolean IsRequestPrompt(String payload)
        {
            String text = (payload ?? String.Empty).Trim();
            // A bare "REQ", or "REQ" followed by a newline, also counts as an unfilled prompt,
            // alongside the localized idle and title headers.
            return WarehouseLocalization.StartsWithAnyTranslation(text, "request.idle", "request.title") || text.Equals("REQ", StringComparison.OrdinalIgnoreCase) || text.StartsWith("REQ\n", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// With no stored targets the sign shows an example request and an example target line.
        /// With stored targets it shows an updating notice instead.
        /// </summary>
        private static void WriteRequestPrompt(ServersideQoLZDO sign, String id, String language)
        {
            String previousTargets = sign.ZDO.GetString(RequestTargetsKey, String.Empty);
            String example = WarehouseLocalization.Text(language, "request.example_item");
            String prompt = String.IsNullOrWhiteSpace(previousTargets)
                ? "<color=#80ffff>" + WarehouseLocalization.Text(language, "request.idle") + "\n<color=white>" + example + " 100\n" + WarehouseLocalization.Text(language, "request.target") + " " + example + " 1000"
                : "<color=#80ffff>" + WarehouseLocalization.Text(language, "request.title") + "\n<color=white>" + WarehouseLocalization.Text(language, "request.updating");
            WriteRequestText(sign, prompt);
        }

        private static void WriteRequestText(ServersideQoLZDO sign, String text)
        {
            // The plain rendered copy is always stored, even when the visible text is unchanged
            // and the write below is skipped.
            sign.ZDO.Set(RequestRenderedTextKey, PlainText(text).Trim());
            if (string.Equals(sign.Vars.GetText(), text, StringComparison.Ordinal))
            {
                return;
            }
            // Ownership is claimed before setting text so the change is made by the owner of the
            // sign's object.
            if (!sign.IsOwnerOrUnassigned())
            {
                sign.ClaimOwnership();
            }
            sign.Vars.SetText(text);
        }

        /// <summary>
        /// Unlike WriteRequestText, this always rewrites the sign, and it prefixes the status with
        /// white colour markup.
        /// </summary>
        private static void WriteStatus(String id, ServersideQoLZDO sign, String status)
        {
            if (!sign.IsOwnerOrUnassigned())
            {
                sign.ClaimOwnership();
            }
            String text = "<color=white>" + status;
            sign.ZDO.Set(RequestRenderedTextKey, PlainText(text).Trim());
            sign.Vars.SetText(text);
        }

        private static Boolean TryParseTargets(String payload, out Dictionary<String, Int32> targets)
        {
            targets = new Dictionary<String, Int32>(StringComparer.OrdinalIgnoreCase);
            // Entries may be separated by commas, semicolons or line breaks. Only the first 20
            // non-blank entries are kept, and the rest are silently dropped.
            String[] lines = (payload ?? String.Empty).Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).Take(20).ToArray();
            foreach (String line in lines)
            {
                // One malformed entry fails the whole parse, leaving targets partly filled. A
                // repeated name keeps its last amount, compared case-insensitively.
                if (!TryParseRequest(line, out String name, out Int32 amount)) return false;
                targets[name] = amount;
            }
            return targets.Count > 0;
        }

        private static String SerializeTargets(Dictionary<String, Int32> targets)
        {
            // Stores one "name<TAB>amount" line per target with invariant digits, the format
            // DeserializeTargets reads back.
            return String.Join("\n", targets.Select(x => x.Key + "\t" + x.Value.ToString(CultureInfo.InvariantCulture)));
        }

        private static Dictionary<String, Int32> DeserializeTargets(String value)
        {
            Dictionary<String, Int32> result = new Dictionary<String, Int32>(StringComparer.OrdinalIgnoreCase);
            foreach (String line in (value ?? String.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                String[] parts = line.Split('\t');
                // A line is dropped unless it splits into exactly two tab parts with a positive
                // digit-only amount.
                if (parts.Length == 2 && Int32.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out Int32 amount) && amount > 0) result[parts[0]] = amount;
            }
            return result;
        }

        /// <summary>
        /// Keeps exactly one help sign per IN sign, linked by a group id stored on both. The help
        /// sign is created only on a call at least 5 seconds after the first call that found none;
        /// this first call just records the time. Later calls find the existing sign in _signs and
        /// refresh its warehouse id.
        /// </summary>
        private void EnsureHelpSign(ServersideQoLZDO inputSign, String id, String language)
        {
            inputSign.ZDO.Set(HelpWarehouseKey, id);
            String group = inputSign.ZDO.GetString(HelpGroupKey, String.Empty);
            if (String.IsNullOrWhiteSpace(group))
            {
                // The group id is a new GUID in 32-digit hex form, written once and reused on
                // later calls.
                group = Guid.NewGuid().ToString("N");
                inputSign.ZDO.Set(HelpGroupKey, group);
            }
            // Only signs flagged as help children match, so the IN sign itself, which shares the
            // group, is never found as its own help sign.
            ServersideQoLZDO existing = _signs.FirstOrDefault(sign => sign.ZDO.GetBool(HelpChildKey, false) && sign.ZDO.GetString(HelpGroupKey, String.Empty) == group);
            String text = "<size=70%><color=#80ffff>" + WarehouseLocalization.Text(language, "help.title") + "\n<color=white>" + WarehouseLocalization.Text(language, "help.in") + "\n" + WarehouseLocalization.Text(language, "help.req") + "\n" + WarehouseLocalization.Text(language, "help.out") + "\n" + WarehouseLocalization.Text(language, "help.board");
            if (existing != null)
            {
                existing.ZDO.Set(HelpWarehouseKey, id);
                _helpPendingAt.Remove(inputSign);
                return;
            }
            DateTime firstSeen;
            if (!_helpPendingAt.TryGetValue(inputSign, out firstSeen))
            {
                _helpPendingAt[inputSign] = DateTime.UtcNow;
                return;
            }
            // Calls within 5 seconds of the first sighting return without placing anything. Since
            // the pending time is kept, a later call can still create the sign.
            if ((DateTime.UtcNow - firstSeen).TotalSeconds < 5.0) return;

            Quaternion rotation = inputSign.ZDO.GetRotation();
            // The help sign sits 1.2 units along the IN sign's own x axis and copies its rotation.
            Vector3 position = inputSign.ZDO.GetPosition() + (rotation * new Vector3(1.2f, 0f, 0f));
            ServersideQoLZDO created = base.PlacePiece(position, Prefabs.Sign, rotation, CreatorMarkers.Processor);
            if (created == null) return;
            created.Fields<Piece>().Set(() => piece => piece.m_canBeRemoved, true);
            created.ZDO.Set(HelpGroupKey, group);
            created.ZDO.Set(HelpChildKey, true);
            created.ZDO.Set(HelpWarehouseKey, id);
            created.Vars.SetText(text);
            // The destroy handler is attached only when the sign is newly added, so a destroyed
            // help sign leaves _signs and a fresh one can be placed later.
            if (_signs.Add(created)) created.Destroyed += destroyed => _signs.Remove(destroyed);
            _helpPendingAt.Remove(inputSign);
            Logger.LogInfo("Warehouse '" + id + "': created automatic help sign left of IN marker.");
        }
    }
}
