/*
 * The tests call the rule classes directly, without a Server. They cover language lookup, the
 * daily statistics history, container, duplicate, distance and display policies, and the
 * nearest-point lookup.
 */
using System;
using System.Linq;
using Xunit;

namespace BririVel.Tests
{
    public sealed class RuleTests
    {
        [Fact]
        public void LocalizationResolvesLanguages_FallsBack_AndRecognisesStatusesInBothLanguages()
        {
            // A null or unknown language falls back to en. Resolving an already resolved code
            // gives the same code.
            Assert.Equal("en", WarehouseLocalization.Resolve(null));
            Assert.Equal("en", WarehouseLocalization.Resolve("Klingon"));
            Assert.Equal("de", WarehouseLocalization.Resolve("Deutsch"));
            Assert.Equal("de", WarehouseLocalization.Resolve(WarehouseLocalization.Resolve("GERMAN")));
            Assert.Equal("SOLL", WarehouseLocalization.Text("German", "request.target"));
            // A key with no translation comes back unchanged.
            Assert.Equal("no.such.key", WarehouseLocalization.Text("de", "no.such.key"));
            Assert.Equal("TEILWEISE: Holz 5/10", WarehouseLocalization.Format("de", "request.partial", "Holz", 5, 10));
            Assert.True(WarehouseLocalization.StartsWithAnyTranslation("FERTIG: Holz x5", "request.done"));
            // Only the start of the text is compared, so a second line does not matter.
            Assert.True(WarehouseLocalization.StartsWithAnyTranslation("DONE: Wood x5\nDONE: Stone x3", "request.partial", "request.done"));
            Assert.False(WarehouseLocalization.StartsWithAnyTranslation("Wood 20", "request.done", "request.idle", "request.error_example"));
        }

        [Fact]
        public void StatsHistoryRoundTrips_WindowsCrossDays_AndOldDaysRollOff()
        {
            // The key of a day is its local date written as yyyyMMdd and read as an int.
            static int Key(int daysAgo) => int.Parse(DateTime.Now.Date.AddDays(-daysAgo).ToString("yyyyMMdd"));
            // One Wood entry per day, for 200, 100, 8, 1 and 0 days ago. Each has input ago + 1
            // and an item count of ago + 1, so today has 1 and yesterday 2.
            var stored = "BVS1\n$item_wood\n" + string.Join("\n", new[] { 200, 100, 8, 1, 0 }.Select(ago => Key(ago) + ";" + (ago + 1) + ";1;50;0:" + (ago + 1) + ";"));

            var history = WarehouseStatsHistory.Parse(stored);

            // Window(1) is today only. Window(7) holds yesterday and today, oldest first. The day
            // 8 days ago falls into PreviousWindow(7) with input 9. Summing Wood over 7 days gives
            // 1 + 2 = 3.
            Assert.Equal(new[] { 1 }, history.Window(1).Select(day => day.Input));
            Assert.Equal(new[] { 2, 1 }, history.Window(7).Select(day => day.Input));
            Assert.Equal(new[] { 9 }, history.PreviousWindow(7).Select(day => day.Input));
            Assert.Equal(3, history.SumItems(7, true)["$item_wood"]);
            // The day 200 days ago is dropped on parse, so tracking starts 100 days ago: days 100
            // through 0 make 101.
            Assert.Equal(Key(100), history.FirstDayKey);
            Assert.Equal(101, history.TrackedDays);
            history.AddOutput("$item_wood", 4);
            Assert.True(history.Changed);
            var again = WarehouseStatsHistory.Parse(history.Serialize());
            // Today's output was stored as 1, so adding 4 gives 5. The output item sum counts only
            // the 4 just added.
            Assert.Equal(5, again.Window(1).Single().Output);
            Assert.Equal(4, again.SumItems(1, false)["$item_wood"]);
            // A history written and read back serializes the same, and a freshly parsed one is not
            // marked changed.
            Assert.Equal(history.Serialize(), again.Serialize());
            Assert.False(again.Changed);
            // Text that is not a history gives an empty one.
            Assert.Empty(WarehouseStatsHistory.Parse("not a history").Window(90));
        }

