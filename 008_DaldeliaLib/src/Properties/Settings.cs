/*
 * Exposes one shared, thread-synchronized settings instance whose only value is the
 * application-scoped address of the SOAP web service, with a built-in default used when
 * configuration supplies none.
 */
namespace Daldelia.Lib.Properties
{
    /// <summary>
    /// The web-reference settings of the library; an application's applicationSettings section
    /// (e.g. JaltaNo's App.config) overrides the default address of the SOAP service.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that settings access from several threads is
        /// serialized; Default always hands out this one object.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.Configuration.SpecialSetting(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValue("http://localhost:8780/SubtitlesAPI2.asmx")]
        public string Daldelia_Lib_SubtitlesAPI_SubtitlesAPI2
        {
            // The key must match the property name exactly; being application-scoped with no
            // setter, the value changes only through configuration.
            get { return ((string)(this["Daldelia_Lib_SubtitlesAPI_SubtitlesAPI2"])); }
        }
    }
}
