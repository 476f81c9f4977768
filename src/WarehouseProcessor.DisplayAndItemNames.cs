/*
 * Drives the warehouse's sign displays and item-name matching. Board cells are written through
 * WriteBoardCell, which also stores the plain text it wrote under BoardRenderedTextKey.
 * CaptureStatsControl compares a cell's current text with that stored copy to spot a player's edit
 * and turn it into a manual period or page for a statistics group. Label and query matching
 * compare normalized text against each item's aliases. The localized parts of those aliases, and
 * the AliasOwners ambiguity table, are empty until LoadGermanNames has run once with ObjectDB
 * loaded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using ServersideQoL;
using ServersideQoL.Processors;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        /// <summary>
        /// Only a cell whose text differs from what was last rendered into it counts as an edit.
        /// Blank text, punctuation-only text or text containing "auto" removes the group's
        /// override. Otherwise the numbers and keywords update the existing control, so changing
        /// only the page keeps the chosen period. Example: "14 3" with both flags gives numbers
        /// [14, 3], so Days=14 and Page=3.
        /// </summary>
        private void CaptureStatsControl(string group, Dictionary<int, ServersideQoLZDO> cells, int cell, bool allowDays, bool allowPage)
        {
            ServersideQoLZDO display;
            if (!cells.TryGetValue(cell, out display))
            {
                return;
            }

            // An empty stored copy means WriteBoardCell has never rendered this cell, so there is
            // nothing to compare against and no edit is assumed.
            string renderedText = display.ZDO.GetString(BoardRenderedTextKey, string.Empty);
            string text = PlainText(display.Vars.GetText()).Trim();
            if (renderedText.Length == 0 || string.Equals(text, renderedText, StringComparison.Ordinal))
            {
                return;
            }

            string normalized = Normalize(text);
            // Normalize lowercases the text and drops everything but letters and digits, so
            // "AUTO!" matches. Any word containing "auto" also resets the override.
            if (string.IsNullOrWhiteSpace(normalized) || normalized.Contains("auto"))
            {
                _statsControls.Remove(group);
                Logger.LogInfo("Statistics board '" + group + "': returned to automatic rotation.");
                return;
            }

            StatsControl control;
            if (!_statsControls.TryGetValue(group, out control))
            {
                control = new StatsControl();
            }

            bool changed = false;
            // Digit runs too large for int fail TryParse and become -1, which the filter drops, so
            // an overflowing number is ignored rather than throwing.
            List<int> numbers = Regex.Matches(text, @"\d+").Cast<Match>()
                .Select(x => int.TryParse(x.Value, out int value) ? value : -1)
                .Where(x => x >= 0)
                .ToList();
            if (allowDays)
            {
                // FirstOrDefault returns 0 when no number lies in 1..90, and 0 means "no period
                // given". Example: "120 7" skips 120 and sets Days=7.
                int days = numbers.FirstOrDefault(x => x >= 1 && x <= 90);
                if (days > 0)
                {
                    control.Days = days;
                    changed = true;
                }
            }

            if (allowPage)
            {
                int page = ParseStatsPage(normalized, numbers, allowDays);
                if (page > 0)
                {
                    control.Page = page;
                    changed = true;
                }
            }

            // If the text has no usable value, the edit is ignored and any previous override stays
            // unchanged.
            if (!changed)
            {
                return;
            }

            control.ChangedAt = DateTime.UtcNow;
            _statsControls[group] = control;
            Logger.LogInfo("Statistics board '" + group + "': manual period=" + (control.Days?.ToString() ?? "AUTO")
                + ", page=" + (control.Page?.ToString() ?? "AUTO") + " for 60 seconds.");
        }

        /// <summary>
        /// Keywords win over numbers and are checked in this order, so text naming both "today" and
        /// "trend" gives page 1. Both "ubersicht" and "übersicht" are listed because Normalize
        /// keeps letters such as ü. In the numeric fallback, when the period is also editable and
        /// there are two or more numbers, the first is taken as the period and skipped. Example: "7
        /// 2" gives page 2. A lone "3" is not skipped, so it sets page 3 and also period 3. A
        /// result of 0 means no page.
        /// </summary>
        private static int ParseStatsPage(string normalized, List<int> numbers, bool combined)
        {
            if (normalized.Contains("ubersicht") || normalized.Contains("übersicht") || normalized.Contains("overview") || normalized.Contains("heute") || normalized.Contains("today")) return 1;
            if (normalized.Contains("vergleich") || normalized.Contains("compare")) return 2;
            if (normalized.Contains("trend") || normalized.Contains("prognose") || normalized.Contains("forecast")) return 3;
            if (normalized.Contains("rekord") || normalized.Contains("record")) return 4;
            return (combined && numbers.Count > 1 ? numbers.Skip(1) : numbers).FirstOrDefault(x => x >= 1 && x <= 4);
        }

        private static BoardMessage Metric(string language, string key, string value, string color)
        {
            return new BoardMessage(WarehouseLocalization.Text(language, key), value, color);
        }

        /// <summary>
        /// Zero and gains are green and losses red. Only a strictly positive value gets a "+",
        /// because FormatSignedAmount already supplies the minus. Example: -1500 becomes "-1.5k" in
        /// red.
        /// </summary>
        private static BoardMessage SignedMetric(string language, string key, int value)
        {
            return Metric(language, key, (value > 0 ? "+" : string.Empty) + FormatSignedAmount(value), value >= 0 ? "#80ff80" : "#ff6666");
        }

        /// <summary>
        /// An index past the end of the list shows a "-" row under the same label, so boards keep a
        /// fixed layout when there are few entries.
        /// </summary>
        private static BoardMessage TokenAt(string language, string key, List<KeyValuePair<string, int>> values, int index, string color)
        {
            return index < values.Count
                ? TokenMessage(language, key, values[index].Key, values[index].Value, color)
                : Metric(language, key, "-", color);
        }

        /// <summary>
        /// A previous value of zero or less cannot be divided by. It shows the "new" text when the
        /// current value is positive, otherwise "-". Example: 150 against 100 gives "+50%", and 50
        /// against 100 gives "-50%", whose minus comes from the number format.
        /// </summary>
        private static string PercentChange(string language, int current, int previous)
        {
            if (previous <= 0) return current > 0 ? WarehouseLocalization.Text(language, "stats.new") : "-";
            double value = 100.0 * (current - previous) / previous;
            return (value > 0 ? "+" : string.Empty) + value.ToString("0", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// The lowest two decimal digits of the key print first and the next two second, each
        /// zero-padded; any higher digits are dropped. Example: key 1234 gives "34.12.".
        /// </summary>
        private static string DayLabel(int key)
        {
            return (key % 100).ToString("00", CultureInfo.InvariantCulture) + "."
                + ((key / 100) % 100).ToString("00", CultureInfo.InvariantCulture) + ".";
        }

        /// <summary>
        /// Picks the entry with the largest value. An empty dictionary yields a default pair with a
        /// null key, which TokenMessage renders as "-".
        /// </summary>
        private static BoardMessage ItemMessage(string language, string key, Dictionary<string, int> values, string color)
        {
            KeyValuePair<string, int> item = values.OrderByDescending(x => x.Value).FirstOrDefault();
            return TokenMessage(language, key, item.Key, item.Value, color);
        }

        private static BoardMessage TokenMessage(string language, string key, string token, int value, string color)
        {
            return new BoardMessage(
                WarehouseLocalization.Text(language, key),
                string.IsNullOrWhiteSpace(token) ? "-" : LocalizedTokenName(token, language) + " " + (value > 0 ? "+" : string.Empty) + FormatSignedAmount(value),
                color);
        }

        /// <summary>
        /// Builds new StockEntry objects, so a snapshot taken before a change keeps the old
        /// amounts. The copy always uses an ordinal key comparer, whatever the source used.
        /// </summary>
        private static Dictionary<string, StockEntry> CloneSnapshot(Dictionary<string, StockEntry> source)
        {
            return source.ToDictionary(x => x.Key, x => new StockEntry(x.Value.Token, x.Value.Name, x.Value.Amount), StringComparer.Ordinal);
        }

        /// <summary>
        /// Null snapshots count as empty. The net change per key is after minus before: 10 then 4
        /// gives -6, and a key present only afterwards counts in full. Zero changes are dropped.
        /// The rest are sorted by size of change, then by name, and cut to one board page. The name
        /// prefers the newer entry, then the older, then the raw key.
        /// </summary>
        private static List<StockChange> CalculateChanges(Dictionary<string, StockEntry> before, Dictionary<string, StockEntry> after)
        {
            before = before ?? new Dictionary<string, StockEntry>(StringComparer.OrdinalIgnoreCase);
            after = after ?? new Dictionary<string, StockEntry>(StringComparer.OrdinalIgnoreCase);
            return before.Keys.Union(after.Keys, StringComparer.OrdinalIgnoreCase)
                .Select(key =>
                {
                    before.TryGetValue(key, out StockEntry old);
                    after.TryGetValue(key, out StockEntry current);
                    return new StockChange(current?.Name ?? old?.Name ?? key, (current?.Amount ?? 0) - (old?.Amount ?? 0));
                })
                .Where(x => x.Amount != 0)
                .OrderByDescending(x => Math.Abs(x.Amount)).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .Take(BoardPageSize).ToList();
        }

        /// <summary>
        /// Cells 0 to 3 are the header (warehouse id, heading, entry count, chest capacity); cells
        /// from 4 onward hold one message each. The count shows every message, even when more exist
        /// than fit in the BoardPageSize rows. Unused rows show "-".
        /// </summary>
        private static void WriteBoardMessage(Dictionary<int, ServersideQoLZDO> cells, string id, string language, string heading, List<BoardMessage> messages,
            string capacityColor, string capacityLabel)
        {
            WriteBoardCell(cells, 0, "<color=#80ffff>" + WarehouseLocalization.Text(language, "board.warehouse") + "\n" + id.ToUpperInvariant());
            WriteBoardCell(cells, 1, "<color=#ffb347>" + heading);
            WriteBoardCell(cells, 2, "<color=white>" + WarehouseLocalization.Text(language, "board.positions") + "\n" + messages.Count);
            WriteBoardCell(cells, 3, "<color=" + capacityColor + ">" + WarehouseLocalization.Text(language, "board.chests") + "\n" + capacityLabel);
            for (int i = 0; i < BoardPageSize; i++)
            {
                string text = i < messages.Count
                    ? "<color=white>" + messages[i].Name + "\n<color=" + messages[i].Color + ">" + messages[i].Value
                    : "<color=white>-";
                WriteBoardCell(cells, i + 4, text);
            }
        }

        private static void WriteRequestSearchBoard(Dictionary<int, ServersideQoLZDO> cells, string id, string language, RequestSearchNotice search, string capacityColor, string capacityLabel)
        {
            // At least one page, so an empty result still renders an empty page.
            int pages = Math.Max(1, (search.Matches.Count + BoardPageSize - 1) / BoardPageSize);
            double seconds = pages == 1 ? 10.0 : 8.0;
            // The page rotates with time since the search started, one page every 8 seconds.
            // Example: with 3 pages and 20 seconds elapsed, 20/8 truncates to 2, and 2 mod 3 gives
            // index 2, shown as "3 / 3".
            int page = Math.Min(pages - 1, (int)((DateTime.UtcNow - search.StartedAt).TotalSeconds / seconds) % pages);
            List<RequestSuggestion> visible = search.Matches.Skip(page * BoardPageSize).Take(BoardPageSize).ToList();
            WriteBoardCell(cells, 0, "<color=#80ffff>" + WarehouseLocalization.Text(language, "board.warehouse") + "\n" + id.ToUpperInvariant());
            WriteBoardCell(cells, 1, "<color=#ffb347>" + WarehouseLocalization.Text(language, "request.suggestions") + "\n" + search.Query.ToUpperInvariant());
            WriteBoardCell(cells, 2, "<color=white>" + WarehouseLocalization.Text(language, "board.page") + "\n" + (page + 1) + " / " + pages);
            WriteBoardCell(cells, 3, "<color=" + capacityColor + ">" + WarehouseLocalization.Text(language, "board.chests") + "\n" + capacityLabel);
            for (int i = 0; i < BoardPageSize; i++)
            {
                string text = "<color=white>-";
                if (i < visible.Count)
                {
                    RequestSuggestion match = visible[i];
                    // Lists every warehouse's amount of the matched item, with this board's
                    // warehouse first and the others alphabetical. Each part is "ID amount
                    // status", and the status is empty where none is recorded.
                    string status = string.Join(" | ", match.Amounts
                        .OrderBy(x => x.Key.Equals(id, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                        .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                        .Select(x => x.Key.ToUpperInvariant() + " " + FormatAmount(x.Value) + " " + (match.Statuses.TryGetValue(x.Key, out string requestStatus) ? requestStatus : string.Empty)));
                    text = "<color=#80ff80>" + match.Name + "\n<color=#80ffff>" + status;
                }
                WriteBoardCell(cells, i + 4, text);
            }
        }

        /// <summary>
        /// Cells missing from the map are skipped, and unchanged text is not rewritten, which
        /// avoids needless ownership claims and network writes. After each write, the plain trimmed
        /// text is stored so CaptureStatsControl can tell later player edits apart. It must use the
        /// same PlainText-and-Trim transform that CaptureStatsControl applies, or every cell would
        /// look edited.
        /// </summary>
        private static void WriteBoardCell(Dictionary<int, ServersideQoLZDO> cells, int cell, string text)
        {
            ServersideQoLZDO display;
            if (!cells.TryGetValue(cell, out display))
            {
                return;
            }

            if (string.Equals(display.Vars.GetText(), text, StringComparison.Ordinal))
            {
                return;
            }

            if (!display.IsOwnerOrUnassigned())
            {
                display.ClaimOwnership();
            }

            display.Vars.SetText(text);
            display.ZDO.Set(BoardRenderedTextKey, PlainText(text).Trim());
        }

        private static string Initial(string name)
        {
            return string.IsNullOrWhiteSpace(name) ? "-" : char.ToUpperInvariant(name.Trim()[0]).ToString();
        }

        /// <summary>
        /// Values below 1000 print as-is, including negatives, which FormatSignedAmount handles
        /// first. Larger values are scaled and rounded to one decimal. Example: 1500 gives "1.5k",
        /// and 999999 gives "1000k" because 999.999 rounds up.
        /// </summary>
        private static string FormatAmount(int amount)
        {
            if (amount < 1000)
            {
                return amount.ToString(CultureInfo.InvariantCulture);
            }

            if (amount < 1000000)
            {
                return (amount / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + "k";
            }

            return (amount / 1000000.0).ToString("0.#", CultureInfo.InvariantCulture) + "M";
        }

        private static string FormatSignedAmount(int amount)
        {
            return amount < 0 ? "-" + FormatAmount(Math.Abs(amount)) : FormatAmount(amount);
        }

        /// <summary>
        /// Only empty chests that have registry state are counted as free or reserved. Reserved
        /// means empty but carrying a label, free means empty and unlabeled. Everything else,
        /// including chests without registry state, is counted as occupied. Example: 10 stores with
        /// 3 empty unlabeled and 2 empty labeled show free 3, reserved 2, occupied 5 / 10. Each
        /// distinct sign is rewritten and logged only when its text differs.
        /// </summary>
        private void WriteWarehouseInfo(string id, string language, IEnumerable<ServersideQoLZDO> infoSigns, List<ServersideQoLZDO> stores,
            Dictionary<ServersideQoLZDO, string> labels, ContainerRegistryProcessor registry)
        {
            int free = 0;
            int reserved = 0;
            foreach (ServersideQoLZDO store in stores)
            {
                if (registry.GetState(store) == null || InventoryFor(registry, store).Items.Any(item => item != null && item.m_stack > 0))
                {
                    continue;
                }

                if (labels.ContainsKey(store))
                {
                    reserved++;
                }
                else
                {
                    free++;
                }
            }

            int occupied = Math.Max(0, stores.Count - free - reserved);
            string text = "<color=white>" + WarehouseLocalization.Text(language, "board.warehouse") + " " + id.ToUpperInvariant() + "\n"
                + WarehouseLocalization.Text(language, "info.free") + " " + free + "\n"
                + WarehouseLocalization.Text(language, "info.empty_reserved") + " " + reserved + "\n"
                + WarehouseLocalization.Text(language, "info.occupied") + " " + occupied + " / " + stores.Count;
            foreach (ServersideQoLZDO sign in infoSigns.Distinct())
            {
                if (string.Equals(sign.Vars.GetText(), text, StringComparison.Ordinal))
                {
                    continue;
                }
                if (!sign.IsOwnerOrUnassigned())
                {
                    sign.ClaimOwnership();
                }
                sign.Vars.SetText(text);
                Logger.LogInfo("Warehouse '" + id + "': capacity sign updated: " + free + " free, "
                    + reserved + " reserved empty, " + occupied + "/" + stores.Count + " occupied.");
            }
        }

        /// <summary>
        /// This and the three checks below treat a sign as already assigned to a role when its ZDO
        /// holds a non-blank warehouse id under that role's key.
        /// </summary>
        private static bool IsRememberedRequest(ServersideQoLZDO sign)
        {
            return !string.IsNullOrWhiteSpace(sign.ZDO.GetString(RequestWarehouseKey, string.Empty));
        }

        private static bool IsRememberedInfo(ServersideQoLZDO sign)
        {
            return !string.IsNullOrWhiteSpace(sign.ZDO.GetString(InfoWarehouseKey, string.Empty));
        }

        private static bool IsRememberedBoard(ServersideQoLZDO sign)
        {
            return !string.IsNullOrWhiteSpace(sign.ZDO.GetString(BoardWarehouseKey, string.Empty));
        }

        private static bool IsRememberedStats(ServersideQoLZDO sign)
        {
            return !string.IsNullOrWhiteSpace(sign.ZDO.GetString(StatsWarehouseKey, string.Empty));
        }

        /// <summary>
        /// When all three saved coordinates exist, the sign is bound to that exact spot: only a
        /// container within 0.1 units of it (squared distance below 0.01) is returned, and
        /// otherwise null, with no fallback to the nearest one. A sign without saved coordinates
        /// uses the nearest container within range2.
        /// </summary>
        private ServersideQoLZDO LinkedOrNearestContainer(ServersideQoLZDO sign, List<ServersideQoLZDO> containers, float range2)
        {
            float x = sign.ZDO.GetFloat(AutoChestXKey, float.NaN);
            float y = sign.ZDO.GetFloat(AutoChestYKey, float.NaN);
            float z = sign.ZDO.GetFloat(AutoChestZKey, float.NaN);
            if (!float.IsNaN(x) && !float.IsNaN(y) && !float.IsNaN(z))
            {
                Vector3 remembered = new Vector3(x, y, z);
                ServersideQoLZDO linked = Lookup(containers).Nearest(x, y, z, 0.01f, null, false);
                return linked != null && (linked.ZDO.GetPosition() - remembered).sqrMagnitude < 0.01f ? linked : null;
            }

            return NearestContainer(sign, containers, range2);
        }

        /// <summary>
        /// A token remembered for the chest decides alone, by exact ordinal comparison. Otherwise
        /// the normalized label must equal one of the item's aliases. If that alias belongs to
        /// several item tokens, the chest must already hold this item. Example: "kupfer" is an
        /// alias of both copper and copper ore, so a "kupfer" chest accepts copper ore only when it
        /// already contains copper ore. Aliases missing from AliasOwners, as before
        /// LoadGermanNames, are not treated as ambiguous.
        /// </summary>
        private bool LabelMatches(ServersideQoLZDO chest, string label, ItemData item, ContainerRegistryProcessor registry)
        {
            string itemName = item?.m_shared?.m_name ?? string.Empty;
            string remembered;
            if (_labelItemTokens.TryGetValue(chest, out remembered))
            {
                return string.Equals(remembered, itemName, StringComparison.Ordinal);
            }

            string normalized = Normalize(label);
            if (!ItemAliases(item).Any(alias => alias == normalized))
            {
                return false;
            }
            HashSet<string> owners;
            return !AliasOwners.TryGetValue(normalized, out owners) || owners.Count <= 1 || HasItem(InventoryFor(registry, chest), item);
        }

        /// <summary>
        /// Whole-alias equality after normalization, not a substring search, so "iron" does not
        /// match "ironore".
        /// </summary>
        private static bool ItemMatchesQuery(ItemData item, string query)
        {
            string normalized = Normalize(query);
            return ItemAliases(item).Any(alias => alias == normalized);
        }

        /// <summary>
        /// Yields, in order: the drop prefab name, the token without "$item_", the captured English
        /// and German names, then the fixed German aliases for either name. Values can repeat
        /// across sources, so callers that need uniqueness apply Distinct.
        /// </summary>
        private static IEnumerable<string> ItemAliases(ItemData item)
        {
            string prefab = Normalize(ItemName(item));
            string token = Normalize(item?.m_shared?.m_name?.Replace("$item_", string.Empty));
            if (prefab.Length > 0) yield return prefab;
            if (token.Length > 0 && token != prefab) yield return token;
            string value;
            if (item?.m_shared != null && EnglishNames.TryGetValue(item.m_shared.m_name, out value) && value.Length > 0) yield return value;
            if (item?.m_shared != null && GermanNames.TryGetValue(item.m_shared.m_name, out value) && value.Length > 0) yield return value;
            foreach (string alias in GermanAliases(prefab).Concat(GermanAliases(token)).Distinct()) yield return alias;
        }

        /// <summary>
        /// The flag is set before the work, so this runs at most once even if a step throws, and
        /// never before ObjectDB exists. The game language is switched to English and then German
        /// to capture both name tables. The finally block restores the player's language even on
        /// failure. BuildAliasOwners has to come after both captures, because ItemAliases reads
        /// those tables. The TSV in the config folder has a header plus one row per captured token,
        /// sorted by token.
        /// </summary>
        private static void LoadGermanNames()
        {
            if (_germanNamesLoaded || ObjectDB.instance == null)
            {
                return;
            }

            _germanNamesLoaded = true;
            Localization localization = Localization.instance;
            string previous = localization.GetSelectedLanguage();
            try
            {
                localization.SetLanguage("English");
                CaptureLocalizedNames(localization, EnglishNames, EnglishDisplayNames);
                localization.SetLanguage("German");
                CaptureLocalizedNames(localization, GermanNames, GermanDisplayNames);
                BuildAliasOwners();
                File.WriteAllLines(Path.Combine(Paths.ConfigPath, "BririVel-items-en-de.tsv"), new[] { "Prefab\tToken\tEnglish\tDeutsch" }
                    .Concat(GermanNames.Keys.OrderBy(x => x).Select(token => Value(PrefabNames, token) + "\t" + token + "\t" + Value(EnglishNames, token) + "\t" + Value(GermanNames, token))));
            }
            finally
            {
                localization.SetLanguage(previous);
            }
        }

        /// <summary>
        /// Localizes each item token with the currently selected language. Normalized names go to
        /// destination, and raw names go to displayNames when it is given. PrefabNames is refilled
        /// on every call, and a later prefab sharing a token overwrites an earlier one.
        /// </summary>
        private static void CaptureLocalizedNames(Localization localization, Dictionary<string, string> destination, Dictionary<string, string> displayNames)
        {
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop component = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                string token = component?.m_itemData?.m_shared?.m_name;
                if (!string.IsNullOrEmpty(token))
                {
                    string name = localization.Localize(token);
                    destination[token] = Normalize(name);
                    if (displayNames != null) displayNames[token] = name;
                    PrefabNames[token] = prefab.name;
                }
            }
        }

        /// <summary>
        /// Missing keys become empty strings, so TSV columns stay aligned.
        /// </summary>
        private static string Value(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : string.Empty;
        }

        /// <summary>
        /// Maps each alias to the set of item tokens that produce it. Clearing first makes a
        /// rebuild start fresh. A set with more than one token marks the alias as ambiguous for
        /// LabelMatches.
        /// </summary>
        private static void BuildAliasOwners()
        {
            AliasOwners.Clear();
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                ItemData item = drop?.m_itemData;
                string token = item?.m_shared?.m_name;
                if (string.IsNullOrWhiteSpace(token))
                {
                    continue;
                }
                foreach (string alias in ItemAliases(item).Where(x => x.Length > 0).Distinct())
                {
                    HashSet<string> owners;
                    if (!AliasOwners.TryGetValue(alias, out owners))
                    {
                        AliasOwners[alias] = owners = new HashSet<string>(StringComparer.Ordinal);
                    }
                    owners.Add(token);
                }
            }
        }

        /// <summary>
        /// Keys are normalized prefab or token names. Grouped cases share one alias list, such as
        /// copper and copperore, which is what makes those aliases ambiguous in AliasOwners.
        /// </summary>
        private static IEnumerable<string> GermanAliases(string name)
        {
            switch (name)
            {
                case "tin": yield return "zinn"; yield return "zinnbarren"; break;
                case "copper":
                case "copperore": yield return "kupfer"; yield return "kupfererz"; yield return "kupferbarren"; break;
                case "scrapiron":
                case "iron":
                case "ironore": yield return "eisen"; yield return "eisenbarren"; yield return "altmetall"; break;
                case "silver":
                case "silverore": yield return "silber"; yield return "silbererz"; yield return "silberbarren"; break;
                case "blackmetal":
                case "blackmetalscrap": yield return "schwarzmetall"; yield return "schwarzmetallbarren"; break;
                case "thistle": yield return "distel"; break;
                case "wood": yield return "holz"; break;
                case "finewood": yield return "edelholz"; break;
                case "roundlog":
                case "corewood": yield return "kernholz"; break;
                case "stone": yield return "stein"; break;
                case "coal": yield return "kohle"; break;
                case "resin": yield return "harz"; break;
                case "bronze": yield return "bronze"; yield return "bronzebarren"; break;
                case "ancientbark": yield return "uralteborke"; break;
                case "feather":
                case "feathers": yield return "feder"; yield return "federn"; break;
            }
        }

        /// <summary>
        /// Falls back from the drop prefab name to the localization token, then to an empty string
        /// for a null item.
        /// </summary>
        private static string ItemName(ItemData item)
        {
            return item?.m_dropPrefab != null ? item.m_dropPrefab.name : item?.m_shared?.m_name ?? string.Empty;
        }

        /// <summary>
        /// Rich-text tags are removed first, with a non-greedy match so text between two tags
        /// survives. Then everything is lowercased and only letters and digits are kept. Example:
        /// "&lt;color=red&gt;Iron Ore!&lt;/color&gt;" becomes "ironore".
        /// </summary>
        private static string Normalize(string value)
        {
            var builder = new StringBuilder();
            foreach (char character in Regex.Replace(value ?? string.Empty, "<.*?>", string.Empty).ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(character)) builder.Append(character);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Removes tags but keeps case and spacing, unlike Normalize.
        /// </summary>
        private static string PlainText(string value)
        {
            return Regex.Replace(value ?? string.Empty, "<.*?>", string.Empty);
        }

        /// <summary>
        /// Treats text made only of punctuation or spaces, such as "---", as blank.
        /// </summary>
        private static bool IsBlankLabel(string value)
        {
            return string.IsNullOrWhiteSpace(value) || !value.Any(char.IsLetterOrDigit);
        }

        /// <summary>
        /// When the ZDO is not already owned or unassigned, claims it and then checks again, so the
        /// caller learns whether the claim took effect.
        /// </summary>
        private static bool Own(ContainerState state)
        {
            if (state.ZDO.IsOwnerOrUnassigned())
            {
                return true;
            }

            state.ZDO.ClaimOwnership();
            return state.ZDO.IsOwnerOrUnassigned();
        }
    }
}
