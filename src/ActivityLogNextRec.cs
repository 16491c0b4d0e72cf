/*
 * Paging cursor for log retrieval: RecNo counts rows already returned, and TotalRecords counts the
 * rows the query matched.
 */
using System;

namespace Privevex.Noah.ActivityLogSQLite
{
    [Serializable]
    public class ActivityLogNextRec
    {
        public int RecNo;
        public int TotalRecords;

        public ActivityLogNextRec(int recNo, int totalRec)
        {
            RecNo = recNo;
            TotalRecords = totalRec;
        }
    }
}
