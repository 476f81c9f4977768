/*
 * Each test plays a command script on a Server, then reads sign and chest texts from the printed
 * output. Cutting the output before a later command gives the state shown at that point, so one
 * script can check several moments of a board's life.
 */
using Xunit;

namespace BririVel.Tests
{
    public sealed class BoardTests
    {
        [Fact]
        public void StockBoardSleepsWakesPagesAndTakesControls()
        {
            // The first shows come before any player is near the board, so it is asleep. A player
            // then stands at (-10, 2, 2), close to the board, after 400 Wood went into IN. The
            // last show comes 13 seconds later.
            var output = new Server().Set("Display", "DeliveryNoticeSeconds", 2).Play(Server.Warehouse + "chest TIN 12 0 0\nsign TINLABEL 12 0.5 0.6 Tin ore\n"
                + "sign BOARD -10 2 0.5 [WH:MAIN:BOARD]\nput WOOD Wood 100\nput STONE Stone 50\nput TIN TinOre 10\nrun 7\nput IN Wood 400\nrun 2\nshow\n"
                + "player -10 2 2\nrun 3\nshow\nrun 13\nshow\n");

            // Only the text printed before the player command is searched, so these are the asleep
            // cells even though the board wakes later.
            var asleep = output.Substring(0, output.IndexOf("> player"));
            Assert.Equal("<color=#8090a0>DISPLAY\\nASLEEP", Server.Sign(asleep, "(-11.12, 3.5, 0.5)"));
            Assert.Equal("<color=#80ffff><size=200%>S", Server.Sign(asleep, "(-10, 3, 0.5)"));
            Assert.Equal("<color=#80ffff><size=200%>L", Server.Sign(asleep, "(-11.12, 3, 0.5)"));
            Assert.Equal("<color=#8090a0><size=200%>·", Server.Sign(asleep, "BOARD"));
            // This cut ends after the show that follows the player's arrival, so it holds the
            // since-visit page with the +400 Wood delivery.
            var visit = output.Substring(0, output.IndexOf("> run 13"));
            Assert.Equal("<color=#ffb347>SINCE VISIT", Server.Sign(visit, "(-11.12, 3.5, 0.5)"));
            Assert.Equal("<color=white>Wood\\n<color=#80ff80>+400", Server.Sign(visit, "(-10, 3, 0.5)"));
            // The full output ends with the show after run 13, where the header cell is back on
            // the stock page.
            Assert.Equal("<color=white>STOCK\\nS - W", Server.Sign(output, "(-11.12, 3.5, 0.5)"));
            Assert.Equal("<color=white>Stone\\n<color=#80ffff>50", Server.Sign(output, "(-10, 3, 0.5)"));
            Assert.Equal("<color=white>Wood\\n<color=#80ffff>500", Server.Sign(output, "(-12.24, 3, 0.5)"));
        }

        [Fact]
        public void BoardControlCellsFilterAndPage_AndAutoReturns()
        {
            // Writing T into the header cell at (-11.12, 3.5, 0.5) filters the stock list. Writing
            // AUTO into the same cell afterwards hands the board back to its own paging.
            var output = new Server().Play(Server.Warehouse + "chest TIN 12 0 0\nsign TINLABEL 12 0.5 0.6 Tin ore\nsign BOARD -10 2 0.5 [WH:MAIN:BOARD]\n"
                + "put WOOD Wood 100\nput STONE Stone 50\nput TIN TinOre 10\nplayer -10 2 2\nrun 8\ntext -11.12,3.5,0.5 T\nrun 2\nshow\ntext -11.12,3.5,0.5 AUTO\nrun 2\nshow\n");

            // The cut stops at the AUTO command, so it holds only the filtered view.
            var filtered = output.Substring(0, output.IndexOf("AUTO"));
            Assert.Equal("<color=#ffb347>STOCK\\nT", Server.Sign(filtered, "(-11.12, 3.5, 0.5)"));
            Assert.Equal("<color=white>Tin ore\\n<color=#80ffff>10", Server.Sign(filtered, "(-10, 3, 0.5)"));
            Assert.Equal("<color=white>STOCK\\nS - W", Server.Sign(output, "(-11.12, 3.5, 0.5)"));
        }

