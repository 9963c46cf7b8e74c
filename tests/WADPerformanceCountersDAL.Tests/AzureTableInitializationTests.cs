using Xunit;

namespace InstanceController.WADPerformanceCountersDAL.Tests
{
    public class AzureTableInitializationTests : TableTests
    {
        [Fact]
        public void InitializeTablesMakesTheHardCodedTable()
        {
            Assert.True(AzureTableInitialization.DeleteAzureTable(TableName));
            Assert.True(AzureTableInitialization.InitializeTables(Setting, "OtherTable"));
            Assert.Equal(new[] { TableName }, AzureTableInitialization.GetListOfAzureTables());

            Assert.True(AzureTableInitialization.DeleteAzureTable(TableName));
            AzureTableInitialization.SetAzureTableContextDefaults(Setting, "OtherTable");
            Assert.True(AzureTableInitialization.InitializeTables());
            Assert.Equal(new[] { TableName }, AzureTableInitialization.GetListOfAzureTables());
        }

        [Fact]
        public void WithoutASettingNameThereIsNoAccount()
        {
            Assert.False(AzureTableInitialization.InitializeTables("", TableName));
            AzureTableInitialization.SetAzureTableContextDefaults(null, TableName);
            Assert.False(AzureTableInitialization.InitializeTables());
            Assert.Null(AzureTableInitialization.GetAccount());
            Assert.False(AzureTableInitialization.DeleteAzureTable(TableName));
            Assert.Null(AzureTableInitialization.GetListOfAzureTables());
        }

        [Fact]
        public void GetAccountFollowsWhereItRuns()
        {
            Assert.Equal("http://127.0.0.1:10002/devstoreaccount1", AzureTableInitialization.GetAccount().TableEndpoint.ToString());

            AzureTableInitialization.IsCloudApplication = false;
            AzureTableInitialization.AccountName = "onpremises";
            AzureTableInitialization.AccountKey = "a2V5";
            Assert.Equal("https://onpremises.table.core.windows.net/", AzureTableInitialization.GetAccount().TableEndpoint.ToString());
        }

        [Fact]
        public void DeleteAzureTableRemovesItOnce()
        {
            Assert.True(AzureTableInitialization.DeleteAzureTable(TableName));
            Assert.Empty(AzureTableInitialization.GetListOfAzureTables());
            Assert.False(AzureTableInitialization.DeleteAzureTable(TableName));
        }
    }
}
