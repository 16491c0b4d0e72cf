/*
 * Writes MigrationRec records into the live SQLite activity log during migration, over one
 * connection per instance. Initialize opens it with ActivityLogSQLite.BuildConnectionString,
 * closing any earlier one. InsertRec, CleanTable and GetNoOfRecs use it, and Uninitialize closes
 * and disposes it. This connection lives outside ActivityLogSQLite's pool. Fields are stored as
 * HIPAALogAddRec stores them, except for the padding, which the migration adds itself.
 */
using System;
using System.Linq;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using Privevex.Noah.ActivityLogSQLite;
using System.Runtime.CompilerServices;

namespace Privevex.Noah.ActivityLogSQLite
{
    public class SQLiteWriter
    {
        /// <summary>
        /// Null until Initialize runs; every command method needs Initialize first.
        /// </summary>
        SQLiteConnection SQLiteConnection = null;

        #region Private Methods

        // Open SQLiteConnection
        internal void Initialize()
        {
            // Closing the previous connection first keeps repeated calls from leaving one open.
            Uninitialize();
            SQLiteConnection = new SQLiteConnection();
            var connString = ActivityLogSQLite.BuildConnectionString(ActivityLogDatabaseFilePath);
            if (connString != String.Empty)
            {
                SQLiteConnection.ConnectionString = ActivityLogSQLite.BuildConnectionString(ActivityLogDatabaseFilePath);
                SQLiteConnection.Open();
            }
        }
        // Close SQLiteConnection
        internal void Uninitialize()
        {
            // Does nothing when already closed; nulling the field makes repeat calls do nothing.
            if (SQLiteConnection != null)
            {
                SQLiteConnection.Close();
                SQLiteConnection.Dispose();
                SQLiteConnection = null;
            }
        }

        /// <summary>
        /// Same path as ActivityLogSQLite.ActivityLogDatabaseFilePath, with its folder created when
        /// missing.
        /// </summary>
        internal static string ActivityLogDatabaseFilePath
        {
            get
            {

                if (!Directory.Exists(Path.GetDirectoryName(ActivityLogSQLite.ActivityLogDatabaseFilePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ActivityLogSQLite.ActivityLogDatabaseFilePath));
                }
                return ActivityLogSQLite.ActivityLogDatabaseFilePath;
            }
        }

        #endregion

        #region Public Methods

        /// This function is used to get the row count of the given table.
        internal int GetNoOfRecs(string tableName)
        {
            // The table name is bracket-quoted with ] doubled. COUNT(*) comes back as a long, so
            // it is unboxed to long before narrowing to int; unboxing straight to int would throw.
            string sql = "Select Count(*) From [" + tableName.Replace("]", "]]") + "]";
            using SQLiteCommand command = new SQLiteCommand(sql, SQLiteConnection);
            return (int)((long)command.ExecuteScalar());
        }

        // function - Chek Field length with truncate
        //
        // Checks the length of data against the allowed length, and truncates
        // the string if needed.
        // Note: there is no logging here, nor vital actions.
        private string CheckFieldlengthWithTruncate(string content, int length, string fieldNameToLog)
        {
            // Truncate the field if it exceeds the field size defined in the database
            if (content.Length > length)
            {
                // Example: a 40-character user name with limit 32 keeps its first 32 characters.
                content = content.Substring(0, length);
            }

            return content;
        }

