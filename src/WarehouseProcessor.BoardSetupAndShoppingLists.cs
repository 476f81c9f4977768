/*
 * Builds and maintains grids of signs around anchor signs, turns player edits on those signs into
 * board settings, and rewrites request signs as shopping lists. Both the stock board and the
 * statistics board wait about five seconds after a group is first seen, then fill every empty cell
 * with a sign. Each sign is placed relative to the anchor's position and rotation and tagged with
 * the warehouse id, group and cell in its ZDO. Created signs join the shared _signs set and leave
 * it when destroyed, so a later call refills their cells. Shopping lists total the stored items
 * across all stores and report the targets that are least filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ServersideQoL;
using ServersideQoL.Processors;
using ServersideQoL.Utilities;
using YamlDotNet.Serialization;
using ClientGuiUtils = global::GuiUtils;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        /// <summary>
        /// Does nothing for an anchor with no board group, so an anchor must carry BoardGroupKey
        /// before any cells appear.
        /// </summary>
        void EnsureBoard(ServersideQoLZDO anchor, string id)
        {
            var group = anchor.ZDO.GetString(BoardGroupKey, string.Empty);
            if (string.IsNullOrWhiteSpace(group))
                return;
            // The first call for a group only records the time and returns. Calls within the next
            // five seconds also return. After that the group is marked ready, and later calls skip
            // this wait entirely.
            if (!_boardReadyGroups.Contains(group))
            {
                if (!_boardEnsurePendingAt.TryGetValue(group, out var scanned))
                {
                    _boardEnsurePendingAt[group] = DateTime.UtcNow;
                    return;
                }
                if ((DateTime.UtcNow - scanned).TotalSeconds < 5)
                    return;
                _boardEnsurePendingAt.Remove(group);
                _boardReadyGroups.Add(group);
            }

            // Signs are grouped by cell, and signs without a cell key fall under -1. Each cell
            // keeps one sign and destroys the rest. In the anchor cell the anchor itself is kept,
            // so the sign driving the board is never removed.
            var boardSigns = _signs
                .Where(x => x.ZDO.GetString(BoardGroupKey, string.Empty) == group)
                .ToList();
            int removedDuplicates = 0;
            foreach (var duplicates in boardSigns.GroupBy(x => x.ZDO.GetInt(BoardCellKey, -1)))
            {
                var keep = duplicates.Key == BoardAnchorCell && duplicates.Contains(anchor) ? anchor : duplicates.First();
                foreach (var duplicate in duplicates.Where(x => x != keep).ToList())
                {
                    _signs.Remove(duplicate);
                    duplicate.Destroy();
                    removedDuplicates++;
                }
            }
            if (removedDuplicates > 0)
                Logger.LogInfo($"Warehouse '{id}': removed {removedDuplicates} duplicate stock-board sign layer(s) from '{group}'.");

            // Rebuilt after the cleanup so it maps each remaining cell to its single sign. Only
            // cells missing from this map get a new sign.
            var occupied = _signs
                .Where(x => x.ZDO.GetString(BoardGroupKey, string.Empty) == group)
                .GroupBy(x => x.ZDO.GetInt(BoardCellKey, -1))
                .ToDictionary(x => x.Key, x => x.First());
            var rotation = anchor.ZDO.GetRotation();
            var middle = anchor.ZDO.GetPosition();
            int created = 0;
            for (int cell = 0; cell < BoardCellCount; cell++)
            {
                if (cell == BoardAnchorCell || occupied.ContainsKey(cell))
                    continue;
                // Cells fill row by row. Columns step 1.12 along the anchor's negative local x,
                // and rows step down 0.5 starting at 1.5 above the anchor. For example, column 1
                // and row 1 give the local offset (-1.12, 1.0, 0), which is then rotated into
                // world space.
                int column = cell % BoardColumns;
                int row = cell / BoardColumns;
                var position = middle + rotation * new UnityEngine.Vector3(column * -1.12f, (3 - row) * 0.5f, 0);
                var sign = PlacePiece(position, Prefabs.Sign, rotation, CreatorMarkers.Processor);
                // A failed placement leaves the cell empty and does not count toward the log. The
                // next call tries that cell again.
                if (sign == null)
                    continue;
                sign.Fields<Piece>().Set(x => x.m_canBeRemoved, true);
                sign.ZDO.Set(BoardWarehouseKey, id);
                sign.ZDO.Set(BoardGroupKey, group);
                sign.ZDO.Set(BoardCellKey, cell);
                sign.Vars.SetText("<color=white>...");
                // The destroy handler is attached only when the sign is newly added, so it is
                // wired once. Removing a destroyed sign frees its cell for the next ensure pass.
                if (_signs.Add(sign))
                    sign.Destroyed += destroyed => _signs.Remove(destroyed);
                created++;
            }

            if (created > 0)
                Logger.LogInfo($"Warehouse '{id}': created {created} sign(s) for 4x4 stock board '{group}'.");
        }

        /// <summary>
        /// Follows the same delay and fill pattern as EnsureBoard, using the statistics keys and a
        /// tighter 1.02 column spacing. Unlike EnsureBoard, it does not remove duplicate cells.
        /// </summary>
        void EnsureStatsBoard(ServersideQoLZDO anchor, string id)
        {
            var group = anchor.ZDO.GetString(StatsGroupKey, string.Empty);
            if (string.IsNullOrWhiteSpace(group))
                return;
            if (!_statsReadyGroups.Contains(group))
            {
                if (!_statsEnsurePendingAt.TryGetValue(group, out var scanned))
                {
                    _statsEnsurePendingAt[group] = DateTime.UtcNow;
                    return;
                }
                if ((DateTime.UtcNow - scanned).TotalSeconds < 5)
                    return;
                _statsEnsurePendingAt.Remove(group);
                _statsReadyGroups.Add(group);
            }

            var occupied = _signs
                .Where(x => x.ZDO.GetString(StatsGroupKey, string.Empty) == group)
                .GroupBy(x => x.ZDO.GetInt(StatsCellKey, -1))
                .ToDictionary(x => x.Key, x => x.First());
            var rotation = anchor.ZDO.GetRotation();
            var middle = anchor.ZDO.GetPosition();
            int created = 0;
            for (int cell = 0; cell < StatsCellCount; cell++)
            {
                if (cell == StatsAnchorCell || occupied.ContainsKey(cell))
                    continue;
                int column = cell % StatsColumns;
                int row = cell / StatsColumns;
                var position = middle + rotation * new UnityEngine.Vector3(column * -1.02f, (3 - row) * 0.5f, 0);
                var sign = PlacePiece(position, Prefabs.Sign, rotation, CreatorMarkers.Processor);
                if (sign == null)
                    continue;
                sign.Fields<Piece>().Set(x => x.m_canBeRemoved, true);
                sign.ZDO.Set(StatsWarehouseKey, id);
                sign.ZDO.Set(StatsGroupKey, group);
                sign.ZDO.Set(StatsCellKey, cell);
                sign.Vars.SetText("<color=white>...");
                if (_signs.Add(sign))
                    sign.Destroyed += destroyed => _signs.Remove(destroyed);
                created++;
            }

            // The control sign uses cell -2, so the grid loop never counts it. Only the first sign
            // found for each cell key is checked for the control flag, and a new control sign is
            // placed below and left of the anchor when none is flagged.
            if (!occupied.Values.Any(x => x.ZDO.GetBool(StatsControlKey, false)))
            {
                var position = middle + rotation * new UnityEngine.Vector3(-1.53f, -0.55f, 0);
                var sign = PlacePiece(position, Prefabs.Sign, rotation, CreatorMarkers.Processor);
                if (sign != null)
                {
                    sign.Fields<Piece>().Set(x => x.m_canBeRemoved, true);
                    sign.ZDO.Set(StatsWarehouseKey, id);
                    sign.ZDO.Set(StatsGroupKey, group);
                    sign.ZDO.Set(StatsCellKey, -2);
                    sign.ZDO.Set(StatsControlKey, true);
                    sign.Vars.SetText("<color=#80ffff>CONTROL\n<color=white>E: 1-90 AUTO");
                    // Stores the plain text just written as the baseline. Later text that differs
                    // from it counts as a player edit.
                    sign.ZDO.Set(BoardRenderedTextKey, PlainText(sign.Vars.GetText("")).Trim());
                    if (_signs.Add(sign))
                        sign.Destroyed += destroyed => _signs.Remove(destroyed);
                    created++;
                }
            }

            if (created > 0)
                Logger.LogInfo($"Warehouse '{id}': created {created} sign/control(s) for 4x4 statistics board '{group}'.");
        }

        /// <summary>
        /// Only stock-board cells 1 and 2 act as inputs: cell 1 sets a filter and cell 2 sets a
        /// page. A sign with no stored rendered text is ignored, and so is text identical to what
        /// was last rendered.
        /// </summary>
        void CaptureBoardControlInput(ServersideQoLZDO sign, string group, int cell)
        {
            if (string.IsNullOrWhiteSpace(group) || (cell != 1 && cell != 2))
                return;
            var lastRendered = sign.ZDO.GetString(BoardRenderedTextKey, string.Empty);
            if (string.IsNullOrEmpty(lastRendered))
                return;
            var token = PlainText(sign.Vars.GetText("")).Trim();
            if (string.Equals(token, lastRendered, StringComparison.Ordinal))
                return;
            // Only the last line of the edited text counts, so a header left above the player's
            // entry does not matter.
            var newline = token.LastIndexOf('\n');
            if (newline >= 0)
                token = token.Substring(newline + 1);
            token = token.Trim();
            // A blank entry or "AUTO" in any letter case drops the group's control entirely.
            if (string.IsNullOrWhiteSpace(token) || token.Equals("AUTO", StringComparison.OrdinalIgnoreCase))
            {
                _boardControls.Remove(group);
                Logger.LogInfo($"Stock board '{group}': returned to automatic rotation.");
                return;
            }

            if (!_boardControls.TryGetValue(group, out var control))
                control = new BoardControl();
            // Setting a filter clears the page, so a new filter starts from the default page.
            if (cell == 1)
            {
                control.Prefix = token;
                control.Page = null;
            }
            else
            {
                // Takes the first run of digits, so "page 3" gives 3 and "0" is raised to 1. Text
                // with no digits, or a number too large for int, leaves the control unchanged.
                var number = System.Text.RegularExpressions.Regex.Match(token, @"\d+");
                if (!number.Success || !int.TryParse(number.Value, out var page))
                    return;
                control.Page = Math.Max(1, page);
            }
            // Records when the control last changed, which the log message ties to a 60-second
            // window.
            control.ChangedAt = DateTime.UtcNow;
            _boardControls[group] = control;
            Logger.LogInfo($"Stock board '{group}': filter='{control.Prefix ?? "ALLE"}', page={control.Page?.ToString() ?? "1"} for 60 seconds.");
        }

        void WriteShoppingLists(string id, string language, IEnumerable<ServersideQoLZDO> requestSigns, List<ServersideQoLZDO> stores, ContainerRegistryProcessor registry)
        {
            // Flattens every store's items into one list and skips stores without an inventory.
            // Null, empty or shared-less stacks are dropped before any totals are counted.
            var items = stores
                .SelectMany(store => InventoryFor(registry, store)?.Items ?? Enumerable.Empty<ItemDrop.ItemData>())
                .Where(item => item != null && item.m_stack > 0 && item.m_shared != null)
                .ToList();

            foreach (var sign in requestSigns.Distinct())
            {
                var targets = DeserializeTargets(sign.ZDO.GetString(RequestTargetsKey, string.Empty));
                if (targets.Count == 0)
                    continue;
                var currentText = PlainText(sign.Vars.GetText("")).Trim();
                var lastRendered = sign.ZDO.GetString(RequestRenderedTextKey, string.Empty);
                // A sign is rewritten only if its text still matches the last rendering or starts
                // with "SOLL " or "TARGET ". Any other player edit is left untouched.
                if (!string.Equals(currentText, lastRendered, StringComparison.Ordinal) &&
                    !(currentText.StartsWith("SOLL ", StringComparison.OrdinalIgnoreCase) ||
                      currentText.StartsWith("TARGET ", StringComparison.OrdinalIgnoreCase)))
                    continue;
                if (IsStatus(currentText))
                    continue;

                // Each target sums the stacks matching its query and is kept only while below its
                // amount. Targets are ordered by fill ratio, so 10/100 (0.1) comes before 50/100
                // (0.5), and ties are broken by name. At most three targets are listed.
                var missing = targets
                    .Select(target =>
                    {
                        var current = items
                            .Where(item => ItemMatchesQuery(item, target.Key))
                            .Sum(item => item.m_stack);
                        return new TargetStatus(target.Key, current, target.Value);
                    })
                    .Where(x => x.Current < x.Target)
                    .OrderBy(x => x.Target <= 0 ? 1 : (double)x.Current / x.Target)
                    .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Take(3)
                    .ToList();

                // When every target is met, the sign shows the idle and fulfilled texts plus an
                // example entry with amount 100.
                if (missing.Count == 0)
                {
                    var fulfilled = "<color=#80ffff>" + WarehouseLocalization.Text(language, "request.idle") +
                        "\n<color=#80ff80>" + WarehouseLocalization.Text(language, "shopping.fulfilled") +
                        "\n<color=white>" + WarehouseLocalization.Text(language, "request.example_item") + " 100";
                    WriteRequestText(sign, fulfilled);
                    continue;
                }

                var builder = new System.Text.StringBuilder("<color=#80ffff>").Append(WarehouseLocalization.Text(language, "shopping.title"));
                foreach (var item in missing)
                {
                    // Lines with no stock are shown in red, and partly stocked lines in orange.
                    // Each line shows the name followed by current/target.
                    var color = item.Current <= 0 ? "#ff6666" : item.Current < item.Target ? "#ffb347" : "#80ff80";
                    builder.Append("\n<color=").Append(color).Append('>')
                        .Append(item.Name).Append(' ')
                        .Append(FormatAmount(item.Current)).Append('/').Append(FormatAmount(item.Target));
                }
                WriteRequestText(sign, builder.ToString());
            }
        }
    }
}
