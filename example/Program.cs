// Does the host program's part: creates the activity log plug-in, migrates the older log, logs one record
// (its Details from the command line) and reads all records back.
using System;
using System.Collections.Generic;
using NoahDataObjects;
using Privevex.Noah.ActivityLogSQLite;

class Program
{
    static void Main(string[] args)
    {
        ActivityLogSQLite log = new ActivityLogSQLite();
        log.Init();
        var migrated = SQLCEToSQLiteActivityLogMigration.Instance.Migrate(
            (migratingDB, message, progress, total) => Console.WriteLine(message + " (" + progress + "/" + total + ")")).Result;
        Console.WriteLine("Migration: " + migrated.Item2);

        log.HIPAALogAddRec(new HIPAALogRec
        {
            DateTime = DateTime.Now,
            UserName = Environment.UserName,
            ServerName = Environment.MachineName,
            InstallationType = "Example",
            Details = string.Join(" ", args)
        }, null);

        object nextRec = null;
        List<HIPAALogRec> page;
        while ((page = log.HIPAALogRetrieveRecs(ref nextRec, DateTime.MinValue, DateTime.MaxValue, null)) != null && page.Count > 0)
        {
            foreach (HIPAALogRec rec in page)
                Console.WriteLine(rec.DateTime.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + rec.UserName + "\t" + rec.Category + "\t" + rec.Details);
        }
        Console.WriteLine("Records: " + log.HIPAALogSize());
    }
}