        /// <summary>
        /// Removes every row of the named table in one DELETE; the table itself stays.
        /// </summary>
        public void CleanTable(string tableName)
        {
            string sql = "Delete from [" + tableName.Replace("]", "]]") + "]";
            using SQLiteCommand command = new SQLiteCommand(sql, SQLiteConnection);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts one record through the writer's connection. Null strings become the text "null",
        /// strings are cut to their column limits, enums are stored by name, and InstallationType
        /// goes in unchanged. The time is written as invariant yyyy-MM-dd HH:mm:ss text, the form
        /// the range queries compare against. The command is disposed when the method returns.
        /// </summary>
        public void InsertRec(MigrationRec rec)
        {
            using SQLiteCommand cmd = SQLiteConnection.CreateCommand();
            cmd.CommandText = "INSERT INTO [HipaaLog] ([DateTime], [InteractionId], [UserName], [AccessLevel], [ServerName], [CurrentAppPage], [Label], [RecordIds], [SchemaIds], [Cio], [InstallationType], [ProductArea], [Details], [Category], [IpAddress], [MacAddress], [SessionId], [FormName], [ControlName], [Additional]) VALUES(@DateTime, @InteractionId, @UserName, @AccessLevel, @ServerName, @CurrentAppPage, @Label, @RecordIds, @SchemaIds, @Cio, @InstallationType, @ProductArea, @Details, @Category, @IpAddress, @MacAddress, @SessionId, @FormName, @ControlName, @Additional)";
            cmd.Parameters.Add(new SQLiteParameter("@DateTime", rec.Rec.DateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
            cmd.Parameters.Add(new SQLiteParameter("@InteractionId", CheckFieldlengthWithTruncate((rec.Rec.InteractionId == null) ? "null" : rec.Rec.InteractionId, 60, "InteractionId")));
            cmd.Parameters.Add(new SQLiteParameter("@UserName", CheckFieldlengthWithTruncate((rec.Rec.UserName == null) ? "null" : rec.Rec.UserName, 32, "UserName")));
            cmd.Parameters.Add(new SQLiteParameter("@AccessLevel", CheckFieldlengthWithTruncate((rec.Rec.AccessLevel.ToString() == null) ? "null" : rec.Rec.AccessLevel.ToString(), 32, "AccessLevel")));
            cmd.Parameters.Add(new SQLiteParameter("@ServerName", CheckFieldlengthWithTruncate((rec.Rec.ServerName == null) ? "null" : rec.Rec.ServerName, 256, "ServerName")));
            // CurrentAppPage is cut to 40 characters, the same limit HIPAALogAddRec uses.
            cmd.Parameters.Add(new SQLiteParameter("@CurrentAppPage", CheckFieldlengthWithTruncate((rec.Rec.CurrentAppPage == null) ? "null" : rec.Rec.CurrentAppPage, 40, "CurrentAppPage")));
            cmd.Parameters.Add(new SQLiteParameter("@Label", CheckFieldlengthWithTruncate((rec.Rec.Label == null) ? "null" : rec.Rec.Label, 128, "Label")));
            cmd.Parameters.Add(new SQLiteParameter("@RecordIds", CheckFieldlengthWithTruncate((rec.Rec.RecordIds == null) ? "null" : rec.Rec.RecordIds, 1024, "RecordIds")));
            cmd.Parameters.Add(new SQLiteParameter("@SchemaIds", CheckFieldlengthWithTruncate((rec.Rec.SchemaIds == null) ? "null" : rec.Rec.SchemaIds, 1024, "SchemaIds")));
            cmd.Parameters.Add(new SQLiteParameter("@Cio", CheckFieldlengthWithTruncate((rec.Rec.Cio.ToString() == null) ? "null" : rec.Rec.Cio.ToString(), 32, "Cio")));
            cmd.Parameters.Add(new SQLiteParameter("@InstallationType", rec.Rec.InstallationType));
            cmd.Parameters.Add(new SQLiteParameter("@ProductArea", CheckFieldlengthWithTruncate((rec.Rec.ProductArea.ToString() == null) ? "null" : rec.Rec.ProductArea.ToString(), 32, "ProductArea")));
            cmd.Parameters.Add(new SQLiteParameter("@Details", CheckFieldlengthWithTruncate((rec.Rec.Details == null) ? "null" : rec.Rec.Details, 1024, "Details")));
            cmd.Parameters.Add(new SQLiteParameter("@Category", CheckFieldlengthWithTruncate((rec.Rec.Category.ToString() == null) ? "null" : rec.Rec.Category.ToString(), 32, "Category")));
            cmd.Parameters.Add(new SQLiteParameter("@IpAddress", CheckFieldlengthWithTruncate((rec.Rec.IpAddress == null) ? "null" : rec.Rec.IpAddress, 64, "IpAddress")));
            cmd.Parameters.Add(new SQLiteParameter("@MacAddress", CheckFieldlengthWithTruncate((rec.Rec.MacAddress == null) ? "null" : rec.Rec.MacAddress, 20, "MacAddress")));
            cmd.Parameters.Add(new SQLiteParameter("@SessionId", CheckFieldlengthWithTruncate((rec.Rec.SessionId == null) ? "null" : rec.Rec.SessionId, 64, "SessionId")));
            cmd.Parameters.Add(new SQLiteParameter("@FormName", CheckFieldlengthWithTruncate((rec.Rec.FormName == null) ? "null" : rec.Rec.FormName, 160, "FormName")));
            cmd.Parameters.Add(new SQLiteParameter("@ControlName", CheckFieldlengthWithTruncate((rec.Rec.ControlName == null) ? "null" : rec.Rec.ControlName, 80, "ControlName")));
            // Additional arrives already padded by MigrateData where its pass pads it, and is cut
            // to 4096 characters here.
            cmd.Parameters.Add(new SQLiteParameter("@Additional", CheckFieldlengthWithTruncate((rec.Rec.Additional == null) ? "null" : rec.Rec.Additional, 4096, "Additional")));
            cmd.ExecuteNonQuery();
        }
        #endregion
    }
}
