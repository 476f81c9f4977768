/*
 * The tests write requests onto the REQ sign and check what the sign answers and which chests
 * change. They cover withdrawals, parse errors, typos, partial and blocked output, target stock
 * and the INFO counts.
 */
using Xunit;

namespace BririVel.Tests
{
    public sealed class RequestTests
    {
        [Fact]
        public void WithdrawalMovesItemsToOut_AndTheSignReturnsToItsPrompt()
        {
            // With the result shown for 2 seconds, the show after run 3 finds the sign back on its
            // prompt.
            var output = new Server().Set("Requests", "ResultDisplaySeconds", 2).Play(Server.Warehouse
                + "put WOOD Wood 100\nput STONE Stone 50\nrun 3\ntext REQ Wood 20\nrun 2\nshow\nrun 3\nshow\n");

            // This cut ends at the run 3 that follows the request, so it holds the result just
            // after the withdrawal.
            var result = output.Substring(0, output.IndexOf("> run 3", output.IndexOf("> text REQ")));
            Assert.Equal("<color=white>DONE: Wood x20", Server.Sign(result, "REQ"));
            Assert.Equal("Wood 20", Server.Chest(result, "OUT"));
            Assert.Equal("Wood 80", Server.Chest(result, "WOOD"));
            Assert.Equal("<color=#80ffff>REQUEST: item amount\\n<color=white>Wood 100\\nTARGET Wood 1000", Server.Sign(output, "REQ"));
        }

        [Fact]
        public void RequestParsing_SeveralItemsPartialErrorsTyposAndFullOutput()
        {
            var output = new Server().Play(Server.Warehouse + "sign FARBOARD 30 2 0.5 [WH:MAIN:BOARD]\nsign BOARD -10 2 0.5 [WH:MAIN:BOARD]\nplayer -10 2 2\n"
                + "put WOOD Wood 100\nput STONE Stone 50\nrun 3\ntext REQ Wood 5, Stone x3\nrun 2\nshow\ntext REQ Wood\nrun 2\nshow\ntext REQ Wood 20000\nrun 2\nshow\ntext REQ ,\nrun 2\nshow\n"
                + "text REQ Wod 5\nrun 2\nshow\ntext REQ Wood 500\nrun 2\nshow\nput OUT Stone 47\nput OUT CopperOre 210\ntext REQ Stone 1\nrun 2\nshow\n");

            // Reads the REQ sign as it stood just before the next text command after the given
            // one, or at the end for the last. The +5 starts the search past the matched "> text"
            // so the same command is not found again. "Wood\n" carries its newline so it does not
            // match the earlier "Wood 5, Stone x3" line.
            string Step(string command)
            {
                var end = output.IndexOf("> text", output.IndexOf("> text REQ " + command) + 5);
                return Server.Sign(end < 0 ? output : output.Substring(0, end), "REQ");
            }
            Assert.Equal("<color=white>DONE: Wood x5\\nDONE: Stone x3", Step("Wood 5, Stone x3"));
            var example = "<color=white>ERROR: use item amount\\nWood 20 or Wood x5";
            Assert.Equal(example, Step("Wood\n"));
            // An amount of 20000 gets the same usage error as a missing amount or a lone comma.
            Assert.Equal(example, Step("Wood 20000"));
            Assert.Equal(example, Step(","));
            // The typo Wod is not found, and the board's header cell switches to suggestions for
            // it.
            Assert.Equal("<color=white>NOT FOUND: Wod\\nSEE BOARD: Wod\\n1 matches", Step("Wod 5"));
            var suggestions = output.Substring(0, output.IndexOf("> text REQ Wood 500"));
            Assert.Equal("<color=#ffb347>SUGGESTIONS\\nWOD", Server.Sign(suggestions, "(-11.12, 3.5, 0.5)"));
            // Wood stock is 100 - 5 = 95 after the first request, since the error lines took
            // nothing, so 500 can be met only in part.
            Assert.Equal("<color=white>PARTIAL: Wood 95/500", Step("Wood 500"));
            // OUT was filled by hand with 47 Stone and 210 CopperOre, so even one Stone cannot be
            // moved there.
            Assert.Equal("<color=white>OUTPUT FULL: Stone", Server.Sign(output, "REQ"));
        }

        [Fact]
        public void TargetStockShowsTheShoppingListOrFulfilled()
        {
            // Wood stock is 500 + 500 + 200 = 1200 against a target of 5000, shown as 1.2k/5k.
            // Stone 50 already meets 20, so only Wood is listed as missing.
            var output = new Server().Play(Server.Warehouse + "chest WOOD2 4 0 4\nsign WOOD2LABEL 4 0.5 4.6 Wood\nchest WOOD3 4 0 8\nsign WOOD3LABEL 4 0.5 8.6 Wood\n"
                + "put WOOD Wood 500\nput WOOD2 Wood 500\nput WOOD3 Wood 200\nput STONE Stone 50\nrun 2\n"
                + "text REQ TARGET Wood 5000, Stone 20\nrun 3\nshow\ntext REQ SOLL Stone 40\nrun 3\nshow\n");

            Assert.Contains("saved 2 target stock value(s)", output);
            Assert.Equal("<color=#80ffff>REQUESTS: MISSING\\n<color=#ffb347>Wood 1.2k/5k", Server.Sign(output.Substring(0, output.IndexOf("> text REQ SOLL")), "REQ"));
            // After SOLL Stone 40 all targets count as met although Wood is still at 1200, so the
            // Wood target no longer applies. Target lines never move items, which is why OUT stays
            // empty.
            Assert.Equal("<color=#80ffff>REQUEST: item amount\\n<color=#80ff80>All targets met\\n<color=white>Wood 100", Server.Sign(output, "REQ"));
            Assert.Equal("", Server.Chest(output, "OUT"));
        }

        [Fact]
        public void InfoSignCountsFreeReservedAndOccupiedChests()
        {
            var output = new Server().Play(Server.Warehouse + "sign INFO -8 1 0.5 [WH:MAIN:INFO]\nchest RESIN 12 0 0\nsign RESINLABEL 12 0.5 0.6 Resin\n"
                + "chest FREE 16 0 0\nsign FREELABEL 16 0.5 0.6 -\nput WOOD Wood 10\nrun 5\nshow\n");

            Assert.Equal("<color=white>WAREHOUSE MAIN\\nFREE 1\\nEMPTY RESERVED 2\\nOCCUPIED 1 / 4", Server.Sign(output, "INFO"));
        }
    }
}
