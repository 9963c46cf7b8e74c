using System;
using System.Collections.Generic;
using InstanceController.WADPerformanceCountersDAL;

namespace WADPerformanceCountersExample
{
    /// <summary>
    /// Saves, retrieves, updates and deletes performance counter rows of one deployment's role.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // The table name passed here is always replaced by the hard-coded constant.
            // "DataConnectionString" is looked up as a service configuration setting when
            // IsCloudApplication is true.
            AzureTableInitialization.SetAzureTableContextDefaults("DataConnectionString", "WADPerformanceCountersTable");
            Console.WriteLine("Table initialized: " + AzureTableInitialization.InitializeTables());

            DateTime now = DateTime.Now;
            // Seconds are dropped so each key falls on the same minute boundary that the read also
            // truncates to.
            DateTime minute = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
            string deploymentId = "deployment" + now.Ticks; // each run a deployment of its own
            var saved = new List<WADPerformanceCountersDataModel>();
            // This writes rows for minute, minute-1 and minute-2 with values 20, 21 and 22, all
            // inside the 5-minute window read below.
            for (int i = 0; i < 3; i++)
            {
                // WAD keys: "0" and the minute's UTC ticks; deployment__role__instance__counter.
                DateTime at = minute.AddMinutes(-i);
                var counter = new WADPerformanceCountersDataModel("0" + at.ToUniversalTime().Ticks, deploymentId + "__WebRole__WebRole_IN_0__cpu")
                {
                    DeploymentId = deploymentId,
                    Role = "WebRole",
                    RoleInstance = "WebRole_IN_0",
                    CounterName = @"\Processor(_Total)\% Processor Time",
                    CounterValue = 20 + i
                };
                WADPerformanceCountersDataMethods.SaveWADPerformanceCounters(counter);
                saved.Add(counter);
            }
            Print("Saved and retrieved", Retrieve(deploymentId, minute));

            // saved[0] holds the newest minute, since i was 0.
            saved[0].CounterValue = 99;
            WADPerformanceCountersDataMethods.UpdateWADPerformanceCounters(saved[0], true);
            // saved[2] is the oldest row. With asPartitionGroup false, only that row is deleted,
            // not its whole minute partition.
            Console.WriteLine("Deleted: " + WADPerformanceCountersDataMethods.DeleteWADPerformanceCounters(saved[2], true, false));
            Print("After updating the newest and deleting the oldest", Retrieve(deploymentId, minute));
        }

        private static List<WADPerformanceCountersDataModel> Retrieve(string deploymentId, DateTime minute)
        {
            // A span of 5 covers minute-5 through minute, both ends included.
            return WADPerformanceCountersDataMethods.RetrievePerformanceCounterValues(deploymentId, "WebRole", minute, @"\Processor(_Total)\% Processor Time", 5);
        }

        private static void Print(string title, List<WADPerformanceCountersDataModel> counters)
        {
            Console.WriteLine(title + ": " + counters.Count + " rows");
            foreach (WADPerformanceCountersDataModel counter in counters)
                Console.WriteLine("  {0} {1} {2} {3} = {4}", counter.PartitionKey, counter.RowKey, counter.Timestamp.ToString("u"), counter.CounterName, counter.CounterValue);
        }
    }
}
