/*
 * Exercises the higher-level counter operations against the table: saving and reading back a row,
 * querying one role's counters over a time span, overwriting or merging updates, deleting one row
 * or a whole partition, and clearing the table. Each test seeds rows through DataSource and then
 * checks the outcome of a WADPerformanceCountersDataMethods call, either through its return value
 * or by reading the table again.
 */
using System;
using System.Linq;
using Xunit;

namespace InstanceController.WADPerformanceCountersDAL.Tests
{
    public class WADPerformanceCountersDataMethodsTests : TableTests
    {
        [Fact]
        public void SavedCounterIsRead()
        {
            WADPerformanceCountersDataMethods.SaveWADPerformanceCounters(new WADPerformanceCountersDataModel("01", "a") { Role = "WebRole", CounterValue = 2.5 });
            WADPerformanceCountersDataModel counter = DataSource.Read("01", "a");
            Assert.Equal("a", counter.RowKey);
            Assert.Equal("WebRole", counter.Role);
            Assert.Equal(2.5, counter.CounterValue);
        }

        [Fact]
        public void RetrieveGivesTheRoleCounterWithinTheSpan()
        {
            DateTime timestamp = new DateTime(2026, 12, 1, 10, 30, 45);
            // Partition keys are "0" followed by the UTC ticks of a whole minute before 10:30. For
            // example, minutesBefore(3) is the key for 10:27:00.
            Func<int, string> minutesBefore = minutes => "0" + new DateTime(2026, 12, 1, 10, 30 - minutes, 0).ToUniversalTime().Ticks;
            DataSource.Create(Counter(minutesBefore(0), "dep__role__0"));
            DataSource.Create(Counter(minutesBefore(3), "dep__role__1"));
            DataSource.Create(Counter(minutesBefore(2), "dep__role__2", "memory"));
            DataSource.Create(Counter(minutesBefore(4), "dep__role__3"));
            DataSource.Create(Counter(minutesBefore(1), "dep__other__4"));
            DataSource.Create(Counter(minutesBefore(1), "dep__role2__6"));
            DataSource.Create(Counter(minutesBefore(1), "depot__role__7"));
            DataSource.Create(Counter("0" + timestamp.ToUniversalTime().Ticks, "dep__role__5"));

            // Only two rows match. Row 1 (10:27) and row 0 (10:30) are cpu rows of deployment
            // "dep" and role "role" that fall within the span. Row 3 (10:26) lies outside the
            // 3-minute span, row 2 is a memory counter, rows 4, 6 and 7 differ in role or
            // deployment prefix, and row 5 at 10:30:45 is excluded. The earlier partition is
            // expected first.
            Assert.Equal(new[] { "dep__role__1", "dep__role__0" },
                         WADPerformanceCountersDataMethods.RetrievePerformanceCounterValues("dep", "role", timestamp, "cpu", 3).Select(c => c.RowKey));
            // An empty deployment id gives null rather than an empty sequence.
            Assert.Null(WADPerformanceCountersDataMethods.RetrievePerformanceCounterValues("", "role", timestamp, "cpu", 3));
        }

        [Fact]
        public void UpdateOverwritesOrMerges()
        {
            WADPerformanceCountersDataModel counter = Counter("01", "a");
            DataSource.Create(counter);
            counter.CounterValue = 2;
            // Both flag values are expected to store the new value.
            WADPerformanceCountersDataMethods.UpdateWADPerformanceCounters(counter, true);
            Assert.Equal(2, DataSource.Read("01", "a").CounterValue);
            counter.CounterValue = 3;
            WADPerformanceCountersDataMethods.UpdateWADPerformanceCounters(counter, false);
            Assert.Equal(3, DataSource.Read("01", "a").CounterValue);
        }

        [Fact]
        public void DeleteRemovesTheRowOrItsPartition()
        {
            foreach (string key in new[] { "a", "b", "c" })
                DataSource.Create(Counter("01", key));
            DataSource.Create(Counter("02", "a"));

            // Row a is deleted on its own.
            Assert.True(WADPerformanceCountersDataMethods.DeleteWADPerformanceCounters(Counter("01", "a"), false, false));
            Assert.True(WADPerformanceCountersDataMethods.DeleteWADPerformanceCounters(Counter("01", "b"), true, false));
            Assert.Equal(new[] { "01c", "02a" }, DataSource.Read().Select(c => c.PartitionKey + c.RowKey));
            // Row x doesn't exist, yet with both flags true the call still succeeds and removes
            // what is left of partition 01. Partition 02 is untouched.
            Assert.True(WADPerformanceCountersDataMethods.DeleteWADPerformanceCounters(Counter("01", "x"), true, true));
            Assert.Equal(new[] { "02a" }, DataSource.Read().Select(c => c.PartitionKey + c.RowKey));
        }

        [Fact]
        public void ClearAllTableRowsCountsWhatItRemoves()
        {
            foreach (string key in new[] { "01a", "01b", "01c", "02a", "02b" })
                DataSource.Create(Counter(key.Substring(0, 2), key.Substring(2)));
            // The count covers rows from both partitions.
            Assert.Equal(5, WADPerformanceCountersDataMethods.ClearAllTableRows());
            Assert.Empty(DataSource.Read());
        }
    }
}
