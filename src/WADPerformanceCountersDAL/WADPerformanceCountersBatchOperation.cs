using System.Data.Services.Client;
using System.Linq;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace InstanceController.WADPerformanceCountersDAL
{
    /// <summary>
    /// Queues operations on one shared context and sends them as a single batch. 100 is the Table
    /// service limit per batch.
    /// </summary>
    public static class WADPerformanceCountersBatchOperation
    {
        // maximum # of entities that allowed in a batch
        internal const int MaxEntityCount = 100;



        /// <summary>
        /// Add an batch Insert
        /// </summary>
        /// <param name="newItem"> object type must match azure table schema </param>
        /// <param name="ctx"> 
        /// a pointer to the WADPerformanceCountersDataServiceContext object. 
        /// NOTE: multiple AddBatchInsertEntityItem can be chained, but they must share the same ctx.
        /// </param>
        /// <returns> batch share location </returns>
        public static int AddBatchInsertEntityItem(object newItem, WADPerformanceCountersDataServiceContext ctx)
        {
            // if the item already in the batch, ignore it.
            if (ctx.Entities.Contains(ctx.GetEntityDescriptor(newItem)))
                return -1;

            // The count includes every entity the context tracks, unchanged ones too, so those
            // also use up slots. When the batch is full, the item is not queued and 100 is
            // returned.
            int batchItemCount = ctx.Entities.Count;

            // batch cannot be full.
            if (batchItemCount < MaxEntityCount)
            {
                ctx.AddObject(AzureTableInitialization.WADPerformanceCountersTableName, newItem);
                batchItemCount++;
            }

            return batchItemCount;
        }


        /// <summary>
        /// Add an batch update
        /// </summary>
        /// <param name="itemToUpdate"> object type must match azure table schema </param>
        /// <param name="ctx"> 
        /// a pointer to the WADPerformanceCountersDataServiceContext object. 
        /// NOTE: multiple AddBatchInsertEntityItem can be chained, but they must share the same ctx.
        /// </param>
        /// <returns> batch share location </returns>
        public static int AddBatchUpdateEntityItem(object itemToUpdate, WADPerformanceCountersDataServiceContext ctx)
        {
            // if the item already in the batch, ignore it.
            if (ctx.Entities.Any(e => e.Entity == itemToUpdate && e.State != EntityStates.Unchanged))
                return -1;

            // Only an entity already tracked with a pending change returns -1. A tracked,
            // unchanged entity is marked modified here.
            int batchItemCount = ctx.Entities.Count;
            
            // batch cannot be full.
            if (batchItemCount < MaxEntityCount)
            {
                ctx.UpdateObject(itemToUpdate);
                batchItemCount++;
            }

            return batchItemCount;
        }


        /// <summary>
        /// Add a batch delete
        /// </summary>
        /// <param name="itemToDelete"> object type must match azure table schema </param>
        /// <param name="ctx"> 
        /// a pointer to the WADPerformanceCountersDataServiceContext object. 
        /// NOTE: multiple AddBatchInsertEntityItem can be chained, but they must share the same ctx.
        /// </param>
        /// <returns> batch number </returns>
        public static int AddBatchDeleteEntityItem(object itemToDelete, WADPerformanceCountersDataServiceContext ctx)
        {

            // if the item already in the batch, ignore it.
            if (ctx.Entities.Any(e => e.Entity == itemToDelete && e.State != EntityStates.Unchanged))
                return -1;

            int batchItemCount = ctx.Entities.Count;

            // batch cannot be full.
            if (batchItemCount < MaxEntityCount)
            {
                ctx.DeleteObject(itemToDelete);
                batchItemCount++;
            }

            return batchItemCount;
        }

        /// <summary>
        /// save multiple batched operations to azure storage atomically.
        /// </summary>
        /// <param name="ctx"> a pointer to the WADPerformanceCountersDataServiceContext object </param>
        /// <returns></returns>
        public static bool SaveBatch(WADPerformanceCountersDataServiceContext ctx)
        {
            bool retValue = true;

            // An empty context sends no request and reports false.
            if (ctx.Entities.Count == 0)
                return false;


            // A Table service batch is one request and applies only to entities sharing a
            // PartitionKey. 202 is the status of the batch response as a whole.
            DataServiceResponse batchResult = ctx.SaveChanges(SaveChangesOptions.Batch);

            if (batchResult.BatchStatusCode != 202)
            {
                // means there was a failure
                retValue = false;
            }

            return retValue;
        }



    } // class WADPerformanceCountersBatchOperation
} // namespace InstanceController.WADPerformanceCountersDAL