        [Fact]
        public void StatisticsBoardKeepsDailyHistory_AndTakesItsControls()
        {
            // Input is the 100 Wood put into IN, and output is the 30 Wood taken by the REQ sign.
            // The cell at (-11.53, 1.45, 0.5) takes the mode and period, and the cell at (-11.02,
            // 3.5, 0.5) takes a new period.
            var output = new Server().Play(Server.Warehouse + "sign STATS -10 2 0.5 [WH:MAIN:STATS]\nplayer -10 2 2\nrun 8\nput IN Wood 100\nrun 2\n"
                + "text REQ Wood 30\nrun 2\ntext -11.53,1.45,0.5 overview 7\nrun 2\nshow\ntext -11.02,3.5,0.5 90\nrun 2\nshow\n");

            var overview = output.Substring(0, output.IndexOf("> text -11.02"));
            Assert.StartsWith("<color=#ffb347>MANUAL\\n<color=white>7 days · Overview\\nauto in 5", Server.Sign(overview, "(-11.53, 1.45, 0.5)"));
            Assert.Equal("<color=white>PERIOD\\n7 days", Server.Sign(overview, "(-11.02, 3.5, 0.5)"));
            Assert.Equal("<color=white>Input\\n<color=#80ff80>100", Server.Sign(overview, "(-10, 3, 0.5)"));
            Assert.Equal("<color=white>Output\\n<color=#ffb347>30", Server.Sign(overview, "(-11.02, 3, 0.5)"));
            // Balance is input minus output: 100 - 30 = +70.
            Assert.Equal("<color=white>Balance\\n<color=#80ff80>+70", Server.Sign(overview, "(-12.04, 3, 0.5)"));
            Assert.Equal("<color=white>Moved / day\\n<color=#80ffff>18", Server.Sign(overview, "(-13.06, 3, 0.5)"));
            Assert.Equal("<color=white>PERIOD\\n90 days", Server.Sign(output, "(-11.02, 3.5, 0.5)"));
        }

        [Fact]
        public void DeleteCleanAndIgnoreMarkers()
        {
            // WOOD2 is labelled Wood but carries an IGNORE sign, so the 30 Wood must land in WOOD
            // only. Later, one board cell gets a DELETE marker, a CLEAN sign is placed at the help
            // sign's spot, and the lone sign gets DELETE too.
            var output = new Server().Play(Server.Warehouse + "chest WOOD2 12 0 0\nsign WOOD2LABEL 12 0.5 0.6 Wood\nsign WOOD2IGN 12 1 -0.6 [WH:IGNORE]\n"
                + "sign BOARD -10 2 0.5 [WH:MAIN:BOARD]\nsign LONE -20 1 0 hello\nrun 7.5\nput IN Wood 30\nrun 3\nshow\n"
                + "text -12.24,3.5,0.5 [WH:DELETE]\nsign CLEAN 1.2 1 0.5 [WH:CLEAN]\ntext LONE [WH:DELETE]\nrun 3\nshow\n");

            Assert.Equal("Wood 30", Server.Chest(output, "WOOD"));
            // The ignored chest stays empty although its label matches the item.
            Assert.Equal("", Server.Chest(output, "WOOD2"));
            Assert.Contains("Deleted warehouse board group", output);
            Assert.Contains("Cleaned warehouse sign stack: removed 2 sign(s).", output);
            Assert.Null(Server.Sign(output, "BOARD"));
            Assert.Null(Server.Sign(output, "LONE"));
            Assert.Null(Server.Sign(output, "(1.2, 1, 0.5)"));
            // With the board group deleted, its header cell is gone as well.
            Assert.Null(Server.Sign(output, "(-10, 3.5, 0.5)"));
        }

        [Fact]
        public void NetworkListsRemoteStockAndShowsTheOverviewPage()
        {
            // FAR is a second warehouse 300 m away holding 25 Wood, while MAIN holds 10. With
            // two-second pages, the one-second shows catch the network page. Contains is used
            // because the page is not pinned to one show.
            var output = new Server().Set("Display", "BoardPageSeconds", 2).Play(Server.Warehouse + "sign BOARD -10 2 0.5 [WH:MAIN:BOARD]\n"
                + "chest IN2 300 0 0\nsign INSIGN2 300 1 0.5 [WH:FAR:IN]\nchest WOOD2 304 0 0\nsign WOOD2LABEL 304 0.5 0.6 Wood\n"
                + "put WOOD Wood 10\nput WOOD2 Wood 25\nplayer -10 2 2\nrun 7\ntext REQ Wood 20\nrun 1\nshow\nrun 1\nshow\nrun 1\nshow\nrun 1\nshow\nrun 1\nshow\n");

            // The request for 20 can only be met in part from MAIN's 10, so the sign also names
            // FAR's 25.
            Assert.Contains("sign REQ (-6, 1, 0.5): <color=white>PARTIAL: Wood 10/20\\nFAR 25 live", output);
            Assert.Contains("(-10, 3.5, 0.5): <color=#80ffff>NETWORK\\nACTIVE", output);
            Assert.Contains("<color=white>FAR\\n<color=#80ffff>25 / 1K", output);
        }
    }
}
