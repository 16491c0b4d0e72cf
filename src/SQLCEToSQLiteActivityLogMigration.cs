/*
 * Copies activity records from the SQL CE database into the live SQLite log once, using a
 * migration flag kept through DBEncryptionUtil.DBSettings. Migrate hands off to Migrate2, which
 * holds the static InstanceLock for the whole run. A stored Done returns at once. Otherwise the
 * flag is reset to NONE and decryption is activated, with a progress callback. MigrateData then
 * copies rows and Done is stored. MigrateData opens CEReader and LiteWriter, chooses its passes
 * from the flag, and closes both in a finally block.
 */
using CoreUtil;
using Privevex.Noah.ActivityLogSQLite.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Privevex.Noah.ActivityLogSQLite
{
    public class SQLCEToSQLiteActivityLogMigration
    {
        #region Database Migration

        /// <summary>
        /// Passed as the first argument of every progress callback. Nothing in this class assigns
        /// it, so it stays empty.
        /// </summary>
        private string MigratingDB = string.Empty;

        private void Decrypt()
        {
            DBEncryptionUtil.DBDecrypt _DBDecrypt = new DBEncryptionUtil.DBDecrypt();
            _DBDecrypt.Activate();
        }

        /// <summary>
        /// Start the migration from SQLCE to SQLite, and report the progress back to UI to update losts information
        /// </summary>
        /// <param name="callback">Migration Progression - migratingDB, to be migrated Tablename, Table progress, Table total number of records</param>
        /// <returns>Tuple<,> contains the result of migrate between boolean and state of migration
        public async Task<Tuple<bool, ServerSettings.SQLCEtoSQLiteEnum>> Migrate(Action<string, string, int, int> callback)
        {
            // Runs Migrate2 and passes its result through.
            return await Migrate2(callback);
        }

        /// <summary>
        ///  checks the migration status to determine whether or not migration needs to be run
        /// </summary>
        /// <param name="callback">progress callback method</param>
        /// <returns>Tuple<,> contains the result of migrate between boolean and state of migration
        public async Task<Tuple<bool, ServerSettings.SQLCEtoSQLiteEnum>> Migrate2(Action<string, string, int, int> callback)
        {
            // No await occurs inside, so the whole run, sleeps included, happens synchronously on
            // the caller's thread while holding InstanceLock. That is also what allows lock inside
            // this async method.
            lock (InstanceLock)
            {
                DBEncryptionUtil.DBDecrypt _DBDecrypt = new DBEncryptionUtil.DBDecrypt();
                ProgressCallback = callback;
                ProgressDefaultUpdateNo = Properties.Settings.Default.ProgressUpdate;

                // A stored Done ends the call at once with (true, Done), so repeated calls migrate
                // only once.
                MigrationStateAL = DBEncryptionUtil.DBSettings.GetUpdatedSQLCEtoSQLiteFlag();
                //If already migrated, return
                if (MigrationStateAL == ServerSettings.SQLCEtoSQLiteEnum.Done)
                    return Tuple.Create(true, MigrationStateAL);


                // The flag is reset to NONE and read back before any copying. Done is written only
                // after MigrateData returns, so a run that throws leaves the flag at NONE.
                DBEncryptionUtil.DBSettings.UpdateSQLCEtoSQLiteFlag(ServerSettings.SQLCEtoSQLiteEnum.NONE);
                MigrationStateAL = DBEncryptionUtil.DBSettings.GetUpdatedSQLCEtoSQLiteFlag();

                var migratedStatus = Tuple.Create(true, ServerSettings.SQLCEtoSQLiteEnum.NONE);
                if (File.Exists(CEDatabasePath()))
                {
                    // With the CE file present, a failed decryption returns (false, NONE) before
                    // anything is copied.
                    var decrypted = _DBDecrypt.Activate();
                    if (ProgressCallback != null)
                    {
                        var decryptMsg = Properties.Resources.strDecryption + " " + ((decrypted) ? Properties.Resources.strDecryptionComplete : Properties.Resources.strEncryptionIncomplete);
                        ProgressCallback(MigratingDB, decryptMsg, Settings.Default.ProgressDefaultUpdateNo, 100);
                        // Blocks for ProgressUpdate seconds while still holding the lock; a
                        // setting of 5 sleeps 5000 ms.
                        Thread.Sleep(Settings.Default.ProgressUpdate * 1000);
                    }
                    if (!decrypted)
                    {
                        migratedStatus = Tuple.Create(false, ServerSettings.SQLCEtoSQLiteEnum.NONE);
                        return migratedStatus;
                    }
                    // Doubled here, then passed as both progress and total in the final callback.
                    // A ProgressUpdate of 5 gives 10 of 10.
                    ProgressDefaultUpdateNo *= 2;
                    var migrated = true;
                    migratedStatus = Tuple.Create(migrated, MigrationStateAL);
                    //Perform the migration process
                    MigrateData();

                    if (migrated)
                    {
                        DBEncryptionUtil.DBSettings.UpdateSQLCEtoSQLiteFlag(ServerSettings.SQLCEtoSQLiteEnum.Done);
                        if (ProgressCallback != null)
                            ProgressCallback(MigratingDB, Properties.Resources.strAllDone, ProgressDefaultUpdateNo, ProgressDefaultUpdateNo);
                    }

                    return Tuple.Create(migrated, ServerSettings.SQLCEtoSQLiteEnum.Done);
                }
                else
                {
                    // Without a CE file, MigrateData returns at once, so this branch only
                    // decrypts, reports progress and, when decryption succeeded, stores Done. The
                    // returned state is Done either way, and only the boolean tells the outcomes
                    // apart.
                    var decrypted = _DBDecrypt.Activate();
                    if (ProgressCallback != null)
                    {
                        var decryptMsg = Properties.Resources.strDecryption + " " + ((decrypted) ? Properties.Resources.strDecryptionComplete : Properties.Resources.strEncryptionIncomplete);
                        ProgressCallback(MigratingDB, decryptMsg, Settings.Default.ProgressDefaultUpdateNo, 100);
                        Thread.Sleep(Settings.Default.ProgressUpdate * 1000);
                    }
                    migratedStatus = Tuple.Create(decrypted, MigrationStateAL);
                    //Perform the migration process
                    MigrateData();

                    if (decrypted)
                    {
                        //IF successful, update flag to DONE'
                        DBEncryptionUtil.DBSettings.UpdateSQLCEtoSQLiteFlag(ServerSettings.SQLCEtoSQLiteEnum.Done);
                        if (ProgressCallback != null)
                            ProgressCallback(MigratingDB, Properties.Resources.strAllDone, ProgressDefaultUpdateNo, ProgressDefaultUpdateNo);

                    }
                    return Tuple.Create(decrypted, ServerSettings.SQLCEtoSQLiteEnum.Done);
                }
            }
        }

        /// This function will rename the SQCE database file to backup

        public void RenameSQLCEDatabase()
        {

            // Replaces any earlier DatabaseBackUp.sdf with the current Database.sdf. With no
            // Database.sdf, only the old backup is removed.
            string backupPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Global.HIMSNoah, "DatabaseBackUp.sdf");
            string ceDatabaseFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Global.HIMSNoah, "Database.sdf");
            if (File.Exists(backupPath))
            {
                File.Delete(backupPath);
            }
            if (File.Exists(ceDatabaseFilePath))
            {
                File.Move(ceDatabaseFilePath, backupPath);
            }

        }
        /// <summary>
        /// Deletes the file named by the DatabaseFilename setting in the same folder; File.Delete
        /// raises no error when the file is missing.
        /// </summary>
        public static void DeleleSQLiteDatabase()
        {
            var destDirLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Global.HIMSNoah);
            var dbFileName = Properties.Settings.Default.DatabaseFilename;
            var dbPath = Path.Combine(destDirLocation, dbFileName);
            System.IO.File.Delete(dbPath);
        }
        /// <summary>
        /// (AD) Migrate the content based on version
        /// </summary>
        private void MigrateData()
        {
            // The passes below are chosen from this freshly read flag value.
            MigrationStateAL = DBEncryptionUtil.DBSettings.GetUpdatedSQLCEtoSQLiteFlag();
            var ceDatabaseFilePath = CEDatabasePath();
            if (!File.Exists(ceDatabaseFilePath))
                return;
            // Both connections stay open for all passes and are closed in the finally block even
            // when a pass throws.
            CEReader.Initialize();
            LiteWriter.Initialize();

            try
            {
                //Declaring varaible to store record list
                List<MigrationRec> migrationRecs;

                //If existing is in v1 then migrate to v2
                if (MigrationStateAL == ServerSettings.SQLCEtoSQLiteEnum.Version1)
                {
                    // Version 1 reads columns 0 to 15 with the old query. Each Additional gets
                    // twelve trailing spaces; a null or empty one becomes just the twelve spaces.
                    CEReader.GetActivityRecs(1, out migrationRecs, 0, Int32.MaxValue);

                    foreach (MigrationRec mLog in migrationRecs)
                    {
                        mLog.Rec.Additional = (string.IsNullOrEmpty(mLog.Rec.Additional) ? "" : (mLog.Rec.Additional)) + "            ";
                        LiteWriter.InsertRec(mLog);
                    }
                }

                //if exisiting is in v2 then migrate to v3
                if (MigrationStateAL == ServerSettings.SQLCEtoSQLiteEnum.Version1 ||
                    MigrationStateAL == ServerSettings.SQLCEtoSQLiteEnum.Version2)
                {
                    // Rows read with the latest query are inserted in two rounds. Rows without a
                    // CurrentAppPage go in first, unchanged; then rows with one go in, padded as
                    // above. The inserted order groups rows by that test rather than keeping the
                    // read order.
                    CEReader.GetActivityRecs(2, out migrationRecs, 0, Int32.MaxValue);

                    //if v1, then do nothing
                    foreach (MigrationRec mLog in migrationRecs)
                    {
                        if (mLog.Rec.CurrentAppPage == null)
                        {
                            LiteWriter.InsertRec(mLog);
                        }
                    }

                    //if v2, then migrate
                    foreach (MigrationRec mLog in migrationRecs)
                    {
                        if (mLog.Rec.CurrentAppPage != null)
                        {
                            mLog.Rec.Additional = (string.IsNullOrEmpty(mLog.Rec.Additional) ? "" : (mLog.Rec.Additional)) + "            ";
                            LiteWriter.InsertRec(mLog);
                        }
                    }
                }

                //if exisiting is in v3 then migrate to v4
                if (MigrationStateAL == ServerSettings.SQLCEtoSQLiteEnum.Version3)
                {
                    // For Version3, GetActivityRecs also reads MacAddress and SessionId. Other
                    // states, including NONE and Done, insert nothing in any pass.
                    CEReader.GetActivityRecs(3, out migrationRecs, 0, Int32.MaxValue);

                    foreach (MigrationRec mLog in migrationRecs)
                    {
                        LiteWriter.InsertRec(mLog);
                    }
                }
            }
            finally
            {
                LiteWriter.Uninitialize();
                CEReader.Uninitialize();
            }
        }
        #endregion
        #region downward compatibility
        static SQLCEToSQLiteActivityLogMigration _Instance;
        /// <summary>
        /// Creates the shared instance on first access and returns that same instance afterwards.
        /// </summary>
        public static SQLCEToSQLiteActivityLogMigration Instance
        {
            get
            {
                if (_Instance == null)
                {
                    lock (InstanceLock)
                        _Instance = new SQLCEToSQLiteActivityLogMigration();
                }
                return _Instance;
            }
        }


        public void DummyProgressCallback(string migratingDB, string table, int progressRecs, int totalRecs)
        {
            //do nothing...useless callback for downward compatibility
        }


        #endregion


        /// <summary>
        /// Kept per instance; each MigrateData call initializes and closes both again.
        /// </summary>
        SQLCEReader CEReader = new SQLCEReader();
        SQLiteWriter LiteWriter = new SQLiteWriter();
        public static string CEDatabasePath()
        {
            var destDirLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Privevex.Noah.ActivityLogSQLite.Global.HIMSNoah);
            var fileName = Properties.Settings.Default.CEDatabaseFilename;
            var dbPath = Path.Combine(destDirLocation, fileName);
            return dbPath;
        }

        /// <summary>
        /// Builds the same path as CEDatabasePath from the same setting.
        /// </summary>
        public static string CEDatabasePathOrig()
        {
            var destDirLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Privevex.Noah.ActivityLogSQLite.Global.HIMSNoah);
            var fileName = Properties.Settings.Default.CEDatabaseFilename;
            var dbPath = Path.Combine(destDirLocation, fileName);
            return dbPath;
        }

        #region Private Data Members

        /// <summary>
        /// Static, so one lock covers every instance's Migrate2 run and the Instance getter.
        /// </summary>
        static object InstanceLock = new object();
        ServerSettings.SQLCEtoSQLiteEnum MigrationStateAL;
        Action<string, string, int, int> ProgressCallback = null;
        int ProgressDefaultUpdateNo;
        Dictionary<string, string> MigrateErrors = new Dictionary<string, string>();

        #endregion
    }
}
