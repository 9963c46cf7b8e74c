using System;
using Microsoft.WindowsAzure;
using TableStorage;
using Xunit;

// The tests share one table.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstanceController.WADPerformanceCountersDAL.Tests
{
    /// <summary>
    /// Starts the table service stand-in where the configured account points, and gives each test an empty table.
    /// </summary>
    public abstract class TableTests
    {
        protected const string Setting = "DataConnectionString";
        protected const string TableName = "WADPerformanceCountersTable";
        protected readonly WADPerformanceCountersDataSource DataSource;

        static TableTests()
        {
            Uri endpoint = CloudStorageAccount.FromConfigurationSetting(Setting).TableEndpoint;
            new TableService().Start(endpoint.GetLeftPart(UriPartial.Authority) + "/");
        }

        protected TableTests()
        {
            AzureTableInitialization.IsCloudApplication = true;
            AzureTableInitialization.InitializeTables(Setting, TableName);
            WADPerformanceCountersDataMethods.ClearAllTableRows();
            DataSource = new WADPerformanceCountersDataSource(true);
        }

        protected static WADPerformanceCountersDataModel Counter(string partitionKey, string rowKey, string counterName = "cpu", double value = 1)
        {
            return new WADPerformanceCountersDataModel(partitionKey, rowKey) { CounterName = counterName, CounterValue = value };
        }
    }
}
