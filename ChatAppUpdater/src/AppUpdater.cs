/*
 * Runs an AutoUpdater.NET check against a remote version file, then shows a mandatory update form
 * or launches ChatApp.exe. CheckUpdate subscribes two handlers before Start: the first configures
 * the updater and sets exitApp when an update exists, the second shuts the WPF application down if
 * set.
 */
using AutoUpdaterDotNET;
using System;
using System.Diagnostics;
using System.Net;
using System.Windows;
using Application = System.Windows.Application;

namespace ChatAppUpdater
{
    public class AppUpdater
    {
        /// <summary>
        /// Only ever set to true, so once an update is found every later check also shuts down.
        /// </summary>
        private static bool exitApp;

        public static void CheckUpdate(Application application)
        {
            AutoUpdater.CheckForUpdateEvent += AutoUpdater_CheckForUpdateEvent;
            // The check ends after Start returns, so the flag is read once the handler above has set it.
            AutoUpdater.CheckForUpdateEvent += args =>
            {
                if (exitApp)
                {
                    // Shutdown goes through the dispatcher so it runs on the application's UI
                    // thread.
                    application.Dispatcher.Invoke(() =>
                    {
                        application.Shutdown();
                    });
                }
            };
            AutoUpdater.Start("https://download.updates.example/SmIntegrationPackage/versioncontrol.xml");
        }

        private static void AutoUpdater_CheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            AutoUpdater.ShowRemindLaterButton = false;
            AutoUpdater.ReportErrors = true;
            AutoUpdater.ShowSkipButton = true;
            AutoUpdater.Mandatory = true;
            AutoUpdater.UpdateMode = Mode.Normal;
            AutoUpdater.TopMost = true;
            AutoUpdater.ApplicationExitEvent += AutoUpdater_ApplicationExitEvent;
            if (args.IsUpdateAvailable)
            {
                // Set before the form is shown, so the second handler, subscribed after this one,
                // sees it.
                exitApp = true;
                AutoUpdater.ShowUpdateForm(args);
            }
            else
            {
                StartMainApplication();
            }
        }

        private static void AutoUpdater_ApplicationExitEvent()
        {
            Process.Start(new ProcessStartInfo("ChatApp.exe")
            {
                UseShellExecute = true
            });

            // Ends the updater process at once with exit code 0, after ChatApp.exe was started.
            Environment.Exit(0);
        }

        private static void StartMainApplication()
        {
            Process.Start(new ProcessStartInfo("ChatApp.exe")
            {
                UseShellExecute = true
            });
        }
    }
}
