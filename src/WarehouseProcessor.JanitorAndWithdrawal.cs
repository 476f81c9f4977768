/*
 * Keeps warehouse chests sorted and serves withdrawal requests typed onto signs.
 * CorrectMisfiledItems moves stacks that do not fit their chest's label into a matching or
 * unlabelled chest. SanitizeForbiddenItems deletes items that fail IsWarehouseItem and resets
 * auto-managed signs on chests that end up empty. ProcessRequest splits a sign's text into up to
 * ten queries and hands each to ProcessSingleRequest, which moves matching stacks into the output
 * chest; shortfalls add stock lines from other warehouses' snapshots, and nothing found locally
 * adds ranked suggestions. A moves budget passed by ref caps transfers per pass, and each
 * container is passed to Own before its inventory is changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using ServersideQoL;
using ServersideQoL.Processors;
using ServersideQoL.Processors.ContainerState;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        /// <summary>
        /// Returns the number of units relocated and decrements the shared moves budget once per
        /// successful transfer, so a later caller sharing the same counter sees what is left.
        /// </summary>
        private int CorrectMisfiledItems(
            string warehouseId,
            List<ServersideQoLZDO> stores,
            Dictionary<ServersideQoLZDO, string> labels,
            ContainerRegistryProcessor registry,
            ref int moves)
        {
            int corrected = 0;
            // Iterates a copy because moves change inventories; a store with no entry in labels is
            // never used as a source, only as a target.
            foreach (var sourceZdo in stores.ToList())
            {
                if (moves <= 0 || !labels.TryGetValue(sourceZdo, out var sourceLabel))
                {
                    continue;
                }

                ContainerState sourceState = registry.GetState(sourceZdo);
                IInventory source = InventoryFor(registry, sourceZdo);
                if (source == null)
                {
                    continue;
                }

                foreach (var item in source.Items.ToList())
                {
                    if (moves <= 0)
                    {
                        break;
                    }

                    // Items that already fit this chest's label are left in place, and
                    // non-warehouse items are skipped here because SanitizeForbiddenItems handles
                    // them.
                    if (item == null
                        || item.m_stack <= 0
                        || !IsWarehouseItem(item)
                        || LabelMatches(sourceZdo, sourceLabel, item, registry))
                    {
                        continue;
                    }

                    // If the source cannot be owned, the whole chest is abandoned for this pass
                    // rather than trying its remaining items.
                    if (!Own(sourceState))
                    {
                        break;
                    }

                    int remainingStack = item.m_stack;
                    // Candidates exclude the source and any labelled store whose label rejects the
                    // item; stores whose label matches come first, then TargetPriority puts
                    // non-blank labels ahead of blank ones. Example: A labelled for the item, B
                    // unlabelled, C labelled for something else gives the order A, B, with C
                    // dropped.
                    foreach (var targetZdo in stores
                        .Where(store => store != sourceZdo)
                        .Where(store => !labels.TryGetValue(store, out var label) || LabelMatches(store, label, item, registry))
                        .OrderByDescending(store => labels.TryGetValue(store, out var label) && LabelMatches(store, label, item, registry) ? 1 : 0)
                        .ThenBy(store => TargetPriority(store, labels.TryGetValue(store, out var label) ? label : string.Empty))
                        )
                    {
                        if (moves <= 0)
                        {
                            break;
                        }

                        // remainingStack tracks how much of this stack is still to place, so one
                        // stack can be split across several targets.
                        if (remainingStack <= 0)
                        {
                            break;
                        }

                        ContainerState targetState = registry.GetState(targetZdo);
                        // A target that cannot be owned is skipped, and the next candidate is
                        // tried.
                        if (targetState == null || !Own(targetState))
                        {
                            continue;
                        }

                        var target = InventoryFor(registry, targetZdo);
                        // Move reports how many units actually went across; zero means this target
                        // took nothing, so the next one is tried.
                        int movedAmount = Move(source, target, item, remainingStack);
                        if (movedAmount <= 0)
                        {
                            continue;
                        }

                        string targetLabel = labels.TryGetValue(targetZdo, out var text)
                            ? PlainText(text).Trim()
                            : "(free/unlabelled)";
                        Logger.LogInfo(
                            $"Warehouse '{warehouseId}' janitor moved {movedAmount} x " +
                            $"'{item.m_shared.m_name}' from '{PlainText(sourceLabel).Trim()}' to '{targetLabel}'.");
                        corrected += movedAmount;
                        remainingStack -= movedAmount;
                        // The budget counts transfers, not units: a 50-unit stack split over two
                        // chests costs two moves.
                        moves--;
                    }
                }
            }

            return corrected;
        }

        /// <summary>
        /// Yields 0 for a non-blank label and 1 for a blank one, so ascending order favours
        /// labelled chests.
        /// </summary>
        private static int TargetPriority(ServersideQoLZDO store, string label)
        {
            return IsBlankLabel(PlainText(label)) ? 1 : 0;
        }

        /// <summary>
        /// Returns the number of units deleted across distinct non-null targets; allContainers and
        /// markerRange2 are used only to find the signs belonging to a chest that becomes empty.
        /// </summary>
        private int SanitizeForbiddenItems(
            IEnumerable<ServersideQoLZDO> targets,
            ContainerRegistryProcessor registry,
            List<ServersideQoLZDO> allContainers,
            float markerRange2)
        {
            int removed = 0;
            foreach (var chest in targets.Where(x => x != null).Distinct())
            {
                ContainerState state = registry.GetState(chest);
                IInventory inventory = InventoryFor(registry, chest);
                // Chests currently in use are skipped entirely, so nothing is removed while the
                // chest is in use.
                if (inventory == null || chest.Vars.GetInUse())
                {
                    continue;
                }

                var invalid = inventory.Items.Where(item => item != null && item.m_stack > 0 && !IsWarehouseItem(item)).ToList();
                // Ownership is requested only when there is something to remove.
                if (invalid.Count == 0 || !Own(state))
                {
                    continue;
                }

                int removedAmount = 0;
                foreach (var item in invalid)
                {
                    // The stack size is read before removal and counted only if RemoveItem reports
                    // success.
                    int amount = item.m_stack;
                    if (inventory.Inventory.RemoveItem(item, amount))
                    {
                        removedAmount += amount;
                    }
                }

                if (removedAmount == 0)
                {
                    continue;
                }

                // Saves only after at least one removal; a chest with no successful removal is
                // left untouched.
                inventory.Save();
                removed += removedAmount;

                // Only a chest left with no positive stacks has its signs reset, because its label
                // no longer describes any content.
                bool empty = !inventory.Items.Any(item => item != null && item.m_stack > 0);
                if (!empty)
                {
                    continue;
                }

                // Picks managed signs whose linked-or-nearest container within markerRange2 is
                // this chest, taking ownership first if another peer holds it, then clears the
                // stored item key and shows a white dash.
                foreach (var sign in StorageSigns.Where(sign => sign.ZDO.GetBool(AutoLabelManagedKey, false)
                    && LinkedOrNearestContainer(sign, allContainers, markerRange2) == chest))
                {
                    if (!sign.IsOwnerOrUnassigned())
                    {
                        sign.ClaimOwnership();
                    }

                    sign.ZDO.Set(AutoLabelItemKey, string.Empty);
                    sign.Vars.SetText("<color=white>-");
                }

                // Drops any queued label for the chest so it is not relabelled with a removed
                // item.
                _pendingLabels.Remove(chest);
            }

            return removed;
        }

        private static bool IsWarehouseItem(ItemDrop.ItemData item)
        {
            // Null shared data and cheated items never count as warehouse items.
            if (item?.m_shared == null || item.m_cheated)
            {
                return false;
            }

            string token = item.m_shared.m_name ?? string.Empty;
            // Names beginning with $item_ or $animal_fish qualify by prefix, case-insensitively;
            // otherwise only the Trophy item type is accepted.
            if (token.StartsWith("$item_", StringComparison.OrdinalIgnoreCase)
                || token.StartsWith("$animal_fish", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return string.Equals(item.m_shared.m_itemType.ToString(), "Trophy", StringComparison.OrdinalIgnoreCase);
        }

        private static string LocalizedItemName(ItemDrop.ItemData item, string language)
        {
            string token = item?.m_shared?.m_name;
            // Uses the German table when the language resolves to "de", otherwise the English one,
            // falling back to ItemName when the token has no entry.
            Dictionary<string, string> names = WarehouseLocalization.Resolve(language) == "de" ? GermanDisplayNames : EnglishDisplayNames;

            return !string.IsNullOrEmpty(token) && names.TryGetValue(token, out string name)
                ? name
                : ItemName(item);
        }

        private void ProcessRequest(
            string id,
            string language,
            Request request,
            ServersideQoLZDO outputZdo,
            List<ServersideQoLZDO> stores,
            ContainerRegistryProcessor registry,
            WarehouseStatsHistory stats,
            ref int moves,
            List<WarehouseNode> network,
            List<ServersideQoLZDO> containers,
            float markerRange2)
        {
            // Ignores blank text, status and prompt text, SOLL/TARGET lines, and text identical to
            // the string stored under RequestRenderedTextKey, so text already written to the sign
            // is not treated as a new request.
            if (string.IsNullOrWhiteSpace(request.Payload)
                || IsStatus(request.Payload)
                || IsRequestPrompt(request.Payload)
                || request.Payload.StartsWith("SOLL ", StringComparison.OrdinalIgnoreCase)
                || request.Payload.StartsWith("TARGET ", StringComparison.OrdinalIgnoreCase)
                || string.Equals(request.Payload, request.Sign.ZDO.GetString(RequestRenderedTextKey, string.Empty), StringComparison.Ordinal))
            {
                return;
            }

            // An in-use or unownable output chest ends processing silently, without writing a
            // status.
            if (outputZdo.Vars.GetInUse())
            {
                return;
            }

            ContainerState outputState = registry.GetState(outputZdo);
            if (outputState == null || !Own(outputState))
            {
                return;
            }

            var output = InventoryFor(registry, outputZdo);
            bool worldRead = false;
            // Lazy guard: the world stock refresh runs at most once per call, even if several of
            // the ten queries need remote data.
            Action ensureWorldStock = () =>
            {
                if (worldRead)
                {
                    return;
                }
                RefreshWorldStockIndex(network, containers, markerRange2, registry);
                worldRead = true;
            };
            // Splits on commas, trims, drops empty parts and keeps the first ten. Example: "wood,
            // stone,,  " yields two queries, and an eleventh entry would be ignored.
            string[] requestedItems = request.Payload
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .Take(10)
                .ToArray();
            // Reached when the payload holds only commas and whitespace; the sign shows the
            // example error instead.
            if (requestedItems.Length == 0)
            {
                WriteStatus(id, request.Sign, WarehouseLocalization.Text(language, "request.error_example"));
                return;
            }

            var results = new List<string>();
            foreach (string requested in requestedItems)
            {
                // An entry that does not parse gets suggestions for its query instead of a
                // withdrawal.
                if (!TryParseRequest(requested, out string query, out int amount))
                {
                    ensureWorldStock();
                    results.Add(BuildRequestSuggestions(id, language, query));
                    continue;
                }
                string result = ProcessSingleRequest(id, language, query, amount, output, stores, registry, stats, ref moves, out int locallyAvailable);
                // Any local shortfall appends other warehouses' stock, joined by " | ", after the
                // local result.
                if (locallyAvailable < amount)
                {
                    ensureWorldStock();
                    List<string> remote = FindRemoteStock(id, query, network, containers, markerRange2, registry);
                    if (remote.Count > 0)
                    {
                        result += "\n" + string.Join(" | ", remote);
                    }
                }
                // Suggestions are added only when nothing matched locally, not on a partial
                // shortfall.
                if (locallyAvailable == 0)
                {
                    string suggestions = BuildRequestSuggestions(id, language, query);
                    if (!string.IsNullOrWhiteSpace(suggestions))
                    {
                        result += "\n" + suggestions;
                    }
                }
                results.Add(result);
            }

            WriteStatus(id, request.Sign, string.Join("\n", results));
            // Records when the sign's result should be cleared, using the configured seconds after
            // clamping.
            _requestClearAt[request.Sign] = DateTime.UtcNow.AddSeconds(
                RequestDisplayPolicy.ClampResultSeconds(global::ServersideQoL.ConfigBase<WarehouseConfig>.Instance.RequestResultSeconds.Value));
        }

        private string ProcessSingleRequest(
            string id,
            string language,
            string query,
            int amount,
            IInventory output,
            List<ServersideQoLZDO> stores,
            ContainerRegistryProcessor registry,
            WarehouseStatsHistory stats,
            ref int moves,
            out int locallyAvailable)
        {
            int remaining = amount;
            int moved = 0;
            string matchedName = query;
            // Counts matching units in every store, including in-use or unownable ones, before any
            // move, so the figure reflects stock rather than what can be withdrawn now.
            locallyAvailable = stores
                .SelectMany(store => InventoryFor(registry, store)?.Items ?? System.Linq.Enumerable.Empty<ItemDrop.ItemData>())
                .Where(item => item != null && item.m_stack > 0 && ItemMatchesQuery(item, query))
                .Sum(item => item.m_stack);
            bool matched = locallyAvailable > 0;

            foreach (var store in stores)
            {
                if (moves <= 0)
                {
                    break;
                }
                if (remaining <= 0)
                {
                    break;
                }
                if (store.Vars.GetInUse())
                {
                    continue;
                }

                ContainerState state = registry.GetState(store);
                if (state == null || !Own(state))
                {
                    continue;
                }

                var source = InventoryFor(registry, store);
                // Works on a snapshot of the matching items, since Move alters the inventory being
                // read.
                foreach (var item in source.Items.Where(x => ItemMatchesQuery(x, query)).ToList())
                {
                    if (moves <= 0)
                    {
                        break;
                    }
                    if (remaining <= 0)
                    {
                        break;
                    }
                    matched = true;
                    // matchedName ends up as the localized name of the last matching item visited.
                    matchedName = LocalizedItemName(item, language);
                    int amountMoved = Move(source, output, item, remaining);
                    if (amountMoved <= 0)
                    {
                        continue;
                    }

                    moved += amountMoved;
                    remaining -= amountMoved;
                    moves--;
                    stats?.AddOutput(item.m_shared.m_name, amountMoved);
                }
            }

            // Full amount gives done; some moved gives partial; stock present but nothing moved
            // gives output_full; otherwise not_found. Example: asking 20 and moving 12 reports
            // partial with 12 and 20.
            string result = moved == amount ? WarehouseLocalization.Format(language, "request.done", matchedName, moved)
                : moved > 0 ? WarehouseLocalization.Format(language, "request.partial", matchedName, moved, amount)
                : matched ? WarehouseLocalization.Format(language, "request.output_full", matchedName)
                : WarehouseLocalization.Format(language, "request.not_found", query);
            Logger.LogInfo($"Warehouse '{id}': withdrawal '{query}' moved {moved}/{amount} item(s)." +
                (locallyAvailable < amount ? $" Local stock {locallyAvailable}/{amount}; informational world lookup may follow." : string.Empty));
            return result;
        }

        private List<string> FindRemoteStock(
            string localId,
            string query,
            List<WarehouseNode> network,
            List<ServersideQoLZDO> containers,
            float markerRange2,
            ContainerRegistryProcessor registry)
        {
            var matches = new List<string>();
            // Reads cached snapshots of every other warehouse, compared case-insensitively, in
            // name order; each hit becomes "ID amount status", with status text in the local
            // warehouse's language.
            foreach (var stockPair in _warehouseStockSnapshots
                .Where(pair => !pair.Key.Equals(localId, StringComparison.OrdinalIgnoreCase))
                .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
            {
                int amount = stockPair.Value
                    .Where(stock => TokenMatchesQuery(stock.Key, query))
                    .Sum(stock => stock.Value);
                if (amount > 0)
                {
                    matches.Add(stockPair.Key.ToUpperInvariant() + " " + FormatAmount(amount) + " " + StockStatus(stockPair.Key, LanguageForWarehouse(localId)));
                }
            }

            return matches;
        }

        private static bool TokenMatchesQuery(string token, string query)
        {
            // A query that normalizes to blank matches nothing; otherwise it must equal the raw
            // token or its German or English name after normalization.
            string normalized = Normalize(query);
            return !string.IsNullOrWhiteSpace(normalized)
                && new[] { token, LocalizedTokenName(token, "de"), LocalizedTokenName(token, "en") }
                    .Select(Normalize)
                    .Any(name => name == normalized);
        }

        private string BuildRequestSuggestions(
            string localId,
            string language,
            string query)
        {
            string normalizedQuery = Normalize(query);
            if (string.IsNullOrWhiteSpace(normalizedQuery))
            {
                return WarehouseLocalization.Text(language, "request.error_example");
            }

            var candidates = new List<RequestSuggestion>();
            // Scans all snapshots, local included, merging entries per token: each candidate keeps
            // its lowest score plus per-warehouse amounts and statuses; a negative score excludes
            // the entry.
            foreach (var stockPair in _warehouseStockSnapshots)
            {
                foreach (var stock in stockPair.Value)
                {
                    string name = LocalizedTokenName(stock.Key, language);
                    int score = SuggestionScore(normalizedQuery, stock.Key, name);
                    if (score < 0)
                    {
                        continue;
                    }

                    var candidate = candidates.FirstOrDefault(c => c.Token.Equals(stock.Key, StringComparison.Ordinal));
                    if (candidate == null)
                    {
                        candidate = new RequestSuggestion { Token = stock.Key, Name = name, Score = score };
                        candidates.Add(candidate);
                    }

                    candidate.Score = Math.Min(candidate.Score, score);
                    candidate.Amounts[stockPair.Key] = stock.Value;
                    candidate.Statuses[stockPair.Key] = StockStatus(stockPair.Key, language);
                }
            }

            IEnumerable<RequestSuggestion> ranked = candidates;
            // When any candidate scores 1 or less, weaker candidates are dropped, then ranking is
            // by score, then name, capped at 36.
            if (candidates.Any(c => c.Score <= 1))
            {
                ranked = candidates.Where(c => c.Score <= 1);
            }
            var matches = ranked
                .OrderBy(c => c.Score)
                .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
                .Take(36)
                .ToList();
            if (matches.Count == 0)
            {
                return WarehouseLocalization.Format(language, "request.not_found", query);
            }

            // Ceiling division into board pages: one page shows for 10 seconds, otherwise 24
            // seconds per page, so 36 matches at a page size of 12 give 3 pages and 72 seconds.
            int pageCount = Math.Max(1, (matches.Count + BoardPageSize - 1) / BoardPageSize);
            double displaySeconds = pageCount == 1 ? 10d : pageCount * 8d * 3d;
            // The notice replaces any earlier one for this warehouse.
            _requestSearchNotices[localId] = new RequestSearchNotice(query, matches, DateTime.UtcNow, DateTime.UtcNow.AddSeconds(displaySeconds));
            return WarehouseLocalization.Format(language, "request.shown_on_board", query, matches.Count);
        }

        private void RefreshWorldStockIndex(
            List<WarehouseNode> network,
            List<ServersideQoLZDO> containers,
            float markerRange2,
            ContainerRegistryProcessor registry)
        {
            // Clears the set of freshly read warehouses, and writes the stock cache only when the
            // persisted index refresh returns true.
            _freshlyReadWarehouses.Clear();
            if (RefreshPersistedWorldStockIndex(markerRange2))
            {
                SaveStockCache();
            }
        }
    }
}
