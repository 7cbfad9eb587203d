/*
 * Typed per-user settings for station identity, antenna, rig control port and map tile address
 * formats. Each property reads and writes the settings store under its own name. Values are the
 * defaults below until changed, and changes persist only when Save is called on the shared
 * instance.
 */
namespace ZalreLor.Properties {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "18.10.0.0")]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Usage", "CA2237:MarkISerializableTypesWithSerializable")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized wraps the single instance so that property access is thread-safe; callers
        /// reach it through Default.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// User-scoped with an empty default, so it holds nothing until the user enters a call.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string StationCall {
            get {
                // The indexer key must match the property name exactly; renaming one without the
                // other makes the lookup fail at run time.
                return ((string)(this["StationCall"]));
            }
            set {
                this["StationCall"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string StationGrid {
            get {
                return ((string)(this["StationGrid"]));
            }
            set {
                this["StationGrid"] = value;
            }
        }
        
        /// <summary>
        /// This default is the value used until another profile is saved.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Directional / Hexbeam")]
        public string AntennaProfile {
            get {
                return ((string)(this["AntennaProfile"]));
            }
            set {
                this["AntennaProfile"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CatPort {
            get {
                return ((string)(this["CatPort"]));
            }
            set {
                this["CatPort"] = value;
            }
        }
        
        /// <summary>
        /// The default is 0, not a usable serial rate, until a value is saved.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int CatBaud {
            get {
                // The store returns an object, which is unboxed to int here.
                return ((int)(this["CatBaud"]));
            }
            set {
                this["CatBaud"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CatRigModel {
            get {
                return ((string)(this["CatRigModel"]));
            }
            set {
                this["CatRigModel"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CatProtocolFamily {
            get {
                return ((string)(this["CatProtocolFamily"]));
            }
            set {
                this["CatProtocolFamily"] = value;
            }
        }
        
        /// <summary>
        /// Tile address format; the console fills in {0} zoom, {1} row and {2} column.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://basemap.nationalmap.gov/arcgis/rest/services/USGSImageryOnly/MapServer/tile/{0}/{1}/{2}")]
        public string UsgsImageryTileFmt {
            get {
                return ((string)(this["UsgsImageryTileFmt"]));
            }
            // Any string is accepted; the placeholders are not checked until the format is
            // applied.
            set {
                this["UsgsImageryTileFmt"] = value;
            }
        }
        
        /// <summary>
        /// Tile address format; the console fills in {0} zoom, {1} row and {2} column.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://basemap.nationalmap.gov/arcgis/rest/services/USGSTopo/MapServer/tile/{0}/{1}/{2}")]
        public string UsgsTopoTileFmt {
            get {
                return ((string)(this["UsgsTopoTileFmt"]));
            }
            set {
                this["UsgsTopoTileFmt"] = value;
            }
        }
    }
}
