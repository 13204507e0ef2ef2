namespace MelreTec.ViewModel.Properties {

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.14.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default => defaultInstance;

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DontShowRecommendedResolution {
            get {
                return ((bool)(this["DontShowRecommendedResolution"]));
            }
            set {
                this["DontShowRecommendedResolution"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string NewFeaturesSeenVersion {
            get {
                return ((string)(this["NewFeaturesSeenVersion"]));
            }
            set {
                this["NewFeaturesSeenVersion"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ReportReporter {
            get {
                return ((string)(this["ReportReporter"]));
            }
            set {
                this["ReportReporter"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ReportLogoPath {
            get {
                return ((string)(this["ReportLogoPath"]));
            }
            set {
                this["ReportLogoPath"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ReportAutoScaleGraph {
            get {
                return ((bool)(this["ReportAutoScaleGraph"]));
            }
            set {
                this["ReportAutoScaleGraph"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Viscosity vs Time")]
        public string DefaultPreviewChartType {
            get {
                return ((string)(this["DefaultPreviewChartType"]));
            }
            set {
                this["DefaultPreviewChartType"] = value;
            }
        }
    }
}
