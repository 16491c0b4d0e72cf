// Stand-in for the host's NoahDataInterfaces assembly: the interface through which the host calls its activity log plug-in.
using System;
using System.Collections.Generic;
using NoahDataObjects;

namespace NoahDataInterfaces
{
    [Flags]
    public enum HIPAALogCapabilities
    {
        None = 0,
        Retrieve = 1,
        Size = 2,
        Log = 4,
        Archive = 8
    }

    public interface INoah4HIPAALog
    {
        void Init();
        void HIPAALogAddRec(HIPAALogRec hlr, object callContext);
        List<HIPAALogRec> HIPAALogRetrieveRecs(ref object objNextRec, DateTime startDt, DateTime stopDt, object callContext);
        List<HIPAALogRec> HIPAALogRetrieveArchivedRecords(ref object objNextRec, DateTime startDt, DateTime stopDt, string archiveFile, object callContext);
        long HIPAALogSize();
        string HIPAALogGetArchivedPath(object callContext);
        bool HIPAALogSaveArchivedPath(string path, object callContext);
        string[] HIPAALogGetArchivedFiles(object callContext);
        int HIPAALogArchiveRecords(DateTime priorToDate, object callContext);
        int HIPAALogDeleteRecords(DateTime priorToDate, object callContext);
        object HIPAALogBackupActivityLog(string backupPath, object callContext);
        object HIPAALogRestoreActivityLog(string backupPath, object callContext);
        HIPAALogCapabilities HIPAALogGetCapabilties(object callContext);
    }
}
