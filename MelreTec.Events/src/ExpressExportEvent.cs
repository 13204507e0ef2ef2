/*
 * Pairs report metadata with express settings; the constructor sets both properties from its
 * arguments, and both stay publicly settable afterwards.
 */
using GaldeBex;

namespace MelreTec.Events
{
    public class ExpressExportEvent
    {
        public ReportMetadata MetaData { get; set; }
        public ExpressSettingsData SettingData { get; set; }
        public ExpressExportEvent( ReportMetadata metaData, ExpressSettingsData settingsData )
        {
            MetaData = metaData;
            SettingData = settingsData;
        }
    }
}
