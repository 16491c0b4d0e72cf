/*
 * Pool entry used by ActivityLogSQLite.OpenConnection: the SQLite connection, the database file it
 * is set up for, and whether it has been handed out. An empty FullFileName marks a blank entry
 * that the lookup accepts for any file. A set InUse keeps the entry from being handed out again.
 */
using System.Data.SQLite;
using Privevex.Noah.ActivityLogSQLite;
using System.Runtime.CompilerServices;


namespace Privevex.Noah.ActivityLogSQLite
{
    public class DbFileConnection
    {
        #region Public Member Variables

        private SQLiteConnection _connection;
        private string _fullFileName;
        private bool _inUse;

        #endregion

        #region Public Properties
        public SQLiteConnection Connection {
            get {
                return (_connection);
            }
            set {
                _connection = value;
            }
        }
        public string FullFileName {
            get {
                return ( _fullFileName);
            }
            set {
                _fullFileName = value;
            }
        }
        public bool InUse {
            get {
                return (_inUse);
            }
            set {
                _inUse = value;
            }
        }
        #endregion
    }
}
