/*
 * Checks the table data source: creating and reading rows, how each operation treats missing or
 * null input, the batch of pending inserts, updates and deletes, and binary serialization of the
 * row model. Reads come back sorted by partition key and then row key. The batch tests depend on
 * entities being queued through the AddXToBatch calls and then written together by CommitBatch.
 */
using System.Data.Services.Client;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace InstanceController.WADPerformanceCountersDAL.Tests
{
    public class WADPerformanceCountersDataSourceTests : TableTests
    {
        [Fact]
        public void CreatedRowsAreRead()
        {
            Assert.True(DataSource.Create(Counter("02", "a")));
            Assert.True(DataSource.Create(Counter("01", "b")));
            Assert.True(DataSource.Create(Counter("01", "a", "memory", 1.5)));
            // Create rejects null by returning false rather than throwing.
            Assert.False(DataSource.Create(null));

            WADPerformanceCountersDataModel counter = DataSource.Read("01", "a");
            Assert.Equal("memory", counter.CounterName);
            Assert.Equal(1.5, counter.CounterValue);
            // Reading a partition returns its rows ordered by row key, and reading the whole table
            // orders them by partition key first.
            Assert.Equal(new[] { "a", "b" }, DataSource.Read("01").Select(c => c.RowKey));
            Assert.Equal(new[] { "01a", "01b", "02a" }, DataSource.Read().Select(c => c.PartitionKey + c.RowKey));
            // An empty partition key gives null rather than an empty sequence.
            Assert.Null(DataSource.Read(""));
        }

        [Fact]
        public void ReadOfAMissingKeyGivesNull()
        {
            Assert.Null(DataSource.Read("01", "a"));
            DataSource.Create(Counter("02", "a"));
            DataSource.Create(Counter("01", "b"));
            Assert.Null(DataSource.Read("01", "a"));
            Assert.Null(DataSource.Read("01", ""));
        }

        [Fact]
        public void UpdatesOfAMissingRow()
        {
            // The unconditional update fails on a missing row and leaves nothing behind.
            Assert.False(DataSource.UpdateUnconditional(Counter("01", "a")));
            Assert.Null(DataSource.Read("01", "a"));
            // Update on a missing row succeeds and creates it.
            Assert.True(DataSource.Update(Counter("01", "b", "cpu", 2)));
            Assert.Equal(2, DataSource.Read("01", "b").CounterValue);
            Assert.False(DataSource.Update(null));
        }

        [Fact]
        public void DeletesOfAMissingRow()
        {
            Assert.False(DataSource.Delete(Counter("01", "a")));
            Assert.False(DataSource.DeleteUnconditional(Counter("01", "a")));
            // A null entity gives -1 instead of a row count.
            Assert.Equal(-1, DataSource.DeletePartitionGroupUnconditional(null));
        }

        [Fact]
        public void BatchAppliesInsertsUpdatesAndDeletes()
        {
            WADPerformanceCountersDataModel first = Counter("01", "a"), second = Counter("01", "b");
            // Each add returns the number of queued operations, and a repeated entity gives -1.
            Assert.Equal(1, DataSource.AddInsertToBatch(first));
            Assert.Equal(2, DataSource.AddInsertToBatch(second));
            Assert.Equal(-1, DataSource.AddInsertToBatch(first));
            Assert.True(DataSource.CommitBatch());
            Assert.Equal(new[] { "a", "b" }, DataSource.Read("01").Select(c => c.RowKey));

            first.CounterValue = 5;
            // The count continues after a commit. The repeated update is refused, and queuing the
            // other entity's delete is also expected to report 3.
            Assert.Equal(3, DataSource.AddUpdateToBatch(first));
            Assert.Equal(-1, DataSource.AddUpdateToBatch(first));
            Assert.Equal(3, DataSource.AddDeleteToBatch(second));
            Assert.Equal(-1, DataSource.AddDeleteToBatch(second));
            Assert.True(DataSource.CommitBatch());
            // After this commit only row a remains, holding the updated value.
            Assert.Equal(new[] { 5.0 }, DataSource.Read("01").Select(c => c.CounterValue));
        }

        [Fact]
        public void BatchHoldsAtMostAHundredEntities()
        {
            int count = 0;
            for (int i = 0; i < 101; i++)
                count = DataSource.AddInsertToBatch(Counter("01", i.ToString("000")));
            // The 101st insert is refused, so the count stays at 100 and only 100 rows are stored.
            Assert.Equal(100, count);
            Assert.True(DataSource.CommitBatch());
            Assert.Equal(100, DataSource.Read("01").Count());
        }

        [Fact]
        public void BatchIsAllOrNothing()
        {
            // Committing an empty batch returns false.
            Assert.False(DataSource.CommitBatch());
            DataSource.Create(Counter("01", "a"));
            DataSource.AddInsertToBatch(Counter("01", "b"));
            DataSource.AddInsertToBatch(Counter("01", "a"));
            // Inserting the existing row a fails the whole batch with a
            // DataServiceRequestException, so row b is not stored either.
            Assert.Throws<DataServiceRequestException>(() => DataSource.CommitBatch());
            Assert.Equal(new[] { "a" }, DataSource.Read("01").Select(c => c.RowKey));
        }

        [Fact]
        public void ModelSerializesEveryProperty()
        {
            var counter = new WADPerformanceCountersDataModel("01", "a") { Role = "WebRole", DeploymentId = "d", RoleInstance = "WebRole_IN_0", CounterName = "cpu", CounterValue = 1.5 };
            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            formatter.Serialize(stream, counter);
            stream.Position = 0;
            object copy = formatter.Deserialize(stream);
            // The round trip through BinaryFormatter must preserve every public property,
            // including any property added to the model later.
            foreach (PropertyInfo property in typeof(WADPerformanceCountersDataModel).GetProperties())
                Assert.Equal(property.GetValue(counter), property.GetValue(copy));
        }
    }
}
