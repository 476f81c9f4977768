using System.IO;
using Xunit;

namespace BririVel.Tests
{
    public sealed class StartTests
    {
        [Fact]
        public void J1_StartWritesSettingsLogsAndItemNames_AndUsesAnEditedValue()
        {
            var server = new Server().Set("Warehouse", "MarkerDistance", 7.5);
            var output = server.Play("chest IN 0 0 0\nsign INSIGN 0 1 5 [WH:MAIN:IN]\nrun 1\nshow\n");

            Assert.Contains("BririVel 2.0.0", output);
            Assert.Contains("initialized", output);
            var settings = File.ReadAllText(server.ConfigFile);
            foreach (var key in new[] { "Enabled", "Language", "Radius", "MinimumRadius", "MinimumWarehouseDistance", "MarkerDistance", "ScanInterval",
                "MaxMovesPerCycle", "AutoCreateLabels", "LabelDistance", "AutoLabelDelay", "ResultDisplaySeconds", "BoardPageSeconds",
                "BoardWakeDistance", "DeliveryNoticeSeconds", "VisitSummarySeconds", "CapacityWarningPercent", "CapacityCriticalPercent" })
                Assert.Contains("\n" + key + " = ", settings);
            Assert.Contains("MarkerDistance = 7.5", settings);
            Assert.Contains("Global warehouse topology: 1 accepted", output);
            Assert.True(File.Exists(Path.Combine(server.Folder, "BepInEx", "plugins", "BririVel", "BririVel-performance.log")));
            var names = File.ReadAllText(Path.Combine(server.Folder, "BepInEx", "config", "BririVel-items-en-de.tsv"));
            Assert.Contains("Wood\t$item_wood\twood\tholz", names);
        }

        [Fact]
        public void J1_DisabledStopsAllWarehouseWork()
        {
            var output = new Server().Set("Warehouse", "Enabled", false)
                .Play("chest IN 0 0 0\nsign INSIGN 0 1 0.5 [WH:MAIN:IN]\nchest WOOD 4 0 0\nsign WOODLABEL 4 0.5 0.6 Wood\nput IN Wood 20\nrun 2\nshow\n");

            Assert.DoesNotContain("initialized", output);
            Assert.Equal("Wood 20", Server.Chest(output, "IN"));
            Assert.Equal("[WH:MAIN:IN]", Server.Sign(output, "INSIGN"));
        }
    }
}
