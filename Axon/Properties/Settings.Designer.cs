namespace Axon.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string CombinedSTLfilepath {
            get {
                return ((string)(this["CombinedSTLfilepath"]));
            }
            set {
                this["CombinedSTLfilepath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string Material1STLfilepath {
            get {
                return ((string)(this["Material1STLfilepath"]));
            }
            set {
                this["Material1STLfilepath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string Material2STLfilepath {
            get {
                return ((string)(this["Material2STLfilepath"]));
            }
            set {
                this["Material2STLfilepath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string CombinedProfile {
            get {
                return ((string)(this["CombinedProfile"]));
            }
            set {
                this["CombinedProfile"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string Material1Profile {
            get {
                return ((string)(this["Material1Profile"]));
            }
            set {
                this["Material1Profile"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string Material2Profile {
            get {
                return ((string)(this["Material2Profile"]));
            }
            set {
                this["Material2Profile"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int PrinterType {
            get {
                return ((int)(this["PrinterType"]));
            }
            set {
                this["PrinterType"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public int NumExtruders {
            get {
                return ((int)(this["NumExtruders"]));
            }
            set {
                this["NumExtruders"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Default")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string SelectedBuildStyleProfileName {
            get {
                return ((string)(this["SelectedBuildStyleProfileName"]));
            }
            set {
                this["SelectedBuildStyleProfileName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("ABS white")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string Extruder1MaterialProfileName {
            get {
                return ((string)(this["Extruder1MaterialProfileName"]));
            }
            set {
                this["Extruder1MaterialProfileName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("PLA white")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string Extruder2MaterialProfileName {
            get {
                return ((string)(this["Extruder2MaterialProfileName"]));
            }
            set {
                this["Extruder2MaterialProfileName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("None")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string Extruder3MaterialProfileName {
            get {
                return ((string)(this["Extruder3MaterialProfileName"]));
            }
            set {
                this["Extruder3MaterialProfileName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public bool FirstRun {
            get {
                return ((bool)(this["FirstRun"]));
            }
            set {
                this["FirstRun"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Skeinforge 44")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string SkeinforgeFolder {
            get {
                return ((string)(this["SkeinforgeFolder"]));
            }
            set {
                this["SkeinforgeFolder"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string MainWindowPlacement {
            get {
                return ((string)(this["MainWindowPlacement"]));
            }
            set {
                this["MainWindowPlacement"] = value;
            }
        }
    }
}
