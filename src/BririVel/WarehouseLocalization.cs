using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BririVel
{
    public static class WarehouseLocalization
    {
        private const string EnglishCode = "en";
        private const string GermanCode = "de";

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

        private static readonly string[] EnglishNames = { "en", "english", "englisch", "eng" };
        private static readonly string[] GermanNames = { "de", "german", "deutsch", "ger", "deu" };

        private static readonly object SyncRoot = new object();
        private static Dictionary<string, Dictionary<string, string>> _tables = CreateBuiltInTables();
        private static Dictionary<string, string> _codesByName = CreateBuiltInNames();

        public static void Initialize(Action<string> log)
        {
            var write = log ?? (message => { });
            lock (SyncRoot)
            {
                var tables = CreateBuiltInTables();
                var codesByName = CreateBuiltInNames();
                var loadedNames = new List<string>();
                var folder = PluginFolder(write);
                var folderExists = !string.IsNullOrEmpty(folder) && Directory.Exists(folder);
                if (folderExists)
                {
                    var files = new List<string>();
                    try
                    {
                        files = Directory.GetFiles(folder, "*.json")
                            .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                            .ToList();
                    }
                    catch (Exception exception)
                    {
                        write("Localization: cannot list '" + folder + "': " + exception.Message);
                    }

                    foreach (var file in files)
                    {
                        var name = Path.GetFileNameWithoutExtension(file).Trim();
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            write("Localization: skipped '" + Path.GetFileName(file) + "': the file name gives no language name.");
                            continue;
                        }

                        Dictionary<string, string> entries;
                        try
                        {
                            entries = ReadJson(file);
                        }
                        catch (Exception exception)
                        {
                            write("Localization: skipped broken file '" + Path.GetFileName(file) + "': " + exception.Message
                                + (exception.InnerException != null ? " " + exception.InnerException.Message : string.Empty));
                            continue;
                        }

                        if (entries == null || entries.Count == 0)
                        {
                            write("Localization: skipped '" + Path.GetFileName(file) + "': it holds no translations.");
                            continue;
                        }

                        var code = FindCode(codesByName, name) ?? name.ToLowerInvariant();
                        if (!tables.TryGetValue(code, out var table))
                        {
                            table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            tables[code] = table;
                        }

                        foreach (var entry in entries)
                        {
                            if (!string.IsNullOrWhiteSpace(entry.Key) && entry.Value != null)
                            {
                                table[entry.Key.Trim()] = entry.Value;
                            }
                        }

                        codesByName[code] = code;
                        codesByName[name.ToLowerInvariant()] = code;
                        loadedNames.Add(name);
                    }
                }

                _tables = tables;
                _codesByName = codesByName;
                write("Localization: built-in English, German; loaded " + loadedNames.Count + " JSON language(s)"
                    + (loadedNames.Count > 0 ? ": " + string.Join(", ", loadedNames) : string.Empty)
                    + (string.IsNullOrEmpty(folder) ? "." : folderExists ? " from '" + folder + "'." : " (no folder '" + folder + "')."));
            }
        }

        public static string Resolve(string language)
        {
            if (string.IsNullOrWhiteSpace(language))
            {
                return EnglishCode;
            }

            var codesByName = _codesByName;
            var name = language.Trim();
            var code = FindCode(codesByName, name);
            if (code != null)
            {
                return code;
            }

            var separator = name.IndexOfAny(new[] { '-', '_' });
            if (separator > 0)
            {
                code = FindCode(codesByName, name.Substring(0, separator));
                if (code != null)
                {
                    return code;
                }
            }

            return EnglishCode;
        }

        public static string Text(string language, string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            var tables = _tables;
            if (tables.TryGetValue(Resolve(language), out var table) && table.TryGetValue(key, out var text) && text != null)
            {
                return text;
            }

            if (tables.TryGetValue(EnglishCode, out var english) && english.TryGetValue(key, out var englishText) && englishText != null)
            {
                return englishText;
            }

            return key;
        }

        public static string Format(string language, string key, params object[] args)
        {
            var arguments = args ?? new object[0];
            var text = Text(language, key);
            try
            {
                return string.Format(CultureInfo.InvariantCulture, text, arguments);
            }
            catch (FormatException)
            {
                var english = Text(EnglishCode, key);
                try
                {
                    return string.Format(CultureInfo.InvariantCulture, english, arguments);
                }
                catch (FormatException)
                {
                    return text;
                }
            }
        }

        public static bool StartsWithAnyTranslation(string text, params string[] keys)
        {
            if (string.IsNullOrWhiteSpace(text) || keys == null || keys.Length == 0)
            {
                return false;
            }

            var trimmed = NormalizeLineBreaks(text).Trim();
            var tables = _tables;
            foreach (var key in keys)
            {
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                foreach (var table in tables.Values)
                {
                    if (!table.TryGetValue(key, out var translation) || string.IsNullOrEmpty(translation))
                    {
                        continue;
                    }

                    var fixedPart = FixedPart(translation);
                    if (fixedPart.Length > 0 && trimmed.StartsWith(fixedPart, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static string FixedPart(string translation)
        {
            var normalized = NormalizeLineBreaks(translation);
            var placeholder = normalized.IndexOf('{');
            return (placeholder >= 0 ? normalized.Substring(0, placeholder) : normalized).Trim();
        }

        private static string NormalizeLineBreaks(string text)
        {
            return text.Replace("\r\n", "\n").Replace('\r', '\n');
        }

        private static string FindCode(Dictionary<string, string> codesByName, string name)
        {
            return codesByName.TryGetValue(name.Trim(), out var code) ? code : null;
        }

        private static string PluginFolder(Action<string> write)
        {
            try
            {
                var pluginPath = BepInEx.Paths.PluginPath;
                return string.IsNullOrEmpty(pluginPath) ? null : Path.Combine(pluginPath, "BririVel");
            }
            catch (Exception exception)
            {
                write("Localization: plug-in folder unavailable, no JSON languages loaded: " + exception.Message);
                return null;
            }
        }

        private static Dictionary<string, string> ReadJson(string file)
        {
            // JSON is valid YAML; tabs are not allowed as YAML indentation, and valid JSON
            // never holds a raw tab inside a string, so they are safe to turn into spaces.
            var text = File.ReadAllText(file).Replace('\t', ' ');
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            var deserializer = new YamlDotNet.Serialization.DeserializerBuilder().Build();
            return deserializer.Deserialize<Dictionary<string, string>>(text);
        }

        private static Dictionary<string, Dictionary<string, string>> CreateBuiltInTables()
        {
            return new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
            {
                [EnglishCode] = new Dictionary<string, string>(EnglishTexts, StringComparer.OrdinalIgnoreCase),
                [GermanCode] = new Dictionary<string, string>(GermanTexts, StringComparer.OrdinalIgnoreCase),
            };
        }

        private static Dictionary<string, string> CreateBuiltInNames()
        {
            var codesByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in EnglishNames)
            {
                codesByName[name] = EnglishCode;
            }

            foreach (var name in GermanNames)
            {
                codesByName[name] = GermanCode;
            }

            return codesByName;
        }
    }
}
