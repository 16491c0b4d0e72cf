// Stand-in for the maker's CoreUtil assembly: the states of the SQL Server Compact to SQLite migration.
namespace CoreUtil
{
    public class ServerSettings
    {
        public enum SQLCEtoSQLiteEnum { NONE, Version1, Version2, Version3, Done }
    }
}
