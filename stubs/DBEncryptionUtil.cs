// Replacement for the maker's DBEncryptionUtil assembly. The SQL Server Compact log here is an SQLite file and is
// never encrypted; the migration flag is kept in a small file in the data folder.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using CoreUtil;

namespace DBEncryptionUtil
{
    public class DBDecrypt
    {
        public bool Activate()
        {
            return true;
        }
    }

    public static class DBSettings
    {
        // The program's data folder, as Global.HIMSNoah names it in the activity log.
        static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privevex/Noah");
        static readonly string FlagFile = Path.Combine(DataFolder, "SQLCEtoSQLite.flag");

        public static void UpdateSQLCEtoSQLiteFlag(ServerSettings.SQLCEtoSQLiteEnum flag)
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(FlagFile, flag.ToString());
        }

        // Done once Done is stored, else the version of the CE database found from its columns.
        public static ServerSettings.SQLCEtoSQLiteEnum GetUpdatedSQLCEtoSQLiteFlag()
        {
            if (File.Exists(FlagFile) && File.ReadAllText(FlagFile) == ServerSettings.SQLCEtoSQLiteEnum.Done.ToString())
                return ServerSettings.SQLCEtoSQLiteEnum.Done;
            string ceDatabase = Path.Combine(DataFolder, "Database.sdf");
            if (!File.Exists(ceDatabase))
                return ServerSettings.SQLCEtoSQLiteEnum.NONE;
            List<string> columns = new List<string>();
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + ceDatabase + ";FailIfMissing=True;"))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("PRAGMA table_info([HipaaLog])", conn))
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        columns.Add(reader.GetString(1));
                }
            }
            if (columns.Contains("MacAddress"))
                return ServerSettings.SQLCEtoSQLiteEnum.Version3;
            return columns.Contains("CurrentAppPage") ? ServerSettings.SQLCEtoSQLiteEnum.Version2 : ServerSettings.SQLCEtoSQLiteEnum.Version1;
        }
    }
}
