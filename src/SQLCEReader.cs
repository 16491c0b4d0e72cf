/*
 * Reads activity records from a SQL Server Compact database into MigrationRec objects. Initialize
 * opens this instance's CEConnection, the query methods run on it, and Uninitialize closes it, so
 * Initialize must come first. The connection string depends on the SitePassPhrase setting. When it
 * is null, no password is given. When Program.GetConversionFlag returns 1, an empty password is
 * given. Otherwise the password is the phrase after PassPhraseDecoder.Decode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlServerCe;
using System.Data;
using System.IO;
using Privevex.Noah.ActivityLogSQLite;
using System.Data.SQLite;
using Privevex.Noah.PersistentDataRecords;
using System.Runtime.CompilerServices;

namespace Privevex.Noah.ActivityLogSQLite
{
    public class SQLCEReader
    {
        /// <summary>
        /// Default file when Initialize is given null: Database.sdf in the Global.HIMSNoah folder.
        /// CEDatabasePath takes its file name from a setting instead.
        /// </summary>
        public static readonly string ActivityLogDatabaseFilePath
            = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            Global.HIMSNoah, "Database.sdf");
        static int MaxBufferSize = 512;
        static int MaxDatabaseSize = 4090;

        #region Private Method

        SqlCeConnection CEConnection = null;

        // Open SQLCE Connection
        public void Initialize(string fileName = null)
        {
            // A connection left from an earlier call is closed and disposed before a new one is
            // made.
            Uninitialize();
            CEConnection = new SqlCeConnection();
            var connString = BuildConnectionString(fileName ?? ActivityLogDatabaseFilePath);
            if (connString != String.Empty)
            {
                DBEncryptionUtil.DBDecrypt _DBDecrypt = new DBEncryptionUtil.DBDecrypt();
                _DBDecrypt.Activate();
                CEConnection.ConnectionString = BuildConnectionString(fileName ?? ActivityLogDatabaseFilePath);
                CEConnection.Open();
            }
        }
        // Close SQLCE Connection
        public void Uninitialize()
        {
            // Does nothing when no connection is open. Setting the field to null makes a second
            // call do nothing too.
            if (CEConnection != null)
            {
                CEConnection.Close();
                CEConnection.Dispose();
                CEConnection = null;
            }
        }

        /// <summary>
        /// Builds the path from the CEDatabaseFilename setting inside the same folder.
        /// </summary>
        public static string CEDatabasePath()
        {
            var destDirLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Global.HIMSNoah);
            var fileName = Properties.Settings.Default.CEDatabaseFilename;
            var dbPath = Path.Combine(destDirLocation, fileName);
            return dbPath;
        }
        string BuildConnectionString(string fileName)
        {
            string ConnectionString = null;
            DBEncryptionUtil.DBDecrypt _DBDecrypt = new DBEncryptionUtil.DBDecrypt();
            _DBDecrypt.Activate();
            // VAlue to be retrieved from Noah4.DBPasswordProtect
            string pDBPasswordProtect = null;

            pDBPasswordProtect = Privevex.Noah.ActivityLogSQLite.Properties.Settings.Default.SitePassPhrase;
            if (pDBPasswordProtect == null)
            {
                ConnectionString = "Data Source = " + fileName + ";";
            }
            else
            {
                // The flag comes back as a double and only the exact value 1 picks the
                // empty-password form.
                double flag = Program.GetConversionFlag();
                if (flag == 1)
                {
                    ConnectionString = "Data Source = " + fileName + "; Password = ;";
                }
                else
                {
                    PassPhraseDecoder passPhraseDecoder = new PassPhraseDecoder();
                    string value = passPhraseDecoder.Decode(pDBPasswordProtect);

                    ConnectionString = "Data Source = " + fileName + "; Password=\"" + value + "\";";
                }
            }

            return ConnectionString;
        }

        #endregion

        public int GetMaxID(string TableName, string ColumnName)
        {
            // Names are wrapped in brackets with any ] doubled, so a name cannot end the quoted
            // identifier early. An empty table gives DBNull and returns 0; a non-int result makes
            // the cast throw.
            string sql = "Select Max([" + ColumnName.Replace("]", "]]") + "]) From [" + TableName.Replace("]", "]]") + "]";
            using SqlCeCommand command = new SqlCeCommand(sql, CEConnection);
            var result = command.ExecuteScalar();
            return (result.Equals(DBNull.Value)) ? 0 : (int)result;
        }

        public int GetNoOfRecs(string tableName)
        {
            string sql = "Select Count(*) From [" + tableName.Replace("]", "]]") + "]";
            using SqlCeCommand command = new SqlCeCommand(sql, CEConnection);
            return (int)command.ExecuteScalar();
        }

        public void GetActivityRecs(int version, out List<MigrationRec> migrationsRecs, int minID, int maxID)
        {
            migrationsRecs = new List<MigrationRec>();
            string sql = (version == 2) ? Properties.Settings.Default.LatestTableMigrateQuery : Properties.Settings.Default.OldTableMigrateQuery;
            using SqlCeCommand command = new SqlCeCommand(sql, CEConnection);
            command.Parameters.Add("@ID", SqlDbType.Int).Value = minID;
            command.Parameters.Add("@MaxID", SqlDbType.Int).Value = maxID;
            using (var reader = command.ExecuteReader(CommandBehavior.SequentialAccess))
            {
                while (reader.Read())
                {
                    #region convert to rec

                    MigrationRec migrationRec = new MigrationRec();

                    // Column 0 is the row ID, and column 1 is the log time, copied both to
                    // LogDateTime and into the record. Enum columns hold numbers converted with
                    // Convert.ToInt32, so a NULL in one of them throws.
                    migrationRec.ID = (int)reader[0];
                    migrationRec.LogDateTime = (DateTime) reader[1];
                    migrationRec.Rec = new NoahDataObjects.HIPAALogRec();
                    migrationRec.Rec.DateTime = (DateTime) reader[1];
                    migrationRec.Rec.InteractionId = reader[2] as string;
                    migrationRec.Rec.UserName = reader[3] as string;
                    migrationRec.Rec.AccessLevel = (NoahDataObjects.AccessLevel) Convert.ToInt32(reader[4]);
                    migrationRec.Rec.ServerName = reader[5] as string;
                    migrationRec.Rec.Label = reader[6] as string;
                    migrationRec.Rec.RecordIds = reader[7] as string;
                    migrationRec.Rec.SchemaIds = reader[8] as string;
                    migrationRec.Rec.Cio = (NoahDataObjects.Cio) Convert.ToInt32(reader[9]);
                    migrationRec.Rec.InstallationType = reader[10] as string;
                    migrationRec.Rec.ProductArea = (NoahDataObjects.ProductArea) Convert.ToInt32(reader[11]);
                    migrationRec.Rec.Details = reader[12] as string;
                    migrationRec.Rec.Category = (NoahDataObjects.ActivityCategory) Convert.ToInt32(reader[13]);
                    migrationRec.Rec.IpAddress = reader[14] as string;
                    migrationRec.Rec.Additional = reader[15] as string;
                    // Versions below 2 read only columns 0 to 15, leaving FormName, ControlName
                    // and CurrentAppPage null. Version 3 and above also read MacAddress and
                    // SessionId from columns 19 and 20.
                    if (version >= 2)
                    {
                        migrationRec.Rec.FormName = reader[16] as string;
                        migrationRec.Rec.ControlName = reader[17] as string;
                        migrationRec.Rec.CurrentAppPage = reader[18] as string;
                    }
                    if (version >= 3)
                    {
                        migrationRec.Rec.MacAddress = reader[19] as string;
                        migrationRec.Rec.SessionId = reader[20] as string;
                    }
                    migrationsRecs.Add(migrationRec);

                    #endregion
                }
            }
        }
    }
}
