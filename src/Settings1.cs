using System.Collections.Specialized;
using System.Configuration;

namespace SoundBreak
{
    /// <summary>
    /// The user settings in which LydKontroll persists its snapshot of the sessions' mute flags.
    /// </summary>
    internal sealed class Settings1 : ApplicationSettingsBase
    {
        static Settings1 _defaultInstance = (Settings1)Synchronized(new Settings1());

        public static Settings1 Default
        {
            get { return _defaultInstance; }
        }

        /// <summary>
        /// The identifiers of the sessions that were already muted when the snapshot was taken.
        /// </summary>
        [UserScopedSetting]
        public StringCollection MuteSettings
        {
            get { return (StringCollection)this["MuteSettings"]; }
            set { this["MuteSettings"] = value; }
        }

        /// <summary>
        /// Whether a snapshot is saved that an unlock has not yet given back.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool StateSaved
        {
            get { return (bool)this["StateSaved"]; }
            set { this["StateSaved"] = value; }
        }
    }
}
