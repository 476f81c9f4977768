/*
 * Holds display texts per language and resolves a language name to a table. English and German are
 * built in. Initialize adds more tables from JSON files named after their language. Text falls
 * back from the chosen table to built-in English, and then to the key itself.
 * StartsWithAnyTranslation works the other way round: it recognizes text already shown in any
 * loaded language by the part before its first placeholder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using YamlDotNet.Serialization;

namespace BririVel
{
    public static class WarehouseLocalization
    {
        private const string EnglishCode = "en";
        private const string GermanCode = "de";

        /// <summary>
        /// Built-in English table and the last fallback for any key missing elsewhere. Keys compare
        /// case-insensitively, "\n" breaks a display line, and {0}-style placeholders are filled by
        /// Format.
        /// </summary>
        private static readonly Dictionary<string, string> EnglishTexts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["board.chests"] = "CHESTS",
            ["board.deposited"] = "DEPOSITED",
            ["board.display_sleeping"] = "DISPLAY\nASLEEP",
            ["board.expand"] = "EXPAND!",
            ["board.no_matches"] = "NO MATCHES",
            ["board.page"] = "PAGE",
            ["board.positions"] = "ENTRIES",
            ["board.since_visit"] = "SINCE VISIT",
            ["board.sleep_word"] = "SLEEPING",
            ["board.stock"] = "STOCK",
            ["board.wake"] = "WAKES AT\n{0} M",
            ["board.warehouse"] = "WAREHOUSE",
            ["common.auto"] = "AUTO",
            ["help.title"] = "WAREHOUSE HELP",
            ["help.in"] = "[WH:ID:IN] input chest",
            ["help.req"] = "[WH:ID:REQ] request sign",
            ["help.out"] = "[WH:ID:OUT] output chest",
            ["help.board"] = "[WH:ID:BOARD] stock board",
            ["info.empty_reserved"] = "EMPTY RESERVED",
            ["info.free"] = "FREE",
            ["info.occupied"] = "OCCUPIED",
            ["network.active"] = "NETWORK\nACTIVE",
            ["network.chests_world"] = "Chests (world)",
            ["network.local"] = "LOCAL",
            ["network.statistics"] = "NETWORK\nSTATISTICS",
            ["network.stock_world"] = "Items (world)",
            ["network.types_world"] = "Types (world)",
            ["network.warehouses"] = "Warehouses",
            ["request.done"] = "DONE: {0} x{1}",
            ["request.error"] = "ERROR: invalid request",
            ["request.error_example"] = "ERROR: use item amount\nWood 20 or Wood x5",
            ["request.example_item"] = "Wood",
            ["request.idle"] = "REQUEST: item amount",
            ["request.not_found"] = "NOT FOUND: {0}",
            ["request.output_full"] = "OUTPUT FULL: {0}",
            ["request.partial"] = "PARTIAL: {0} {1}/{2}",
            ["request.shown_on_board"] = "SEE BOARD: {0}\n{1} matches",
            ["request.stock_live"] = "live",
            ["request.stock_seen"] = "as of {0}",
            ["request.stock_unknown"] = "unknown",
            ["request.suggestions"] = "SUGGESTIONS",
            ["request.target"] = "TARGET",
            ["request.title"] = "REQUESTS",
            ["request.updating"] = "updating...",
            ["shopping.fulfilled"] = "All targets met",
            ["shopping.title"] = "REQUESTS: MISSING",
            ["stats.amount"] = "Amount",
            ["stats.auto_in"] = "auto in {0}s",
            ["stats.avg_use"] = "Avg. usage",
            ["stats.balance"] = "Balance",
            ["stats.busy_in"] = "Busiest in",
            ["stats.busy_out"] = "Busiest out",
            ["stats.chests_now"] = "Chests used",
            ["stats.confidence"] = "Confidence",
            ["stats.control"] = "CONTROL",
            ["stats.current"] = "Current stock",
            ["stats.date"] = "Date",
            ["stats.days"] = "{0} days",
            ["stats.days_short"] = "DAYS",
            ["stats.days_tracked"] = "Days tracked",
            ["stats.empty_first"] = "Empty first",
            ["stats.eta"] = "Empty in",
            ["stats.falling"] = "Falling",
            ["stats.input"] = "Input",
            ["stats.input_change"] = "Input change",
            ["stats.item_types"] = "Item types",
            ["stats.low"] = "Lowest stock",
            ["stats.manual"] = "MANUAL",
            ["stats.net_day"] = "Net / day",
            ["stats.new"] = "new",
            ["stats.not_enough"] = "low data",
            ["stats.output"] = "Output",
            ["stats.output_change"] = "Output change",
            ["stats.page_1"] = "Overview",
            ["stats.page_2"] = "Compare",
            ["stats.page_3"] = "Trend",
            ["stats.page_4"] = "Records",
            ["stats.peak"] = "Peak stock",
            ["stats.per_day"] = "Moved / day",
            ["stats.period"] = "PERIOD",
            ["stats.previous"] = "Previous",
            ["stats.ratio"] = "In / out",
            ["stats.rising"] = "Rising",
            ["stats.sleep_word"] = "STATISTICS",
            ["stats.title"] = "STATISTICS",
            ["stats.today"] = "Today",
            ["stats.top_input"] = "Top input",
            ["stats.top_output"] = "Top output",
            ["stats.tracked_since"] = "TRACKED SINCE",
        };

        /// <summary>
        /// Holds the same keys as the English table; a key missing here would still show English
        /// through Text.
        /// </summary>
        private static readonly Dictionary<string, string> GermanTexts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["board.chests"] = "TRUHEN",
            ["board.deposited"] = "EINGELAGERT",
            ["board.display_sleeping"] = "ANZEIGE\nRUHT",
            ["board.expand"] = "ERWEITERN!",
            ["board.no_matches"] = "KEINE TREFFER",
            ["board.page"] = "SEITE",
            ["board.positions"] = "POSITIONEN",
            ["board.since_visit"] = "SEIT BESUCH",
            ["board.sleep_word"] = "SCHLAFMODUS",
            ["board.stock"] = "BESTAND",
            ["board.wake"] = "AKTIV AB\n{0} M",
            ["board.warehouse"] = "LAGER",
            ["common.auto"] = "AUTO",
            ["help.title"] = "LAGER HILFE",
            ["help.in"] = "[WH:ID:IN] Eingangstruhe",
            ["help.req"] = "[WH:ID:REQ] Anfrage-Schild",
            ["help.out"] = "[WH:ID:OUT] Ausgabetruhe",
            ["help.board"] = "[WH:ID:BOARD] Bestandstafel",
            ["info.empty_reserved"] = "LEER RESERVIERT",
            ["info.free"] = "FREI",
            ["info.occupied"] = "BELEGT",
            ["network.active"] = "NETZWERK\nAKTIV",
            ["network.chests_world"] = "Truhen (Welt)",
            ["network.local"] = "LOKAL",
            ["network.statistics"] = "NETZWERK\nSTATISTIK",
            ["network.stock_world"] = "Items (Welt)",
            ["network.types_world"] = "Sorten (Welt)",
            ["network.warehouses"] = "Lager",
            ["request.done"] = "FERTIG: {0} x{1}",
            ["request.error"] = "FEHLER: ungültige Anfrage",
            ["request.error_example"] = "FEHLER: Item Menge angeben\nHolz 20 oder Holz x5",
            ["request.example_item"] = "Holz",
            ["request.idle"] = "ANFRAGE: Item Menge",
            ["request.not_found"] = "NICHT GEFUNDEN: {0}",
            ["request.output_full"] = "AUSGANG VOLL: {0}",
            ["request.partial"] = "TEILWEISE: {0} {1}/{2}",
            ["request.shown_on_board"] = "SIEHE TAFEL: {0}\n{1} Treffer",
            ["request.stock_live"] = "live",
            ["request.stock_seen"] = "Stand {0}",
            ["request.stock_unknown"] = "unbekannt",
            ["request.suggestions"] = "VORSCHLÄGE",
            ["request.target"] = "SOLL",
            ["request.title"] = "ANFRAGEN",
            ["request.updating"] = "aktualisiere...",
            ["shopping.fulfilled"] = "Alle Sollwerte erreicht",
            ["shopping.title"] = "ANFRAGEN: FEHLT",
            ["stats.amount"] = "Menge",
            ["stats.auto_in"] = "Auto in {0}s",
            ["stats.avg_use"] = "Ø Auslastung",
            ["stats.balance"] = "Bilanz",
            ["stats.busy_in"] = "Max. Eingang",
            ["stats.busy_out"] = "Max. Ausgang",
            ["stats.chests_now"] = "Truhen belegt",
            ["stats.confidence"] = "Sicherheit",
            ["stats.control"] = "STEUERUNG",
            ["stats.current"] = "Bestand jetzt",
            ["stats.date"] = "Datum",
            ["stats.days"] = "{0} Tage",
            ["stats.days_short"] = "TAGE",
            ["stats.days_tracked"] = "Erfasste Tage",
            ["stats.empty_first"] = "Zuerst leer",
            ["stats.eta"] = "Leer in",
            ["stats.falling"] = "Fallend",
            ["stats.input"] = "Eingang",
            ["stats.input_change"] = "Eingang Änderung",
            ["stats.item_types"] = "Sorten",
            ["stats.low"] = "Tiefststand",
            ["stats.manual"] = "MANUELL",
            ["stats.net_day"] = "Netto / Tag",
            ["stats.new"] = "neu",
            ["stats.not_enough"] = "wenig Daten",
            ["stats.output"] = "Ausgang",
            ["stats.output_change"] = "Ausgang Änderung",
            ["stats.page_1"] = "Übersicht",
            ["stats.page_2"] = "Vergleich",
            ["stats.page_3"] = "Trend",
            ["stats.page_4"] = "Rekorde",
            ["stats.peak"] = "Höchststand",
            ["stats.per_day"] = "Umschlag / Tag",
            ["stats.period"] = "ZEITRAUM",
            ["stats.previous"] = "Vorher",
            ["stats.ratio"] = "Ein / Aus",
            ["stats.rising"] = "Steigend",
            ["stats.sleep_word"] = "STATISTIK",
            ["stats.title"] = "STATISTIK",
            ["stats.today"] = "Heute",
            ["stats.top_input"] = "Top Eingang",
            ["stats.top_output"] = "Top Ausgang",
            ["stats.tracked_since"] = "ERFASST SEIT",
        };

        /// <summary>
        /// Set in the static initializer, so Text works before Initialize, though only with the two
        /// built-in tables. The outer dictionary compares names case-sensitively, which is why
        /// every name is lowercased before use.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> _tables = BuiltInTables();

        /// <summary>
        /// Rebuilds the tables from scratch, so a repeated call drops languages whose files are
        /// gone. It only adds new table objects and never writes into the built-in English and
        /// German dictionaries.
        /// </summary>
        public static void Initialize(Action<string> log)
        {
            _tables = BuiltInTables();
            // The folder lies under the BepInEx plugin path; when it is missing, no files are read
            // and only the built-ins remain.
            var folder = Path.Combine(BepInEx.Paths.PluginPath, "BririVel");
            var loaded = new List<string>();
            // Files are read in case-insensitive name order. When two names differ only in case,
            // the later one replaces the earlier table.
            foreach (var file in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json").OrderBy(file => file, StringComparer.OrdinalIgnoreCase) : Enumerable.Empty<string>())
            {
                var name = Path.GetFileNameWithoutExtension(file);
                try
                {
                    // JSON is YAML too; YAML takes no tabs as indentation, and JSON holds none inside its strings.
                    var entries = new DeserializerBuilder().Build().Deserialize<Dictionary<string, string>>(File.ReadAllText(file).Replace('\t', ' '));
                    // The lowercased file name becomes the language code, so de.json or DE.json
                    // replaces the whole German table; missing keys then fall back to built-in
                    // English. An en.json replaces the English table, but the final fallback in
                    // Text still reads the built-in English dictionary. An empty file gives an
                    // empty table, and each loaded table compares keys case-insensitively.
                    _tables[name.ToLowerInvariant()] = new Dictionary<string, string>(entries ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
                    loaded.Add(name);
                }
                catch (Exception exception)
                {
                    // A file that fails to read or parse is only logged. Tables loaded before it
                    // stay, and the built-in table of that name is kept.
                    log("Localization: skipped '" + Path.GetFileName(file) + "': " + exception.Message);
                }
            }

            log("Localization: built-in English, German; loaded " + loaded.Count + " JSON language(s)"
                + (loaded.Count > 0 ? ": " + string.Join(", ", loaded) : string.Empty) + " from '" + folder + "'.");
        }

        /// <summary>
        /// Trims and lowercases the name. The three German aliases always map to de. Any other name
        /// is kept only if a table of that name exists; everything else, null and empty included,
        /// gives en.
        /// </summary>
        public static string Resolve(string language)
        {
            var name = (language ?? string.Empty).Trim().ToLowerInvariant();
            if (name == "german" || name == "deutsch" || name == GermanCode)
            {
                return GermanCode;
            }

            // Example: "FR" becomes "fr" if fr.json was loaded, and "en" if not.
            return _tables.ContainsKey(name) ? name : EnglishCode;
        }

        public static string Text(string language, string key)
        {
            if (_tables.TryGetValue(Resolve(language), out var table) && table.TryGetValue(key, out var text))
            {
                return text;
            }

            // A key unknown everywhere is returned as is, so a misspelled key shows up as its own
            // text on the display.
            return EnglishTexts.TryGetValue(key, out text) ? text : key;
        }

        public static string Format(string language, string key, params object[] args)
        {
            // The invariant culture keeps numbers the same in every language. A translation with a
            // placeholder index beyond the given arguments makes string.Format throw a
            // FormatException.
            return string.Format(CultureInfo.InvariantCulture, Text(language, key), args);
        }

        /// <summary>
        /// Checks the text against the given keys in every loaded table, not only the active
        /// language, so text written under one language setting is still recognized after a switch.
        /// </summary>
        public static bool StartsWithAnyTranslation(string text, params string[] keys)
        {
            var trimmed = (text ?? string.Empty).Trim();
            // A translation with no fixed part is skipped, since an empty prefix would match any
            // text. Example: "DONE: {0} x{1}" has the fixed part "DONE:", so "done: Wood x5"
            // matches case-insensitively.
            return keys.Any(key => _tables.Values.Any(table => table.TryGetValue(key, out var translation)
                && FixedPart(translation).Length > 0 && trimmed.StartsWith(FixedPart(translation), StringComparison.OrdinalIgnoreCase)));
        }

        private static string FixedPart(string translation)
        {
            // Only the text before the first brace counts, and it is trimmed. A translation
            // without placeholders is used whole.
            var placeholder = translation.IndexOf('{');
            return (placeholder >= 0 ? translation.Substring(0, placeholder) : translation).Trim();
        }

        /// <summary>
        /// Each call gives a new outer dictionary, but it holds the same two static inner
        /// dictionaries.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> BuiltInTables()
        {
            return new Dictionary<string, Dictionary<string, string>>
            {
                [EnglishCode] = EnglishTexts,
                [GermanCode] = GermanTexts,
            };
        }
    }
}
