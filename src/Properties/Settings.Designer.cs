namespace Privevex.Noah.ActivityLogSQLite.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public int FileSizeCheckFrequency {
            get {
                return ((int)(this["FileSizeCheckFrequency"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("512")]
        public int SQLiteBufferPageKb {
            get {
                return ((int)(this["SQLiteBufferPageKb"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("4090")]
        public int MaxDatabaseFileSizeInMB {
            get {
                return ((int)(this["MaxDatabaseFileSizeInMB"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("ActivityLog")]
        public string IaInteractionId {
            get {
                return ((string)(this["IaInteractionId"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Database.sdf")]
        public string CEDatabaseFilename {
            get {
                return ((string)(this["CEDatabaseFilename"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Database.dat")]
        public string DatabaseFilename {
            get {
                return ((string)(this["DatabaseFilename"]));
            }
        }
        
        // The site's encoded pass phrase: not set here.
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string SitePassPhrase {
            get {
                return ((string)(this["SitePassPhrase"]));
            }
        }
        
        // Seconds to wait after a progress message, and the progress step.
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int ProgressUpdate {
            get {
                return ((int)(this["ProgressUpdate"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int ProgressDefaultUpdateNo {
            get {
                return ((int)(this["ProgressDefaultUpdateNo"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("SELECT * FROM [HipaaLog] WHERE [ID] >= @ID AND [ID] <= @MaxID ORDER BY [ID]")]
        public string OldTableMigrateQuery {
            get {
                return ((string)(this["OldTableMigrateQuery"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("SELECT [ID], [DateTime], [InteractionId], [UserName], [AccessLevel], [ServerName], [Label], [RecordIds], [SchemaIds], [Cio], [InstallationType], [ProductArea], [Details], [Category], [IpAddress], [Additional], [FormName], [ControlName], [CurrentAppPage] FROM [HipaaLog] WHERE [ID] >= @ID AND [ID] <= @MaxID ORDER BY [ID]")]
        public string LatestTableMigrateQuery {
            get {
                return ((string)(this["LatestTableMigrateQuery"]));
            }
        }
    }
}
