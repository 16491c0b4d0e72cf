// Replacement for the host's older HIPAA log (HIPAALog assembly), which can't be had here: it reads that log's
// archive files (*.noah4HipaaLog), here plain text with one record a line, its fields tab-separated in the order below.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using NoahDataObjects;

namespace HIPAALog
{
    public class HIPAALog
    {
        public class HIPAALogRec
        {
            public DateTime DateTime;
            public string InteractionId;
            public string UserName;
            public AccessLevel AccessLevel;
            public string ServerName;
            public string Label;
            public string RecordIds;
            public string SchemaIds;
            public Cio Cio;
            public string InstallationType;
            public ProductArea ProductArea;
            public string Details;
            public ActivityCategory Category;
            public string IpAddress;
            public string Additional;
        }

        // The whole file is read on the first call; a call that goes on from it has nothing more.
        public List<HIPAALogRec> HIPAALogRetrieveArchivedRecords(ref object objNextRec, DateTime startDt, DateTime stopDt, string fileName)
        {
            if (objNextRec != null)
                return null;
            objNextRec = fileName;
            List<HIPAALogRec> recs = new List<HIPAALogRec>();
            foreach (string line in File.ReadAllLines(fileName))
            {
                if (line.Length == 0)
                    continue;
                string[] fields = line.Split('\t');
                HIPAALogRec rec = new HIPAALogRec
                {
                    DateTime = DateTime.Parse(fields[0], CultureInfo.InvariantCulture),
                    InteractionId = fields[1],
                    UserName = fields[2],
                    AccessLevel = (AccessLevel)Enum.Parse(typeof(AccessLevel), fields[3]),
                    ServerName = fields[4],
                    Label = fields[5],
                    RecordIds = fields[6],
                    SchemaIds = fields[7],
                    Cio = (Cio)Enum.Parse(typeof(Cio), fields[8]),
                    InstallationType = fields[9],
                    ProductArea = (ProductArea)Enum.Parse(typeof(ProductArea), fields[10]),
                    Details = fields[11],
                    Category = (ActivityCategory)Enum.Parse(typeof(ActivityCategory), fields[12]),
                    IpAddress = fields[13],
                    Additional = fields[14]
                };
                if (startDt <= rec.DateTime && rec.DateTime <= stopDt)
                    recs.Add(rec);
            }
            return recs;
        }
    }
}
