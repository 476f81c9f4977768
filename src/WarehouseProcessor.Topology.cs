/*
 * Finds warehouse input markers on signs, checks them against every object the server holds,
 * relinks stale sign links and writes status text onto help signs. DiscoverWarehouseNodes pairs
 * each IN marker sign with its nearest container to build the node list. ValidateWarehouseNodes
 * fingerprints that list and, when something changed or the result is old, calls
 * RefreshGlobalInputValidation, which rebuilds _globalInputErrors from all ZDOs; nodes with a
 * non-blank error are marked invalid. ReconcileLegacyWarehouseSigns and the two help-sign methods
 * read node.Valid, node.Error and _globalInputErrors, so they rely on validation having run first.
 * The shared state is _signs, _globalInputErrors, _validatedTopology, _globalInputValidationAt and
 * the per-warehouse stock caches.
 */
using BepInEx;
using BepInEx.Configuration;
using ServersideQoL;
using ServersideQoL.Processors;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Profiling;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        /// <summary>
        /// Only valid nodes can become targets, and a sign is relinked only when exactly one
        /// warehouse is clearly nearest within GroupRecoveryDistance; the method writes ZDO keys
        /// and sign text and logs how many links changed.
        /// </summary>
        private void ReconcileLegacyWarehouseSigns(List<WarehouseNode> network)
        {
            List<WarehouseNode> inputs = network.Where(node => node.Valid).ToList();
            if (inputs.Count == 0) { return; }
            // Distances are compared squared, which avoids square roots; a GroupRecoveryDistance
            // of 20 gives a limit of 400.
            float maxDistance2 = GroupRecoveryDistance * GroupRecoveryDistance;
            // Collects every id that still names a live warehouse: valid node ids, every
            // InputWarehouseKey value and the id of every IN marker, including invalid ones.
            // Request, info and marker links that point at one of these are left alone, and the
            // comparison ignores case.
            HashSet<string> existingIds = new HashSet<string>(inputs.Select(node => node.Id), StringComparer.OrdinalIgnoreCase);
            foreach (ServersideQoLZDO sign in _signs)
            {
                string existingId = sign.ZDO.GetString(InputWarehouseKey, string.Empty);
                if (!string.IsNullOrWhiteSpace(existingId)) { existingIds.Add(existingId.Trim()); }
                Match marker = Marker.Match(PlainText(sign.Vars.GetText()));
                if (marker.Success && marker.Groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase))
                {
                    existingIds.Add(marker.Groups["id"].Value.Trim());
                }
            }

            int recovered = 0;
            // Each board group is moved as a whole, and its target is measured from the sign in
            // the anchor cell. Without an anchor sign FirstOrDefault yields null,
            // NearestUnambiguousWarehouse returns null and the group is skipped. The board key is
            // overwritten whenever it differs from the target, whether or not the old id appears
            // in existingIds.
            foreach (IGrouping<string, ServersideQoLZDO> group in _signs
                .Where(sign => !string.IsNullOrWhiteSpace(sign.ZDO.GetString(BoardGroupKey, string.Empty)))
                .GroupBy(sign => sign.ZDO.GetString(BoardGroupKey, string.Empty))
                .ToList())
            {
                WarehouseNode target = NearestUnambiguousWarehouse(group.FirstOrDefault(sign => sign.ZDO.GetInt(BoardCellKey, -1) == BoardAnchorCell), inputs, maxDistance2);
                if (target == null) { continue; }
                foreach (ServersideQoLZDO sign in group)
                {
                    if (SetWarehouseKey(sign, BoardWarehouseKey, target.Id)) { recovered += 1; }
                }
            }

            // Stats groups follow the same rule as board groups, using their own group, cell and
            // warehouse keys.
            foreach (IGrouping<string, ServersideQoLZDO> group in _signs
                .Where(sign => !string.IsNullOrWhiteSpace(sign.ZDO.GetString(StatsGroupKey, string.Empty)))
                .GroupBy(sign => sign.ZDO.GetString(StatsGroupKey, string.Empty))
                .ToList())
            {
                WarehouseNode target = NearestUnambiguousWarehouse(group.FirstOrDefault(sign => sign.ZDO.GetInt(StatsCellKey, -1) == StatsAnchorCell), inputs, maxDistance2);
                if (target == null) { continue; }
                foreach (ServersideQoLZDO sign in group)
                {
                    if (SetWarehouseKey(sign, StatsWarehouseKey, target.Id)) { recovered += 1; }
                }
            }

            // Handles single signs: help children, request and info keys, and marker text of every
            // role other than IN.
            foreach (ServersideQoLZDO sign in _signs)
            {
                WarehouseNode target = NearestUnambiguousWarehouse(sign, inputs, maxDistance2);
                if (target == null) { continue; }
                // A help child's warehouse key is always set to the nearest warehouse, without
                // checking whether the old value is live.
                if (sign.ZDO.GetBool(HelpChildKey, false) && SetWarehouseKey(sign, HelpWarehouseKey, target.Id)) { recovered += 1; }
                foreach (string key in new[] { RequestWarehouseKey, InfoWarehouseKey })
                {
                    string existing = sign.ZDO.GetString(key, string.Empty);
                    // A request or info key is replaced only when it is set and names no live id.
                    // For example, RequestWarehouseKey "old", with no warehouse or IN sign called
                    // "old", becomes target.Id.
                    if (!string.IsNullOrWhiteSpace(existing) && !existingIds.Contains(existing) && SetWarehouseKey(sign, key, target.Id)) { recovered += 1; }
                }
                Match marker = Marker.Match(PlainText(sign.Vars.GetText()));
                // IN markers are skipped because they define warehouses rather than point at one.
                if (marker.Success && !marker.Groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase))
                {
                    string fromId = marker.Groups["id"].Value.Trim();
                    // A marker that already names the target, or any other live id, is kept
                    // unchanged.
                    if (!fromId.Equals(target.Id, StringComparison.OrdinalIgnoreCase) && !existingIds.Contains(fromId))
                    {
                        string role = marker.Groups["role"].Value.ToUpperInvariant();
                        // OUT has no ZDO key and only gets its text rewritten; an unknown role
                        // maps to null and is dropped by the check below.
                        string roleKey = role == "OUT" ? null
                            : role == "REQ" ? RequestWarehouseKey
                            : role == "INFO" ? InfoWarehouseKey
                            : role == "BOARD" ? BoardWarehouseKey
                            : role == "STATS" ? StatsWarehouseKey
                            : null;
                        if (role == "OUT" || roleKey != null)
                        {
                            // Ownership is claimed before writing when another peer owns the sign,
                            // the same pattern SetWarehouseKey uses.
                            if (!sign.IsOwnerOrUnassigned()) { sign.ClaimOwnership(); }
                            // Replaces the whole sign text with a new marker that carries the
                            // target id and the uppercased role, followed by the captured payload.
                            sign.Vars.SetText("[WH:" + target.Id + ":" + role + "]" + marker.Groups["payload"].Value);
                            if (roleKey != null) { SetWarehouseKey(sign, roleKey, target.Id); }
                            recovered += 1;
                        }
                    }
                }
            }

            if (recovered > 0)
            {
                Logger.LogInfo($"Recovered {recovered} stale sign link(s) by nearby warehouse identity (within {GroupRecoveryDistance:0} m); board groups and sleep/wake panels reattached.");
            }
        }

        /// <summary>
        /// Keeps the two nearest warehouses in range. If their squared distances differ by less
        /// than 1 the choice is ambiguous and null is returned: 100 and 100.5 give null, while 100
        /// and 121 (10 m against 11 m) give the first. Because the test works on squared values,
        /// the tolerance in metres is about 1/(2d), roughly 0.05 m at 10 m.
        /// </summary>
        private static WarehouseNode NearestUnambiguousWarehouse(ServersideQoLZDO sign, List<WarehouseNode> warehouses, float maxDistance2)
        {
            if (sign == null) { return null; }
            List<(WarehouseNode Node, float Distance2)> measured = warehouses
                .Select(node => (Node: node, Distance2: Distance2(sign, node.Input)))
                .Where(item => item.Distance2 <= maxDistance2)
                .OrderBy(item => item.Distance2)
                .Take(2)
                .ToList();
            if (measured.Count == 0) { return null; }
            if (measured.Count > 1 && Mathf.Abs(measured[1].Distance2 - measured[0].Distance2) < 1f) { return null; }
            return measured[0].Node;
        }

        /// <summary>
        /// Returns true only when a write happened. The comparison ignores case, so a stored "Main"
        /// is not rewritten to "main" and is not counted as recovered.
        /// </summary>
        private static bool SetWarehouseKey(ServersideQoLZDO sign, string key, string id)
        {
            if (sign.ZDO.GetString(key, string.Empty).Equals(id, StringComparison.OrdinalIgnoreCase)) { return false; }
            if (!sign.IsOwnerOrUnassigned()) { sign.ClaimOwnership(); }
            sign.ZDO.Set(key, id);
            return true;
        }

        /// <summary>
        /// IN signs with no container within markerRange2 produce no node. The radius parsed from
        /// the payload is also stored on the sign under InputRadiusKey. Duplicate ids still produce
        /// separate nodes here; duplicates are resolved by the global validation.
        /// </summary>
        private List<WarehouseNode> DiscoverWarehouseNodes(List<ServersideQoLZDO> containers, float markerRange2)
        {
            List<WarehouseNode> nodes = new List<WarehouseNode>();
            foreach (ServersideQoLZDO sign in _signs)
            {
                Match match = Marker.Match(PlainText(sign.Vars.GetText()));
                if (!match.Success || !match.Groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase)) { continue; }
                ServersideQoLZDO input = NearestContainer(sign, containers, markerRange2);
                if (input == null) { continue; }
                float radius = ParseInputRadius(match.Groups["payload"].Value);
                sign.ZDO.Set(InputRadiusKey, radius);
                nodes.Add(new WarehouseNode(match.Groups["id"].Value, sign, input, radius, ResolveLanguage(match.Groups["payload"].Value)));
            }
            return nodes;
        }

        private void ValidateWarehouseNodes(List<WarehouseNode> nodes, float markerRange2)
        {
            // The uids collected here are later checked against _globalInputErrors to find IN
            // signs the last global scan did not cover.
            HashSet<string> currentSignIds = new HashSet<string>(StringComparer.Ordinal);
            List<string> currentMarkers = new List<string>();
            foreach (ServersideQoLZDO sign in _signs)
            {
                Match marker = Marker.Match(PlainText(sign.Vars.GetText()));
                if (!marker.Success || !marker.Groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase)) { continue; }
                string uid = sign.ZDO.m_uid.ToString();
                currentSignIds.Add(uid);
                currentMarkers.Add(uid + ":" + marker.Groups["id"].Value + ":" + sign.ZDO.GetPosition().ToString("R"));
            }

            // The fingerprint joins, for each node, its sign uid, id, input uid, input position
            // and radius, then every current IN marker, then the configured minimum distance. Each
            // part is sorted ordinally, so the order of _signs does not matter, and any change
            // forces a rescan.
            string topology = string.Join(";", nodes.Select(node => (node.Sign.ZDO.m_uid)
                .ToString() + ":" + node.Id + ":" + (node.Input.ZDO.m_uid)
                .ToString() + ":" + node.Input.ZDO.GetPosition().ToString("R") + ":"
                + node.Radius.ToString("R", CultureInfo.InvariantCulture)).OrderBy(value => value, StringComparer.Ordinal)) + "|"
                + string.Join(";", currentMarkers.OrderBy(value => value, StringComparer.Ordinal)) + "|"
                + WarehouseConfig.Instance.MinimumWarehouseDistance.Value.ToString("R", CultureInfo.InvariantCulture);
            // True when an IN sign has no entry in _globalInputErrors, for example a sign placed
            // after the last scan.
            bool brokenGlobalResult = currentSignIds.Any(uid => !_globalInputErrors.ContainsKey(uid));
            // A rescan also runs at least every 5 minutes, because the global scan looks at ZDOs
            // outside _signs, whose changes the fingerprint cannot see.
            if (brokenGlobalResult || topology != _validatedTopology || (DateTime.UtcNow - _globalInputValidationAt).TotalMinutes >= 5.0)
            {
                RefreshGlobalInputValidation(markerRange2);
                _validatedTopology = topology;
            }

            foreach (WarehouseNode node in nodes)
            {
                string error;
                // An empty string marks an accepted input, so only non-blank errors invalidate a
                // node; nodes with no entry keep their current state.
                if (_globalInputErrors.TryGetValue(node.Sign.ZDO.m_uid.ToString(), out error) && !string.IsNullOrWhiteSpace(error))
                {
                    node.Valid = false;
                    node.Error = error;
                }
            }
        }

        /// <summary>
        /// Reads ZDOMan's non-public m_objectsByID through reflection to see every ZDO, not only
        /// _signs. If the field cannot be read, the method returns without touching any state.
        /// </summary>
        private void RefreshGlobalInputValidation(float markerRange2)
        {
            try
            {
                System.Collections.IDictionary objectMap = typeof(ZDOMan)
                    .GetField("m_objectsByID", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    ?.GetValue(ZDOMan.instance) as System.Collections.IDictionary;
                if (objectMap == null) { return; }
                List<ZDO> zdos = new List<ZDO>(objectMap.Count);
                List<PersistedSign> signs = new List<PersistedSign>();
                foreach (System.Collections.DictionaryEntry entry in objectMap)
                {
                    if (!(entry.Value is ZDO zdo)) { continue; }
                    zdos.Add(zdo);
                    string raw = zdo.GetString(ZDOVars.s_text, string.Empty);
                    // Any ZDO with non-blank text counts as a sign here.
                    if (!string.IsNullOrWhiteSpace(raw)) { signs.Add(new PersistedSign(zdo, PlainText(raw))); }
                }

                PersistedContainerSpatialLookup lookup = new PersistedContainerSpatialLookup(zdos);
                List<PersistedInputCandidate> warehouses = new List<PersistedInputCandidate>();
                int rejected = 0;
                // The error map is cleared only after the object map has been read. An exception
                // later in the scan leaves it partly filled and leaves _globalInputValidationAt
                // unchanged, and the missing-entry check in ValidateWarehouseNodes then requests
                // another scan.
                _globalInputErrors.Clear();
                foreach (PersistedSign persisted in signs)
                {
                    Match marker = Marker.Match(persisted.Text);
                    if (!marker.Success || !marker.Groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase)) { continue; }
                    ZDO input = lookup.Nearest(persisted.Zdo, markerRange2);
                    string id = marker.Groups["id"].Value.Trim();
                    if (input == null)
                    {
                        _globalInputErrors[persisted.Zdo.m_uid.ToString()] = "NO_INPUT";
                        rejected += 1;
                        Logger.LogWarning($"IN '{id}' rejected: no input chest found within {Mathf.Sqrt(markerRange2):0.#} m.");
                        continue;
                    }
                    // Counts signs whose board, stats, request or info key names this id and that
                    // lie within 120 m of the input; this count is passed to the duplicate
                    // comparison.
                    int infrastructure = signs.Count(other =>
                        (other.Zdo.GetString(BoardWarehouseKey, string.Empty).Equals(id, StringComparison.OrdinalIgnoreCase)
                        || other.Zdo.GetString(StatsWarehouseKey, string.Empty).Equals(id, StringComparison.OrdinalIgnoreCase)
                        || other.Zdo.GetString(RequestWarehouseKey, string.Empty).Equals(id, StringComparison.OrdinalIgnoreCase)
                        || other.Zdo.GetString(InfoWarehouseKey, string.Empty).Equals(id, StringComparison.OrdinalIgnoreCase))
                        && (other.Zdo.GetPosition() - input.GetPosition()).sqrMagnitude <= 120f * 120f);
                    warehouses.Add(new PersistedInputCandidate(id, persisted.Zdo, input, infrastructure, persisted.Zdo.GetBool(InputCanonicalKey, false)));
                }

                List<PersistedInputCandidate> accepted = new List<PersistedInputCandidate>();
                float minimum = Mathf.Max(1f, WarehouseConfig.Instance.MinimumWarehouseDistance.Value);
                // Candidates are ordered by WarehouseDuplicatePolicy using the canonical flag, the
                // infrastructure count and the sign uid. Acceptance then proceeds greedily in that
                // order, so an earlier candidate blocks later ones.
                warehouses.Sort((left, right) => WarehouseDuplicatePolicy.Compare(left.Canonical, left.Infrastructure, left.Sign.m_uid.ToString(), right.Canonical, right.Infrastructure, right.Sign.m_uid.ToString()));
                foreach (PersistedInputCandidate candidate in warehouses)
                {
                    // Names clash regardless of case.
                    if (accepted.FirstOrDefault(item => item.Id.Equals(candidate.Id, StringComparison.OrdinalIgnoreCase)) != null)
                    {
                        _globalInputErrors[candidate.Sign.m_uid.ToString()] = "DUPLICATE";
                        Logger.LogWarning($"IN '{candidate.Id}' rejected: warehouse name already exists.");
                        continue;
                    }
                    // The blocker is the first accepted input that WarehouseDistancePolicy reports
                    // as too close. For example, a distance of 37.4 from MAIN with a minimum of 50
                    // records "TOO_CLOSE|MAIN|37|50", which FormatInputError parses again later.
                    PersistedInputCandidate blocker = accepted.FirstOrDefault(item => WarehouseDistancePolicy.IsTooClose(Vector3.Distance(item.Input.GetPosition(), candidate.Input.GetPosition()), minimum));
                    if (blocker != null)
                    {
                        float distance = Vector3.Distance(blocker.Input.GetPosition(), candidate.Input.GetPosition());
                        _globalInputErrors[candidate.Sign.m_uid.ToString()] = $"TOO_CLOSE|{blocker.Id.ToUpperInvariant()}|{distance:0}|{minimum:0}";
                        Logger.LogWarning($"IN '{candidate.Id}' rejected: {distance:0.#} m from '{blocker.Id}', minimum is {minimum:0.#} m.");
                        continue;
                    }
                    accepted.Add(candidate);
                    // The canonical flag is persisted on the winner so that later scans pass it to
                    // the comparison.
                    if (!candidate.Canonical) { candidate.Sign.Set(InputCanonicalKey, true); }
                    // An empty string records acceptance and is distinct from a missing key, which
                    // triggers a rescan.
                    _globalInputErrors[candidate.Sign.m_uid.ToString()] = string.Empty;
                }

                HashSet<string> acceptedIds = new HashSet<string>(accepted.Select(item => item.Id), StringComparer.OrdinalIgnoreCase);
                bool stockCacheChanged = false;
                // Drops stock snapshots, times and fresh-read marks for ids that were not
                // accepted; the cache is saved only when something was removed.
                foreach (string staleId in _warehouseStockSnapshots.Keys.Where(id => !acceptedIds.Contains(id)).ToList())
                {
                    _warehouseStockSnapshots.Remove(staleId);
                    _warehouseStockTimes.Remove(staleId);
                    _freshlyReadWarehouses.Remove(staleId);
                    stockCacheChanged = true;
                }
                if (stockCacheChanged) { SaveStockCache(); }
                _globalInputValidationAt = DateTime.UtcNow;
                // The blocked count adds NO_INPUT rejections to the candidates that were not
                // accepted.
                Logger.LogInfo($"Global warehouse topology: {accepted.Count} accepted, " +
                    $"{rejected + warehouses.Count - accepted.Count} blocked IN marker(s).");
            }
            catch (Exception exception)
            {
                Logger.LogWarning($"Global warehouse topology validation failed: {exception.Message}");
            }
        }

        private void UpdateInputHelpSigns(List<WarehouseNode> nodes)
        {
            float minimum = Mathf.Max(1f, WarehouseConfig.Instance.MinimumWarehouseDistance.Value);
            foreach (WarehouseNode node in nodes)
            {
                string group = node.Sign.ZDO.GetString(HelpGroupKey, string.Empty);
                // The help sign is the help child that shares the IN sign's HelpGroupKey value.
                ServersideQoLZDO help = _signs.FirstOrDefault(x => x.ZDO.GetBool(HelpChildKey, false) && x.ZDO.GetString(HelpGroupKey, string.Empty) == group);
                // German text is used only when the language resolves to "de"; every other
                // language gets English.
                bool german = WarehouseLocalization.Resolve(node.Language) == "de";
                string error = FormatInputError(node.Error, german, minimum, WarehouseConfig.Instance.MarkerDistance.Value);
                string content = node.Valid
                    ? $"<color=#80ffff>{(german ? "LAGER" : "WAREHOUSE")} {node.Id.ToUpperInvariant()}\n<color=white>RADIUS {node.Radius:0.#} M\n<color=#80ff80>{(german ? "ABSTAND OK" : "DISTANCE OK")}\n<color=white>REQ: {WarehouseLocalization.Text(node.Language, "request.example_item").ToUpperInvariant()} 100"
                    : $"<color=#ff6666>{(german ? "LAGER GESPERRT" : "WAREHOUSE LOCKED")}\n{error}\n<color=white>MIN {minimum:0} M\n{(german ? "IN KORRIGIEREN" : "CORRECT IN MARKER")}";
                // Text is written only when it differs, so unchanged help signs cause no ownership
                // claim or ZDO write.
                if (help != null && help.Vars.GetText() != content)
                {
                    if (!help.IsOwnerOrUnassigned()) { help.ClaimOwnership(); }
                    help.Vars.SetText(content);
                }
            }
        }

        /// <summary>
        /// Turns stored error codes into sign text; unknown codes, and null, are returned as they
        /// are.
        /// </summary>
        private static string FormatInputError(string error, bool german, float minimum, float markerDistance)
        {
            if (string.Equals(error, "DUPLICATE", StringComparison.Ordinal)) { return german ? "NAME BEREITS VERGEBEN" : "NAME ALREADY EXISTS"; }
            if (string.Equals(error, "NO_INPUT", StringComparison.Ordinal)) { return german ? $"KEINE IN-KISTE INNERHALB {markerDistance:0.#} M" : $"NO INPUT CHEST WITHIN {markerDistance:0.#} M"; }
            if (!string.IsNullOrWhiteSpace(error) && error.StartsWith("TOO_CLOSE|", StringComparison.Ordinal))
            {
                string[] parts = error.Split('|');
                if (parts.Length >= 3)
                {
                    // Uses the minimum recorded when the error was stored and falls back to the
                    // current minimum. For example, "TOO_CLOSE|MAIN|37|50" becomes "TOO CLOSE TO
                    // MAIN: 37 M (MIN. 50 M)".
                    float configuredMinimum = parts.Length >= 4 && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedMinimum) ? parsedMinimum : minimum;
                    return german ? $"ZU NAH AN {parts[1]}: {parts[2]} M (MIN. {configuredMinimum:0} M)" : $"TOO CLOSE TO {parts[1]}: {parts[2]} M (MIN. {configuredMinimum:0} M)";
                }
            }
            return error;
        }

        /// <summary>
        /// Covers IN signs that have no node in the list, such as those without a nearby container,
        /// by showing their global error on the linked help sign in the same layout as the locked
        /// text in UpdateInputHelpSigns.
        /// </summary>
        private void UpdateUnpairedInputSigns(List<WarehouseNode> nodes)
        {
            HashSet<string> acceptedSigns = new HashSet<string>(nodes.Select(node => node.Sign.ZDO.m_uid.ToString()), StringComparer.Ordinal);
            float minimum = Mathf.Max(1f, WarehouseConfig.Instance.MinimumWarehouseDistance.Value);
            float markerDistance = WarehouseConfig.Instance.MarkerDistance.Value;
            foreach (ServersideQoLZDO sign in _signs)
            {
                string uid = sign.ZDO.m_uid.ToString();
                // Signs with no entry, or with an empty entry meaning accepted, are skipped.
                if (acceptedSigns.Contains(uid) || !_globalInputErrors.TryGetValue(uid, out string error) || string.IsNullOrWhiteSpace(error)) { continue; }
                Match marker = Marker.Match(PlainText(sign.Vars.GetText()));
                if (!marker.Success || !marker.Groups["role"].Value.Equals("IN", StringComparison.OrdinalIgnoreCase)) { continue; }
                bool german = WarehouseLocalization.Resolve(ResolveLanguage(marker.Groups["payload"].Value)) == "de";
                string formatted = FormatInputError(error, german, minimum, markerDistance);
                string group = sign.ZDO.GetString(HelpGroupKey, string.Empty);
                ServersideQoLZDO help = _signs.FirstOrDefault(item => item.ZDO.GetBool(HelpChildKey, false) && item.ZDO.GetString(HelpGroupKey, string.Empty) == group);
                if (help == null) { continue; }
                string content = "<color=#ff6666>" + (german ? "LAGER GESPERRT" : "WAREHOUSE LOCKED") + "\n" + formatted + "\n" + $"<color=white>MIN {minimum:0} M\n{(german ? "IN KORRIGIEREN" : "CORRECT IN MARKER")}";
                if (help.Vars.GetText() != content)
                {
                    if (!help.IsOwnerOrUnassigned()) { help.ClaimOwnership(); }
                    help.Vars.SetText(content);
                }
            }
        }
    }
}
