/*
 * Each test starts the example server in its own new temporary folder through Server, feeds it a
 * command script and checks both the printed output and the files written under BepInEx. A
 * separate Server per test keeps settings, caches and logs apart, except where one test plays
 * twice in the same folder to check a restart. Sign and Chest read only the last `show` block, so
 * a test that needs an earlier state cuts the output before a later command first.
 */
using System.IO;
using Xunit;

namespace BririVel.Tests
{
    public sealed class StartTests
    {
        [Fact]
        public void StartWritesSettingsLogsAndItemNames_AndUsesAnEditedValue()
        {
            var server = new Server().Set("Warehouse", "MarkerDistance", 7.5);
            var output = server.Play("chest IN 0 0 0\nsign INSIGN 0 1 5 [WH:MAIN:IN]\nrun 1\nshow\n");

            Assert.Contains("BririVel 2.0.0", output);
            Assert.Contains("initialized", output);
            var settings = File.ReadAllText(server.ConfigFile);
            // The leading newline and " = " make each key match only as a whole entry at the start
            // of a line, so "Radius" is not satisfied by "MinimumRadius".
            foreach (var key in new[] { "Enabled", "Language", "Radius", "MinimumRadius", "MinimumWarehouseDistance", "MarkerDistance", "ScanInterval",
                "MaxMovesPerCycle", "AutoCreateLabels", "LabelDistance", "AutoLabelDelay", "ResultDisplaySeconds", "BoardPageSeconds",
                "BoardWakeDistance", "DeliveryNoticeSeconds", "VisitSummarySeconds", "CapacityWarningPercent", "CapacityCriticalPercent" })
                Assert.Contains("\n" + key + " = ", settings);
            // Set appended "MarkerDistance = 7.5" before the start, so finding it still there
            // shows the start kept the edited value.
            Assert.Contains("MarkerDistance = 7.5", settings);
            Assert.Contains("Global warehouse topology: 1 accepted", output);
            Assert.True(File.Exists(Path.Combine(server.PluginFolder, "BririVel-performance.log")));
            Assert.Contains("Wood\t$item_wood\twood\tholz", File.ReadAllText(Path.Combine(server.Folder, "BepInEx", "config", "BririVel-items-en-de.tsv")));
        }

        [Fact]
        public void DisabledStopsAllWarehouseWork()
        {
            var output = new Server().Set("Warehouse", "Enabled", false).Play(Server.Warehouse + "put IN Wood 20\nrun 2\nshow\n");

            Assert.DoesNotContain("initialized", output);
            // "Wood 20" still in IN and the sign's raw tag unchanged mean no storing and no sign
            // rewriting happened while disabled.
            Assert.Equal("Wood 20", Server.Chest(output, "IN"));
            Assert.Equal("[WH:MAIN:IN]", Server.Sign(output, "INSIGN"));
        }

        [Fact]
        public void RestartReadsTheStockCacheBack_AndRewritesThePerformanceLog()
        {
            var server = new Server();
            server.Play(Server.Warehouse + "put WOOD Wood 10\nrun 36\n");
            var log = Path.Combine(server.PluginFolder, "BririVel-performance.log");
            Assert.Contains("| SUMMARY | MAIN |", File.ReadAllText(log));
            Assert.True(File.Exists(Path.Combine(server.PluginFolder, "BririVel-stock-cache.tsv")));

            // The second start reuses the same Folder with a minimal script, so any stock it
            // reports must come from the cache file the first run wrote.
            var output = server.Play("chest IN 0 0 0\nrun 1\n");

            Assert.Contains("Loaded last-known stock for 1 warehouse(s).", output);
            Assert.DoesNotContain("| SUMMARY |", File.ReadAllText(log));
        }

        [Fact]
        public void LanguagesFromSettingSignAndJsonFile_FallBackToEnglish()
        {
            var server = new Server().Set("Localization", "Language", "German");
            Directory.CreateDirectory(server.PluginFolder);
            File.WriteAllText(Path.Combine(server.PluginFolder, "French.json"), "{ \"request.idle\": \"DEMANDE: article\", \"request.done\": \"FAIT: {0} x{1}\" }");
            // MAIN switches to French through its input sign, while SECOND at x=300 has no LANG
            // line and so follows the German setting.
            var output = server.Play(Server.Warehouse + "chest IN2 300 0 0\nsign INSIGN2 300 1 0.5 [WH:SECOND:IN]\nsign REQ2 302 1 0.5 [WH:SECOND:REQ]\n"
                + "text INSIGN [WH:MAIN:IN]\\nLANG=French\nput WOOD Wood 10\nrun 3\nshow\ntext REQ Wood 5\nrun 2\nshow\n");

            Assert.Contains("loaded 1 JSON language(s): French", output);
            // Cutting at "> text REQ" keeps the first `show`, where the request sign still shows
            // its idle prompt.
            var prompt = Server.Sign(output.Substring(0, output.IndexOf("> text REQ")), "REQ");
            // French.json defines only request.idle and request.done, and the test expects the
            // TARGET line in English.
            Assert.Equal("<color=#80ffff>DEMANDE: article\\n<color=white>Wood 100\\nTARGET Wood 1000", prompt);
            Assert.Equal("<color=white>FAIT: Wood x5", Server.Sign(output, "REQ"));
            Assert.StartsWith("<color=#80ffff>ANFRAGE", Server.Sign(output, "REQ2"));
            Assert.Contains("Holz 100", Server.Sign(output, "REQ2"));
        }
    }
}
