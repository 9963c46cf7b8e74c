// Stand-in for the Azure SDK 1.x storage client (Microsoft.WindowsAzure): the account and its credentials,
// with only the members that the library calls. It is not Microsoft's library.
using System;
using System.Configuration;
using System.Linq;
using Microsoft.WindowsAzure.StorageClient;

namespace Microsoft.WindowsAzure
{
    public abstract class StorageCredentials
    {
    }

    public class StorageCredentialsAccountAndKey : StorageCredentials
    {
        public StorageCredentialsAccountAndKey(string accountName, string key)
        {
            AccountName = accountName;
        }

        public string AccountName { get; private set; }
    }

    public class CloudStorageAccount
    {
        private const string DevelopmentTableEndpoint = "http://127.0.0.1:10002/devstoreaccount1";

        public CloudStorageAccount(StorageCredentialsAccountAndKey credentials, bool useHttps)
            : this(credentials, useHttps ? "https" : "http", null)
        {
        }

        private CloudStorageAccount(StorageCredentialsAccountAndKey credentials, string protocol, string tableEndpoint)
        {
            Credentials = credentials;
            TableEndpoint = new Uri(tableEndpoint ?? string.Format("{0}://{1}.table.core.windows.net/", protocol, credentials.AccountName));
        }

        public Uri TableEndpoint { get; private set; }

        public StorageCredentials Credentials { get; private set; }

        /// <summary>
        /// The account of the connection string that the application's configuration file holds under settingName.
        /// </summary>
        public static CloudStorageAccount FromConfigurationSetting(string settingName)
        {
            string connectionString = ConfigurationManager.AppSettings[settingName];
            if (connectionString == null)
                throw new InvalidOperationException("No configuration setting " + settingName);

            var settings = connectionString.Split(';').Where(s => s.Contains('='))
                .ToDictionary(s => s.Substring(0, s.IndexOf('=')).Trim(), s => s.Substring(s.IndexOf('=') + 1).Trim(), StringComparer.OrdinalIgnoreCase);
            string value;
            if (settings.TryGetValue("UseDevelopmentStorage", out value) && bool.Parse(value))
                return new CloudStorageAccount(new StorageCredentialsAccountAndKey("devstoreaccount1", null), "http", DevelopmentTableEndpoint);

            settings.TryGetValue("TableEndpoint", out value);
            return new CloudStorageAccount(new StorageCredentialsAccountAndKey(settings["AccountName"], settings["AccountKey"]),
                                           settings["DefaultEndpointsProtocol"], value);
        }

        public CloudTableClient CreateCloudTableClient()
        {
            return new CloudTableClient(TableEndpoint.ToString(), Credentials);
        }
    }
}
