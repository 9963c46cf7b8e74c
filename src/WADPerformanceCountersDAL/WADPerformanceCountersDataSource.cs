/*
 * Reads and writes performance-counter rows in one Azure table through a single table service
 * context owned by each instance, with the account and table name taken from the static settings
 * in AzureTableInitialization. Create, Update and Delete attach or add a single row, save it, then
 * detach it. The batch methods hand the same context to WADPerformanceCountersBatchOperation, so
 * queued operations build up until CommitBatch. Reads switch the context to no-tracking, and
 * ClearTable repeatedly reads one row and deletes that row's whole partition in batches.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Linq;
using Microsoft.WindowsAzure.StorageClient;
using Microsoft.WindowsAzure;

namespace InstanceController.WADPerformanceCountersDAL
{
    public class WADPerformanceCountersDataSource
    {
        /// <summary>
        /// Queued batch operations live in this context, so any SaveChanges made by a single-row
        /// method before CommitBatch also sends whatever is already queued.
        /// </summary>
        private readonly WADPerformanceCountersDataServiceContext _projectDataServiceContext;


        /// <summary>
        /// When azureTableExistsFlag is false, the table is created if absent; when it is true, no
        /// storage call is made. GetAccount returns null when no connection string is set, and
        /// reading TableEndpoint then throws.
        /// </summary>
        public WADPerformanceCountersDataSource(bool azureTableExistsFlag)
        {
            var storageAccount = AzureTableInitialization.GetAccount();

            _projectDataServiceContext = new WADPerformanceCountersDataServiceContext(storageAccount.TableEndpoint.ToString(), storageAccount.Credentials);


            if (azureTableExistsFlag == false)
                storageAccount.CreateCloudTableClient().CreateTableIfNotExist(AzureTableInitialization.WADPerformanceCountersTableName);

        }


        /// <summary>
        /// By default a storage table is created when using this method
        /// </summary>
        public WADPerformanceCountersDataSource()
        {

            // Always issues CreateTableIfNotExist, one storage round trip per construction; pass
            // true to the other constructor to skip it.
            var storageAccount = AzureTableInitialization.GetAccount();

            _projectDataServiceContext = new WADPerformanceCountersDataServiceContext(storageAccount.TableEndpoint.ToString(), storageAccount.Credentials);

            //if table does exist, it returns false;
            storageAccount.CreateCloudTableClient().CreateTableIfNotExist(AzureTableInitialization.WADPerformanceCountersTableName);

        }

        /// <summary>
        /// Returns the context's entity count after queuing, or -1 when the object is already
        /// tracked. With 99 tracked it queues and returns 100; with 100 tracked it queues nothing
        /// and also returns 100.
        /// </summary>
        public int AddInsertToBatch(object newItems)
        {
            return WADPerformanceCountersBatchOperation.AddBatchInsertEntityItem(newItems, _projectDataServiceContext);
        }

        public int AddUpdateToBatch(object itemToUpdate)
        {
            return WADPerformanceCountersBatchOperation.AddBatchUpdateEntityItem(itemToUpdate, _projectDataServiceContext);
        }

        public int AddDeleteToBatch(object itemToDelete)
        {
            return WADPerformanceCountersBatchOperation.AddBatchDeleteEntityItem(itemToDelete, _projectDataServiceContext);
        }

        /// <summary>
        /// Returns false without a storage call when nothing is queued. Otherwise it sends
        /// everything as one batch request and returns true only when the batch status is 202.
        /// </summary>
        public bool CommitBatch()
        {
            return WADPerformanceCountersBatchOperation.SaveBatch(_projectDataServiceContext);
        }

        /// <summary>
        /// Detaching after the save lets the same object be attached later by Update or Delete. If
        /// SaveChanges throws, the exception reaches the caller and the object stays in the context
        /// as an added entity.
        /// </summary>
        public bool Create(WADPerformanceCountersDataModel newItem)
        {
            if (newItem == null)
                return false;

            // Add the new item and save it.
            _projectDataServiceContext.AddObject(AzureTableInitialization.WADPerformanceCountersTableName, newItem);
            _projectDataServiceContext.SaveChanges();

            // Detach the service object when done. ( done to keep memory footprint small )
            _projectDataServiceContext.Detach(newItem);


            return true;
        }


        /// <summary>
        /// Read the entire azure table.
        /// </summary>
        public IEnumerable<WADPerformanceCountersDataModel> Read()
        {
            // NoTracking keeps returned rows out of the context, so reads do not fill it, and the
            // rows must be attached before they can be updated or deleted.
            _projectDataServiceContext.MergeOption = MergeOption.NoTracking;
            IQueryable<WADPerformanceCountersDataModel> projectsFromStorage;

            try
            {
                projectsFromStorage = from c in _projectDataServiceContext.WADPerformanceCountersTable
                                           select c;
            }
            catch (Exception)
            {
                return null;
            }


            // AsTableServiceQuery lets Execute follow continuation tokens, so the whole table
            // comes back even when the service answers in pages.
            var results = projectsFromStorage.AsTableServiceQuery();
            IEnumerable<WADPerformanceCountersDataModel> projectsList = results.Execute();


            return projectsList;
        }

        /// <summary>
        /// Read entire azure table by providing a partition key.
        /// </summary>
        /// <param name="partitionKey"></param>
        /// <returns></returns>
        public IEnumerable<WADPerformanceCountersDataModel> Read(string partitionKey)
        {
            if (string.IsNullOrEmpty(partitionKey))
                return null;

            _projectDataServiceContext.MergeOption = MergeOption.NoTracking;
            IQueryable<WADPerformanceCountersDataModel> projectsFromStorage;

            try
            {
                projectsFromStorage = from c in _projectDataServiceContext.WADPerformanceCountersTable
                                      where c.PartitionKey == partitionKey
                                      select c;
            }
            catch (Exception)
            {
                return null;
            }


            var results = projectsFromStorage.AsTableServiceQuery();
            IEnumerable<WADPerformanceCountersDataModel> projectsList = results.Execute();


            return projectsList;
        }

        public WADPerformanceCountersDataModel Read(string partitionKey, string rowKey)
        {
            if (string.IsNullOrEmpty(partitionKey) || string.IsNullOrEmpty(rowKey))
                return null;

            _projectDataServiceContext.MergeOption = MergeOption.NoTracking;
            WADPerformanceCountersDataModel projectsFromStorage;

            try
            {
                // Any exception, including a not-found reply for the key pair, yields null.
                projectsFromStorage = _projectDataServiceContext.WADPerformanceCountersTable.Where(
                    c => c.PartitionKey == partitionKey &&
                         c.RowKey == rowKey)
                    .FirstOrDefault();
            }
            catch (Exception)
            {
                projectsFromStorage = null;
            }
            return projectsFromStorage;
        }




        /// <summary>
        /// Delete Every Row that is in the Given Table.
        /// </summary>
        /// <returns></returns>
        public int ClearTable ()
        {
            int count = 0;

            while (true)
            {
                // Each pass removes the whole partition of the table's first row. For example,
                // partitions of 250 and 3 rows take two passes and return 253.
                WADPerformanceCountersDataModel oneItem = Read().FirstOrDefault();
                if (oneItem == null)
                    break;

                count += DeletePartitionGroupUnconditional(oneItem);
            }

            return count;
        }


        public bool Update(WADPerformanceCountersDataModel itemToUpdate)
        {
            if (itemToUpdate == null)
                return false;

            try
            {
                // This method differs from UpdateUnconditional only in setting PreserveChanges and
                // in attaching without the '*' ETag.
                _projectDataServiceContext.MergeOption = MergeOption.PreserveChanges;
                _projectDataServiceContext.AttachTo(AzureTableInitialization.WADPerformanceCountersTableName, itemToUpdate);
                _projectDataServiceContext.UpdateObject(itemToUpdate);

                _projectDataServiceContext.SaveChanges();

                _projectDataServiceContext.Detach(itemToUpdate);

            }
            catch (Exception)
            {
                // Detaching on failure lets a retry with the same object attach it again instead
                // of failing as already tracked.
                _projectDataServiceContext.Detach(itemToUpdate);
                return false;
            }

            return true;
        }


        public bool UpdateUnconditional(WADPerformanceCountersDataModel itemToUpdate)
        {
            if (itemToUpdate == null)
                return false;

            try
            {
                // An ETag of '*' matches any stored version, so the replace does not check for
                // concurrent changes.
                _projectDataServiceContext.AttachTo(AzureTableInitialization.WADPerformanceCountersTableName,
                                                    itemToUpdate, "*");

                _projectDataServiceContext.UpdateObject(itemToUpdate);
                _projectDataServiceContext.SaveChanges();
                _projectDataServiceContext.Detach(itemToUpdate);

            }
            catch (Exception)
            {
                _projectDataServiceContext.Detach(itemToUpdate);
                return false;
            }

            return true;
        }

        public bool Delete(WADPerformanceCountersDataModel itemToDelete)
        {
            if (itemToDelete == null)
                return false;

            try
            {
                // This setting is the only difference from DeleteUnconditional, since both attach
                // with '*'.
                _projectDataServiceContext.MergeOption = MergeOption.PreserveChanges;
                _projectDataServiceContext.AttachTo(
                    AzureTableInitialization.WADPerformanceCountersTableName, itemToDelete, "*");

                _projectDataServiceContext.DeleteObject(itemToDelete);
                _projectDataServiceContext.SaveChanges();
                _projectDataServiceContext.Detach(itemToDelete);

            }
            catch (Exception)
            {
                _projectDataServiceContext.Detach(itemToDelete);
                return false;
            }

            return true;
        }


        public bool DeleteUnconditional(WADPerformanceCountersDataModel itemToDelete)
        {
            if (itemToDelete == null)
                return false;

            try
            {
                _projectDataServiceContext.AttachTo(AzureTableInitialization.WADPerformanceCountersTableName,
                                                    itemToDelete, "*");
                _projectDataServiceContext.DeleteObject(itemToDelete);
                _projectDataServiceContext.SaveChanges();
                _projectDataServiceContext.Detach(itemToDelete);

            }
            catch (Exception)
            {
                _projectDataServiceContext.Detach(itemToDelete);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Returns -1 for a null item; otherwise it returns the number of rows removed from the
        /// item's partition. Only the item's PartitionKey is used.
        /// </summary>
        public int DeletePartitionGroupUnconditional(WADPerformanceCountersDataModel itemToDelete)
        {
            int totalItemsRemoved = -1;

            if (itemToDelete == null)
                return totalItemsRemoved;
            totalItemsRemoved = 0;

            // Rows read here must be tracked so that DeleteObject can mark them.
            _projectDataServiceContext.MergeOption = MergeOption.OverwriteChanges; // NOTE: other ones do not work / are not implemented
            string partitionKey = itemToDelete.PartitionKey;

            List<WADPerformanceCountersDataModel> projectsList;

            do
            {
                var projectsFromStorage = from c in _projectDataServiceContext.WADPerformanceCountersTable
                                          where c.PartitionKey == partitionKey
                                          select c;

                // Take keeps each pass within the 100-entity batch limit. Re-running the query
                // after each save starts from the rows that remain.
                projectsList = projectsFromStorage.AsTableServiceQuery()
                                                     .Execute()
                                                     .Take(WADPerformanceCountersBatchOperation.MaxEntityCount)
                                                     .ToList();
                      

                if (projectsList.Count() == 0)
                    break;

                foreach (var item in projectsList)
                {
                    _projectDataServiceContext.DeleteObject(item);
                }

                // A single batch is accepted here because every row in it shares one partition
                // key.
                _projectDataServiceContext.SaveChanges(SaveChangesOptions.Batch);

                // A full page of 100 triggers another pass, which may find no rows and break. For
                // example, 250 rows take passes of 100, 100 and 50.
                totalItemsRemoved += projectsList.Count();

            } while (projectsList.Count() >= WADPerformanceCountersBatchOperation.MaxEntityCount);

            return totalItemsRemoved;
        }

        /// <summary>
        /// Read the counter entries of a deployment's role for the given counter
        /// within spanMinutes before the given timestamp.
        /// </summary>
        /// <returns></returns>
        public List <WADPerformanceCountersDataModel> Read(string deploymentId,
                                                           string roleName,
                                                           DateTime timestamp,
                                                           string counterName,
                                                           double spanMinutes)
        {
            if (string.IsNullOrEmpty(deploymentId))
                return null;
            
            _projectDataServiceContext.MergeOption = MergeOption.NoTracking;
            IQueryable<WADPerformanceCountersDataModel> projectsFromStorage;

            // The rebuilt DateTime has Kind Unspecified, which ToUniversalTime treats as local.
            // For example, 10:07:42 with spanMinutes 5 gives bounds of 10:02:00 and 10:07:00.
            DateTime convertTimeStamp = new DateTime(timestamp.Year,
                                         timestamp.Month,
                                         timestamp.Day,
                                         timestamp.Hour,
                                         timestamp.Minute,     
                                         0);      // drop the seconds

            DateTime endTimeSpan = convertTimeStamp.Subtract(TimeSpan.FromMinutes(spanMinutes));

            //a row with deployment id for the given role between the timestamps larger then any timestamp for the deployment and smaller then the earliest time stamp;
            long t1 = convertTimeStamp.ToUniversalTime().Ticks;
            // Partition keys are compared as '0' followed by UTC ticks. Present-day tick counts
            // share one digit length, so string order matches time order, and both bounds are
            // inclusive.
            long t2 = endTimeSpan.ToUniversalTime().Ticks;


            try
            {
                // Any row key starting with deploymentId, '__', roleName, '__' falls inside the
                // range whatever instance part follows, so every instance of the role matches.
                projectsFromStorage = _projectDataServiceContext.WADPerformanceCountersTable.Where(perfCounterEntry =>
                                                   perfCounterEntry.PartitionKey.CompareTo(string.Format("0{0}", t2)) >= 0 && // lower bound of start/end timestamp
                                                   perfCounterEntry.PartitionKey.CompareTo(string.Format("0{0}", t1)) <= 0 && // upper bound of start/end timestamp
                                                   perfCounterEntry.RowKey.CompareTo(string.Format("{0}__{1}__", deploymentId, roleName)) >= 0 && // IGNORE RoleInstance while reading;
                                                   perfCounterEntry.RowKey.CompareTo(string.Format("{0}__{1}_`", deploymentId, roleName)) < 0 && // '`' follows '_': end of the role's rows
                                                   perfCounterEntry.CounterName.CompareTo(counterName) == 0);
            }
            catch (Exception)
            {
                return null;
            }


            var results = projectsFromStorage.AsTableServiceQuery();
            List<WADPerformanceCountersDataModel> projectsList = results.Execute().ToList();

            return projectsList;
        }

    } // class WADPerformanceCountersDataSource
} // namespace InstanceController.WADPerformanceCountersDAL
