/*
 * Entry point of the tray application. If the first argument is one of two silent-mode keywords,
 * Main only starts or stops a Windows service and returns an exit code, without logging or UI.
 * Otherwise it sets up logging, then the UI language and text replacements, then upgrades stored
 * settings. It then allows one instance per session and runs the App, whose result becomes the
 * process exit code. Internals.Log stays null when logging is off, so every log call goes through
 * "?." and becomes a no-op.
 */
using System.Linq;
using System.ServiceProcess;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.Defrag.Configuration;
using MelsaRa.Shared.Lib.Defrag.Configuration.Settings;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.Defrag.Tray.WinApp;

static class Program
{
    /// <summary>
    /// Filled from the user config file in InitLanguage; UserSettings exposes this same instance to
    /// the rest of the application.
    /// </summary>
    private static BasicUserSettings BasicUserSettings = new();
    private static AppResourceManager AppResourceManager = new();
    internal static BasicUserSettings UserSettings => BasicUserSettings;

    private static void InitLanguage()
    {
        BasicUserSettings.Init(SharedConfig.UserSettings.GetConfigFilename());
        var cultureCode = BasicUserSettings.LanguageCulture;
        // Only languages that both appear in the supported list and have resources are offered,
        // with "en" passed as the fallback.
        var availableCodes = ResourceLanguageAvailability.GetAvailableLanguageCodes(
            Properties.Resources.ResourceManager,
            ResourceLanguageAvailability.SupportedLanguageCodes,
            "en");
        UICulture.SetCurrentCulture(
            ResourceLanguageAvailability.ResolveLanguageCode(cultureCode, availableCodes, null, "en"),
            null,
            false);

        // Resource texts carry tokens such as "#APPNAME#"; the set is completed with Finish before
        // it is handed to the resource manager.
        AppResourceManager.ReplacementTexts rt = new();
        rt.AddReplacement("#APPNAME#", "ALRITRA Defrag");
        rt.AddReplacement("#COMPANY#", "ALRITRA");
        rt.AddReplacement("#FULLCOMPANYNAME#", "ALRITRA Software GmbH");
        rt.AddReplacement("#FULLAPPNAME#", SharedGlobals.ProductNameLong);
        rt.AddReplacement("#REGWIZARD#", "ALRITRA RegWizard");
        rt.AddReplacement("#HOMEURI#", SharedGlobals.HomePageURI);
        rt.AddReplacement("#INTENSIVEOPTIMIZE#", SharedGlobals.IntensiveOptimize);
        rt.Finish();

        AppResourceManager.SetReplacements(rt);
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Only args[0] is examined, with a case-sensitive Equals; any other value falls through to
        // the normal start.
        if (args.Length > 0)
        {
            if (args[0].Equals("StartSilentMode"))
            {
                return StartSilentMode();
            }
            if (args[0].Equals("StopSilentMode"))
            {
                return StopSilentMode();
            }
        }

        // Registered before InitLogging, so an exception thrown while logging is not yet set up,
        // or while it is disabled, reaches a null Log and is not recorded.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Internals.Log?.Fatal($"Unhandled exception{(e.IsTerminating ? ", application is terminating" : string.Empty)}: {e.ExceptionObject}");

        InitLogging();
        InitLanguage();
        Internals.Log?.Start(Product.ProductName, Product.VersionString);
        MelsaRa.Defrag.Client.ProtocolDiagnostics.ProtocolError += message =>
            Internals.Log?.Error("DefragClient: " + message);

        UpgradeSettingsIfNeeded();

        // Single instance protection.
        using var sessionLock = SessionInstanceLock.Acquire(
            SharedGlobals.TrayAppSingleInstanceGuid.ToString("D"));
        // A second instance in the same session logs, closes the log and exits with 0; the lock is
        // released when Main returns, through the using declaration.
        if (!sessionLock.IsFirstInstance)
        {
            Internals.Log?.Warning("Another instance of the tray application is running in this session: this instance exits");
            FinishLogging();
            return 0;
        }

        var app = new App();
        app.InitializeComponent();
        var result = app.Run();
        FinishLogging();
        return result;
    }

    private static void InitLogging()
    {
        try
        {
            // When the flag is off, Internals.Log stays null; any exception during setup is also
            // ignored and leaves the app running without a log.
            if (!GlobalSettings.CheckLogEnabledFromFile)
            {
                // logging disabled
                return;
            }

            Directory.CreateDirectory(SharedConfig.LoggingPath);
            var log = new Log();
            log.Initialize(SharedConfig.TrayAppLoggingFilename, "OOD", SharedConfig.GlobalSettings.LogLevel, /*deleteOld*/ false, /*logReject*/ false, true);
            Internals.Log = log;
        }
        catch (Exception)
        {
        }
    }

    private static void FinishLogging()
    {
        // Finish comes before DeInitialize, and both are skipped when logging was never set up.
        Internals.Log?.Finish();
        Internals.Log?.DeInitialize();
    }

    private static void UpgradeSettingsIfNeeded()
    {
        try
        {
            // Upgrade pulls values from an earlier settings version; clearing the flag and saving
            // keeps this from repeating on later starts. Failures are ignored.
            if (Tray.WinApp.Properties.Settings.Default.SettingsUpgradeNeeded)
            {
                Tray.WinApp.Properties.Settings.Default.Upgrade();
                Tray.WinApp.Properties.Settings.Default.SettingsUpgradeNeeded = false;
                Tray.WinApp.Properties.Settings.Default.Save();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Starts the matching service only if it is stopped; it returns 0 even when no service matches
    /// and 1 on any exception. Start does not wait for the service to run.
    /// </summary>
    private static int StopSilentMode()
    {
        try
        {
            ServiceController.GetServices()
                .Where(s => s.ServiceName == "BriraTecAgent")
                .ToList()
                .ForEach(s => {
                    if (s.Status == ServiceControllerStatus.Stopped)
                    {
                        s.Start();
                    }
                });
        }
        catch (Exception)
        {
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Stops the matching service only if it is running; it returns 0 with no match and 1 on any
    /// exception.
    /// </summary>
    private static int StartSilentMode()
    {
        try
        {
            ServiceController.GetServices()
                .Where(s => s.ServiceName == "BriraTecAgent")
                .ToList()
                .ForEach(s => {
                    if (s.Status == ServiceControllerStatus.Running)
                    {
                        s.Stop();
                    }
                });
        }
        catch (Exception)
        {
            return 1;
        }

        return 0;
    }
}
