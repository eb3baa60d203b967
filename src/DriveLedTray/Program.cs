/*
 * Runs the tray application, or performs one command given as the first argument and exits with
 * its code. Queries return 1 for yes and 0 for no. Actions return 0, or 1 when the Run key can't
 * be opened or a caught service call fails. Without a known command, startup sets the UI language
 * and placeholder texts, migrates saved settings, and exits if another process has the same name
 * before running TrayApplicationContext. The run-at-logon commands share one Run key that
 * GetRunKey caches.
 */
using Microsoft.Win32;
using MelsaRa.Shared.Lib.Defrag.Configuration;
using MelsaRa.Shared.Lib.Defrag.Support;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace DriveLedTray
{
    static class Program
    {
        private static BasicUserSettings BasicUserSettings = new();
        private static AppResourceManager AppResourceManager = new();
        /// <summary>
        /// Null until an open succeeds. A failed open leaves it null, so the next call tries again.
        /// </summary>
        private static RegistryKey? rkApp;

        private static RegistryKey? GetRunKey()
        {
            if (rkApp is null)
            {
                try
                {
                    // The true argument requests write access, which SetRunOnStart and
                    // DeleteRunOnStart need.
                    rkApp = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                }
                catch (Exception)
                {
                    rkApp = null;
                }
            }
            return rkApp;
        }

        private static void InitLanguage()
        {
            // read language setting
            BasicUserSettings.Init(SharedConfig.UserSettings.GetConfigFilename());
            var language = BasicUserSettings.LanguageCulture;

            // When the user hasn't chosen a language, the one from SharedHelper is used and saved
            // so later starts read it from settings. An empty result is used for this run only and
            // is not saved.
            if (BasicUserSettings.IsLanguageNotSet)
            {
                language = SharedHelper.GetLanguage();
                if (!string.IsNullOrEmpty(language))
                {
                    SharedConfig.UserSettings.Language = language;
                    SharedConfig.UserSettings.Save(false);
                }
            }

            UICulture.SetCurrentCulture(language);

            // Maps placeholder tokens in resource texts to their substitutes. Finish runs after
            // all additions and before the set is handed to the resource manager.
            AppResourceManager.ReplacementTexts replacements = new();
            replacements.AddReplacement("#APPNAME#", "ALRITRA Defrag");
            replacements.AddReplacement("#COMPANY#", "ALRITRA");
            replacements.AddReplacement("#FULLCOMPANYNAME#", "ALRITRA Software GmbH");
            replacements.AddReplacement("#FULLAPPNAME#", SharedGlobals.ProductNameLong);
            replacements.AddReplacement("#REGWIZARD#", "ALRITRA RegWizard");
            replacements.AddReplacement("#HOMEURI#", SharedGlobals.HomePageURI);
            replacements.AddReplacement("#INTENSIVEOPTIMIZE#", SharedGlobals.IntensiveOptimize);
            replacements.AddReplacement("#DISKCLEANER#", SharedGlobals.DiskCleaner);
            replacements.AddReplacement("#DRIVELED#", SharedGlobals.DriveLED);
            replacements.Finish();
            AppResourceManager.SetReplacements(replacements);
        }

        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Check operation from other process
            if (args.Length != 0)
            {
                // Matches are exact and case-sensitive. An unknown first argument falls through to
                // a normal start.
                if (args[0].Equals(@"IsRunOnStart"))
                {
                    return IsRunOnStart();
                }
                if (args[0].Equals(@"SetRunOnStart"))
                {
                    return SetRunOnStart();
                }
                if (args[0].Equals(@"DeleteRunOnStart"))
                {
                    return DeleteRunOnStart();
                }
                if (args[0].Equals(@"IsRunning"))
                {
                    return IsRunning();
                }
                if (args[0].Equals(@"ShowDriveLED"))
                {
                    return ShowDriveLED();
                }
                if (args[0].Equals(@"HideDriveLED"))
                {
                    return HideDriveLED();
                }
                if (args[0].Equals(@"StartSilentMode"))
                {
                    return StartSilentMode();
                }
                if (args[0].Equals(@"StopSilentMode"))
                {
                    return StopSilentMode();
                }
            }

            InitLanguage();

            UpgradeSettingsIfNeeded();

            Process proc = Process.GetCurrentProcess();
            // The count includes this process. A second instance exits with 0, after it has
            // already applied the language and settings steps above.
            int count = Process.GetProcessesByName(proc.ProcessName).Length;
            if (count > 1)
            {
                return 0;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Application.Run(new TrayApplicationContext());
            return 0;
        }

        private static void UpgradeSettingsIfNeeded()
        {
            try
            {
                // Upgrade pulls in values saved under a previous application version, and clearing
                // and saving the flag makes that happen once. An exception is ignored, and startup
                // continues with the current values.
                if (Properties.Settings.Default.SettingsUpgradeNeeded)
                {
                    Properties.Settings.Default.Upgrade();
                    Properties.Settings.Default.SettingsUpgradeNeeded = false;
                    Properties.Settings.Default.Save();
                }
            }
            catch (Exception)
            {
            }
        }

        private static int StopSilentMode()
        {
            try
            {
                // Starts the matched service if it is stopped. Any exception, such as one from
                // missing rights, yields 1.
                var agent = ServiceController.GetServices().Where(s => s.ServiceName == @"BriraTecAgent").ToList();
                agent.ForEach(s =>
                    {
                        if (s.Status == ServiceControllerStatus.Stopped)
                        {
                            // Start is requested without waiting for the service to reach Running.
                            s.Start();
                        }
                    });
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        private static int StartSilentMode()
        {
            try
            {
                // The reverse of StopSilentMode: stops the matched service if it is running.
                var agent = ServiceController.GetServices().Where(s => s.ServiceName == "BriraTecAgent").ToList();
                agent.ForEach(s =>
                {
                    if (s.Status == ServiceControllerStatus.Running)
                    {
                        s.Stop();
                    }
                });
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        private static int ShowDriveLED()
        {
            // Opens the named manual-reset event, or creates it if it doesn't exist, and signals
            // it. Being manual-reset, it stays signalled until a waiter resets it or every handle
            // to it closes.
            EventWaitHandle wh = new(false, EventResetMode.ManualReset, @"BRAVOTIA_SHOW");
            wh.Set();
            return 0;
        }

        private static int HideDriveLED()
        {
            EventWaitHandle wh = new(false, EventResetMode.ManualReset, @"BRAVOTIA_HIDE");
            wh.Set();
            return 0;
        }

        private static int IsRunning()
        {
            // Reports the saved ShowDriveLED setting, not whether a tray process exists.
            return Properties.Settings.Default.ShowDriveLED ? 1 : 0;
        }

        private static int IsRunOnStart()
        {
            // Returns 1 when a "DriveLED" value exists, whatever path it holds. Returns 0 when the
            // value is absent or the key can't be opened.
            return GetRunKey()?.GetValue(@"DriveLED") is not null ? 1 : 0;
        }

        private static int SetRunOnStart()
        {
            var key = GetRunKey();
            if (key is null)
            {
                return 1;
            }

            // Stores this executable's full path, so a moved executable needs the value set again.
            // Flush writes the key out now.
            key.SetValue(@"DriveLED", Application.ExecutablePath);
            key.Flush();
            return 0;
        }

        private static int DeleteRunOnStart()
        {
            var key = GetRunKey();
            if (key is null)
            {
                return 1;
            }

            // false means a missing value is not an error, so deleting twice still returns 0.
            key.DeleteValue(@"DriveLED", false);
            key.Flush();
            return 0;
        }
    }
}
