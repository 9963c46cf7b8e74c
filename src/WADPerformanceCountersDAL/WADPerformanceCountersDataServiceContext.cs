using Microsoft.WindowsAzure.StorageClient;
using System.Data.Services.Client;
using System.Linq;
using Microsoft.WindowsAzure;


namespace InstanceController.WADPerformanceCountersDAL
{
    /// <summary>
    ///  NOTE: the context implements IAzureSettings and thus exposes the azure connection string and the azure table name.
    /// </summary>
    public class WADPerformanceCountersDataServiceContext : TableServiceContext, IAzureSettings
    {
        /*  NOTE:  the internal static AzureTableDataConnectionString and WADPerformanceCountersTableName must be initialized
         *         Use AzureTableInitialization.SetAzureTableContextDefaults(azureDataConnectionString, azureTableName);
         *         if on On-Premises also set AzureTableInitialization.AccountName, AccountKey and IsCloudApplication = false.
         */
        public string AzureTableDataConnectionString { get { return AzureTableInitialization.AzureTableDataConnectionString; } set { AzureTableInitialization.AzureTableDataConnectionString = value; } }
        /// <summary>
        /// Both setters write shared static state, so changing the table name on one context
        /// changes it for every other context and every later query.
        /// </summary>
        public string WADPerformanceCountersTableName { get { return AzureTableInitialization.WADPerformanceCountersTableName; } set { AzureTableInitialization.WADPerformanceCountersTableName = value; } }

        /// <summary>
        /// The endpoint and credentials go straight to TableServiceContext. The static connection
        /// string is not consulted here.
        /// </summary>
        public WADPerformanceCountersDataServiceContext(string baseAddress, StorageCredentials credentials) :
            base(baseAddress, credentials)
        { }


        /// <summary>
        /// Every call to WADPerformanceCountersTable will remove any non-managed, outside changes.
        /// </summary>
        public IQueryable<WADPerformanceCountersDataModel> WADPerformanceCountersTable
        {
            // Each get builds a fresh query against whatever table name is set at that moment.
            // Nothing is cached here.
            get { return CreateQuery<WADPerformanceCountersDataModel>(AzureTableInitialization.WADPerformanceCountersTableName); }
        }
    } // class WADPerformanceCountersDataServiceContext

    
} // namespace InstanceController.WADPerformanceCountersDAL