        [Fact]
        public void ContainerDuplicateDistanceAndDisplayPolicies()
        {
            // In these cases the amount is the smaller of the first two arguments when the last is
            // 1. It is the fourth when the last is 0, and 0 whenever the second is negative.
            Assert.Equal(20, WarehouseContainerPolicy.TransferAmount(20, 30, 50, 0, 1));
            Assert.Equal(15, WarehouseContainerPolicy.TransferAmount(20, 15, 50, 0, 1));
            Assert.Equal(7, WarehouseContainerPolicy.TransferAmount(20, 30, 50, 7, 0));
            Assert.Equal(0, WarehouseContainerPolicy.TransferAmount(20, -5, 50, 7, 0));
            Assert.True(WarehouseContainerPolicy.IsPrivatePrefab("piece_chest_private"));
            Assert.False(WarehouseContainerPolicy.IsPrivatePrefab("piece_chest_wood"));
            Assert.True(WarehouseContainerPolicy.CanManage(false, false, false, false, true));
            Assert.False(WarehouseContainerPolicy.CanManage(false, false, false, true, true));
            Assert.False(WarehouseContainerPolicy.CanManage(false, false, false, false, false));
            // A true first flag sorts first whatever the numbers. With equal flags, 3 sorts ahead
            // of 1, and equal numbers fall back to name order.
            Assert.True(WarehouseDuplicatePolicy.Compare(true, 0, "b", false, 9, "a") < 0);
            Assert.True(WarehouseDuplicatePolicy.Compare(false, 1, "a", false, 3, "b") > 0);
            Assert.True(WarehouseDuplicatePolicy.Compare(false, 1, "a", false, 1, "b") < 0);
            Assert.True(WarehouseDistancePolicy.IsTooClose(100f, 210f));
            // The check is strict, so exactly the minimum distance is allowed.
            Assert.False(WarehouseDistancePolicy.IsTooClose(210f, 210f));
            // 30 seconds is cut to 8, while 3 is kept.
            Assert.Equal(8f, RequestDisplayPolicy.ClampResultSeconds(30f));
            Assert.Equal(3f, RequestDisplayPolicy.ClampResultSeconds(3f));
            // A long label is cut to 12 characters. A short one keeps its own length, but the text
            // still has 12 entries.
            var layout = SleepDisplayPolicy.Create("SCHLAFMODUS-LANG", 12);
            Assert.Equal(12, layout.LabelLength);
            Assert.Equal("SCHLAFMODUS-", string.Concat(layout.Text));
            Assert.Equal(3, SleepDisplayPolicy.Create("ZZZ", 12).LabelLength);
            Assert.Equal(12, SleepDisplayPolicy.Create("ZZZ", 12).Text.Length);
        }

        [Fact]
        public void SpatialLookupFindsTheNearestInRange_HonouringBoundaryAndPredicate()
        {
            var points = new[] { (Name: "a", X: 0f), (Name: "b", X: 3f), (Name: "c", X: 20f) };
            // All points lie on the X axis, so distance is just the X difference.
            var lookup = new SpatialLookup<(string Name, float X)>(points, point => point.X, point => 0f, point => 0f);

            // From 4, b is 1 away and a is 4 away. The predicate that excludes b leaves a. From 18
            // with range 4, c is 2 away.
            Assert.Equal("b", lookup.Nearest(4f, 0f, 0f, 100f).Name);
            Assert.Equal("a", lookup.Nearest(4f, 0f, 0f, 100f, point => point.Name != "b").Name);
            Assert.Equal("c", lookup.Nearest(18f, 0f, 0f, 4f).Name);
            // A query that matches nothing returns the default tuple, whose Name is null.
            Assert.Null(lookup.Nearest(18f, 0f, 0f, 4f, null, false).Name);
            Assert.Null(lookup.Nearest(10f, 0f, 0f, 9f).Name);
        }
    }
}
