/*
 * Tests the SQLite activity log, its archive, backup and restore, and the migration from the SQL
 * Server Compact log, all against real files in the log's data folder. Most tests start from
 * NewLog, which wipes that folder and runs Init, and then add records one day apart with LogWith.
 * Scalar opens a database file straight through System.Data.SQLite, so the tests can check or
 * change stored rows without going through the log. CreateCEDatabase writes an older-format log at
 * the path SQLCEReader reads, and Migrate runs the migration to its end. Tests run one at a time
 * because they share the folder, the current directory and the log's static state.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using NoahDataInterfaces;
using NoahDataObjects;
using Xunit;

// The log's paths and connection list are static and shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Privevex.Noah.ActivityLogSQLite.Tests
{
    public class ActivityLogTests
    {
        /// <summary>
        /// Every file a test makes, including the archive folder "Data", lies under this folder, so
        /// NewLog's delete resets all of them at once.
        /// </summary>
        static readonly string DataFolder = Path.GetDirectoryName(ActivityLogSQLite.ActivityLogDatabaseFilePath);
        /// <summary>
        /// A fixed local time of 10:00, so the day offsets used below give exact comparisons
        /// against cut-off dates.
        /// </summary>
        static readonly DateTime Day1 = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Local);

        // Empties the data folder and starts the log as the host does.
        static ActivityLogSQLite NewLog()
        {
            // Deleting first means Init always creates a new database rather than opening the
            // previous test's.
            if (Directory.Exists(DataFolder))
                Directory.Delete(DataFolder, true);
            ActivityLogSQLite log = new ActivityLogSQLite();
            log.Init();
            return log;
        }

        static HIPAALogRec Rec(string details, DateTime dateTime)
        {
            return new HIPAALogRec { DateTime = dateTime, UserName = "user", InstallationType = "Full", Details = details };
        }

        static ActivityLogSQLite LogWith(params string[] details)
        {
            ActivityLogSQLite log = NewLog();
            // Record i is dated Day1 plus i days: for "a", "b", "c" that is the first, second and
            // third day, each at 10:00.
            for (int i = 0; i < details.Length; i++)
                log.HIPAALogAddRec(Rec(details[i], Day1.AddDays(i)), null);
            return log;
        }

        static string[] ReadAll(ActivityLogSQLite log)
        {
            object nextRec = null;
            // Reads only the first reply of a full-range retrieval, which is enough for the few
            // records these tests log.
            return log.HIPAALogRetrieveRecs(ref nextRec, DateTime.MinValue, DateTime.MaxValue, null).Select(rec => rec.Details).ToArray();
        }

        static object Scalar(string fileName, string sql)
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + fileName))
            {
                conn.Open();
                // COUNT comes back from SQLite as a long, which is why the assertions compare with
                // values such as 2L.
                return new SQLiteCommand(sql, conn).ExecuteScalar();
            }
        }

        // The Details held by the one archive file in the archive folder.
        static string ArchivedDetails()
        {
            // Assert.Single fails unless there is exactly one archive file. The file is opened as
            // an SQLite database with a HipaaLog table, and GROUP_CONCAT joins its Details with
            // commas, giving for example "a,b".
            string archive = Assert.Single(Directory.GetFiles(Path.Combine(DataFolder, "Data"), "*.noah4HipaaLog"));
            return (string)Scalar(archive, "SELECT GROUP_CONCAT([Details]) FROM [HipaaLog]");
        }

        // An older log as SQL Server Compact kept it (an SQLite file here), of table version 1, 2 or 3.
        static void CreateCEDatabase(int version, int rows)
        {
            // Version 2 adds FormName, ControlName and CurrentAppPage, and version 3 adds
            // MacAddress and SessionId; these are the columns DBSettings checks to tell the
            // versions apart.
            string columns = "[ID] INTEGER PRIMARY KEY, [DateTime] DATETIME, [InteractionId], [UserName], [AccessLevel] INT, [ServerName], [Label], [RecordIds], [SchemaIds], [Cio] INT, [InstallationType], [ProductArea] INT, [Details], [Category] INT, [IpAddress], [Additional]"
                + (version >= 2 ? ", [FormName], [ControlName], [CurrentAppPage]" : "") + (version >= 3 ? ", [MacAddress], [SessionId]" : "");
            // Only these columns are filled, and their order must match the values array below,
            // whose entries are taken from the front.
            string names = "[DateTime], [UserName], [AccessLevel], [Cio], [InstallationType], [ProductArea], [Details], [Category]"
                + (version >= 2 ? ", [CurrentAppPage]" : "") + (version >= 3 ? ", [MacAddress], [SessionId]" : "");
            // Gives 8 names for version 1, 9 for version 2 and 11 for version 3, so version 2 uses
            // values[0..8] and its last value is CurrentAppPage.
            int count = names.Split(',').Length;
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + SQLCEReader.ActivityLogDatabaseFilePath))
            {
                conn.Open();
                new SQLiteCommand("CREATE TABLE [HipaaLog] (" + columns + ")", conn).ExecuteNonQuery();
                for (int i = 1; i <= rows; i++)
                {
                    // Row i is dated 2025-01-i and has a 40-character UserName; AccessLevel 1
                    // reads back as Read, and CurrentAppPage is null for row 1 only.
                    object[] values = { new DateTime(2025, 1, i), new string('u', 40), 1, 2, "Full", 1, "ce " + i, 3, (i == 1) ? null : "page " + i, "mac " + i, "session " + i };
                    SQLiteCommand cmd = new SQLiteCommand("INSERT INTO [HipaaLog] (" + names + ") VALUES (" + string.Join(", ", Enumerable.Range(0, count).Select(k => "@p" + k)) + ")", conn);
                    for (int k = 0; k < count; k++)
                        cmd.Parameters.AddWithValue("@p" + k, values[k]);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        static Tuple<bool, CoreUtil.ServerSettings.SQLCEtoSQLiteEnum> Migrate(List<string> messages)
        {
            // Blocks on the migration's task and keeps each progress message so the tests can look
            // for them.
            return SQLCEToSQLiteActivityLogMigration.Instance.Migrate((db, message, progress, total) => messages.Add(message)).Result;
        }

        [Fact]
        public void InitCreatesTheDatabaseAndKeepsItsRecords()
        {
            ActivityLogSQLite log = LogWith("kept");
            // Both tables must exist after Init.
            Assert.Equal(2L, Scalar(ActivityLogSQLite.ActivityLogDatabaseFilePath, "SELECT COUNT(*) FROM [sqlite_master] WHERE [name] IN ('HipaaLog', 'CreationInfo')"));
            // The database version is stored as the text "2".
            Assert.Equal("2", Scalar(ActivityLogSQLite.ActivityLogDatabaseFilePath, "SELECT [Info] FROM [CreationInfo] WHERE [InfoName] = 'DatabaseVersion'"));

            // A second Init on an existing database must leave it as it is, so the first instance
            // still reads "kept".
            new ActivityLogSQLite().Init();

            Assert.Equal(new[] { "kept" }, ReadAll(log));
        }

        [Fact]
        public void LoggedRecordsComeBackWithEveryFieldInsideTheDateRange()
        {
            ActivityLogSQLite log = LogWith("before");
            HIPAALogRec sent = new HIPAALogRec
            {
                DateTime = Day1.AddDays(1), InteractionId = "ia", UserName = "user", AccessLevel = AccessLevel.Write, ServerName = "server",
                CurrentAppPage = "page", Label = "label", RecordIds = "1,2", SchemaIds = "3", Cio = Cio.Import, InstallationType = "Full",
                ProductArea = ProductArea.Module, Details = "inside", Category = ActivityCategory.Patient, IpAddress = "127.0.0.1",
                MacAddress = "00-11", SessionId = "session", FormName = "form", ControlName = "control", Additional = "additional"
            };
            log.HIPAALogAddRec(sent, null);
            log.HIPAALogAddRec(Rec("after", Day1.AddDays(3)), null);

            object nextRec = null;
            // The range runs from Day1 11:00 to the third day at 10:00, so "before" (Day1 10:00)
            // and "after" (fourth day) fall outside and only "inside" is returned.
            HIPAALogRec read = Assert.Single(log.HIPAALogRetrieveRecs(ref nextRec, Day1.AddHours(1), Day1.AddDays(2), null));
            // These two fields come back with twelve trailing spaces, and the loop below still
            // matches every field with the sent record, so after HIPAALogAddRec that record must
            // hold the same padded values.
            Assert.Equal("additional" + new string(' ', 12), read.Additional);
            Assert.Equal("page" + new string(' ', 12), read.CurrentAppPage);
            foreach (var field in typeof(HIPAALogRec).GetFields())
                Assert.Equal(field.GetValue(sent), field.GetValue(read));

            // Going on from the first reply gives null, not an empty list.
            Assert.Null(log.HIPAALogRetrieveRecs(ref nextRec, Day1.AddHours(1), Day1.AddDays(2), null));

            // Rows from before the version 2 columns, or logged without InstallationType, hold NULL there.
            Scalar(ActivityLogSQLite.ActivityLogDatabaseFilePath, "UPDATE [HipaaLog] SET [InstallationType] = NULL, [MacAddress] = NULL, [SessionId] = NULL, [FormName] = NULL, [ControlName] = NULL");
            nextRec = null;
            read = log.HIPAALogRetrieveRecs(ref nextRec, DateTime.MinValue, DateTime.MaxValue, null)[0];
            // new string[5] is five nulls, so each NULL column must come back as a null string.
            Assert.Equal(new string[5], new[] { read.InstallationType, read.MacAddress, read.SessionId, read.FormName, read.ControlName });
        }

        [Fact]
        public void SizeCountsTheRecords()
        {
            // Size counts records, three here, not bytes.
            Assert.Equal(3, LogWith("a", "b", "c").HIPAALogSize());
            // Each connection leaves the connection list once its caller disposes it.
            Assert.Empty((List<DbFileConnection>)typeof(ActivityLogSQLite).GetField("_connections", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        }

        [Fact]
        public void DeleteRemovesTheRecordsUpToTheDate()
        {
            ActivityLogSQLite log = LogWith("a", "b", "c");

            // The cut-off, the second day at 10:00, includes its own moment, so "a" and "b" are
            // deleted and the count is 2.
            Assert.Equal(2, log.HIPAALogDeleteRecords(Day1.AddDays(1), null));
            Assert.Equal(new[] { "c" }, ReadAll(log));
        }

        [Fact]
        public void ArchiveRemovesTheRecordsUpToTheDate()
        {
            ActivityLogSQLite log = LogWith("a", "b", "c");

            // The return value is 0 here even though "a" and "b" leave the log for the archive
            // file.
            Assert.Equal(0, log.HIPAALogArchiveRecords(Day1.AddDays(1), null));
            Assert.Equal(new[] { "c" }, ReadAll(log));
            Assert.Equal("a,b", ArchivedDetails());
        }

        [Fact]
        public void ALogPastItsMaximumSizeIsArchivedInTheBackground()
        {
            ActivityLogSQLite log = LogWith("a", "b");
            var settings = (System.Configuration.ApplicationSettingsBase)typeof(ActivityLogSQLite).Assembly
                .GetType("Privevex.Noah.ActivityLogSQLite.Properties.Settings").GetProperty("Default").GetValue(null);
            // Reaches the internal settings singleton through reflection; a maximum of 0 MB makes
            // any database too large when the next Init runs. The default of 4090 is put back at
            // once so later tests don't archive.
            settings["MaxDatabaseFileSizeInMB"] = 0;
            new ActivityLogSQLite().Init();
            settings["MaxDatabaseFileSizeInMB"] = 4090;

            string archiveFolder = Path.Combine(DataFolder, "Data");
            // Polls for up to about ten seconds (100 tries of 100 ms) for the background archive
            // file to appear.
            for (int i = 0; i < 100 && !(Directory.Exists(archiveFolder) && Directory.GetFiles(archiveFolder, "*.noah4HipaaLog").Length > 0); i++)
                Thread.Sleep(100);
            Assert.Equal("a,b", ArchivedDetails());
            // The first instance sees the emptied log.
            Assert.Equal(0, log.HIPAALogSize());
        }

        [Fact]
        public void ArchiveFilesAreReadByTheirKind()
        {
            ActivityLogSQLite log = LogWith("a", "b");
            // Unverified, the archived path is empty: archive files are found from the current folder.
            Directory.SetCurrentDirectory(DataFolder);
            // A copy holding "a" and "b" under a relative name, which resolves in the data folder
            // now that it is the current directory.
            File.Copy(ActivityLogSQLite.ActivityLogDatabaseFilePath, "Archive.backup");
            // Deleting up to Day1 removes "a" from the live log, so "a" and "b" read at the next
            // step can only come from the copy.
            log.HIPAALogDeleteRecords(Day1, null);
            // One record in the tab-separated archive text format that the HIPAALog replacement
            // parses: 15 fields, with AccessLevel, Cio, ProductArea and Category given by name.
            File.WriteAllLines("Old.noah4HipaaLog", new[] { "2024-05-06 07:08:09\tia\told user\tRead\tserver\tlabel\t1\t2\tOpen\tFull\tCore\told details\tLogin\t127.0.0.1\tadditional" });
            // Written at the CE reader's path and moved to Old.sdf further down, so each of the
            // three archive kinds is in the folder when it is read.
            CreateCEDatabase(3, 2);

            object nextRec = null;
            Assert.Equal(new[] { "a", "b" }, log.HIPAALogRetrieveArchivedRecords(ref nextRec, DateTime.MinValue, DateTime.MaxValue, "Archive.backup", null).Select(rec => rec.Details));
            nextRec = null;
            HIPAALogRec old = Assert.Single(log.HIPAALogRetrieveArchivedRecords(ref nextRec, DateTime.MinValue, DateTime.MaxValue, "Old.noah4HipaaLog", null));
            Assert.Equal(new object[] { new DateTime(2024, 5, 6, 7, 8, 9), "old user", Cio.Open, "old details", ActivityCategory.Login, "additional" },
                new object[] { old.DateTime, old.UserName, old.Cio, old.Details, old.Category, old.Additional });
            File.Move(SQLCEReader.ActivityLogDatabaseFilePath, "Old.sdf");
            nextRec = null;
            // The stop time is 2025-01-01 at midnight, which takes in row 1, dated exactly then,
            // and leaves out row 2, dated the next day.
            Assert.Equal(new[] { "ce 1" }, log.HIPAALogRetrieveArchivedRecords(ref nextRec, DateTime.MinValue, new DateTime(2025, 1, 1), "Old.sdf", null).Select(rec => rec.Details));
            // Going on from that reply gives null.
            Assert.Null(log.HIPAALogRetrieveArchivedRecords(ref nextRec, DateTime.MinValue, new DateTime(2025, 1, 1), "Old.sdf", null));
        }

        [Fact]
        public void UnverifiedTheArchivedPathIsEmptyAndNoBackupIsMade()
        {
            ActivityLogSQLite log = LogWith("a");
            string backup = Path.Combine(DataFolder, "Backup.dat");

            // With the host's Verified always false, every archive-path query and the backup do
            // nothing.
            Assert.Equal("", log.HIPAALogGetArchivedPath(null));
            Assert.Empty(log.HIPAALogGetArchivedFiles(null));
            // The reply is read as a dictionary whose "TempFileName" entry carries the outcome;
            // here it is empty and no file is written.
            Assert.Equal("", ((IDictionary<string, object>)log.HIPAALogBackupActivityLog(backup, null))["TempFileName"]);
            Assert.False(File.Exists(backup));
        }

        [Fact]
        public void RestoreTakesOnlyALogBackup()
        {
            ActivityLogSQLite log = LogWith("a", "b");
            string backup = Path.Combine(DataFolder, "Backup.dat");
            // Copies the live log with "a" and "b" before deleting "a", so restoring the copy
            // brings both back.
            File.Copy(ActivityLogSQLite.ActivityLogDatabaseFilePath, backup);
            log.HIPAALogDeleteRecords(Day1, null);

            // A successful restore reports "Success" in the same entry the backup uses.
            Assert.Equal("Success", ((IDictionary<string, object>)log.HIPAALogRestoreActivityLog(backup, null))["TempFileName"]);
            Assert.Equal(new[] { "a", "b" }, ReadAll(log));

            string text = Path.Combine(DataFolder, "Text.dat");
            File.WriteAllText(text, "This is no activity log, only a line of text that is long enough.");
            string otherDatabase = Path.Combine(DataFolder, "Other.dat");
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + otherDatabase))
            {
                conn.Open();
                new SQLiteCommand("CREATE TABLE [Other] ([Name])", conn).ExecuteNonQuery();
            }
            // Plain text, an SQLite database without the log's tables and a missing file are each
            // refused with the same message, and the live log stays unchanged each time.
            foreach (string notALog in new[] { text, otherDatabase, Path.Combine(DataFolder, "Missing.dat") })
            {
                Assert.Equal("Invalid Activity Log backup file", ((IDictionary<string, object>)log.HIPAALogRestoreActivityLog(notALog, null))["TempFileName"]);
                Assert.Equal(new[] { "a", "b" }, ReadAll(log));
            }
        }

        [Fact]
        public void CapabilitiesAreRetrieveSizeLogAndArchive()
        {
            // Exactly Retrieve, Size, Log and Archive (1, 2, 4 and 8, together 15) are offered,
            // with no other flags.
            Assert.Equal(HIPAALogCapabilities.Retrieve | HIPAALogCapabilities.Size | HIPAALogCapabilities.Log | HIPAALogCapabilities.Archive,
                new ActivityLogSQLite().HIPAALogGetCapabilties(null));
        }

        [Fact]
        public void UpkeepLeavesTheRecordsReadable()
        {
            ActivityLogSQLite log = LogWith("a", "b");

            // Compact, shrink and verify run on the live database in turn, and it must still read
            // the same afterwards.
            log.CompactDatabase(ActivityLogSQLite.ActivityLogDatabaseFilePath);
            log.ShrinkDatabase(ActivityLogSQLite.ActivityLogDatabaseFilePath);
            log.VerifyDatabase(ActivityLogSQLite.ActivityLogDatabaseFilePath);

            Assert.Equal(new[] { "a", "b" }, ReadAll(log));
        }

        [Fact]
        public void MigrationMovesTheCELogOnce()
        {
            ActivityLogSQLite log = NewLog();
            CreateCEDatabase(3, 2);
            List<string> messages = new List<string>();

            // The first run reports success and the Done state.
            Assert.Equal(Tuple.Create(true, CoreUtil.ServerSettings.SQLCEtoSQLiteEnum.Done), Migrate(messages));
            Assert.Contains("Activity log migration is done.", messages);
            object nextRec = null;
            List<HIPAALogRec> recs = log.HIPAALogRetrieveRecs(ref nextRec, DateTime.MinValue, DateTime.MaxValue, null);
            // MacAddress and SessionId are carried over from the version 3 columns.
            Assert.Equal(new[] { "ce 1/mac 1/session 1", "ce 2/mac 2/session 2" }, recs.Select(rec => rec.Details + "/" + rec.MacAddress + "/" + rec.SessionId));

            // A second run reports Done and adds nothing, so the log still holds two records
            // rather than four.
            Assert.Equal(CoreUtil.ServerSettings.SQLCEtoSQLiteEnum.Done, Migrate(messages).Item2);
            Assert.Equal(2, log.HIPAALogSize());

            // NewLog wipes the folder again, and a version 2 database then migrates as well.
            log = NewLog();
            CreateCEDatabase(2, 2);
            Migrate(messages);
            nextRec = null;
            recs = log.HIPAALogRetrieveRecs(ref nextRec, DateTime.MinValue, DateTime.MaxValue, null);
            // Concatenating a null string adds nothing in C#, so "null" here is stored text: row
            // 1, which had no CurrentAppPage, comes over with "null" in CurrentAppPage and
            // Additional, while row 2 keeps "page 2" and gets twelve spaces in Additional.
            Assert.Equal(new[] { "ce 1/null/null", "ce 2/page 2/" + new string(' ', 12) }, recs.Select(rec => rec.Details + "/" + rec.CurrentAppPage + "/" + rec.Additional));

            NewLog();
            // With a fresh folder and no CE database, the migration still reports success and
            // Done.
            Assert.Equal(Tuple.Create(true, CoreUtil.ServerSettings.SQLCEtoSQLiteEnum.Done), Migrate(messages));
        }

        [Fact]
        public void RenameKeepsTheCELogAsBackupAndDeleteRemovesTheLog()
        {
            NewLog();
            // Plain text files are enough here, since only renaming and deleting are tested.
            File.WriteAllText(Path.Combine(DataFolder, "Database.sdf"), "new");
            File.WriteAllText(Path.Combine(DataFolder, "DatabaseBackUp.sdf"), "old");

            // Renaming replaces the older backup with the current CE file, so "new" ends up in
            // DatabaseBackUp.sdf and Database.sdf is gone.
            SQLCEToSQLiteActivityLogMigration.Instance.RenameSQLCEDatabase();
            SQLCEToSQLiteActivityLogMigration.DeleleSQLiteDatabase();

            Assert.False(File.Exists(Path.Combine(DataFolder, "Database.sdf")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(DataFolder, "DatabaseBackUp.sdf")));
            Assert.False(File.Exists(ActivityLogSQLite.ActivityLogDatabaseFilePath));
        }

        [Fact]
        public void CEReaderCountsAndReadsTheCELog()
        {
            NewLog();
            CreateCEDatabase(3, 0);
            SQLCEReader reader = new SQLCEReader();
            reader.Initialize();
            // A table with no rows gives a maximum ID of 0.
            Assert.Equal(0, reader.GetMaxID("HipaaLog", "ID"));
            // The reader is uninitialized before its file is deleted and built again with three
            // rows.
            reader.Uninitialize();
            File.Delete(SQLCEReader.ActivityLogDatabaseFilePath);
            CreateCEDatabase(3, 3);

            reader.Initialize();
            Assert.Equal(3, reader.GetNoOfRecs("HipaaLog"));
            Assert.Equal(3, reader.GetMaxID("HipaaLog", "ID"));
            // With these arguments only the row with ID 2 is read.
            reader.GetActivityRecs(3, out List<MigrationRec> recs, 2, 2);
            reader.Uninitialize();

            MigrationRec rec = Assert.Single(recs);
            // ID is an int because the provider replacement turns SQLite's long values into Int32,
            // and the stored 1 maps to AccessLevel.Read.
            Assert.Equal(new object[] { 2, new DateTime(2025, 1, 2), "ce 2", AccessLevel.Read, "page 2", "mac 2" },
                new object[] { rec.ID, rec.LogDateTime, rec.Rec.Details, rec.Rec.AccessLevel, rec.Rec.CurrentAppPage, rec.Rec.MacAddress });
        }

        [Fact]
        public void LongFieldsAreCutAndNullStringsStoredAsNull()
        {
            ActivityLogSQLite log = NewLog();
            // A 40-character UserName and a 35-character CurrentAppPage test how fields are stored
            // when cut or padded.
            log.HIPAALogAddRec(new HIPAALogRec { DateTime = Day1, UserName = new string('u', 40), CurrentAppPage = new string('p', 35), InstallationType = "Full" }, null);
            // The CE database is made after the log already holds a record, so the migration adds
            // to it.
            CreateCEDatabase(3, 1);
            Migrate(new List<string>());

            object nextRec = null;
            List<HIPAALogRec> recs = log.HIPAALogRetrieveRecs(ref nextRec, DateTime.MinValue, DateTime.MaxValue, null);
            // The record logged directly comes first, and its 35-character CurrentAppPage comes
            // back padded with five spaces.
            Assert.Equal(new string('p', 35) + "     ", recs[0].CurrentAppPage);
            foreach (HIPAALogRec rec in recs)
                Assert.Equal(new[] { new string('u', 32), "null", "null" }, new[] { rec.UserName, rec.Label, rec.Additional });
        }
    }
}
