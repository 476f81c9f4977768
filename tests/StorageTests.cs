/*
 * Scripts chests and signs around a warehouse input and checks where items end up: which chests
 * storing fills, how the per-cycle move limit splits a load, which chests get labels and in which
 * language, and what cleanup does with misfiled and forbidden items.
 */
using Xunit;

namespace BririVel.Tests
{
    public sealed class StorageTests
    {
        [Fact]
        public void StoringFillsSignedChestsInTheRadius_AndLeavesOthersAlone()
        {
            // All chests from x=4 to 28 lie inside R=40 of IN, and FAR at x=50 lies outside. IGN
            // carries an IGNORE sign, PRIV is private, USED is open and NOSIGN has no label sign,
            // so only WOOD, STONE and the blank-labelled BLANK should receive items.
            var output = new Server().Play("chest IN 0 0 0\nsign INSIGN 0 1 0.5 [WH:MAIN:IN]\\nR=40\nchest WOOD 4 0 0\nsign WOODLABEL 4 0.5 0.6 Wood\n"
                + "chest STONE 8 0 0\nsign STONELABEL 8 0.5 0.6 Stone\nchest BLANK 12 0 0\nsign BLANKLABEL 12 0.5 0.6 -\n"
                + "chest IGN 16 0 0\nsign IGNLABEL 16 0.5 0.6 -\nsign IGNSIGN 16 1 -0.6 [WH:IGNORE]\nchest PRIV 20 0 0 private\nsign PRIVLABEL 20 0.5 0.6 -\n"
                + "chest USED 24 0 0\nsign USEDLABEL 24 0.5 0.6 -\nchest NOSIGN 28 0 0\nchest FAR 50 0 0\nsign FARLABEL 50 0.5 0.6 -\n"
                + "open USED\nrun 2\nput IN Wood 120\nput IN Stone 30\nput IN CopperOre 20\nput IN DebugToken 5\nrun 6\nshow\n");

            Assert.Equal("DebugToken 5", Server.Chest(output, "IN"));
            Assert.Equal("Wood 120", Server.Chest(output, "WOOD"));
            Assert.Equal("Stone 30", Server.Chest(output, "STONE"));
            Assert.Equal("CopperOre 20", Server.Chest(output, "BLANK"));
            // An empty chest yields "" because nothing follows "): "; null would mean the chest
            // was missing from the `show` block.
            foreach (var chest in new[] { "IGN", "PRIV", "USED", "NOSIGN", "FAR" }) Assert.Equal("", Server.Chest(output, chest));
        }

        [Fact]
        public void MaxMovesPerCycleAndStackSizesHold()
        {
            // With one move per cycle, the asserted 50-item moves need three cycles for 120 Wood
            // (50 + 50 + 20), which the ten run steps cover.
            var output = new Server().Set("Safety", "MaxMovesPerCycle", 1).Play(Server.Warehouse + "run 2\nput IN Wood 120\nrun 10\nshow\n");

            Assert.Contains("stored 50 item(s) into 1 chest(s)", output);
            Assert.DoesNotContain("stored 120 item(s)", output);
            Assert.Equal("Wood 120", Server.Chest(output, "WOOD"));
        }

        [Fact]
        public void BlankSignsAndLooseOneTypeChestsGetLabels_InTheWarehouseLanguage()
        {
            var output = new Server().Set("Labels", "AutoLabelDelay", 5).Play("chest IN 0 0 0\nsign INSIGN 0 1 0.5 [WH:MAIN:IN]\\nLANG=German\n"
                + "chest BLANK 4 0 0\nsign BLANKLABEL 4 0.5 0.6 -\nchest LOOSE 8 0 0\nput LOOSE Stone 40\nchest MIXED 12 0 0\nput MIXED Stone 10\nput MIXED Wood 10\n"
                + "run 2\nput IN Wood 30\nrun 5\nput IN Wood 5\nrun 3\nshow\ntext INSIGN [WH:MAIN:IN]\nput IN Wood 5\nrun 3\nshow\n");

            var german = output.Substring(0, output.IndexOf("> text INSIGN"));
            Assert.Equal("<color=white>Holz", Server.Sign(german, "BLANKLABEL"));
            // Labels made by the server have no script name, so they are found by position; null
            // at x=12 means MIXED, which holds two item types, got none.
            Assert.Equal("<color=white>Stein", Server.Sign(german, "(8, 0.35, 0.65)"));
            Assert.Null(Server.Sign(german, "(12, 0.35, 0.65)"));
            Assert.Equal("<color=white>Wood", Server.Sign(output, "BLANKLABEL"));
            Assert.Equal("<color=white>Stone", Server.Sign(output, "(8, 0.35, 0.65)"));
        }

        [Fact]
        public void JanitorRefilesWrongItems_AndRemovesForbiddenOnes()
        {
            // Stone misfiled in WOOD is expected to end in STONE as 50 + 20 = 70, and the
            // DebugToken in STONE is expected to be removed.
            var output = new Server().Play(Server.Warehouse + "run 1\nput WOOD Wood 100\nput WOOD Stone 20\nput STONE DebugToken 3\nput STONE Stone 50\nrun 3\nshow\n");

            Assert.Equal("Wood 100", Server.Chest(output, "WOOD"));
            Assert.Equal("Stone 70", Server.Chest(output, "STONE"));
            Assert.Contains("janitor moved 20 x '$item_stone' from 'Wood' to 'Stone'", output);
            Assert.Contains("janitor purged 3 forbidden internal item(s)", output);
        }
    }
}
