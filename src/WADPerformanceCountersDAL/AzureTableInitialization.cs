using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace InstanceController.WADPerformanceCountersDAL
{
    /// <summary>
    /// All settings are static, so there is one connection string, table name and credential set
    /// per process, shared by every data source.
    /// </summary>
    public class AzureTableInitialization
    {

        /// <summary>
        /// This must be set according to the where this is running"
        /// On Azure Worker Role = true;
        /// On On-Prem = false;
        /// </summary>
        private static bool _isCloudApplication = true;


        // Hard-Code table name;
        internal const string HardCodeTableName = "WADPerformanceCountersTable";
        ///
        ///  NOTE: the context class is IAzureSettings and thus contains the azure connection string and the azure table name.
        /// 


        internal static string AzureTableDataConnectionString;
        internal static string WADPerformanceCountersTableName;


        /// <summary>
        /// This must be set according to the where this is running.
        /// On Azure Worker Role = true;
        /// On On-Prem = false;"
        /// </summary>
        public static bool IsCloudApplication
        {
            get { return _isCloudApplication; }
            set { _isCloudApplication = value; }
        }


        /// <summary>
        /// AccountName and AccountKey are used only when IsCloudApplication is false.
        /// </summary>
        private static string _accountName; // name of Azure Table Storage Account
        private static string _accountKey; // key to Azure Table Storage Account

        /// <summary>
        /// For On-Premise logging purposes you should need this.
        /// </summary>
        public static string AccountName
        {
            get { return _accountName; }
            set { _accountName = value; }
        }
        /// <summary>
        /// For On-Premise logging purposes you should need this.
        /// </summary>
        public static string AccountKey
        {
            get { return _accountKey; }
            set { _accountKey = value; }
        }


        /// <summary>
        /// Set Azure data connection string and table name
        /// </summary>
        /// <param name="azureDataConnectionString"></param>
        /// <param name="azureTableName"></param>
        public static void SetAzureTableContextDefaults (string azureDataConnectionString, string azureTableName)
        {
            // The exception thrown below is caught right here, so this method never throws. Empty
            // input leaves empty fields, and InitializeTables then returns false.
            try
            {
                AzureTableDataConnectionString = azureDataConnectionString;
                WADPerformanceCountersTableName = azureTableName;

                // make azure table name is HardCoded then make it HardCoded no matter what is passed in.
                if (!string.IsNullOrEmpty(HardCodeTableName))
                    WADPerformanceCountersTableName = HardCodeTableName;

                // HardCodeTableName is a non-empty constant, so only an empty connection string
                // can reach the throw.
                if (string.IsNullOrEmpty(AzureTableDataConnectionString) || string.IsNullOrEmpty(WADPerformanceCountersTableName))
                {
                    throw (new NullReferenceException("The azure DataConnectionString is missing or " +
                                                      "there is no table name given. Additionally the " +
                                                      "DataConnectionString must match your service configuration."));
                }
            }
            catch (NullReferenceException)
            {
            }
        }


        /// <summary>
        /// This returns false on any failure, including missing settings or a storage error. It
        /// returns true once the table exists, whether or not it was created now.
        /// </summary>
        public static bool InitializeTables () 
        {
            try
            {
                if (string.IsNullOrEmpty(AzureTableDataConnectionString) ||
                    string.IsNullOrEmpty(WADPerformanceCountersTableName))
                {
                    throw (new NullReferenceException(
                        "The azure DataConnectionString is missing or " +
                        "there is no table name given. Additionally the " +
                        "DataConnectionString must match your service configuration.")); 
                }
                // The check above means GetAccount does not return null here.
                CloudStorageAccount storageAccount = GetAccount();
                storageAccount.CreateCloudTableClient().CreateTableIfNotExist(WADPerformanceCountersTableName);
                
                return true;
            }
            catch (NullReferenceException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// This stores both values before validating, so they stay set even when it returns false.
        /// The table name is overridden the same way.
        /// </summary>
        public static bool InitializeTables (string azureDataConnectionString, string azureTableName)
        {
            AzureTableDataConnectionString = azureDataConnectionString;
            WADPerformanceCountersTableName = azureTableName;

            // make azure table name is HardCoded then make it HardCoded no matter what is passed in.
            if (!string.IsNullOrEmpty(HardCodeTableName))
                WADPerformanceCountersTableName = HardCodeTableName;

            try
            {
                if (string.IsNullOrEmpty(AzureTableDataConnectionString) ||
                    string.IsNullOrEmpty(WADPerformanceCountersTableName))
                {
                    throw (new NullReferenceException(
                        "The azure DataConnectionString is missing or " +
                        "there is no table name given. Additionally the " +
                        "DataConnectionString must match your service configuration."));
                }
                CloudStorageAccount storageAccount = GetAccount();
                storageAccount.CreateCloudTableClient().CreateTableIfNotExist(WADPerformanceCountersTableName);

                return true;
            }
            catch (NullReferenceException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }



        /// <summary>
        /// NOTE: Based on which environment this is running on:  Instance Controller is Azure Worker or On-Premise
        ///
        /// Connection String based on if this is running on Azure Worker or on a On-Premise
        /// If Azure Worker Role use the handy method to get connection string from the configuration file
        /// else we have to build it as if both AccountName and AccountKey values are known!
        /// </summary>
        public static CloudStorageAccount GetAccount ()
        {
            // Callers treat null as "not configured".
            if (string.IsNullOrEmpty(AzureTableDataConnectionString))
                return null;

            // On the cloud, the stored string is the name of a configuration setting, not a
            // connection string itself.
            if (IsCloudApplication)
                // When running on Azure host
                return (CloudStorageAccount.FromConfigurationSetting(AzureTableDataConnectionString));
            else
            {
                // For On-premise hosts
                StorageCredentialsAccountAndKey credentials =
                    new StorageCredentialsAccountAndKey(AccountName, AccountKey);

                // let's use https protocol for communication
                return new CloudStorageAccount(credentials, useHttps: true);
            }
        }


        /// <summary>
        /// This is the Hard Delete of the Azure Table.
        ///
        /// This should be looked at as a TABLE of SCHEMA delete;  Use this at your own risk.
        /// </summary>
        /// <param name="azureTableName"> pass the azure table name as a parameter from the configuration file (or manually) </param>
        /// <returns></returns>
        public static bool DeleteAzureTable (string azureTableName)
        {
            // This returns false when nothing is configured. Otherwise it returns
            // DeleteTableIfExist's result, which is false when the table is absent.
            CloudStorageAccount storageAccount = GetAccount();
            if (storageAccount == null)
                return false;

            return storageAccount.CreateCloudTableClient().DeleteTableIfExist(azureTableName);
        }

        /// <summary>
        /// This returns null rather than an empty list when nothing is configured.
        /// </summary>
        public static List<string> GetListOfAzureTables ()
        {
            CloudStorageAccount storageAccount = GetAccount();
            return storageAccount == null ? null : storageAccount.CreateCloudTableClient().ListTables().ToList();
        }

    } // class AzureTableInitialization

} // namespace InstanceController.WADPerformanceCountersDAL
