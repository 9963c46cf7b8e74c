/*
 * Holds one performance-counter row for Azure Table storage: role, deployment, instance, counter
 * name and counter value, added to the keys and timestamp that TableServiceEntity carries. It
 * implements ISerializable by hand. GetObjectData writes every public instance property as a
 * name/value pair, and the serialization constructor reads them back by setting the property of
 * the same name.
 */
using System;
using System.Data.Services.Common;
using System.Reflection;
using System.Runtime.Serialization;
using Microsoft.WindowsAzure.StorageClient;

namespace InstanceController.WADPerformanceCountersDAL
{
    [Serializable]
    public class WADPerformanceCountersDataModel :  TableServiceEntity, ISerializable
    {
        // extra info fields, not enabled for indexing.
        private string _roleName;
        private string _deploymentId;
        private string _roleInstance;


        private string _counterName;
        private double _counterValue;


        public WADPerformanceCountersDataModel(string partitionKey, string rowKey)
            : base(partitionKey, rowKey)
        {
        }


        public WADPerformanceCountersDataModel()
        {
        }

        public string Role { get { return _roleName; } set { _roleName = value; } }
        public string DeploymentId { get { return _deploymentId; } set { _deploymentId = value; } }
        public string RoleInstance { get { return _roleInstance; } set { _roleInstance = value; } }
        public string CounterName { get { return _counterName; } set { _counterName = value; } }
        public double CounterValue { get { return _counterValue; } set { _counterValue = value; } }


        //
        // Serialization function required to be customized when you embed other then provided native types as data members (attribute in this case)
        //
        public WADPerformanceCountersDataModel(SerializationInfo info, StreamingContext ctxt)
        {
            SerializationInfoEnumerator enumerator = info.GetEnumerator();
            while (enumerator.MoveNext())
            {
                SerializationEntry entry = enumerator.Current;
                // Each entry name must match a public property with a setter, such as Role rather
                // than the field _roleName; otherwise GetProperty returns null and the next line
                // throws.
                PropertyInfo property = GetType().GetProperty(entry.Name);
                property.SetValue(this, entry.Value, null);
            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Inherited public properties are included, so PartitionKey, RowKey and Timestamp from
            // TableServiceEntity are written too, and a round trip through the constructor above
            // restores the keys.
            PropertyInfo[] properties = typeof(WADPerformanceCountersDataModel).GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (PropertyInfo property in properties)
                info.AddValue(property.Name, property.GetValue(this, null));

        }
    }
}
