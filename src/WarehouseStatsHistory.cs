/*
 * Keeps warehouse statistics per local calendar day: totals moved in and out, the stock total, and
 * per-item in and out sums, keyed as yyyymmdd integers. It round-trips through a text format with
 * a header line, a line of escaped item names, and then one line per day that refers to items by
 * index. Every write creates today's entry when needed and prunes old data: days past 180 are
 * dropped, and per-item detail past 90 is cleared. Writes set Changed. Window, PreviousWindow and
 * SumItems read back calendar spans ending today.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ServersideQoL;

namespace BririVel
{
    public sealed class WarehouseStatsHistory
    {
        private const string FormatHeader = "BVS1";
        /// <summary>
        /// Both limits count today, so with 180 the oldest kept day is 179 days before today.
        /// </summary>
        private const int KeptDays = 180;
        private const int KeptItemDays = 90;

        /// <summary>
        /// Sorted by key, which is also date order because yyyymmdd compares numerically like the
        /// date. FirstDayKey and TrackedDays rely on this order, and Serialize writes the days in
        /// it.
        /// </summary>
        private readonly SortedDictionary<int, Day> days = new SortedDictionary<int, Day>();

        public sealed class Day
        {
            internal Day(int key)
            {
                Key = key;
            }

            public int Key { get; }

            public int Input { get; internal set; }

            public int Output { get; internal set; }

            public int Stock { get; internal set; }

            internal Dictionary<string, int> ItemsIn { get; } = new Dictionary<string, int>(StringComparer.Ordinal);

            internal Dictionary<string, int> ItemsOut { get; } = new Dictionary<string, int>(StringComparer.Ordinal);
        }

        public bool Changed { get; private set; }

        /// <summary>
        /// Replaced whole by SetSnapshot, summed per item name over all stores. Serialize does not
        /// write it.
        /// </summary>
        public Dictionary<string, int> CurrentStock { get; private set; } = new Dictionary<string, int>(StringComparer.Ordinal);

        public int FirstDayKey
        {
            get
            {
                // With no days recorded, it gives today's key.
                return days.Count == 0 ? TodayKey() : days.Keys.First();
            }
        }

        public int TrackedDays
        {
            get
            {
                if (days.Count == 0)
                {
                    return 0;
                }

                var firstDay = FromKey(days.Keys.First());
                // Counts calendar days inclusively from the first recorded day, gaps included:
                // first day today gives 1, and yesterday gives 2. Max keeps it at least 1 if the
                // clock moved back before the first day.
                return Math.Max(1, (int)(Today() - firstDay).TotalDays + 1);
            }
        }

        public static WarehouseStatsHistory Parse(string value)
        {
            var history = new WarehouseStatsHistory();
            if (string.IsNullOrWhiteSpace(value))
            {
                return history;
            }

            // Carriage returns are dropped so CRLF text splits like LF text.
            var lines = value.Replace("\r", string.Empty).Split('\n');
            // A wrong or missing header gives an empty history, not an error.
            if (lines.Length < 2 || lines[0] != FormatHeader)
            {
                return history;
            }

            // An empty token line means no item names. Names are percent-decoded, the inverse of
            // Escape.
            var tokens = lines[1].Length == 0 ? new string[0] : lines[1].Split(';').Select(Unescape).ToArray();
            for (var lineIndex = 2; lineIndex < lines.Length; lineIndex++)
            {
                // Malformed lines are skipped one at a time, and for a repeated day key the first
                // line wins.
                if (TryParseDay(lines[lineIndex], tokens, out var day) && !history.days.ContainsKey(day.Key))
                {
                    history.days[day.Key] = day;
                }
            }

            // Prunes data that aged past the limits while it was stored.
            history.Roll();
            return history;
        }

        public string Serialize()
        {
            // The token table is rebuilt from the item names still present and sorted ordinally,
            // so indices stay compact and the same content gives the same text.
            var tokens = days.Values.SelectMany(day => day.ItemsIn.Keys.Concat(day.ItemsOut.Keys)).Distinct().OrderBy(token => token, StringComparer.Ordinal).ToList();
            var tokenIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var index = 0; index < tokens.Count; index++)
            {
                tokenIndex[tokens[index]] = index;
            }

            var builder = new StringBuilder();
            builder.Append(FormatHeader).Append('\n');
            // Each day line reads key;input;output;stock;items in;items out, with items written as
            // index:amount pairs joined by commas, e.g. 0:20,1:5.
            builder.Append(string.Join(";", tokens.Select(Escape)));
            foreach (var day in days.Values)
            {
                builder.Append('\n')
                    .Append(day.Key.ToString(CultureInfo.InvariantCulture)).Append(';')
                    .Append(day.Input.ToString(CultureInfo.InvariantCulture)).Append(';')
                    .Append(day.Output.ToString(CultureInfo.InvariantCulture)).Append(';')
                    .Append(day.Stock.ToString(CultureInfo.InvariantCulture)).Append(';')
                    .Append(SerializeItems(day.ItemsIn, tokenIndex)).Append(';')
                    .Append(SerializeItems(day.ItemsOut, tokenIndex));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Totals stack sizes per item name across all stores. Null items, items without shared
        /// data and non-positive stacks are ignored, and a null name counts under the empty string.
        /// Null stores or a null reader give an empty stock. Only today's Stock changes, never
        /// Input or Output.
        /// </summary>
        public void SetSnapshot(IEnumerable<ServersideQoLZDO> stores, Func<ServersideQoLZDO, IEnumerable<ItemDrop.ItemData>> items)
        {
            var stock = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var store in stores ?? Enumerable.Empty<ServersideQoLZDO>())
            {
                foreach (var item in items?.Invoke(store) ?? Enumerable.Empty<ItemDrop.ItemData>())
                {
                    if (item == null || item.m_stack <= 0 || item.m_shared == null)
                    {
                        continue;
                    }

                    var token = item.m_shared.m_name ?? string.Empty;
                    stock[token] = stock.TryGetValue(token, out var existing) ? existing + item.m_stack : item.m_stack;
                }
            }

            CurrentStock = stock;
            var today = GetOrCreateToday();
            var total = stock.Values.Sum();
            // Changed is set only when the total differs. It can also be set earlier, when today's
            // entry had to be created.
            if (today.Stock != total)
            {
                today.Stock = total;
                Changed = true;
            }
        }

        public void AddInput(string token, int amount)
        {
            Add(token, amount, true);
        }

        public void AddOutput(string token, int amount)
        {
            Add(token, amount, false);
        }

        /// <summary>
        /// Covers the last days calendar days, ending today inclusive: 7 covers today and the six
        /// days before it. Days without records are left out of the list, not given as zero.
        /// </summary>
        public List<Day> Window(int days)
        {
            var today = Today();
            return Range(today.AddDays(1 - days), today);
        }

        public List<Day> PreviousWindow(int days)
        {
            var today = Today();
            // The span of equal length just before Window: for days=7 it runs from 13 days ago to
            // 7 days ago.
            return Range(today.AddDays(1 - 2 * days), today.AddDays(-days));
        }

        public Dictionary<string, int> SumItems(int days, bool incoming)
        {
            var sums = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var day in Window(days))
            {
                foreach (var pair in incoming ? day.ItemsIn : day.ItemsOut)
                {
                    sums[pair.Key] = sums.TryGetValue(pair.Key, out var existing) ? existing + pair.Value : pair.Value;
                }
            }

            return sums;
        }

        private void Add(string token, int amount, bool incoming)
        {
            // Zero or negative amounts are ignored entirely, day totals included.
            if (amount <= 0)
            {
                return;
            }

            var today = GetOrCreateToday();
            var itemSums = incoming ? today.ItemsIn : today.ItemsOut;
            if (incoming)
            {
                today.Input += amount;
            }
            else
            {
                today.Output += amount;
            }

            // A null or empty token still counts toward the day totals but gets no per-item entry.
            if (!string.IsNullOrEmpty(token))
            {
                itemSums[token] = itemSums.TryGetValue(token, out var existing) ? existing + amount : amount;
            }

            Changed = true;
        }

        /// <summary>
        /// Roll runs only when a new day entry is created, so pruning happens once per new date,
        /// besides the pass in Parse.
        /// </summary>
        private Day GetOrCreateToday()
        {
            var key = TodayKey();
            if (!days.TryGetValue(key, out var today))
            {
                today = new Day(key);
                days[key] = today;
                Changed = true;
                Roll();
            }

            return today;
        }

        private List<Day> Range(DateTime first, DateTime last)
        {
            var firstKey = ToKey(first);
            var lastKey = ToKey(last);
            return days.Values.Where(day => day.Key >= firstKey && day.Key <= lastKey).ToList();
        }

        private void Roll()
        {
            var today = Today();
            var oldestKey = ToKey(today.AddDays(1 - KeptDays));
            var oldestItemKey = ToKey(today.AddDays(1 - KeptItemDays));
            var removable = days.Keys.Where(key => key < oldestKey).ToList();
            foreach (var key in removable)
            {
                days.Remove(key);
                Changed = true;
            }

            foreach (var day in days.Values.Where(day => day.Key < oldestItemKey && (day.ItemsIn.Count > 0 || day.ItemsOut.Count > 0)))
            {
                day.ItemsIn.Clear();
                day.ItemsOut.Clear();
                Changed = true;
            }
        }

        private DateTime Today()
        {
            // Uses local time, so a change of clock or time zone can shift which day receives
            // entries.
            return DateTime.Now.Date;
        }

        private int TodayKey()
        {
            return ToKey(Today());
        }

        private static int ToKey(DateTime date)
        {
            // Example: year Y, month 3, day 5 gives Y*10000 + 305.
            return date.Year * 10000 + date.Month * 100 + date.Day;
        }

        private static DateTime FromKey(int key)
        {
            return new DateTime(key / 10000, (key / 100) % 100, key % 100);
        }

        private static bool TryParseDay(string line, string[] tokens, out Day day)
        {
            day = null;
            var fields = line.Split(';');
            // Needs exactly six fields, integer totals, and a key that is a real calendar date.
            // IsValidKey checks the date, so FromKey cannot throw for a parsed key.
            if (fields.Length != 6
                || !TryParseNumber(fields[0], out var key)
                || !TryParseNumber(fields[1], out var input)
                || !TryParseNumber(fields[2], out var output)
                || !TryParseNumber(fields[3], out var stock)
                || !IsValidKey(key))
            {
                return false;
            }

            var parsed = new Day(key) { Input = input, Output = output, Stock = stock };
            // One bad item entry rejects the whole day.
            if (!TryParseItems(fields[4], tokens, parsed.ItemsIn) || !TryParseItems(fields[5], tokens, parsed.ItemsOut))
            {
                return false;
            }

            day = parsed;
            return true;
        }

        private static bool TryParseItems(string field, string[] tokens, Dictionary<string, int> target)
        {
            if (field.Length == 0)
            {
                return true;
            }

            foreach (var entry in field.Split(','))
            {
                var parts = entry.Split(':');
                if (parts.Length != 2
                    || !TryParseNumber(parts[0], out var index)
                    || !TryParseNumber(parts[1], out var amount)
                    || index < 0
                    || index >= tokens.Length)
                {
                    return false;
                }

                // A repeated index within one field is summed.
                target[tokens[index]] = target.TryGetValue(tokens[index], out var existing) ? existing + amount : amount;
            }

            return true;
        }

        private static string SerializeItems(Dictionary<string, int> items, Dictionary<string, int> tokenIndex)
        {
            // Every item name must be in tokenIndex; Serialize builds that index from these same
            // dictionaries.
            return string.Join(",", items
                .OrderBy(pair => tokenIndex[pair.Key])
                .Select(pair => tokenIndex[pair.Key].ToString(CultureInfo.InvariantCulture) + ":" + pair.Value.ToString(CultureInfo.InvariantCulture)));
        }

        private static bool TryParseNumber(string text, out int value)
        {
            // Allows only an optional sign: no whitespace, thousands separators or decimals.
            return int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }

        private static bool IsValidKey(int key)
        {
            var year = key / 10000;
            var month = (key / 100) % 100;
            var dayOfMonth = key % 100;
            // The day is checked against the month's length, so day 30 of month 2 is rejected.
            return year >= 1 && year <= 9999 && month >= 1 && month <= 12 && dayOfMonth >= 1 && dayOfMonth <= DateTime.DaysInMonth(year, month);
        }

        private static string Escape(string token)
        {
            // Encodes the format's separators and line breaks, and % first, so a literal percent
            // sign in a name decodes back unchanged.
            return token.Replace("%", "%25").Replace(";", "%3B").Replace(",", "%2C").Replace(":", "%3A").Replace("\n", "%0A").Replace("\r", "%0D");
        }

        private static string Unescape(string token)
        {
            // Decodes every %XX sequence, which also covers those produced by Escape.
            return Uri.UnescapeDataString(token);
        }
    }
}
