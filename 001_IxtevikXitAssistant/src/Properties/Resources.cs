/*
 * Looks up display strings through one shared ResourceManager. No culture is passed, so each read
 * uses the thread's CurrentUICulture and falls back to the neutral resources when that culture has
 * no entry.
 */
using System.Resources;

namespace Ixtevik.XitAssistant.Properties
{
    /// <summary>
    /// 画面に表示する文字列。Each property reads the string of its name from Resources.resx.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The base name must equal the manifest name of the embedded .resources in this assembly.
        /// Otherwise the first GetString throws MissingManifestResourceException instead of
        /// returning a string.
        /// </summary>
        private static readonly ResourceManager sResourceManager =
            new ResourceManager("Ixtevik.XitAssistant.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// nameof makes the looked-up key follow the property name, so renaming a property also
        /// changes its key and the resx entry must be renamed with it. A key missing from the
        /// resources gives null, not an exception.
        /// </summary>
        internal static string MSG_WAITING_INITIALIZE => sResourceManager.GetString(nameof(MSG_WAITING_INITIALIZE));
        internal static string MSG_FIRST_INFO => sResourceManager.GetString(nameof(MSG_FIRST_INFO));
        internal static string MSG_AFTER_FIRST_ORDER => sResourceManager.GetString(nameof(MSG_AFTER_FIRST_ORDER));
        internal static string MSG_WAITING_VOICE_INPUT => sResourceManager.GetString(nameof(MSG_WAITING_VOICE_INPUT));
        internal static string MSG_PRIVACY_STATEMENT_DECLINED => sResourceManager.GetString(nameof(MSG_PRIVACY_STATEMENT_DECLINED));
        internal static string MSG_ERR_CAN_NOT_EXECUTE => sResourceManager.GetString(nameof(MSG_ERR_CAN_NOT_EXECUTE));
        internal static string MSG_ERR_NO_SERVICE => sResourceManager.GetString(nameof(MSG_ERR_NO_SERVICE));
        internal static string MSG_ERR_NO_XIT => sResourceManager.GetString(nameof(MSG_ERR_NO_XIT));
        internal static string MSG_ERR_GET_SERVICE_LIST_FAILED => sResourceManager.GetString(nameof(MSG_ERR_GET_SERVICE_LIST_FAILED));
        internal static string MSG_ERR_SERVICE_LIST_EMPTY => sResourceManager.GetString(nameof(MSG_ERR_SERVICE_LIST_EMPTY));
        internal static string MSG_PREVIEW_RECOMMEND => sResourceManager.GetString(nameof(MSG_PREVIEW_RECOMMEND));
        internal static string MSG_RESERVE_RECOMMEND => sResourceManager.GetString(nameof(MSG_RESERVE_RECOMMEND));
        internal static string MSG_RES_TV_ON => sResourceManager.GetString(nameof(MSG_RES_TV_ON));
        internal static string MSG_RES_TV_OFF => sResourceManager.GetString(nameof(MSG_RES_TV_OFF));
        internal static string MSG_RES_SELECT_SERVICE => sResourceManager.GetString(nameof(MSG_RES_SELECT_SERVICE));
        internal static string MSG_RES_EPG => sResourceManager.GetString(nameof(MSG_RES_EPG));
        internal static string MSG_RES_REC_LIST => sResourceManager.GetString(nameof(MSG_RES_REC_LIST));
        internal static string MSG_RES_RESERVE_LIST => sResourceManager.GetString(nameof(MSG_RES_RESERVE_LIST));
        internal static string MSG_RES_START_REC => sResourceManager.GetString(nameof(MSG_RES_START_REC));
        internal static string MSG_RES_PREVIEW_RANK => sResourceManager.GetString(nameof(MSG_RES_PREVIEW_RANK));
        internal static string MSG_RES_RESERVE_RANK => sResourceManager.GetString(nameof(MSG_RES_RESERVE_RANK));
        internal static string MSG_RES_SELECT_PROGRAM => sResourceManager.GetString(nameof(MSG_RES_SELECT_PROGRAM));
        internal static string MSG_RES_RESERVE_PROGRAM => sResourceManager.GetString(nameof(MSG_RES_RESERVE_PROGRAM));
        /// <summary>
        /// Each read goes back to the ResourceManager, which caches the resource sets it has
        /// loaded. A change of CurrentUICulture therefore shows on the next read without rebuilding
        /// anything.
        /// </summary>
        internal static string TEXT_HELP_ITEM_1 => sResourceManager.GetString(nameof(TEXT_HELP_ITEM_1));
        internal static string TEXT_HELP_ITEM_2 => sResourceManager.GetString(nameof(TEXT_HELP_ITEM_2));
        internal static string TEXT_HELP_ITEM_3 => sResourceManager.GetString(nameof(TEXT_HELP_ITEM_3));
        internal static string TEXT_PLACEHOLDER_SEND_ORDER => sResourceManager.GetString(nameof(TEXT_PLACEHOLDER_SEND_ORDER));
    }
}
