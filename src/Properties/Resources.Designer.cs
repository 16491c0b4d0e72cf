namespace Privevex.Noah.ActivityLogSQLite.Properties {
    using System;
    
    
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("Privevex.Noah.ActivityLogSQLite.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string strAllDone {
            get {
                return ResourceManager.GetString("strAllDone", resourceCulture);
            }
        }
        
        internal static string strDecryption {
            get {
                return ResourceManager.GetString("strDecryption", resourceCulture);
            }
        }
        
        internal static string strDecryptionComplete {
            get {
                return ResourceManager.GetString("strDecryptionComplete", resourceCulture);
            }
        }
        
        internal static string strEncryptionIncomplete {
            get {
                return ResourceManager.GetString("strEncryptionIncomplete", resourceCulture);
            }
        }
    }
}
