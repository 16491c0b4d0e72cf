// Plain stand-ins for the maker's PersistentData, NoahGlobals and NoahDataAccess assemblies and its pass phrase
// decoder. They are reached only from private code that nothing calls, or with a pass phrase that is never set.
using System;
using System.Collections.Generic;
using NoahDataObjects;

namespace Privevex.Noah.PersistentDataRecords
{
    public class PassPhraseDecoder
    {
        // No working decoder: the pass phrase is handed back as it is.
        public string Decode(string passPhrase)
        {
            return passPhrase;
        }
    }
}

namespace PersistentData
{
    public static class File
    {
        public enum DataRegion { WarehouseDat }

        // The licence check stays in force: it always refuses.
        public static bool VerifyLic1(DataRegion region)
        {
            return false;
        }

        public static void ConversionStart(string log, string version, string config, string paths)
        {
        }

        public static int CompareEntryVersionToSetupVersion(DataRegion region, int major, int minor, int build)
        {
            return -1;
        }
    }
}

namespace NoahGlobals
{
    public class Global
    {
        public static readonly Global Instance = new Global();
        public object SiteArchitectureOptions;
        public object ProfileCallContext;
    }
}

namespace NoahDataAccess
{
    public class NoahCoreContent
    {
        public NoahCoreContent(object siteArchitectureOptions)
        {
        }

        public List<HIPAALogRec> HIPAALogRetriveRecs(object objNextRec, DateTime startDt, DateTime stopDt, object callContext)
        {
            return new List<HIPAALogRec>();
        }

        public void HIPAALogAddRec(HIPAALogRec hlr)
        {
        }
    }
}
