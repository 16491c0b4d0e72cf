using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NoahDataObjects;
using Privevex.Noah.ActivityLogSQLite;
using Xunit;

// The log's paths and connection list are static and shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Privevex.Noah.ActivityLogSQLite.Tests
{
    public class ActivityLogTests
    {
        static readonly string DataFolder = Path.GetDirectoryName(ActivityLogSQLite.ActivityLogDatabaseFilePath);

        // Empties the data folder and starts the log as the host does.
        static ActivityLogSQLite NewLog()
        {
            if (Directory.Exists(DataFolder))
                Directory.Delete(DataFolder, true);
            var log = new ActivityLogSQLite();
            log.Init();
            return log;
        }

        static HIPAALogRec Rec(string details, DateTime dateTime)
        {
            return new HIPAALogRec { DateTime = dateTime, UserName = "user", InstallationType = "Full", Details = details, Category = ActivityCategory.Patient };
        }

        static List<HIPAALogRec> ReadAll(ActivityLogSQLite log)
        {
            object nextRec = null;
            return log.HIPAALogRetrieveRecs(ref nextRec, DateTime.MinValue, DateTime.MaxValue, null);
        }

        [Fact]
        public void LoggedRecordsAreReadBack()
        {
            var log = NewLog();
            log.HIPAALogAddRec(Rec("first", new DateTime(2026, 1, 1, 10, 0, 0)), null);
            log.HIPAALogAddRec(Rec("second", new DateTime(2026, 1, 2, 10, 0, 0)), null);

            Assert.Equal(new[] { "first", "second" }, ReadAll(log).Select(rec => rec.Details));
        }
    }
}
