using System;
using System.Linq;
using NoahDataObjects;

namespace Privevex.Noah.ActivityLogSQLite
{
    // This class is used for Migration of activity log from SQLCE to SQLite.

    public class MigrationRec
    {
        /// <summary>
        /// ID is the source table key. LogDateTime repeats Rec.DateTime and is used for date
        /// filtering.
        /// </summary>
        public int ID;
        public DateTime LogDateTime;
        public HIPAALogRec Rec;
    }
}
