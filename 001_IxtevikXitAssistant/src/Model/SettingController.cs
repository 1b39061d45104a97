/*
 * Exposes three boolean user settings as properties that read and write Settings.Default directly,
 * each saving on change.
 */
using Ixtevik.XitAssistant.Properties;

namespace Ixtevik.XitAssistant.Model
{
    public class SettingController
    {
        public bool IsUpgraded
        {
            get => Settings.Default.IsUpgraded;
            set
            {
                // Saving only on a real change avoids a settings write when the same value is
                // assigned again; the other two properties follow the same pattern.
                if (Settings.Default.IsUpgraded != value)
                {
                    Settings.Default.IsUpgraded = value;
                    // Save persists the value immediately, so it survives a restart without a
                    // separate save call.
                    Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// マイクミュート
        /// </summary>
        public bool IsMicEnabled
        {
            get => Settings.Default.IsMicEnabled;
            set
            {
                if (Settings.Default.IsMicEnabled != value)
                {
                    Settings.Default.IsMicEnabled = value;
                    Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// 警告音
        /// </summary>
        public bool IsNotificationEnabled
        {
            get => Settings.Default.IsNotificationEnabled;
            set
            {
                if (Settings.Default.IsNotificationEnabled != value)
                {
                    Settings.Default.IsNotificationEnabled = value;
                    Settings.Default.Save();
                }
            }
        }

    }
}
