// Stand-in for the host's NoahDataObjects assembly: the activity log record and its enums.
using System;

namespace NoahDataObjects
{
    public enum AccessLevel { None, Read, Write, Administrator }

    public enum Cio { None, Create, Import, Open }

    public enum ProductArea { None, Core, Module, Server }

    public enum ActivityCategory { None, Login, Patient, Setup }

    public class HIPAALogRec
    {
        public DateTime DateTime;
        public string InteractionId;
        public string UserName;
        public AccessLevel AccessLevel;
        public string ServerName;
        public string CurrentAppPage;
        public string Label;
        public string RecordIds;
        public string SchemaIds;
        public Cio Cio;
        public string InstallationType;
        public ProductArea ProductArea;
        public string Details;
        public ActivityCategory Category;
        public string IpAddress;
        public string MacAddress;
        public string SessionId;
        public string FormName;
        public string ControlName;
        public string Additional;
    }
}
