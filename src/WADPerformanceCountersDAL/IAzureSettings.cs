/*
 * Declares settings holding an Azure table connection string and a table name.
 */
namespace InstanceController.WADPerformanceCountersDAL
{
	internal interface IAzureSettings
	{
        string AzureTableDataConnectionString { get; set; }

        string WADPerformanceCountersTableName { get; set; }
	}
}
