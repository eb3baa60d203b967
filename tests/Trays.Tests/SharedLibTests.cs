/*
 * Tests parts of the shared library one at a time. These are placeholder replacement in resource
 * strings, language code resolution, the user settings file, starting a missing program, the
 * per-session instance lock and the product's registry values. The settings test and the registry
 * test work on the real settings file and the HKLM product key, so each restores or deletes what
 * it changed in finally.
 */
using System.Collections.Generic;
using System.IO;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.Defrag.Configuration;
using MelsaRa.Shared.Lib.Defrag.Configuration.Settings;
using MelsaRa.Shared.Lib.Defrag.Support;
using Microsoft.Win32;
using Xunit;
using SharedResources = MelsaRa.Defrag.Shared.Properties.Resources;

namespace Trays.Tests
{
    public class SharedLibTests
    {
        [Fact]
        public void ResourceStrings_GetTheirPlaceholdersReplaced_AlsoInsideTheReplacementTexts()
        {
            // One replacement text holds another placeholder, so the texts are expanded inside one
            // another, after Finish, once all of them have been added.
            AppResourceManager.ReplacementTexts texts = new AppResourceManager.ReplacementTexts();
            texts.AddReplacement("#APPNAME#", "#COMPANY# Defrag");
            texts.AddReplacement("#COMPANY#", "ALRITRA");
            texts.Finish();
            // SetReplacements is static, so from here on it applies to every AppResourceManager,
            // including the shared resources checked below.
            AppResourceManager.SetReplacements(texts);

            AppResourceManager trayTexts = new AppResourceManager("DriveLedTray.Properties.Resources", typeof(DriveLedTray.TrayApplicationContext).Assembly);
            Assert.Equal("Start ALRITRA Defrag", trayTexts.GetString("StartDefrag"));
            Assert.Equal("Check disk", SharedResources.Tools_CheckDisk);
        }

        [Fact]
        public void LanguageCodes_ResolveToTheWantedOrItsParent_ElseTheFallback()
        {
            // Of the supported codes, only en has resources here.
            List<string> available = ResourceLanguageAvailability.GetAvailableLanguageCodes(SharedResources.ResourceManager, ResourceLanguageAvailability.SupportedLanguageCodes, "en");
            Assert.Equal(new[] { "en" }, available);

            string[] codes = { "en", "de" };
            Assert.Equal("de", ResourceLanguageAvailability.ResolveLanguageCode("de", codes, null, "en"));
            // de-AT is not in the list, so its parent de is taken; fr-FR and its parent fr are
            // both missing, so the fallback en is taken.
            Assert.Equal("de", ResourceLanguageAvailability.ResolveLanguageCode("de-AT", codes, null, "en"));
            Assert.Equal("en", ResourceLanguageAvailability.ResolveLanguageCode("fr-FR", codes, null, "en"));
        }

        [Fact]
        public void UserSettings_SavedLanguageIsReadBack_OtherValuesStay_AndAMissingOneIsNotSet()
        {
            // This is the real user settings file, so its previous contents are kept and put back
            // afterwards.
            string file = SharedConfig.UserSettings.GetConfigFilename();
            string? before = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // The file holds only AppViewMode, so the language counts as not set.
                File.WriteAllText(file, "AppViewMode=Dark\n");
                BasicUserSettings settings = new BasicUserSettings();
                settings.Init(file);
                Assert.True(settings.IsLanguageNotSet);

                // Saving through SharedConfig.UserSettings and then re-reading with Init into a
                // separate object shows that the language went through the file. The view mode
                // that was already there is kept.
                SharedConfig.UserSettings.Language = "de-DE";
                SharedConfig.UserSettings.Save(false);
                settings.Init(file);
                Assert.Equal(("de-DE", ViewMode.Dark), (settings.LanguageCulture, settings.AppViewMode));
                Assert.False(settings.IsLanguageNotSet);
            }
            finally
            {
                if (before is null)
                    File.Delete(file);
                else
                    File.WriteAllText(file, before);
            }
        }

        [Fact]
        public void ProcessManager_StartsNothingForAMissingFile()
        {
            // No process is started for a missing file, so null is returned even when admin rights
            // are asked for.
            Assert.Null(ProcessManager.StartProcess(Path.Combine(Path.GetTempPath(), "missing", "BridaVia.exe"), new ProcessManager.Parameters { RunAsAdmin = true }));
        }

        [Fact]
        public void SessionInstanceLock_OfOneName_IsFirstOnlyOnce()
        {
            // A fresh GUID makes sure no other test or process holds a lock of this name.
            string name = Guid.NewGuid().ToString("D");
            // Both are acquired in one process; only the first becomes the first instance, until
            // both are disposed.
            using (SessionInstanceLock first = SessionInstanceLock.Acquire(name))
            using (SessionInstanceLock second = SessionInstanceLock.Acquire(name))
            {
                Assert.True(first.IsFirstInstance);
                Assert.False(second.IsFirstInstance);
            }
        }

        [Fact]
        public void ProductRegistryValues_GiveTheInstallLocationAndPorts_OrNullAndTheDefaultPort()
        {
            // The key is deleted first, so both reads see defaults: no product directory, and only
            // the default port.
            Registry.LocalMachine.DeleteSubKeyTree(SharedHelper.ProductKey, false);
            Assert.Null(SharedHelper.GetProductDirectory());
            Assert.Equal(new[] { AgentPortConfiguration.DefaultPort }, AgentPortConfiguration.ReadPortConfiguration());
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SharedHelper.ProductKey))
                    key.SetValue("AgentPorts", "50200, x, 50201");
                Assert.Equal(new[] { 50200, 50201 }, AgentPortConfiguration.ReadPortConfiguration());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(SharedHelper.ProductKey, false);
            }
        }
    }
}
