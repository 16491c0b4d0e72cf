/*
 * Turns lists from the two older log sources into lists of the host's HIPAALogRec, keeping their
 * order and giving null for a null list.
 */
using System.Collections.Generic;
using System.Linq;

namespace Privevex.Noah.ActivityLogSQLite
{
    // Converts the records of the older logs to the host's records.
    public static class CEAndHipaaLogAdapter
    {
        /// <summary>
        /// Hands back the record each migration row already carries, so the result holds those same
        /// objects rather than copies, and the wrapper's own data such as ID is dropped.
        /// </summary>
        public static List<NoahDataObjects.HIPAALogRec> ConvertList(List<MigrationRec> migrationRecs)
        {
            if (migrationRecs == null)
                return null;
            return migrationRecs.Select(migrationRec => migrationRec.Rec).ToList();
        }

        /// <summary>
        /// Builds a new host record field by field; host fields with no counterpart here, such as
        /// CurrentAppPage, MacAddress, SessionId, FormName and ControlName, keep their default of
        /// null.
        /// </summary>
        public static List<NoahDataObjects.HIPAALogRec> ConvertList(List<HIPAALog.HIPAALog.HIPAALogRec> oldRecs)
        {
            if (oldRecs == null)
                return null;
            return oldRecs.Select(oldRec => new NoahDataObjects.HIPAALogRec
            {
                DateTime = oldRec.DateTime,
                InteractionId = oldRec.InteractionId,
                UserName = oldRec.UserName,
                AccessLevel = oldRec.AccessLevel,
                ServerName = oldRec.ServerName,
                Label = oldRec.Label,
                RecordIds = oldRec.RecordIds,
                SchemaIds = oldRec.SchemaIds,
                Cio = oldRec.Cio,
                InstallationType = oldRec.InstallationType,
                ProductArea = oldRec.ProductArea,
                Details = oldRec.Details,
                Category = oldRec.Category,
                IpAddress = oldRec.IpAddress,
                Additional = oldRec.Additional
            }).ToList();
        }
    }
}
