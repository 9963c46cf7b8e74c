// Stand-in for the Azure SDK 1.x storage client (Microsoft.WindowsAzure.StorageClient): table entities, contexts,
// queries and the table client, with only the members that the library calls. It is not Microsoft's library.
using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Data.Services.Common;
using System.Linq;

namespace Microsoft.WindowsAzure.StorageClient
{
    [DataServiceKey("PartitionKey", "RowKey")]
    public abstract class TableServiceEntity
    {
        protected TableServiceEntity(string partitionKey, string rowKey)
        {
            PartitionKey = partitionKey;
            RowKey = rowKey;
        }

        protected TableServiceEntity()
        {
        }

        public string PartitionKey { get; set; }
        public string RowKey { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// A WCF Data Services context on the table service at baseAddress.
    /// </summary>
    public class TableServiceContext : DataServiceContext
    {
        public TableServiceContext(string baseAddress, StorageCredentials credentials)
            : base(new Uri(baseAddress))
        {
            IgnoreMissingProperties = true;
        }
    }

    public class CloudTableQuery<TElement>
    {
        private readonly DataServiceQuery<TElement> _query;

        public CloudTableQuery(DataServiceQuery<TElement> query)
        {
            _query = query;
        }

        public IEnumerable<TElement> Execute()
        {
            return _query.Execute();
        }
    }

    public static class TableServiceExtensionMethods
    {
        public static CloudTableQuery<TElement> AsTableServiceQuery<TElement>(this IQueryable<TElement> query)
        {
            return new CloudTableQuery<TElement>((DataServiceQuery<TElement>)query);
        }
    }

    /// <summary>
    /// Works on the table service's entity set Tables, whose entities are keyed by TableName.
    /// </summary>
    public class CloudTableClient
    {
        private const string TablesSet = "Tables";
        private readonly string _baseAddress;
        private readonly StorageCredentials _credentials;

        public CloudTableClient(string baseAddress, StorageCredentials credentials)
        {
            _baseAddress = baseAddress;
            _credentials = credentials;
        }

        /// <returns>true when it made the table, false when the table was there</returns>
        public bool CreateTableIfNotExist(string tableName)
        {
            var ctx = new TableServiceContext(_baseAddress, _credentials);
            ctx.AddObject(TablesSet, new TableEntry { TableName = tableName });
            return SaveUnless(ctx, 409);
        }

        /// <returns>true when it removed the table, false when there was none</returns>
        public bool DeleteTableIfExist(string tableName)
        {
            var ctx = new TableServiceContext(_baseAddress, _credentials);
            var table = new TableEntry { TableName = tableName };
            ctx.AttachTo(TablesSet, table);
            ctx.DeleteObject(table);
            return SaveUnless(ctx, 404);
        }

        public IEnumerable<string> ListTables()
        {
            var ctx = new TableServiceContext(_baseAddress, _credentials);
            return ctx.CreateQuery<TableEntry>(TablesSet).Execute().Select(t => t.TableName);
        }

        // false when the service answers the status that means there was nothing to do.
        private static bool SaveUnless(DataServiceContext ctx, int nothingDoneStatus)
        {
            try
            {
                ctx.SaveChanges();
                return true;
            }
            catch (DataServiceRequestException e)
            {
                var answer = e.InnerException as DataServiceClientException;
                if (answer != null && answer.StatusCode == nothingDoneStatus)
                    return false;
                throw;
            }
        }
    }

    [DataServiceKey("TableName")]
    internal class TableEntry
    {
        public string TableName { get; set; }
    }
}
