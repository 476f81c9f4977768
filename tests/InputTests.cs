/*
 * The tests set up warehouses through IN marker signs and check the status signs they get. They
 * cover locked states, radius limits, language, renaming and how links to unknown warehouses are
 * taken over.
 */
using Xunit;

namespace BririVel.Tests
{
    public sealed class InputTests
    {
        [Fact]
        public void InMarkerCreatesWarehouseAndHelpSign_AndLocksDuplicatesCloseOnesAndLoneOnes()
        {
            // MAIN asks for radius 40 and German. IN2 reuses the name MAIN, NEAR sits 100 m from
            // MAIN, and LONE has no chest beside its sign. SMALL and BIG ask for radii 5 and 500,
            // which are shown as 10 and 100.
            var output = new Server().Play("chest IN 0 0 0\nsign INSIGN 0 1 0.5 [WH:MAIN:IN]\\nR=40\\nLANG=German\n"
                + "chest IN2 300 0 0\nsign INSIGN2 300 1 0.5 [WH:MAIN:IN]\nchest IN3 100 0 0\nsign INSIGN3 100 1 0.5 [WH:NEAR:IN]\n"
                + "sign INSIGN4 600 1 0.5 [WH:LONE:IN]\nchest SMALL 1000 0 0\nsign INSIGN5 1000 1 0.5 [WH:SMALL:IN] R=5\n"
                + "chest BIG 2000 0 0\nsign INSIGN6 2000 1 0.5 [WH:BIG:IN] R=500\nrun 7.5\nshow\nrun 30\nshow\n");

            // Before the extra 30 seconds, the sign placed beside MAIN's input shows German help
            // text. The full output then shows the status text at the same spot.
            Assert.Contains("LAGER HILFE", Server.Sign(output.Substring(0, output.IndexOf("> run 30")), "(1.2, 1, 0.5)"));
            Assert.Equal("<color=#80ffff>LAGER MAIN\\n<color=white>RADIUS 40 M\\n<color=#80ff80>ABSTAND OK\\n<color=white>REQ: HOLZ 100", Server.Sign(output, "(1.2, 1, 0.5)"));
            Assert.StartsWith("<color=#ff6666>WAREHOUSE LOCKED\\nNAME ALREADY EXISTS", Server.Sign(output, "(301.2, 1, 0.5)"));
            Assert.StartsWith("<color=#ff6666>WAREHOUSE LOCKED\\nTOO CLOSE TO MAIN: 100 M (MIN. 210 M)", Server.Sign(output, "(101.2, 1, 0.5)"));
            Assert.StartsWith("<color=#ff6666>WAREHOUSE LOCKED\\nNO INPUT CHEST WITHIN 3 M", Server.Sign(output, "(601.2, 1, 0.5)"));
            Assert.Contains("RADIUS 10 M", Server.Sign(output, "(1001.2, 1, 0.5)"));
            Assert.Contains("RADIUS 100 M", Server.Sign(output, "(2001.2, 1, 0.5)"));
        }

        [Fact]
        public void RenameMovesLinkedSignsAndState_AndRefusesAnExistingName()
        {
            // MAIN is renamed HOME by rewriting its IN sign. Later it tries to take the name
            // OTHER, which the warehouse at 400 m already holds.
            var output = new Server().Play(Server.Warehouse + "sign INFO -8 1 0.5 [WH:MAIN:INFO]\nchest IN2 400 0 0\nsign INSIGN2 400 1 0.5 [WH:OTHER:IN]\n"
                + "put WOOD Wood 40\nrun 7\ntext INSIGN [WH:HOME:IN]\nrun 3\ntext REQ Wood 5\nrun 3\nshow\ntext INSIGN [WH:OTHER:IN]\nrun 3\nshow\n");

            Assert.Contains("Warehouse renamed 'MAIN' -> 'HOME'", output);
            // The cut ends before the refused rename, so it shows every linked sign carried over
            // to HOME.
            var renamed = output.Substring(0, output.IndexOf("> text INSIGN [WH:OTHER:IN]"));
            Assert.Equal("<color=white>[WH:HOME:OUT]", Server.Sign(renamed, "OUTSIGN"));
            Assert.Equal("<color=white>DONE: Wood x5", Server.Sign(renamed, "REQ"));
            Assert.StartsWith("<color=white>WAREHOUSE HOME", Server.Sign(renamed, "INFO"));
            Assert.StartsWith("<color=#80ffff>WAREHOUSE HOME", Server.Sign(renamed, "(1.2, 1, 0.5)"));
            Assert.Contains("Warehouse rename to 'OTHER' was not applied", output);
            // After the refused rename the OUT sign still says HOME, and OTHER keeps its own
            // status sign.
            Assert.Equal("<color=white>[WH:HOME:OUT]", Server.Sign(output, "OUTSIGN"));
            Assert.StartsWith("<color=#80ffff>WAREHOUSE OTHER", Server.Sign(output, "(401.2, 1, 0.5)"));
        }

        [Fact]
        public void StaleLinksJoinTheNearestWarehouseWithin50Metres()
        {
            // No warehouse named OLD exists. The OUT, REQ, INFO and BOARD signs lie within 50 m of
            // MAIN, while FARREQ lies 80 m away.
            var output = new Server().Play("chest IN 0 0 0\nsign INSIGN 0 1 0.5 [WH:MAIN:IN]\nchest WOOD 4 0 0\nsign WOODLABEL 4 0.5 0.6 Wood\n"
                + "chest OUT -4 0 0\nsign OUTSIGN -4 1 0.5 [WH:OLD:OUT]\nsign REQ -6 1 0.5 [WH:OLD:REQ]\nsign INFO -8 1 0.5 [WH:OLD:INFO]\n"
                + "sign BOARD -10 2 0.5 [WH:OLD:BOARD]\nsign FARREQ -80 1 0.5 [WH:OLD:REQ]\nput WOOD Wood 10\nrun 7\ntext REQ Wood 3\ntext FARREQ Wood 3\nrun 3\nshow\n");

            Assert.Equal("<color=white>[WH:MAIN:OUT]", Server.Sign(output, "OUTSIGN"));
            Assert.Equal("<color=white>DONE: Wood x3", Server.Sign(output, "REQ"));
            Assert.StartsWith("<color=white>WAREHOUSE MAIN", Server.Sign(output, "INFO"));
            Assert.Equal("<color=#80ffff>WAREHOUSE\\nMAIN", Server.Sign(output, "(-10, 3.5, 0.5)"));
            // FARREQ is out of reach, so its text stays as typed and nothing is taken for it. OUT
            // holds only the 3 Wood from the near REQ sign.
            Assert.Equal("Wood 3", Server.Sign(output, "FARREQ"));
            Assert.Equal("Wood 3", Server.Chest(output, "OUT"));
        }
    }
}
