using System;
using System.Collections.Generic;

namespace InstanceController.WADPerformanceCountersDAL
{
    /// <summary>
    /// provides datamethods for CRUD of WADPerformanceCountersDataModel to Azure storage
    /// </summary>
    public static class WADPerformanceCountersDataMethods
    {
        /// <summary>
        /// One shared data source is built on first use of this class, so AzureTableInitialization
        /// must be configured before that. A failure here surfaces as TypeInitializationException,
        /// and every later call fails the same way. Passing true skips table creation.
        /// </summary>
        static readonly WADPerformanceCountersDataSource WADPerformanceCountersDataSource = new WADPerformanceCountersDataSource(true);

        /// <summary>
        /// Data method to save the specified WADPerformanceCounters to Azure table storage .
        /// </summary>
        /// <param name="theDataModel">WADPerformanceCountersDataModel to save</param>
        public static void SaveWADPerformanceCounters(WADPerformanceCountersDataModel theDataModel)
        {
            // Create's result is discarded, so a null model is silently ignored.
            WADPerformanceCountersDataSource.Create(theDataModel);
        }
        /// <summary>
        /// WADPerformanceCounters the specified resulting entity.
        /// </summary>
        /// <param name="theDataModel">The data model.</param>
        /// <param name="overWrite">if set to <c>true</c> [over write].</param>
        public static void UpdateWADPerformanceCounters(WADPerformanceCountersDataModel theDataModel, bool overWrite)
        {

            // Both paths catch their own failures and return false, which is dropped here. Only
            // the overWrite path attaches with "*", replacing the row whatever its stored version.
            if (overWrite)
                WADPerformanceCountersDataSource.UpdateUnconditional(theDataModel);
            else
                WADPerformanceCountersDataSource.Update(theDataModel);
        }

        /// <summary>
        /// Deletes WADPerformanceCounters.
        /// </summary>
        /// <param name="theDataModel">The data model.</param>
        /// <param name="unConditional">if set to <c>true</c> [un conditional].</param>
        /// <param name="asPartitionGroup">if set to <c>true</c> [as partition group].</param>
        /// <returns></returns>
        public static bool DeleteWADPerformanceCounters(WADPerformanceCountersDataModel theDataModel, bool unConditional, bool asPartitionGroup)
        {
            // A partition key is one minute's ticks, so this removes every row of that minute,
            // across all deployments and roles.
            if (asPartitionGroup)
            {
                if (WADPerformanceCountersDataSource.DeletePartitionGroupUnconditional(theDataModel) > 0)
                    return true;
            }
            else
                return unConditional ? WADPerformanceCountersDataSource.DeleteUnconditional(theDataModel) : WADPerformanceCountersDataSource.Delete(theDataModel);

            return true;
        }
        /// <summary>
        /// Null is returned for an empty deploymentId. Otherwise rows within spanMinutes before the
        /// truncated timestamp are returned.
        /// </summary>
        public static List<WADPerformanceCountersDataModel> RetrievePerformanceCounterValues(string deploymentId, string roleName, DateTime timestamp, string counterName, double spanMinutes)
        {
            return WADPerformanceCountersDataSource.Read(deploymentId, roleName, timestamp,counterName, spanMinutes);
            
        }
        /// <summary>
        /// Clears all table rows - TEST USE ONLY
        /// </summary>
        /// <returns></returns>
        public static int ClearAllTableRows()
        {
            // Every row of the table is deleted, one partition at a time.
            return WADPerformanceCountersDataSource.ClearTable();

        }

    }
}
