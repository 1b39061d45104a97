/*
 * Keeps the assistant's user choices and timings through the .NET settings framework, which finds
 * one setting per attributed property by reflection. Every getter and setter goes through the base
 * indexer with the property's own name as key. The default strings in the attributes are converted
 * to each property's declared type.
 */
using System.Configuration;

namespace Ixtevik.XitAssistant.Properties
{
    /// <summary>
    /// アプリケーション設定。User-scoped values are saved per user; the application-scoped service
    /// addresses are read from the application's .config file, with these defaults when it has none.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized flags this same instance so the base indexer locks on each access, and
        /// returns it unchanged, which is why the cast succeeds. All callers share this one
        /// instance.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The indexer key must be the property's name, because the base class finds the setting by
        /// it; a key that names no property throws SettingsPropertyNotFoundException. A set value
        /// is kept in memory and reaches the user's config file only when Save is called.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsUpgraded
        {
            get => (bool)this[nameof(IsUpgraded)];
            set => this[nameof(IsUpgraded)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool IsMicEnabled
        {
            get => (bool)this[nameof(IsMicEnabled)];
            set => this[nameof(IsMicEnabled)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool IsNotificationEnabled
        {
            get => (bool)this[nameof(IsNotificationEnabled)];
            set => this[nameof(IsNotificationEnabled)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool IsFirstShow
        {
            get => (bool)this[nameof(IsFirstShow)];
            set => this[nameof(IsFirstShow)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool WindowMinimized
        {
            get => (bool)this[nameof(WindowMinimized)];
            set => this[nameof(WindowMinimized)] = value;
        }

        /// <summary>
        /// The string "100" is converted to the declared double on load. The getter's cast then
        /// unboxes it and would throw if the stored object had another type.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("100")]
        public double WindowTop
        {
            get => (double)this[nameof(WindowTop)];
            set => this[nameof(WindowTop)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("100")]
        public double WindowLeft
        {
            get => (double)this[nameof(WindowLeft)];
            set => this[nameof(WindowLeft)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public int TriggerWords
        {
            get => (int)this[nameof(TriggerWords)];
            set => this[nameof(TriggerWords)] = value;
        }

        /// <summary>
        /// TimeSpan defaults are read as hh:mm:ss, so "00:05:00" is five minutes. By the same
        /// reading the speech timeouts below default to six seconds, then one, five and five.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("00:05:00")]
        public System.TimeSpan RecommendTimeSpan
        {
            get => (System.TimeSpan)this[nameof(RecommendTimeSpan)];
            set => this[nameof(RecommendTimeSpan)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("00:00:06")]
        public System.TimeSpan SpeechRecognizerInitialSilenceTimeout
        {
            get => (System.TimeSpan)this[nameof(SpeechRecognizerInitialSilenceTimeout)];
            set => this[nameof(SpeechRecognizerInitialSilenceTimeout)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("00:00:01")]
        public System.TimeSpan SpeechRecognizerEndSilenceTimeout
        {
            get => (System.TimeSpan)this[nameof(SpeechRecognizerEndSilenceTimeout)];
            set => this[nameof(SpeechRecognizerEndSilenceTimeout)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("00:00:05")]
        public System.TimeSpan SpeechRecognizerBabbleTimeout
        {
            get => (System.TimeSpan)this[nameof(SpeechRecognizerBabbleTimeout)];
            set => this[nameof(SpeechRecognizerBabbleTimeout)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("00:00:05")]
        public System.TimeSpan SpeechRecognizerAutoStopSilenceTimeout
        {
            get => (System.TimeSpan)this[nameof(SpeechRecognizerAutoStopSilenceTimeout)];
            set => this[nameof(SpeechRecognizerAutoStopSilenceTimeout)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("00:00:10")]
        public System.TimeSpan MessageToCompactTime
        {
            get => (System.TimeSpan)this[nameof(MessageToCompactTime)];
            set => this[nameof(MessageToCompactTime)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("00:00:05")]
        public System.TimeSpan ResultToCompactTime
        {
            get => (System.TimeSpan)this[nameof(ResultToCompactTime)];
            set => this[nameof(ResultToCompactTime)] = value;
        }

        /// <summary>
        /// Thirty seconds unless a saved user value overrides it. Like every user-scoped value
        /// here, it can differ per Windows user.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("00:00:30")]
        public System.TimeSpan UserTextInputTimeout
        {
            get => (System.TimeSpan)this[nameof(UserTextInputTimeout)];
            set => this[nameof(UserTextInputTimeout)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("00:00:02")]
        public System.TimeSpan RecommendInputDelay
        {
            get => (System.TimeSpan)this[nameof(RecommendInputDelay)];
            set => this[nameof(RecommendInputDelay)] = value;
        }

        /// <summary>
        /// There is no setter, so code cannot change this address; it comes from the .config file
        /// or this default. A per-user Save never writes application-scoped settings.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("https://chat-service.example/")]
        public string ChatEndpoint => (string)this[nameof(ChatEndpoint)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("https://program-ranking.example/")]
        public string RankingServerAddress => (string)this[nameof(RankingServerAddress)];
    }
}
