/*
 * Stores activity log records in a SQLite file under the common application data folder, returns
 * them by inclusive date range, and moves older rows into archive files. Queries go through
 * OpenConnection's static pool guarded by _fileAccessLock. Schema creation, the version-2 upgrade
 * and backup validation are the exceptions; they open their own connections. Init must run first:
 * it creates or upgrades the schema, loads limits from settings and checks the file size. When the
 * live file outgrows maxFileSize, a background archive starts on a fresh instance. Archiving
 * copies rows into a temp SQLite file, deletes them from the live table, then renames the temp
 * file.
 */
using Privevex.Noah.ActivityLogSQLite.Properties;
using NoahDataInterfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Privevex.Noah.ActivityLogSQLite
{
    /// <summary>
    /// Each instance holds its own size limit and archive file names. The connection pool, the
    /// locks, the size counter and the archive-running flag are static and shared by all instances.
    /// </summary>
    public class ActivityLogSQLite : INoah4HIPAALog, IDisposable
    {
        #region Data members

        /// <summary>
        /// Connection pool shared by every instance. The list itself is changed only under
        /// _fileAccessLock.
        /// </summary>
        static List<DbFileConnection> _connections = new List<DbFileConnection>();
        /// <summary>
        /// Row count used as the LIMIT for each follow-up page in RetriveRecords. Init replaces it
        /// with the SQLiteBufferPageKb setting.
        /// </summary>
        static int _maxBufferSize = 512;
        /// <summary>
        /// Size limit in megabytes. Init loads it from settings and turns it into maxFileSize
        /// bytes.
        /// </summary>
        static int _maxDatabaseSize = 4090;
        /// <summary>
        /// Live database file: Database.dat in the Global.HIMSNoah folder under the common
        /// application data directory.
        /// </summary>
        public static readonly string ActivityLogDatabaseFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Global.HIMSNoah, "Database.dat");

        public static readonly string LogTempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Global.HIMSNoah, "HimsNoahActivityLog.temp");
        static string _hipaaLogFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Global.HIMSNoah, "HIPAA.log");

        /// <summary>
        /// Folder for archive files. HIPAALogGetArchivedPath hands it out, and ChangeToNewDb,
        /// GetNextFileName and GetTempFileName build the same path again.
        /// </summary>
        static string _defaulArchivedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Global.HIMSNoah, "Data");
        static int _lcid = 0x409;

        /// <summary>
        /// Guards _connections across OpenConnection, the Disposed handler and
        /// CloseConnectionForDispose.
        /// </summary>
        static object _fileAccessLock = new object();
        /// <summary>
        /// Held as a read lock for the whole of ArchiveRecords.
        /// </summary>
        static ReaderWriterLockSlim ArchiveRecordsLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Taken as a read lock by HIPAALogRetrieveRecs around a live-database read.
        /// </summary>
        static ReaderWriterLockSlim RetrieveRecordsLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Set while any instance runs ArchiveRecords. It is volatile so size checks on other
        /// threads see it and don't start a second background archive.
        /// </summary>
        static volatile bool ArchiveRecordsRunning;

        static string _connectionString = "";

        /// <summary>
        /// Last measured live file size in bytes, shared by all instances and written with
        /// Interlocked in the size check.
        /// </summary>
        static long _lastFileSize = 0;
        /// <summary>
        /// Number of inserts between size checks, from the FileSizeCheckFrequency setting. It is 0
        /// until Init runs.
        /// </summary>
        int lastFileSizeCheckCounterMax = 0;
        /// <summary>
        /// Countdown shared by all instances that HIPAALogAddRec decrements. Starting at 0 makes
        /// the very first insert check the size.
        /// </summary>
        static int _lastFileSizeCheckCounter = 0;
        /// <summary>
        /// Size limit in bytes. It stays 0 until Init runs, and until then any non-empty live file
        /// counts as too large.
        /// </summary>
        long maxFileSize = 0;
        /// <summary>
        /// True on this instance while its ArchiveRecords runs. Its own size checks then neither
        /// start a nested archive nor pick new file names.
        /// </summary>
        private bool _deleteCalledByArchive = false;
        /// <summary>
        /// Temp SQLite file that receives copied rows during an archive run. It stays empty until
        /// ChangeToNewDb fills it.
        /// </summary>
        private string _tempPathFileName;
        /// <summary>
        /// Final archive name the temp file is moved to. CopyRecordsToArchive clears it when a run
        /// copies no rows.
        /// </summary>
        private string _destPathFileName;
        private int _nvmaj;
        private int _nvmin;
        private int _nvb;
        private int _nvp;
        private string _patchVersion;


        #endregion

        #region Object creation/initialization/RegistryOffset creation...

        /// <summary>
        /// Only makes sure the live database's folder exists; the file and its schema come from
        /// Init.
        /// </summary>
        public ActivityLogSQLite()
        {
            if (!Directory.Exists(Path.GetDirectoryName(ActivityLogDatabaseFilePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ActivityLogDatabaseFilePath));
            }
        }

        // Put this here to help Crystal Reports find us...
        void SetSQLiteData()
        {
            SQLiteConnection sqlc;
        }

        /// <summary>
        /// Must run before the other members. DatabaseUpdaterCheck creates the file when missing,
        /// so the size check at the end can read its length.
        /// </summary>
        public void Init()
        {
            DatabaseUpdaterCheck(ActivityLogDatabaseFilePath);
            lastFileSizeCheckCounterMax = Settings.Default.FileSizeCheckFrequency;
            _maxBufferSize = Settings.Default.SQLiteBufferPageKb;
            _maxDatabaseSize = Settings.Default.MaxDatabaseFileSizeInMB;
            // The long cast comes first so the product cannot overflow int. For example, 4090 MB
            // gives 4090 × 1,048,576 = 4,288,675,840 bytes, above int's 2,147,483,647.
            this.maxFileSize = (long)_maxDatabaseSize * 1024 * 1024;
            CheckFileSizeAndMoveIfNeeded();
        }

        #endregion

        #region ActivityLog functions (log/retrieve/etc.)

        /// <summary>
        /// Inserts one record through a pooled connection. Every string is cut to its column limit,
        /// null strings are stored as the text "null", enum fields are stored as their names, and
        /// InstallationType goes in unchanged. callContext is not used.
        /// </summary>
        public void HIPAALogAddRec(NoahDataObjects.HIPAALogRec hlr, object callContext)
        {
            // Twelve spaces are appended to non-null Additional and CurrentAppPage before
            // truncation, so a long value can lose some of them. For example, a 35-character
            // CurrentAppPage becomes 47 characters and is cut back to 40.
            if (hlr.Additional != null)
            {
                hlr.Additional = hlr.Additional + "            ";
            }
            if (hlr.CurrentAppPage != null)
            {
                hlr.CurrentAppPage = hlr.CurrentAppPage + "            ";
            }
            using (SQLiteConnection conn = OpenConnection(ActivityLogDatabaseFilePath))
            {
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO [HipaaLog] ([DateTime], [InteractionId], [UserName], [AccessLevel], [ServerName], [CurrentAppPage], [Label], [RecordIds], [SchemaIds], [Cio], [InstallationType], [ProductArea], [Details], [Category], [IpAddress], [MacAddress], [SessionId], [FormName], [ControlName], [Additional]) VALUES(@DateTime, @InteractionId, @UserName, @AccessLevel, @ServerName, @CurrentAppPage, @Label, @RecordIds, @SchemaIds, @Cio, @InstallationType, @ProductArea, @Details, @Category, @IpAddress, @MacAddress, @SessionId, @FormName, @ControlName, @Additional)";
                    // The invariant yyyy-MM-dd HH:mm:ss text sorts in time order, which lets the
                    // range queries compare [DateTime] as text.
                    cmd.Parameters.Add(new SQLiteParameter("@DateTime", hlr.DateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
                    cmd.Parameters.Add(new SQLiteParameter("@InteractionId", CheckFieldlengthWithTruncate((hlr.InteractionId == null) ? "null" : hlr.InteractionId, 60, "InteractionId")));
                    cmd.Parameters.Add(new SQLiteParameter("@UserName", CheckFieldlengthWithTruncate((hlr.UserName == null) ? "null" : hlr.UserName, 32, "UserName")));
                    cmd.Parameters.Add(new SQLiteParameter("@AccessLevel", CheckFieldlengthWithTruncate((hlr.AccessLevel.ToString() == null) ? "null" : hlr.AccessLevel.ToString(), 32, "AccessLevel")));
                    cmd.Parameters.Add(new SQLiteParameter("@ServerName", CheckFieldlengthWithTruncate((hlr.ServerName == null) ? "null" : hlr.ServerName, 256, "ServerName")));
                    cmd.Parameters.Add(new SQLiteParameter("@CurrentAppPage", CheckFieldlengthWithTruncate((hlr.CurrentAppPage == null) ? "null" : hlr.CurrentAppPage, 40, "CurrentAppPage")));
                    cmd.Parameters.Add(new SQLiteParameter("@Label", CheckFieldlengthWithTruncate((hlr.Label == null) ? "null" : hlr.Label, 128, "Label")));
                    cmd.Parameters.Add(new SQLiteParameter("@RecordIds", CheckFieldlengthWithTruncate((hlr.RecordIds == null) ? "null" : hlr.RecordIds, 1024, "RecordIds")));
                    cmd.Parameters.Add(new SQLiteParameter("@SchemaIds", CheckFieldlengthWithTruncate((hlr.SchemaIds == null) ? "null" : hlr.SchemaIds, 1024, "SchemaIds")));
                    cmd.Parameters.Add(new SQLiteParameter("@Cio", CheckFieldlengthWithTruncate((hlr.Cio.ToString() == null) ? "null" : hlr.Cio.ToString(), 32, "Cio")));
                    cmd.Parameters.Add(new SQLiteParameter("@InstallationType", hlr.InstallationType));
                    cmd.Parameters.Add(new SQLiteParameter("@ProductArea", CheckFieldlengthWithTruncate((hlr.ProductArea.ToString() == null) ? "null" : hlr.ProductArea.ToString(), 32, "ProductArea")));
                    cmd.Parameters.Add(new SQLiteParameter("@Details", CheckFieldlengthWithTruncate((hlr.Details == null) ? "null" : hlr.Details, 1024, "Details")));
                    cmd.Parameters.Add(new SQLiteParameter("@Category", CheckFieldlengthWithTruncate((hlr.Category.ToString() == null) ? "null" : hlr.Category.ToString(), 32, "Category")));
                    cmd.Parameters.Add(new SQLiteParameter("@IpAddress", CheckFieldlengthWithTruncate((hlr.IpAddress == null) ? "null" : hlr.IpAddress, 64, "IpAddress")));
                    cmd.Parameters.Add(new SQLiteParameter("@MacAddress", CheckFieldlengthWithTruncate((hlr.MacAddress == null) ? "null" : hlr.MacAddress, 20, "MacAddress")));
                    cmd.Parameters.Add(new SQLiteParameter("@SessionId", CheckFieldlengthWithTruncate((hlr.SessionId == null) ? "null" : hlr.SessionId, 64, "SessionId")));
                    cmd.Parameters.Add(new SQLiteParameter("@FormName", CheckFieldlengthWithTruncate((hlr.FormName == null) ? "null" : hlr.FormName, 160, "FormName")));
                    cmd.Parameters.Add(new SQLiteParameter("@ControlName", CheckFieldlengthWithTruncate((hlr.ControlName == null) ? "null" : hlr.ControlName, 80, "ControlName")));
                    cmd.Parameters.Add(new SQLiteParameter("@Additional", CheckFieldlengthWithTruncate((hlr.Additional == null) ? "null" : hlr.Additional, 4096, "Additional")));
                    cmd.ExecuteNonQuery();
                    conn.Close();
                }
            }
            // The counter is decremented before the test, so with a frequency of 100 the size is
            // checked on one insert in every 100. The reset uses this instance's maximum, while
            // the counter is shared.
            if ((--_lastFileSizeCheckCounter) <= 0)
            {
                CheckFileSizeAndMoveIfNeeded();
                _lastFileSizeCheckCounter = lastFileSizeCheckCounterMax;
            }

        }

        /// <summary>
        /// Reads the live database under RetrieveRecordsLock's read lock. RetriveRecords explains
        /// the paging protocol through objNextRec.
        /// </summary>
        public List<NoahDataObjects.HIPAALogRec> HIPAALogRetrieveRecs(ref object objNextRec, DateTime startDt, DateTime stopDt, object callContext)
        {
            try
            {
                RetrieveRecordsLock.EnterReadLock();
                return RetriveRecords(ref objNextRec, startDt, stopDt, "");
            }
            finally
            {
                RetrieveRecordsLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Reads records in the inclusive date range from the live database or from a named file in
        /// the archive folder, choosing the reader by file extension. Only the file-name part of
        /// archiveFile is kept, so any directories in it are dropped.
        /// </summary>
        public List<NoahDataObjects.HIPAALogRec> HIPAALogRetrieveArchivedRecords(ref object objNextRec, DateTime startDt, DateTime stopDt, string archiveFile, object callContext)
        {
            archiveFile = Path.GetFileName(archiveFile);
            string tempFileName = GetFileName(ActivityLogDatabaseFilePath);
            // GetFileName returns the live database's "filename=" info row, prefix included, or an
            // empty string. The live database is read when archiveFile matches that text, ignoring
            // case; with no such row, an empty archiveFile matches.
            if (string.Compare(tempFileName, archiveFile, true) == 0)
            {
                return RetriveRecords(ref objNextRec, startDt, stopDt, "");
            }
            List<NoahDataObjects.HIPAALogRec> retList = null;
            string fullFileName = Path.Combine(HIPAALogGetArchivedPath(callContext), archiveFile);
            List<MigrationRec> migrationRecs;

            if (string.Compare(Path.GetExtension(fullFileName), ".noah4HipaaLog", true) == 0)
            {
                HIPAALog.HIPAALog migrationlog = new HIPAALog.HIPAALog();
                List<HIPAALog.HIPAALog.HIPAALogRec> oldRecs = migrationlog.HIPAALogRetrieveArchivedRecords(ref objNextRec, startDt, stopDt, fullFileName);
                retList = CEAndHipaaLogAdapter.ConvertList(oldRecs);
            }
            else if (string.Compare(Path.GetExtension(fullFileName), ".sdf", true) == 0)
            {
                // SQL CE files are read in one batch. A second call with the cursor set returns
                // null, and the cursor created below has RecNo equal to TotalRecords.
                if (objNextRec != null)
                    return null;
                SQLCEReader reader = new SQLCEReader();
                reader.Initialize(fullFileName);
                // With version 0, SQLCEReader uses its older query and reads only columns 0 to 15.
                // The date filter is applied in memory after every row has been loaded.
                reader.GetActivityRecs(0, out migrationRecs, 0, Int32.MaxValue);
                retList = CEAndHipaaLogAdapter.ConvertList(migrationRecs.FindAll(rec => startDt <= rec.LogDateTime && rec.LogDateTime <= stopDt));
                reader.Uninitialize();
                objNextRec = new ActivityLogNextRec(retList.Count, retList.Count);
            }
            else if (string.Compare(Path.GetExtension(fullFileName), ".dat", true) == 0)
            {
                if (objNextRec != null)
                    return null;
                SQLCEReader reader = new SQLCEReader();
                reader.Initialize(fullFileName);
                // Version 2 selects the latest query, which also fills FormName, ControlName and
                // CurrentAppPage.
                reader.GetActivityRecs(2, out migrationRecs, 0, Int32.MaxValue);
                retList = CEAndHipaaLogAdapter.ConvertList(migrationRecs.FindAll(rec => startDt <= rec.LogDateTime && rec.LogDateTime <= stopDt));
                reader.Uninitialize();
                objNextRec = new ActivityLogNextRec(retList.Count, retList.Count);
            }
            else
            {
                // Any other extension is opened as a SQLite archive through RetriveRecords.
                retList = RetriveRecords(ref objNextRec, startDt, stopDt, archiveFile);
            }
            return retList;
        }

        /// <summary>
        /// Pages matching rows out of the live database (empty fileName) or an archive. A null
        /// objNextRec starts a query: rows are counted, the cursor becomes (0, count), and all
        /// counted rows are read in one go, leaving RecNo equal to the count. A set cursor resumes
        /// at RecNo with LIMIT RecNo, _maxBufferSize, and returns null once RecNo reaches
        /// TotalRecords. For example, 1200 matches give 1200 rows on the first call and null on the
        /// next.
        /// </summary>
        private List<NoahDataObjects.HIPAALogRec> RetriveRecords(ref object objNextRec, DateTime startDt, DateTime stopDt, string fileName)
        {
            // The size check runs before the read and may start a background archive first.
            CheckFileSizeAndMoveIfNeeded();
            List<NoahDataObjects.HIPAALogRec> retList = null;
            string dBToAccess = ActivityLogDatabaseFilePath;
            if (!string.IsNullOrEmpty(fileName))
            {
                // Archives are looked up by bare file name in the archive folder.
                dBToAccess = Path.Combine(HIPAALogGetArchivedPath(""), Path.GetFileName(fileName));
            }
            using (SQLiteConnection conn = OpenConnection(dBToAccess))
            {
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    retList = new List<NoahDataObjects.HIPAALogRec>();
                    if (objNextRec != null)
                    {
                        ActivityLogNextRec nextRec = (ActivityLogNextRec)objNextRec;
                        if (nextRec.RecNo >= nextRec.TotalRecords)
                        {
                            conn.Close();
                            return null;
                        }
                        cmd.CommandText = "SELECT * FROM [HipaaLog] WHERE @StartTime <= [DateTime] AND [DateTime] <= @StopTime LIMIT @AOffset,@ALimit";
                        cmd.Parameters.Add(new SQLiteParameter("@StartTime", startDt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
                        cmd.Parameters.Add(new SQLiteParameter("@StopTime", stopDt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
                        cmd.Parameters.Add(new SQLiteParameter("@AOffset", nextRec.RecNo));
                        cmd.Parameters.Add(new SQLiteParameter("@ALimit", _maxBufferSize));
                    }
                    else
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM [HipaaLog] WHERE @StartTime <= [DateTime] AND [DateTime] <= @StopTime";
                        cmd.Parameters.Add(new SQLiteParameter("@StartTime", startDt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
                        cmd.Parameters.Add(new SQLiteParameter("@StopTime", stopDt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
                        objNextRec = (new ActivityLogNextRec(0, (int)(long)cmd.ExecuteScalar()));
                        // A count of zero returns null straight away, not an empty list.
                        if (((ActivityLogNextRec)objNextRec).TotalRecords <= 0)
                        {
                            conn.Close();
                            return null;
                        }
                        cmd.CommandText = "SELECT * FROM [HipaaLog] WHERE @StartTime <= [DateTime] AND [DateTime] <= @StopTime";
                    }
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        // RecNo is tested before Read, so rows inserted after the count was taken
                        // are not returned in this pass.
                        while (((ActivityLogNextRec)objNextRec).RecNo < ((ActivityLogNextRec)objNextRec).TotalRecords
                               && reader.Read()
                                     )
                        {
                            // Columns are read by position, in the order CreateDatabaseTables
                            // declares them. Enum text that fails to parse leaves that field at
                            // its default value.
                            int recIndex = -1;
                            NoahDataObjects.HIPAALogRec tHlr = new NoahDataObjects.HIPAALogRec();

                            tHlr.DateTime = reader.GetDateTime(++recIndex);
                            tHlr.InteractionId = reader.GetString(++recIndex);
                            tHlr.UserName = reader.GetString(++recIndex);
                            Enum.TryParse(reader.GetString(++recIndex), out tHlr.AccessLevel);
                            tHlr.ServerName = reader.GetString(++recIndex);
                            tHlr.CurrentAppPage = reader.GetString(++recIndex);
                            tHlr.Label = reader.GetString(++recIndex);
                            tHlr.RecordIds = reader.GetString(++recIndex);
                            tHlr.SchemaIds = reader.GetString(++recIndex);
                            Enum.TryParse(reader.GetString(++recIndex), out tHlr.Cio);
                            tHlr.InstallationType = reader[++recIndex] as string;
                            Enum.TryParse(reader.GetString(++recIndex), out tHlr.ProductArea);
                            tHlr.Details = reader.GetString(++recIndex);
                            Enum.TryParse(reader.GetString(++recIndex), out tHlr.Category);
                            tHlr.IpAddress = reader.GetString(++recIndex);
                            tHlr.MacAddress = reader[++recIndex] as string;
                            tHlr.SessionId = reader[++recIndex] as string;
                            tHlr.FormName = reader[++recIndex] as string;
                            tHlr.ControlName = reader[++recIndex] as string;
                            tHlr.Additional = reader.GetString(++recIndex);
                            retList.Add(tHlr);
                            (((ActivityLogNextRec)objNextRec).RecNo)++;
                        }
                        if (reader != null)
                        {
                            reader.Close();
                        }
                        conn.Close();
                    }
                }
            }
            return retList;
        }

        /// <summary>
        /// Counts every row of the live table after a size check. ArchiveRecords compares these
        /// counts before and after each delete pass.
        /// </summary>
        public long HIPAALogSize()
        {
            CheckFileSizeAndMoveIfNeeded();
            long retCount;
            using (SQLiteConnection conn = OpenConnection(ActivityLogDatabaseFilePath))
            {
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM [HipaaLog]";
                    retCount = (long)cmd.ExecuteScalar();
                    conn.Close();
                }
            }
            return retCount;
        }

        /// <summary>
        /// Returns the archive folder only when Program.Verified is true, and an empty string
        /// otherwise. With an empty result, Path.Combine leaves a bare file name, and
        /// HIPAALogGetArchivedFiles returns no files.
        /// </summary>
        public string HIPAALogGetArchivedPath(object callContext)
        {

            if (Program.Verified)
            {
                return _defaulArchivedPath;
            }
            return "";

        }

        public bool HIPAALogSaveArchivedPath(string path, object callContext)
        {
            return true;
        }

        /// <summary>
        /// Returns full paths of every file directly in the archive folder, whatever its extension.
        /// The array is empty when the folder is missing or the path is empty.
        /// </summary>
        public string[] HIPAALogGetArchivedFiles(object callContext)
        {
            string path = HIPAALogGetArchivedPath(callContext);
            string[] files = Directory.Exists(path) ? Directory.GetFiles(path) : new string[0];
            return files;
        }

        /// <summary>
        /// Loads at most 1000 of the oldest rows dated at or before stopDate into a DataSet,
        /// ordered by date.
        /// </summary>
        private DataSet GetNextRecordsToArchive(DateTime stopDate)
        {
            DataSet ds;
            string strLogDate = stopDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            using (SQLiteConnection conn = OpenConnection(ActivityLogDatabaseFilePath))
            {
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM [HipaaLog] WHERE @StopTime >= [DateTime] ORDER BY [DateTime] Limit 1000";
                    cmd.Parameters.Add(new SQLiteParameter("@StopTime", strLogDate));
                    SQLiteDataAdapter da = new SQLiteDataAdapter(cmd);
                    ds = new DataSet();
                    da.Fill(ds);
                }
            }
            return ds;
        }

        /// <summary>
        /// Deletes a single row by SQLite's built-in ROWID.
        /// </summary>
        private void DeleteArchievedRecord(int ID)
        {
            using (SQLiteConnection conn = OpenConnection(ActivityLogDatabaseFilePath))
            {
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM [HipaaLog] WHERE [ROWID] = @Id";
                    cmd.Parameters.Add(new SQLiteParameter("@Id", ID));
                    cmd.ExecuteNonQuery();
                }
            }

        }

        /// <summary>
        /// Clearing both names first makes ArchiveRecords pick fresh ones, unless the size check
        /// here already set them. priorToDate passes through ToLocalTime, so a UTC or unspecified
        /// value is shifted before it is compared with stored times.
        /// </summary>
        public int HIPAALogArchiveRecords(DateTime priorToDate, object callContext)
        {
            _tempPathFileName = "";
            _destPathFileName = "";
            CheckFileSizeAndMoveIfNeeded();
            // A negative result means the run failed: the partly written temp file is removed and
            // -1 is returned.
            if (ArchiveRecords(priorToDate.ToLocalTime()) < 0)
            {
                if (File.Exists(_tempPathFileName))
                {
                    File.Delete(_tempPathFileName);
                }
                return -1;
            }
            // An empty destination means no rows were copied, so nothing is moved and 0 is
            // returned. Otherwise the temp file must exist to be renamed. The deleted-row count
            // itself is not returned.
            if (_destPathFileName.Length > 0)
            {
                if (File.Exists(_tempPathFileName))
                {
                    File.Move(_tempPathFileName, _destPathFileName);
                }
                else
                {
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Runs ArchiveRecords on a new thread and renames the temp file when that succeeds. The
        /// caller does not wait, and the thread reads this instance's file-name fields after the
        /// run.
        /// </summary>
        private void ArchiveRecordsThread(DateTime priorToDate)
        {
            Thread archiveThread = new Thread(() =>
            {
                if (ArchiveRecords(priorToDate) >= 0 && File.Exists(_tempPathFileName))
                    MoveTempToArchive(_tempPathFileName, _destPathFileName);
            });
            archiveThread.Start();
        }

        /// <summary>
        /// Copies rows up to priorToDate into the temp archive file, then deletes them from the
        /// live table. Returns the net number of rows removed, or -1 on any exception. Setting
        /// _deleteCalledByArchive first stops the size checks inside HIPAALogSize and
        /// CheckFileSizeAndMoveIfNeeded from archiving again or renaming files during the run.
        /// </summary>
        public int ArchiveRecords(DateTime priorToDate)
        {
            _deleteCalledByArchive = true;
            Boolean finished = false;
            int after = (int)HIPAALogSize();
            int before;
            int nbr;
            int deleted = 0;
            CheckFileSizeAndMoveIfNeeded();
            ArchiveRecordsLock.EnterReadLock();
            ArchiveRecordsRunning = true;
            try
            {
                // With no temp name yet, ChangeToNewDb picks unique temp and archive names.
                if (string.IsNullOrEmpty(_tempPathFileName))
                    ChangeToNewDb();
                CopyRecordsToArchive(priorToDate);
                // The count is the drop in total rows per pass, so inserts made meanwhile reduce
                // it. Example: with 5000 rows of which 1200 are old, the first pass deletes 1200,
                // the count falls to 3800 and deleted is 1200; the second pass deletes 0 and the
                // loop stops. Three inserts during the first pass would give 1197. The loop also
                // stops when the count doesn't change.
                while (!finished)
                {
                    before = after;
                    nbr = HIPAALogDeleteRecords(priorToDate, "");
                    after = (int)HIPAALogSize();
                    deleted += before - after;
                    if (nbr == 0) break;
                    if (after == before) finished = true;
                }
                // Logs the deletion event once the loop ends. An exception here also turns the
                // result into -1.
                AddDeletedDataRecord(priorToDate);
            }
            catch
            {
                deleted = -1;
            }
            finally
            {
                // The flags and the lock are released on every path, including the -1 path.
                ArchiveRecordsRunning = false;
                _deleteCalledByArchive = false;
                ArchiveRecordsLock.ExitReadLock();
            }
            return deleted;
        }

        // Copies the records up to the date into the archive's temp file before they are deleted;
        // with none to copy, no archive file is kept.
        private void CopyRecordsToArchive(DateTime priorToDate)
        {
            // Naming the columns on both sides matches them by name, so the copy holds even when
            // the two tables list their columns in different orders.
            const string columns = "[DateTime], [InteractionId], [UserName], [AccessLevel], [ServerName], [CurrentAppPage], [Label], [RecordIds], [SchemaIds], [Cio], [InstallationType], [ProductArea], [Details], [Category], [IpAddress], [MacAddress], [SessionId], [FormName], [ControlName], [Additional]";
            int copied;
            CreatePathIfNotExist(_tempPathFileName);
            // The temp file gets the same schema first; IF NOT EXISTS lets an existing file keep
            // its tables.
            CreateDatabaseTables(_tempPathFileName);
            using (SQLiteConnection conn = OpenConnection(_tempPathFileName))
            {
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    // The live database is attached to the temp file's connection so that one
                    // INSERT…SELECT can copy across files. The attachment ends when the connection
                    // is disposed at the end of the using block.
                    cmd.CommandText = "ATTACH DATABASE @FileName AS [Log]";
                    cmd.Parameters.Add(new SQLiteParameter("@FileName", ActivityLogDatabaseFilePath));
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "INSERT INTO [HipaaLog] (" + columns + ") SELECT " + columns + " FROM [Log].[HipaaLog] WHERE [DateTime] <= @DateTime";
                    // The bound is inclusive: rows stamped exactly at priorToDate are copied,
                    // matching the <= in HIPAALogDeleteRecords.
                    cmd.Parameters.Add(new SQLiteParameter("@DateTime", priorToDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
                    copied = cmd.ExecuteNonQuery();
                }
            }
            // When nothing was copied, the temp file is deleted and the destination cleared, which
            // tells HIPAALogArchiveRecords not to move anything.
            if (copied == 0)
            {
                File.Delete(_tempPathFileName);
                _destPathFileName = "";
            }
        }

        /// <summary>
        /// Deletes every live row at or before priorToDate and returns the number removed. Called
        /// directly, outside ArchiveRecords, it removes rows without copying them anywhere.
        /// </summary>
        public int HIPAALogDeleteRecords(DateTime priorToDate, object callContext)
        {
            int retCount;
            using (SQLiteConnection conn = OpenConnection(ActivityLogDatabaseFilePath))
            {
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM [HipaaLog] WHERE [DATETIME] <= @DateTime";
                    cmd.Parameters.Add(new SQLiteParameter("@DateTime", priorToDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
                    retCount = cmd.ExecuteNonQuery();
                    conn.Close();
                }
            }

            return retCount;
        }

        /// <summary>
        /// Both wrappers return an ExpandoObject whose TempFileName entry carries the result;
        /// CreateBackUp and RestoreActivityLog fill it.
        /// </summary>
        public object HIPAALogBackupActivityLog(string backupPath, object callContext)
        {
            return CreateBackUp(backupPath);
        }

        public object HIPAALogRestoreActivityLog(string backupPath, object callContext)
        {
            return RestoreActivityLog(backupPath);
        }

        public NoahDataInterfaces.HIPAALogCapabilities HIPAALogGetCapabilties(object callContext)
        {
            return HIPAALogCapabilities.Retrieve | HIPAALogCapabilities.Size | HIPAALogCapabilities.Log | HIPAALogCapabilities.Archive;
        }

        #endregion

        #region DataSource tools

        /// <summary>
        /// Closes and drops idle pool entries; entries marked InUse stay in the list.
        /// </summary>
        public void Dispose()
        {
            CloseConnectionForDispose();
        }
        #endregion

        #region Connection management functions

        /// <summary>
        /// Under _fileAccessLock, finds a reusable entry or rebuilds the pool with a fresh blank
        /// one. It points that entry at fileName, opens it and marks it InUse. Nothing in this
        /// class sets InUse back to false, so callers must dispose the returned connection: only
        /// the Disposed handler takes the entry out of the shared list.
        /// </summary>
        private SQLiteConnection OpenConnection(string fileName)
        {
            lock (_fileAccessLock)
            {
                int i = GetConnectionNumber(fileName);
                if (i < 0)
                {
                    // InitilizeConnectionList drops every idle entry and appends a blank one. The
                    // second lookup then finds it, because a blank name matches any file.
                    InitilizeConnectionList();
                    i = GetConnectionNumber(fileName);
                    _connections[i].FullFileName = fileName;
                    _connections[i].Connection.ConnectionString = BuildConnectionString(fileName);
                    // Callers dispose the connection when done with it: it then leaves the list.
                    DbFileConnection fc = _connections[i];
                    fc.Connection.Disposed += (sender, e) => { lock (_fileAccessLock) _connections.Remove(fc); };
                }
                // A reused entry may already be open, so only a closed one is opened.
                if (_connections[i].Connection.State == ConnectionState.Closed)
                    _connections[i].Connection.Open();
                _connections[i].InUse = true;
                return _connections[i].Connection;
            }
        }

        /// <summary>
        /// Scans in list order and returns the first blank entry, or the first idle entry already
        /// set to fileName. Returns -1 when neither exists. The comparison is exact, so one file
        /// written as two different path strings gets separate entries.
        /// </summary>
        private int GetConnectionNumber(string fileName)
        {
            for (int i = 0; i < _connections.Count; i++)
            {
                if (_connections[i].FullFileName == "")
                    return i;
                if (_connections[i].FullFileName == fileName && !_connections[i].InUse)
                    return i;
            }
            return -1;
        }

        private void InitilizeConnectionList()
        {
            // Iterates over a copy because entries are removed from _connections inside the loop.
            foreach (DbFileConnection fc in _connections.ToList())
            {
                if (!fc.InUse)
                {
                    switch (fc.Connection.State)
                    {
                        case System.Data.ConnectionState.Broken:
                        case System.Data.ConnectionState.Closed:
                            break;
                        case System.Data.ConnectionState.Open:
                            fc.Connection.Close();
                            break;
                        default:
                            break;
                    }
                    _connections.Remove(fc);
                }
            }
            // The new blank entry has an unopened connection with no connection string;
            // OpenConnection fills both.
            _connections.Add(new DbFileConnection() { Connection = new SQLiteConnection(), FullFileName = "" });
        }

        /// <summary>
        /// Closes, without removing, the entry the same lookup rules find. It takes no lock and
        /// does nothing when no entry matches.
        /// </summary>
        private void CloseConnection(string fileName)
        {
            int i = GetConnectionNumber(fileName);
            if (i < 0)
            {
                return;
            }
            switch (_connections[i].Connection.State)
            {
                case System.Data.ConnectionState.Broken:
                case System.Data.ConnectionState.Closed:
                    break;
                case System.Data.ConnectionState.Open:
                    _connections[i].Connection.Close();
                    break;
                default:
                    break;
            }
        }

        private void CloseConnectionForDispose()
        {
            lock (_fileAccessLock)
            {
                // Walks backwards so that each removal leaves the indexes still to be visited
                // unchanged.
                for (int i = _connections.Count - 1; i >= 0; i--)
                {
                    if (!_connections[i].InUse)
                    {
                        switch (_connections[i].Connection.State)
                        {
                            case System.Data.ConnectionState.Broken:
                            case System.Data.ConnectionState.Closed:
                                break;
                            case System.Data.ConnectionState.Open:
                                _connections[i].Connection.Close();
                                break;
                            default:
                                break;
                        }
                        _connections.Remove(_connections[i]);
                    }
                }
            }
        }

        #endregion

        #region Database creation functions

        /// <summary>
        /// Opens its own connection, outside the pool, and creates both tables inside one
        /// transaction. IF NOT EXISTS makes repeat calls on a complete file leave it unchanged. It
        /// serves both the live database and temp archive files.
        /// </summary>
        internal static void CreateDatabaseTables(string fileName)
        {
            using (SQLiteConnection conn = new SQLiteConnection(ActivityLogSQLite.BuildConnectionString(fileName)))
            {
                conn.Open();
                using (IDbTransaction transact = conn.BeginTransaction())
                {
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS [HipaaLog] ( [DateTime] DATETIME, [InteractionId] NVARCHAR(60), [UserName] NVARCHAR(32), [AccessLevel] NVARCHAR(32), [ServerName] NVARCHAR(256), [CurrentAppPage] NVARCHAR(256), [Label] NVARCHAR(128), [RecordIds] NVARCHAR(1024), [SchemaIds] NVARCHAR(1024), [Cio] NVARCHAR(32), [InstallationType] NVARCHAR(64), [ProductArea] NVARCHAR(32), [Details] NVARCHAR(1024), [Category] NVARCHAR(32), [IpAddress] NVARCHAR(64), [MacAddress] NVARCHAR(20), [SessionId] NVARCHAR(64), [FormName] NVARCHAR(160), [ControlName] NVARCHAR(80), [Additional] NVARCHAR(4096) )";
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS [CreationInfo] ( [InfoName] NVARCHAR(50), [Info] NVARCHAR(256) )";
                        cmd.ExecuteNonQuery();
                    }
                    transact.Commit();
                }
            }
        }

        /// <summary>
        /// Opening a SQLite connection creates the file when it is missing; CreateDatabaseTables
        /// then adds the tables. On an existing file with its tables, neither step changes
        /// anything.
        /// </summary>
        private void CreateDatabase(string fileName)
        {
            using (SQLiteConnection conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + fileName + ";Version=3;"))
            {
                conn.Open();
            }
            CreateDatabaseTables(fileName);
        }
        /// <summary>
        /// Keeps the first length characters, so "abcdef" with length 4 gives "abcd". content must
        /// not be null, which is why callers substitute the text "null" first.
        /// </summary>
        private string CheckFieldlengthWithTruncate(string content, int length, string fieldNameToLog)
        {
            // Truncate the field if it exceeds the field size defined in the database
            if (content.Length > length)
            {
                content = content.Substring(0, length);
            }
            return content;
        }

        /// Create the path defined in the file or full file name.
        private static void CreatePathIfNotExist(string pathOrFullFileName)
        {
            // Only the directory part is created; the file itself is left to the caller.
            FileInfo file = new FileInfo(pathOrFullFileName);
            if (!Directory.Exists(file.DirectoryName))
            {
                Directory.CreateDirectory(file.DirectoryName);
            }
        }

        #endregion

        #region ActivityLog specific functions

        /// <summary>
        /// Same path as ActivityLogDatabaseFilePath, but the getter first creates its folder when
        /// missing.
        /// </summary>
        public static string ActivityActivityLogDatabaseFilePath
        {
            get
            {
                if (!Directory.Exists(Path.GetDirectoryName(ActivityLogDatabaseFilePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ActivityLogDatabaseFilePath));
                }
                return ActivityLogDatabaseFilePath;
            }
        }

        /// <summary>
        /// Each call returns a fresh string with the data source, Version=3 and a ReadCommitted
        /// default isolation level. The trailing semicolon lets IsValidSqlDatabase append another
        /// option directly.
        /// </summary>
        public static string BuildConnectionString(string fileName)
        {
            if (_connectionString == "")
            {
                _connectionString = "";
            }
            return "Data Source=" + fileName + ";Version=3;Default IsolationLevel=ReadCommitted;";
        }

        /// <summary>
        /// Creates and seeds a missing database, then brings its schema to version 2. A new file
        /// gets three CreationInfo rows: an Info row with the creation time, DatabaseVersion 1, and
        /// an Info row with the machine name. Example: a fresh file reads version 1, is upgraded
        /// and then stores 2; on the next start ver is 2 and neither step runs.
        /// </summary>
        private void DatabaseUpdaterCheck(string fileName)
        {
            if (!File.Exists(fileName))
            {
                CreateDatabase(fileName);
                using (SQLiteConnection conn = OpenConnection(fileName))
                {
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        string creationInfo = "DateTime=" + DateTime.UtcNow.ToLocalTime().ToShortDateString() + ' ' + DateTime.UtcNow.ToLocalTime().ToShortTimeString();
                        cmd.CommandText = "INSERT INTO [CreationInfo] ([InfoName],[Info]) VALUES ('Info',@Info)";
                        cmd.Parameters.Add(new SQLiteParameter("@Info", creationInfo));
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = "INSERT INTO [CreationInfo] ([InfoName],[Info]) VALUES ('DatabaseVersion',@Info)";
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add(new SQLiteParameter("@Info", "1"));
                        cmd.ExecuteNonQuery();
                        creationInfo = "MachineName=" + Environment.MachineName;
                        cmd.CommandText = "INSERT INTO [CreationInfo] ([InfoName],[Info]) VALUES ('Info',@Info)";
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add(new SQLiteParameter("@Info", creationInfo));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            // GetVersionNo returns 0 when no DatabaseVersion row exists.
            int ver = GetVersionNo(fileName);
            if (ver < 1)
            {
                if (ver < 1)
                {
                    // There was no CreateInfoTable in V1. We shouldn't be here.
                    CreateDatabaseTables(fileName);
                    UpdateVersionNo(1, fileName);
                }
            }
            if (ver < 2)
            {
                UpdateDatabaseToVersion2(fileName);
            }
        }

        /// <summary>
        /// Adds the four newer columns one at a time. Each failing ALTER, such as one for a column
        /// a freshly created table already has, is caught so the others still run. UpdateVersionNo
        /// opens its own pooled connection, so the version write is not part of this transaction.
        /// </summary>
        private void UpdateDatabaseToVersion2(string fileName)
        {
            using (SQLiteConnection conn = new SQLiteConnection(ActivityLogSQLite.BuildConnectionString(fileName)))
            {
                conn.Open();
                using (IDbTransaction transact = conn.BeginTransaction())
                {
                    // Update the Database Version first in case this fails, so we don't keep trying this.
                    UpdateVersionNo(2, fileName);

                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        // ControlName
                        cmd.CommandText = "ALTER TABLE [HipaaLog] ADD COLUMN [ControlName] nvarchar(80)";
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (SQLiteException ex)
                        {
                            // Already added, nothing to do.
                        }
                        // FormName
                        cmd.CommandText = "ALTER TABLE [HipaaLog] ADD COLUMN [FormName] nvarchar(160)";
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (SQLiteException ex)
                        {
                            // Already added, nothing to do.
                        }
                        // SessionId
                        cmd.CommandText = "ALTER TABLE [HipaaLog] ADD COLUMN [SessionId] nvarchar(64)";
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (SQLiteException ex)
                        {
                            // Already added, nothing to do.
                        }
                        // MacAddress
                        cmd.CommandText = "ALTER TABLE [HipaaLog] ADD COLUMN [MacAddress] nvarchar(20)";
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (SQLiteException ex)
                        {
                            // Already added, nothing to do.
                        }
                    }
                    transact.Commit();
                }
            }
        }

        /// <summary>
        /// The stored text goes through Convert.ToInt32, so a non-numeric value throws.
        /// </summary>
        internal int GetVersionNo(string fileName)
        {
            int version;
            using (SQLiteConnection conn = OpenConnection(fileName))
            {
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT [Info] FROM [CreationInfo] WHERE [InfoName] = 'DatabaseVersion'";
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            version = Convert.ToInt32(reader[0]);
                        }
                        else
                        {
                            version = 0;
                        }
                    }
                }
            }
            return version;
        }

        /// <summary>
        /// Updates only an existing DatabaseVersion row. With no such row, nothing is written and
        /// GetVersionNo keeps returning 0.
        /// </summary>
        internal void UpdateVersionNo(int NewNo, string fileName)
        {
            using (SQLiteConnection conn = OpenConnection(fileName))
            {
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "UPDATE [CreationInfo] SET [Info] = @NewInfo WHERE [InfoName] = 'DatabaseVersion'";
                    cmd.Parameters.Add(new SQLiteParameter("@NewInfo", NewNo));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// VACUUM rebuilds the file, giving back free pages left by deletes.
        /// </summary>
        public void CompactDatabase(string fileName)
        {
            using (SQLiteConnection conn = OpenConnection(fileName))
            {
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "VACUUM";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// shrink_memory frees cached memory held by this connection; the file size stays the same.
        /// </summary>
        public void ShrinkDatabase(string fileName)
        {
            using (SQLiteConnection conn = OpenConnection(fileName))
            {
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "pragma shrink_memory";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void VerifyDatabase(string fileName)
        {
            // SQLite does not support "CHECK DATABASE"
            using (SQLiteConnection conn = OpenConnection(fileName))
            {
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "pragma integrity_check";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void RepairDatabase(string fileName)
        {
            // SQLite does not support "DBCC CHECKDB (REPAIR_ALLOW_DATA_LOSS)"
        }

        #endregion

        // function - Check and Move File if Needed

        private void CheckFileSizeAndMoveIfNeeded()
        {
            // Measures the live file. Above maxFileSize, it starts a background archive of
            // everything up to now on a new instance, unless an archive is running anywhere or
            // this instance is inside one. Outside an archive run, ChangeToNewDb then picks new
            // archive names for this instance. Exceptions from starting the thread are ignored.
            System.Threading.Interlocked.Exchange(ref _lastFileSize, DatabaseFileSizeCheck());
            if (System.Threading.Interlocked.Read(ref _lastFileSize) > maxFileSize)
            {
                if (!_deleteCalledByArchive && !ArchiveRecordsRunning)
                {
                    // The new instance never gets Init. Its ArchiveRecords sets
                    // _deleteCalledByArchive before any size check, so the zero maxFileSize does
                    // not trigger another archive.
                    ActivityLogSQLite al = new ActivityLogSQLite();
                    try
                    {
                        al.ArchiveRecordsThread(DateTime.UtcNow.ToLocalTime());
                    }
                    catch { }
                }
                if (!_deleteCalledByArchive)
                    ChangeToNewDb();
            }
        }

        /// <summary>
        /// FileInfo.Length throws FileNotFoundException when the live file is missing, so Init must
        /// have created the file first.
        /// </summary>
        private long DatabaseFileSizeCheck()
        {
            FileInfo file;
            file = new FileInfo(ActivityLogDatabaseFilePath);
            return file.Length;
        }

        // function - ChangeToNewDb
        //
        // Change to new database, and prepare the names for archiving the old
        // database.  Ensure that old archived file name is unique.

        private void ChangeToNewDb()
        {

            // In "yyyy-MM-dd-mm" the last part is the minute, not the month. Calls in the same
            // minute of different hours on one UTC day therefore share a stamp and rely on the
            // suffix loops below.
            string ctime = DateTime.UtcNow.ToString("yyyy-MM-dd-mm");
            string dateFileName = ctime + ".noah4HipaaLog";
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Global.HIMSNoah, "Data");
            string tempFileName = Path.Combine(path, ctime + ".temp");
            string destFileName = Path.Combine(path, dateFileName);

            // One counter serves both loops. Example: if stamp.temp exists, the temp becomes
            // stamp-1.temp and i becomes 2. If stamp.noah4HipaaLog exists too, the destination
            // becomes stamp-2.noah4HipaaLog, and then stamp-2-3.noah4HipaaLog, because each step
            // appends to the current name.
            int i = 1;
            while (File.Exists(tempFileName))
            {
                tempFileName = Path.Combine(path, ctime + "-" + i++ + ".temp");
            }
            destFileName = Path.Combine(path, dateFileName);
            while (File.Exists(destFileName))
            {
                destFileName = Path.Combine(path, Path.GetFileNameWithoutExtension(destFileName) + "-" + i++ + Path.GetExtension(destFileName));
            }
            _tempPathFileName = tempFileName;
            _destPathFileName = destFileName;
            // CreateDatabase on the live path creates the file when missing and makes sure its
            // tables exist; the cached size is then refreshed from it.
            CreateDatabase(ActivityLogDatabaseFilePath);
            _lastFileSize = DatabaseFileSizeCheck();
        }

        /// <summary>
        /// File.Move throws when newFileName already exists. ChangeToNewDb chose a name that was
        /// free when it ran.
        /// </summary>
        private bool MoveTempToArchive(string tempFileName, string newFileName)
        {
            File.Move(tempFileName, newFileName);
            return true;
        }

        /// <summary>
        /// Returns the earliest and latest stored times in the file's table. For an empty table MIN
        /// and MAX give an empty string, and Convert.ToDateTime then throws.
        /// </summary>
        private void GetFirstAndLastDate(string fileName, out DateTime firstDate, out DateTime lastDate)
        {
            var storedDateTimeString = "";
            var dateCal = DateTime.Now;
            DateTime pagingFirstDate = DateTime.MinValue;
            DateTime pagingLastDate = DateTime.MaxValue;
            using (SQLiteConnection conn = OpenConnection(fileName))
            {
                using (SQLiteCommand cmd = conn.CreateCommand())
                {

                    cmd.CommandText = "SELECT MIN([DateTime]) FROM [HipaaLog]";
                    storedDateTimeString = Convert.ToString(cmd.ExecuteScalar());
                    DateTime.TryParse(storedDateTimeString, out dateCal);
                    pagingFirstDate = Convert.ToDateTime(storedDateTimeString);
                    cmd.CommandText = "SELECT MAX([DateTime]) FROM [HipaaLog]";
                    storedDateTimeString = Convert.ToString(cmd.ExecuteScalar());
                    DateTime.TryParse(storedDateTimeString, out dateCal);
                    pagingLastDate = Convert.ToDateTime(storedDateTimeString);


                }
            }
            firstDate = pagingFirstDate;
            lastDate = pagingLastDate;



        }

        /// <summary>
        /// Builds first_last.noah4HipaaLog in the archive folder from the same minute-ending
        /// stamps, then makes it unique with GetNewFileNameForSure.
        /// </summary>
        private string GetNextFileName(DateTime firstDate, DateTime lastDate)
        {
            string firstCal = firstDate.ToString("yyyy-MM-dd-mm");
            string lastCal = lastDate.ToString("yyyy-MM-dd-mm");
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Global.HIMSNoah, "Data");
            string destFileName = firstCal + '_' + lastCal + ".noah4HipaaLog";
            return GetNewFileNameForSure(path, destFileName);
        }

        /// <summary>
        /// Does the same as GetNextFileName but with a .temp extension.
        /// </summary>
        private string GetTempFileName(DateTime firstDate, DateTime lastDate)
        {
            // Calculate the first and last dates
            var firstcalc = firstDate.ToString("yyyy-MM-dd-mm");
            var lastcalc = lastDate.ToString("yyyy-MM-dd-mm");

            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Global.HIMSNoah, "Data");
            string destFileName = firstcalc + '_' + lastcalc + ".temp";
            return GetNewFileNameForSure(path, destFileName);

        }

        /// <summary>
        /// Returns the first CreationInfo Info row whose first nine characters are "filename=" in
        /// any letter case, prefix included, or an empty string. Any failure gives an empty string
        /// for the whole call, including a row shorter than nine characters making Substring throw.
        /// DatabaseUpdaterCheck only writes rows starting with "DateTime=" and "MachineName=", so a
        /// database it created returns empty.
        /// </summary>
        private string GetFileName(string fileName)
        {
            string ret;
            try
            {
                using (SQLiteConnection conn = OpenConnection(fileName))
                {
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT [Info] FROM [CreationInfo] WHERE [InfoName] = 'Info'";
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            ret = "";
                            while (reader.Read())
                            {
                                string tStr = reader.GetString(0);
                                if (tStr.Substring(0, 9).ToLower() == "filename=")
                                {
                                    ret = tStr;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                ret = "";
            }

            return ret;
        }

        /// <summary>
        /// Tries the name, then name-1, name-2 and so on, each built from the unchanged original
        /// rather than stacked as in ChangeToNewDb. Returns the first path that doesn't exist.
        /// </summary>
        private string GetNewFileNameForSure(string path, string newFileName)
        {
            string testName = Path.Combine(path, newFileName);

            for (int i = 1; File.Exists(testName); i++)
            {
                testName = Path.Combine(path, Path.GetFileNameWithoutExtension(newFileName) + "-" + i + Path.GetExtension(newFileName));
            }
            return testName;
        }

        /// <summary>
        /// Sends one event to NoahLoggerClient as five strings: the local time, the IaInteractionId
        /// setting, a description, this assembly's version and the machine name. The time pattern
        /// writes the date and time twice, in two layouts.
        /// </summary>
        private void AddDbCreatedRecord()
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Global.HIMSNoah, "Database.dat");
#pragma warning disable MAJ501
            string machineName = Environment.MachineName;
            string fileToLog = Path.Combine(Path.GetFileName(Path.GetDirectoryName(file)), Path.GetFileName(file));
            string currentUser = Environment.UserName;
#pragma warning restore MAJ501
            DateTime today = DateTime.UtcNow.ToLocalTime();
            string[] outputData = {
              today.ToString("MM/dd/yyyy hh:mm:ss yyyy.MM.dd hh:mm:ss"), // DATE_TIME
              Settings.Default.IaInteractionId, // CATEGORY_ID
              "Database as the medium to store Activity Log, not the file, created as " + fileToLog + " at " + machineName + " by " + currentUser, // EVENT_TYPE
              "Activity-Log version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), // EVENT_VALUE
              machineName // Computer/domain name
            };
            NoahLoggerClient.Instance.LogEvent(outputData, string.Empty);
        }

        /// <summary>
        /// Same five-field event as AddDbCreatedRecord, naming the live database and fileNameToLog.
        /// </summary>
        private void AddArchivedDataRecord(string fileNameToLog)
        {
#pragma warning disable MAJ501
            string machineName = Environment.MachineName;
            string currentUser = Environment.UserName;
#pragma warning restore MAJ501
            DateTime today = DateTime.UtcNow.ToLocalTime();
            string[] outputData = {
              today.ToString("MM/dd/yyyy hh:mm:ss yyyy.MM.dd hh:mm:ss"), // DATE_TIME
              Settings.Default.IaInteractionId, // CATEGORY_ID
              "Archived data from Hips Activity Log database " + ActivityLogDatabaseFilePath + " to " + fileNameToLog + " at " + machineName + " by " + currentUser, // EVENT_TYPE
              "Activity-Log version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), // EVENT_VALUE
              machineName // Computer/domain name
            };
            NoahLoggerClient.Instance.LogEvent(outputData, string.Empty);
        }

        /// <summary>
        /// Called by ArchiveRecords after its delete loop. The cutoff is formatted with the same
        /// two-layout pattern as the event time.
        /// </summary>
        private void AddDeletedDataRecord(DateTime priorToDate)
        {
#pragma warning disable MAJ501
            string machineName = Environment.MachineName;
            string currentUser = Environment.UserName;
#pragma warning restore MAJ501
            DateTime today = DateTime.UtcNow.ToLocalTime();
            string[] outputData = {
              today.ToString("MM/dd/yyyy hh:mm:ss yyyy.MM.dd hh:mm:ss"), // DATE_TIME
              Settings.Default.IaInteractionId, // CATEGORY_ID
              "Deleted records from SQL Server Activity Log database prior to " + priorToDate.ToString("MM/dd/yyyy hh:mm:ss yyyy.MM.dd hh:mm:ss") + " at " + machineName + " by " + currentUser, // EVENT_TYPE
              "Activity-Log version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), // EVENT_VALUE
              machineName // Computer/domain name
            };
            NoahLoggerClient.Instance.LogEvent(outputData, string.Empty);
        }

        /// <summary>
        /// Same five-field event, recording that a conversion attempt was made.
        /// </summary>
        private void AddConvertedDataRecord()
        {
#pragma warning disable MAJ501
            string machineName = Environment.MachineName;
            string currentUser = Environment.UserName;
#pragma warning restore MAJ501
            DateTime today = DateTime.UtcNow.ToLocalTime();
            string[] outputData = {
              today.ToString("MM/dd/yyyy hh:mm:ss yyyy.MM.dd hh:mm:ss"), // DATE_TIME
              Settings.Default.IaInteractionId, // CATEGORY_ID
              "Converted HIPAA Log log into Activity Log at " + machineName + " by " + currentUser, // EVENT_TYPE
              "Activity-Log version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), // EVENT_VALUE
              machineName // Computer/domain name
            };
            NoahLoggerClient.Instance.LogEvent(outputData, string.Empty);
        }

        // function - Start Convert Hipaa Log To Activity Log
        //
        // Add a record to database noting that this machine is starting the HIPAA
        // conversion...

        private bool StartConvertHipaaLogToActivityLog()
        {

            // If somehow we verified the conversion...no need to do it again...
            if (!PersistentData.File.VerifyLic1(PersistentData.File.DataRegion.WarehouseDat)) return true;

            const string logStr = "HIPAA Activity to Activity Log";
            const string version = "1"; // First version first...
            const string config = "Defaults only";
            const string paths = "Remote";
            // Records the conversion start with these fixed labels. The method returns true
            // whether or not this line is reached.
            PersistentData.File.ConversionStart(logStr, version, config, paths);
            return true;
        }

        private void ConvertHipaaLogToActivityLog()
        {
            // HIPAA V1.14 was introduced in NR4 V4.10.200
            if (PersistentData.File.CompareEntryVersionToSetupVersion(PersistentData.File.DataRegion.WarehouseDat, 4, 10, 200) < 0) return;

            // Reads every record from DateTime.MinValue to DateTime.MaxValue through
            // NoahCoreContent and adds each one back through it. The early return above skips
            // AddConvertedDataRecord as well.
            if (StartConvertHipaaLogToActivityLog())
            {
                NoahGlobals.Global gGlobals = NoahGlobals.Global.Instance;
                NoahDataAccess.NoahCoreContent nc = new NoahDataAccess.NoahCoreContent(gGlobals.SiteArchitectureOptions);
                List<NoahDataObjects.HIPAALogRec> hlrs = nc.HIPAALogRetriveRecs(
                        null, DateTime.MinValue, DateTime.MaxValue, gGlobals.ProfileCallContext);
                foreach (NoahDataObjects.HIPAALogRec hlr in hlrs)
                {
                    nc.HIPAALogAddRec(hlr);
                }
            }
            // Regardless of outcome, we mark a conversion attempt record,
            //   the reason for this is twofold:
            // (1) don't keep attempting this every time we start up if it fails.
            // (2) Drive MAJEXER's query for documentation of evaluation.
            AddConvertedDataRecord();
        }

        /// <summary>
        /// Copies the live file to destPath and returns that path under TempFileName. When
        /// Program.Verified is false, nothing is copied and TempFileName is empty. File.Copy
        /// without overwrite throws when destPath already exists.
        /// </summary>
        internal object CreateBackUp(string destPath)
        {
            IDictionary<string, object> retData = new System.Dynamic.ExpandoObject();

            if (!Program.Verified)
            {
                // Cannot back up if evaluation has expired
                retData["TempFileName"] = "";
                return retData;
            }
            File.Copy(ActivityLogDatabaseFilePath, destPath);
            retData["TempFileName"] = destPath;
            ZipBackupFile();
            return retData;
        }

        private void ZipBackupFile()
        {

        }

        private bool IsValidSqlDatabase(string databasefile)
        {
            try
            {
                // FailIfMissing makes a missing file fail to open instead of being created empty.
                // A file that isn't SQLite fails on the query. Either raises SQLiteException and
                // gives false; true needs a table named HipaaLog.
                using (SQLiteConnection conn = new SQLiteConnection(BuildConnectionString(databasefile) + "FailIfMissing=True;"))
                {
                    conn.Open();
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM [sqlite_master] WHERE [type] = 'table' AND [name] = 'HipaaLog'";
                        return (long)cmd.ExecuteScalar() > 0;
                    }
                }
            }
            catch (SQLiteException)
            {
                return false;
            }
        }

        /// <summary>
        /// After the file passes IsValidSqlDatabase, it overwrites the live Database.dat and
        /// reports Success. The copied file goes in as it is, without DatabaseUpdaterCheck.
        /// </summary>
        internal object RestoreActivityLog(string restorePath)
        {
            IDictionary<string, object> retData = new System.Dynamic.ExpandoObject();

            if (!this.IsValidSqlDatabase(restorePath))
            {
                retData["TempFileName"] = "Invalid Activity Log backup file";
                // GUI will checks for "Success" in object to determine success so
                // leave this here as a failure note so return locn is consistent...
                return retData;
            }
            // if backup is success

            File.Copy(restorePath, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Global.HIMSNoah, "Database.dat"), true);
            retData["TempFileName"] = "Success";
            return retData;
        }
    }
}
