/*
 * Checks app-wide behaviour outside any window. SettingController must write the mic and
 * notification switches through to the stored user settings, and PixProcessUtility.Run must refuse
 * a program it cannot find. The tray icon and help pictures must be embedded as WPF resources, and
 * Utility's encryption must round-trip text. The settings test changes real user settings, so it
 * puts them back afterwards.
 */
using System;
using System.Collections;
using System.Linq;
using System.Resources;
using Ixtevik.Common;
using Ixtevik.XitAssistant.Common;
using Ixtevik.XitAssistant.Model;
using Ixtevik.XitAssistant.Properties;
using Ixtevik.XitAssistant.ViewModel;
using Xunit;

namespace Ixtevik.XitAssistant.Tests
{
    public class AppTests
    {
        [Fact]
        public void MicAndNotificationSwitchesAreSavedForTheUser()
        {
            var controller = new SettingController();
            bool mic = controller.IsMicEnabled, notification = controller.IsNotificationEnabled;
            try
            {
                controller.IsMicEnabled = !mic;
                controller.IsNotificationEnabled = !notification;
                // Reload rereads the stored values, so these asserts pass only if the controller
                // saved the switches and did not just set them in memory.
                Settings.Default.Reload();
                Assert.Equal(!mic, Settings.Default.IsMicEnabled);
                Assert.Equal(!notification, Settings.Default.IsNotificationEnabled);
            }
            finally
            {
                // Restores the user's switches even when an assert above fails.
                controller.IsMicEnabled = mic;
                controller.IsNotificationEnabled = notification;
            }
        }

        [Fact]
        public void RunningAProgramThatIsNotBesideTheLibraryFails()
        {
            // Run reports the failure twice: through its return value and through existExe, which
            // says the program file was not found.
            Assert.False(PixProcessUtility.Run("NoSuchAssistant.exe", "Standby", false, out bool existExe));
            Assert.False(existExe);
        }

        [Fact]
        public void TrayIconAndHelpPicturesAreCompiledIn()
        {
            var assembly = typeof(HelpWindowViewModel).Assembly;
            using var reader = new ResourceReader(assembly.GetManifestResourceStream("XitAssistant.g.resources"));
            // WPF keys its compiled resources by lowercase relative path, which is why the picture
            // name is lowercased below.
            var names = reader.Cast<DictionaryEntry>().Select(entry => (string)entry.Key).ToList();
            var help = new HelpWindowViewModel();
            help.SetDefaultItems();

            Assert.Contains("resources/app_icon.ico", names);
            Assert.NotEmpty(help.HelpItemViewModels);
            Assert.All(help.HelpItemViewModels, item =>
            {
                Assert.False(string.IsNullOrEmpty(item.Title));
                // HelpWindow.xaml, in src/View, finds each picture relative to itself.
                Assert.Contains("src/view/" + item.ImageResourceName.ToLowerInvariant(), names);
            });
        }

        [Fact]
        public void EncryptedTextDecryptsBackAndEmptyInputIsRefused()
        {
            Assert.Equal("鍵 key-123", Utility.GetDecStr(Utility.GetEncStr("鍵 key-123")));
            // Decrypting an empty byte array is expected to throw rather than return empty text.
            Assert.Throws<ArgumentException>(() => Utility.DecBinary(Array.Empty<byte>()));
        }
    }
}
